using System;

namespace loadpad.Plot
{
    /// <summary>
    /// One chart point: the time (on the chart's date axis, counted from PlotV.JavaZeroTime), the
    /// value, the sample's index in its data list and the series (area) it belongs to.
    /// </summary>
    public class SeriesClassModel
    {
        public DateTime TimeValueInt { get; set; }

        public float ForceValue { get; set; }

        public double ForcePoint { get; set; }

        public byte Area { get; set; }

        public SeriesClassModel(double time, float value, int index, byte area)
        {
            TimeValueInt = PlotV.JavaZeroTime.AddSeconds(time);
            ForceValue = value;
            ForcePoint = index;
            Area = area;
        }
    }
}
