// Stand-in for Syncfusion's Android chart trackball: finds the data points under a screen x and runs the label hooks in order, drawing nothing.
using System.Collections.Generic;
using Android.Graphics;

namespace Com.Syncfusion.Charts
{
    public enum TrackballLabelDisplayMode
    {
        GroupAllPoints
    }

    public class ChartTrackballLabelStyle
    {
        public string LabelFormat { get; set; }

        public Color StrokeColor { get; set; }

        public Color BackgroundColor { get; set; }

        public Color TextColor { get; set; }

        public Typeface Typeface { get; set; }

        public float TextSize { get; set; }

        public float StrokeWidth { get; set; }

        public float MarginTop { get; set; }

        public float MarginLeft { get; set; }

        public float MarginRight { get; set; }

        internal ChartTrackballLabelStyle Copy() => (ChartTrackballLabelStyle)MemberwiseClone();
    }

    public class ChartLineStyle
    {
        public float StrokeWidth { get; set; }
    }

    public class ChartTrackballMarkerStyle
    {
        public bool ShowMarker { get; set; }

        public float StrokeWidth { get; set; }
    }

    public class ChartPointInfo
    {
        public object ChartDataPoint { get; internal set; }

        public ChartSeries Series { get; internal set; }

        public int DataPointIndex { get; internal set; }

        public string Label { get; set; }

        public Color Color { get; internal set; }

        public bool IsVisible { get; set; } = true;

        public ChartTrackballLabelStyle LabelStyle { get; internal set; }
    }

    public class ChartTrackballBehavior : ChartBehavior
    {
        private bool shown;
        private float shownX;
        private float shownY;

        public ChartTrackballLabelStyle LabelStyle { get; } = new ChartTrackballLabelStyle();

        public ChartLineStyle LineStyle { get; } = new ChartLineStyle();

        public ChartTrackballMarkerStyle MarkerStyle { get; } = new ChartTrackballMarkerStyle();

        public TrackballLabelDisplayMode LabelDisplayMode { get; set; }

        public virtual void Show(float x, float y) => Place(x, y);

        public void Hide() => shown = false;

        public void UpdateTrackballPosition(float x, float y)
        {
            if (shown)
            {
                Place(x, y);
            }
        }

        protected internal virtual void OnTouchDown(float x, float y) => Place(x, y);

        protected internal virtual void OnTouchMove(float x, float y)
        {
        }

        protected internal virtual void OnTouchUp(float x, float y)
        {
        }

        protected internal virtual void OnLongPress(float x, float y) => Place(x, y);

        // The layout changed (zoom): a shown trackball takes the points now under its x.
        protected internal virtual void OnLayoutUpdated()
        {
            if (shown)
            {
                Place(shownX, shownY);
            }
        }

        protected virtual void OnLabelsGenerated(List<ChartPointInfo> chartPointInfos)
        {
        }

        protected virtual void DrawGroupedLabels(Canvas canvas, List<ChartPointInfo> chartPointInfos, RectF rectF)
        {
        }

        protected virtual void DrawAxisLabel(Canvas canvas, ChartAxis axis, string label, float x, float y)
        {
        }

        protected virtual Android.Views.View GetView(ChartSeries series, object data, int index) => null;

        // A trackball on a chart shows at x: its labels are made from the points there, then drawn as one group.
        private void Place(float x, float y)
        {
            if (Chart == null || !Chart.Behaviors.Contains(this))
            {
                return;
            }
            shown = true;
            shownX = x;
            shownY = y;
            var infos = Chart.PointsAt(x, LabelStyle);
            if (infos.Count == 0)
            {
                return;
            }
            OnLabelsGenerated(infos);
            float top = Chart.SeriesClipRect.Top;
            DrawGroupedLabels(new Canvas(), infos, new RectF { Left = x, Top = top, Right = x + 200, Bottom = top + 58 * infos.Count });
        }
    }
}

namespace Com.Syncfusion.Charts.Enums
{
    // The app names this namespace in a using line only.
    internal class Marker
    {
    }
}
