// Stand-in for Syncfusion.SfChart.XForms legend, behaviors, strip lines and event arguments: plain value holders.
using System;

namespace Syncfusion.SfChart.XForms
{
    public class ChartLegend
    {
        public bool IsVisible { get; set; } = true;
    }

    public abstract class ChartBehavior
    {
    }

    public class ChartZoomPanBehavior : ChartBehavior
    {
        public bool EnableZooming { get; set; } = true;

        public bool EnableDoubleTap { get; set; } = true;
    }

    public abstract class ChartStripLine
    {
        public bool IsVisible { get; set; } = true;

        public double Width { get; set; }
    }

    public class NumericalStripLine : ChartStripLine
    {
        public double Start { get; set; }
    }

    public class ChartZoomStartEventArgs : EventArgs
    {
    }

    public class ChartZoomDeltaEventArgs : EventArgs
    {
        public double PreviousZoomFactor { get; set; }

        public double CurrentZoomFactor { get; set; }

        public double CurrentZoomPosition { get; set; }

        public bool Cancel { get; set; }
    }

    public class ChartZoomEventArgs : EventArgs
    {
        public double CurrentZoomFactor { get; set; }

        public double CurrentZoomPosition { get; set; }
    }

    public class ChartScrollEventArgs : EventArgs
    {
        public double ZoomPosition { get; set; }
    }

    public class ChartResetZoomEventArgs : EventArgs
    {
        public double PreviousZoomPosition { get; set; }
    }

    public class ChartSelectionEventArgs : EventArgs
    {
    }

    public class ChartSelectionZoomEventArgs : EventArgs
    {
    }
}
