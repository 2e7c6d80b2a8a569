// Stand-in for Syncfusion's Android chart (Com.Syncfusion.Charts): a native chart that mirrors a Forms SfChart, drawing nothing.
// Each Forms SfChart gets one when its page is first shown, reported by Forms.ViewInitialized; TouchDown/TouchMove/TouchUp/LongPress(x, y) are a finger on it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using Android.Content;
using Android.Graphics;
using Xamarin.Forms.Platform.Android;
using XForms = Syncfusion.SfChart.XForms;

[assembly: Xamarin.Forms.ExportRenderer(typeof(XForms.SfChart), typeof(Com.Syncfusion.Charts.ChartRenderer))]

namespace Com.Syncfusion.Charts
{
    internal class ChartRenderer : ViewRenderer
    {
        public ChartRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.View> e)
        {
            var chart = (XForms.SfChart)e.NewElement;
            Xamarin.Forms.Forms.SendViewInitialized(chart, new SfChart(chart));
        }
    }

    public class SfChart : Android.Views.View
    {
        private readonly XForms.SfChart forms;

        internal SfChart(XForms.SfChart chart)
        {
            forms = chart;
            Behaviors = new ChartBehaviorCollection(this);
            foreach (var behavior in chart.ChartBehaviors.OfType<XForms.ChartZoomPanBehavior>())
            {
                Behaviors.Add(new ChartZoomPanBehavior());
            }
        }

        // A fixed size, a phone screen's width; the plot area leaves room for the axis labels.
        public int Width => 1080;

        public int Height => 1400;

        public RectF SeriesClipRect => new RectF { Left = 120, Top = 40, Right = 1060, Bottom = 1300 };

        public ChartBehaviorCollection Behaviors { get; }

        public ChartAxis PrimaryAxis => forms.PrimaryAxis == null ? null : new ChartAxis(forms.PrimaryAxis);

        // The screen x of an axis value: the visible range runs across SeriesClipRect.
        public float ValueToPoint(ChartAxis axis, double value)
        {
            double start = axis.Forms.CoefficientToValue(0), end = axis.Forms.CoefficientToValue(1);
            RectF clip = SeriesClipRect;
            return (float)(clip.Left + (value - start) / (end - start) * (clip.Right - clip.Left));
        }

        public void TouchDown(float x, float y) => Each(t => t.OnTouchDown(x, y));

        public void TouchMove(float x, float y) => Each(t => t.OnTouchMove(x, y));

        public void TouchUp(float x, float y) => Each(t => t.OnTouchUp(x, y));

        public void LongPress(float x, float y) => Each(t => t.OnLongPress(x, y));

        internal void LayoutUpdated() => Each(t => t.OnLayoutUpdated());

        private void Each(Action<ChartTrackballBehavior> action)
        {
            foreach (var trackball in Behaviors.OfType<ChartTrackballBehavior>().ToList())
            {
                action(trackball);
            }
        }

        // For each visible series, the point nearest to the axis value under screen x (x runs across SeriesClipRect over the visible range).
        internal List<ChartPointInfo> PointsAt(float x, ChartTrackballLabelStyle style)
        {
            var infos = new List<ChartPointInfo>();
            var clip = SeriesClipRect;
            if (forms.PrimaryAxis == null)
            {
                return infos;
            }
            double value = forms.PrimaryAxis.CoefficientToValue((x - clip.Left) / (clip.Right - clip.Left));
            foreach (var series in forms.Series)
            {
                IList items = series.ItemsSource as IList ?? series.ItemsSource?.Cast<object>().ToList();
                if (!series.IsVisible || series is XForms.CartesianSeries { ShowTrackballInfo: false } || items == null || items.Count == 0)
                {
                    continue;
                }
                PropertyInfo xProperty = items[0]?.GetType().GetProperty(series.XBindingPath ?? "");
                int best = -1;
                double distance = double.MaxValue;
                for (int i = 0; i < items.Count; i++)
                {
                    double d = Math.Abs(Number(xProperty?.GetValue(items[i])) - value);
                    if (d < distance)
                    {
                        best = i;
                        distance = d;
                    }
                }
                if (best < 0)
                {
                    continue;
                }
                object item = items[best];
                double y = Number(item?.GetType().GetProperty(series.YBindingPath ?? "")?.GetValue(item));
                infos.Add(new ChartPointInfo
                {
                    ChartDataPoint = item,
                    Series = new ChartSeries(series),
                    DataPointIndex = best,
                    Label = y.ToString(style.LabelFormat),
                    Color = ToColor(series.Color),
                    LabelStyle = style.Copy()
                });
            }
            return infos;
        }

        private static Color ToColor(Xamarin.Forms.Color c) =>
            c.IsDefault ? Color.Black : Color.Argb((int)(c.A * 255), (int)(c.R * 255), (int)(c.G * 255), (int)(c.B * 255));

        private static double Number(object value) => value is DateTime time ? time.ToOADate() : value == null ? double.NaN : Convert.ToDouble(value);
    }

    public class ChartAxis
    {
        private readonly XForms.ChartAxis axis;

        internal ChartAxis(XForms.ChartAxis axis)
        {
            this.axis = axis;
        }

        internal XForms.ChartAxis Forms => axis;

        public double ZoomFactor
        {
            get => axis.ZoomFactor;
            set => axis.ZoomFactor = value;
        }

        public double ZoomPosition
        {
            get => axis.ZoomPosition;
            set => axis.ZoomPosition = value;
        }
    }

    public class ChartSeries
    {
        private readonly XForms.ChartSeries series;

        internal ChartSeries(XForms.ChartSeries series)
        {
            this.series = series;
        }

        public string Label => series.Label;
    }

    public abstract class ChartBehavior
    {
        public SfChart Chart { get; internal set; }

        // Nothing is drawn, so there is nothing to redraw.
        public void Invalidate()
        {
        }
    }

    public class ChartBehaviorCollection : Collection<ChartBehavior>
    {
        private readonly SfChart chart;

        internal ChartBehaviorCollection(SfChart chart)
        {
            this.chart = chart;
        }

        protected override void InsertItem(int index, ChartBehavior item)
        {
            item.Chart = chart;
            base.InsertItem(index, item);
        }
    }

    public class ChartZoomPanBehavior : ChartBehavior
    {
        // Zooms the axis (the Forms chart's axis with it); the trackballs then follow the new layout.
        public void ZoomToFactor(ChartAxis axis, float zoomPosition, float zoomFactor)
        {
            axis.ZoomPosition = zoomPosition;
            axis.ZoomFactor = zoomFactor;
            Chart?.LayoutUpdated();
        }
    }
}
