// Stand-in for Syncfusion.SfChart.XForms SfChart: a view that holds its axes, series, legend and behaviors, drawing nothing.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace Syncfusion.SfChart.XForms
{
    public class ChartSeriesCollection : ObservableCollection<ChartSeries>
    {
    }

    public class SfChart : View
    {
        private ChartAxis primaryAxis;
        private ChartAxis secondaryAxis;

        public SfChart()
        {
            Series.CollectionChanged += (s, e) => Adopt(e.NewItems);
        }

        /// <summary>
        /// This stub never raises any of these events, whereas Syncfusion's chart raises its zoom,
        /// scroll and selection events as the user works the chart.
        /// </summary>
        public event EventHandler<ChartZoomStartEventArgs> ZoomStart;
        public event EventHandler<ChartZoomDeltaEventArgs> ZoomDelta;
        public event EventHandler<ChartZoomEventArgs> ZoomEnd;
        public event EventHandler<ChartScrollEventArgs> Scroll;
        public event EventHandler<ChartResetZoomEventArgs> ResetZoom;
        public event EventHandler<ChartSelectionEventArgs> SelectionChanged;
        public event EventHandler<ChartSelectionZoomEventArgs> SelectionZoomStart;
        public event EventHandler<ChartSelectionZoomEventArgs> SelectionZoomEnd;

        public ChartAxis PrimaryAxis
        {
            get => primaryAxis;
            set
            {
                primaryAxis = value;
                if (value != null)
                {
                    value.Chart = this;
                }
            }
        }

        public ChartAxis SecondaryAxis
        {
            get => secondaryAxis;
            set
            {
                secondaryAxis = value;
                if (value != null)
                {
                    value.Chart = this;
                }
            }
        }

        public ChartSeriesCollection Series { get; } = new ChartSeriesCollection();

        public ObservableCollection<ChartBehavior> ChartBehaviors { get; } = new ObservableCollection<ChartBehavior>();

        public ChartLegend Legend { get; set; }

        // Nothing is drawn, so there are no series notifications to hold back.
        public void SuspendSeriesNotification()
        {
        }

        public void ResumeSeriesNotification()
        {
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            Adopt(Series);
        }

        private void Adopt(IList series)
        {
            if (series == null)
            {
                return;
            }
            foreach (ChartSeries item in series)
            {
                SetInheritedBindingContext(item, BindingContext);
                if (item is CartesianSeries cartesian && cartesian.YAxis != null)
                {
                    cartesian.YAxis.Chart = this;
                }
            }
        }
    }
}
