/*
 * Keeps two parallel chart point collections for a bar series: Datas holds the measured values,
 * and StockDatas holds the gap from each value up to the maximum given to the constructor.
 * AddDatas appends one point to each collection for every shown entry. SetValues later updates a
 * pair by position, and GetColor picks a bar color by comparing a value with the lower and upper
 * limits.
 */
using System;
using System.Collections.ObjectModel;
using Syncfusion.SfChart.XForms;
using Xamarin.Forms;
using CommonLib.Classes;
using CommonLib.Interfaces;

namespace loadpad.Plot
{
    public class BarSeriesViewModel : BindableObject
    {
        private readonly double MaxYvalue;
        
        public ObservableCollection<Syncfusion.SfChart.XForms.ChartDataPoint> Datas { get; set; }
        public ObservableCollection<Syncfusion.SfChart.XForms.ChartDataPoint> StockDatas { get; set; }

        public BarSeriesViewModel(double maxYvalue)
        {
            Datas = new ObservableCollection<ChartDataPoint>();
            StockDatas = new ObservableCollection<ChartDataPoint>();
            MaxYvalue = maxYvalue;
        }

        /// <summary>
        /// Negative values are ignored. With max 100, precision 1 and value 37.456, Datas gets 37.5
        /// and StockDatas gets round(62.544) = 62.5. index is a position in the collections, so it
        /// differs from the AddDatas index once entries were skipped.
        /// </summary>
        public void SetValues(int index, double value)
        {
            if (value < 0)
                return;
            int precision = Helpers.GlobalSettings.GetPrecision();
            Datas[index].YValue = Math.Round(value, precision);
            StockDatas[index].YValue = Math.Round(MaxYvalue - value, precision);
        }

        public void AddDatas(IDeviceDescription device, int index, string name)
        {
            if (device == null)
                return;
            // Index 0 is skipped when IsPressurePresent is set and the device has more than one
            // sensor, or when NeedShowTotal is false. Indexes 1 to SensorCount map to Zones[index
            // - 1] and are skipped when that zone is not toggled. Higher indexes are always added.
            if (index == 0 && LibGlobalSettings.Settings.IsPressurePresent && device.SensorCount > 1)
                return;
            if ((index == 0 && !device.NeedShowTotal()) ||
                (index > 0 && index <= device.SensorCount && !device.Zones[index - 1].IsToggled))
                return;
            // Adding to both collections together keeps them the same length, which SetValues
            // relies on when it indexes both.
            Datas.Add(new ChartDataPoint(name, 0));
            StockDatas.Add(new ChartDataPoint("", 0));
        }

        public Color GetColor(byte index)
        {
            float minbar = LibGlobalSettings.Settings.GetLowerLimit();
            float maxbar = LibGlobalSettings.Settings.GetUpperLimit();
            // The cast drops the fraction. With an upper limit of 50, the value 50.9 counts as 50
            // and is green. Values below the lower limit are black, and values above the upper
            // limit are red.
            ushort val = (ushort)Datas[index].YValue;
            if (val < minbar)
                return Color.Black;
            if (val > maxbar)
                return Color.Red;
            return Color.Green;
        }
    }
}
