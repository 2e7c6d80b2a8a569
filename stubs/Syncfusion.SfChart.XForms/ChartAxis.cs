// Stand-in for Syncfusion.SfChart.XForms axes: they hold range, interval and zoom, and map coefficients to values.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Linq;

namespace Syncfusion.SfChart.XForms
{
    public enum DateTimeIntervalType
    {
        Milliseconds,
        Seconds,
        Minutes,
        Hours
    }

    public enum DateTimeRangePadding
    {
        Auto,
        None,
        Additional
    }

    public enum DateTimeDeltaType
    {
        Seconds
    }

    public class ChartAxisLabelStyle
    {
        public string LabelFormat { get; set; }
    }

    public class ChartAxisTitle
    {
        public string Text { get; set; }
    }

    public abstract class ChartAxis
    {
        internal SfChart Chart;

        public double ZoomFactor { get; set; } = 1;

        private double zoomPosition;

        // Kept within the axis, as the chart keeps it.
        public double ZoomPosition
        {
            get => zoomPosition;
            set => zoomPosition = Math.Clamp(value, 0, 1);
        }

        public double PlotOffset { get; set; }

        public double? AutoScrollingDelta { get; set; }

        public bool EnableAutoIntervalOnZooming { get; set; } = true;

        public bool IsVisible { get; set; } = true;

        public ChartAxisLabelStyle LabelStyle { get; set; } = new ChartAxisLabelStyle();

        public ChartAxisTitle Title { get; set; }

        internal abstract double? RangeStart { get; }

        internal abstract double? RangeEnd { get; }

        // 0 and 1 are the start and end of the visible (zoomed) part of the axis range.
        public double CoefficientToValue(double coefficient)
        {
            double min = double.MaxValue;
            double max = double.MinValue;
            if (RangeStart == null || RangeEnd == null)
            {
                DataRange(ref min, ref max);
            }
            double start = RangeStart ?? (min <= max ? min : 0);
            double end = RangeEnd ?? (min <= max ? max : 1);
            return start + (ZoomPosition + coefficient * ZoomFactor) * (end - start);
        }

        private void DataRange(ref double min, ref double max)
        {
            if (Chart == null)
            {
                return;
            }
            bool horizontal = this == Chart.PrimaryAxis;
            foreach (ChartSeries series in Chart.Series)
            {
                ChartAxis yAxis = (series as CartesianSeries)?.YAxis ?? Chart.SecondaryAxis;
                string path = horizontal ? series.XBindingPath : series.YBindingPath;
                if (!series.IsVisible || series.ItemsSource == null || path == null || (!horizontal && yAxis != this))
                {
                    continue;
                }
                IList items = series.ItemsSource as IList ?? series.ItemsSource.Cast<object>().ToList();
                for (int i = 0; i < items.Count; i++)
                {
                    object item = items[i];
                    object value = item?.GetType().GetProperty(path)?.GetValue(item);
                    if (value == null)
                    {
                        continue;
                    }
                    double number = value is DateTime time ? time.ToOADate() : Convert.ToDouble(value);
                    min = Math.Min(min, number);
                    max = Math.Max(max, number);
                }
            }
        }
    }

    public class NumericalAxis : ChartAxis
    {
        public double? Minimum { get; set; }

        public double? Maximum { get; set; }

        public double? Interval { get; set; }

        public ObservableCollection<ChartStripLine> StripLines { get; } = new ObservableCollection<ChartStripLine>();

        internal override double? RangeStart => Minimum;

        internal override double? RangeEnd => Maximum;
    }

    public class DateTimeAxis : ChartAxis
    {
        public DateTime? Minimum { get; set; }

        public DateTime? Maximum { get; set; }

        public double Interval { get; set; }

        public DateTimeIntervalType IntervalType { get; set; }

        public DateTimeRangePadding RangePadding { get; set; }

        public int MaximumLabels { get; set; }

        public DateTimeDeltaType AutoScrollingDeltaType { get; set; }

        internal override double? RangeStart => Minimum?.ToOADate();

        internal override double? RangeEnd => Maximum?.ToOADate();
    }
}
