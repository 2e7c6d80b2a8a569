// Stand-in for Syncfusion.SfChart.XForms series: they hold their items, binding paths and look, drawing nothing.
using System.Collections;
using Xamarin.Forms;

namespace Syncfusion.SfChart.XForms
{
    public abstract class ChartSeries : BindableObject
    {
        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(ChartSeries), null);

        public static readonly BindableProperty IsVisibleProperty =
            BindableProperty.Create(nameof(IsVisible), typeof(bool), typeof(ChartSeries), true);

        public static readonly BindableProperty ColorProperty =
            BindableProperty.Create(nameof(Color), typeof(Color), typeof(ChartSeries), Color.Default);

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public bool IsVisible
        {
            get => (bool)GetValue(IsVisibleProperty);
            set => SetValue(IsVisibleProperty, value);
        }

        public Color Color
        {
            get => (Color)GetValue(ColorProperty);
            set => SetValue(ColorProperty, value);
        }

        public string XBindingPath { get; set; }

        public string YBindingPath { get; set; }

        public string Label { get; set; }

        public bool IsVisibleOnLegend { get; set; } = true;

        public double Opacity { get; set; } = 1;

        public double StrokeWidth { get; set; } = 2;

        public bool EnableAnimation { get; set; }

        public bool EnableDataPointSelection { get; set; }
    }

    public abstract class CartesianSeries : ChartSeries
    {
        public ChartAxis YAxis { get; set; }

        public bool ShowTrackballInfo { get; set; } = true;
    }

    public class FastLineSeries : CartesianSeries
    {
        public bool EnableAntiAliasing { get; set; }
    }

    public class ColumnSeries : CartesianSeries
    {
    }

    public class ChartDataPoint
    {
        public ChartDataPoint(object xValue, double yValue)
        {
            XValue = xValue;
            YValue = yValue;
        }

        public object XValue { get; set; }

        public double YValue { get; set; }
    }
}
