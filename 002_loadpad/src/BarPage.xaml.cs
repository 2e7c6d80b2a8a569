using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommonLib.Interfaces;
using loadpad.Helpers;
using loadpad.Plot;
using Xamarin.Forms;

namespace loadpad
{
    /// <summary>
    /// The live bar view of a measurement: one bar per shown sensor, following the newest sample
    /// while measuring and the sample at CurrentTime otherwise.
    /// </summary>
    public partial class BarPage : ContentPage
    {
        private readonly TaskCompletionSource<bool> _closed = new TaskCompletionSource<bool>();
        private readonly MainPageSecondTry _parent;
        private readonly BarSeriesViewModel _model;
        private readonly List<(string Device, int Zone)> _bars = new List<(string Device, int Zone)>();
        private bool _shown;

        public BarPage(MainPageSecondTry parent, DateTime start, double maximum)
        {
            InitializeComponent();
            _parent = parent;
            _model = new BarSeriesViewModel(maximum);
            BindingContext = _model;
            ValueAxis.Maximum = maximum;
            // DateTime.MinValue means a measurement is running; otherwise start is a time on the
            // chart's axis.
            if (start != DateTime.MinValue)
            {
                CurrentTime = (float)(start - PlotV.JavaZeroTime).TotalSeconds;
            }
            foreach (IDeviceDescription device in PdoDataset.PD.DeviceDescriptions ?? new IDeviceDescription[0])
            {
                for (int zone = 0; zone <= device.SensorCount; zone++)
                {
                    // AddDatas skips the bars that are not shown, so the bar index is kept here.
                    int count = _model.Datas.Count;
                    _model.AddDatas(device, zone, zone == 0 ? device.DeviceName : device.Zones[zone - 1].Name);
                    if (_model.Datas.Count > count)
                    {
                        _bars.Add((device.DeviceName, zone));
                    }
                }
            }
            SetStartButtonText(parent.IsMeasurementStarted ? "Stop" : "Start");
        }

        /// <summary>
        /// True once the page has been shown; it stays true after closing so that the caller can
        /// still read CurrentTime.
        /// </summary>
        public bool IsPresent { get; private set; }

        public Task PopupClosedTask => _closed.Task;

        /// <summary>
        /// Seconds from the start of the record of the sample the bars show.
        /// </summary>
        public float CurrentTime { get; private set; }

        public void SetStartButtonText(string text)
        {
            StartButton.Text = text;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            IsPresent = true;
            _shown = true;
            UpdateBars();
            Device.StartTimer(TimeSpan.FromMilliseconds(100), () =>
            {
                if (_shown)
                {
                    UpdateBars();
                }
                return _shown;
            });
        }

        protected override void OnDisappearing()
        {
            _shown = false;
            base.OnDisappearing();
            _closed.TrySetResult(true);
        }

        private void UpdateBars()
        {
            for (int i = 0; i < _bars.Count; i++)
            {
                if (!FileListClass.FLC.InsoleDataDictionary.TryGetValue(_bars[i].Device, out IDataList list) || list.Count == 0)
                {
                    continue;
                }
                int index = _parent.IsMeasurementStarted ? list.Count - 1 : list.FindItemIndexByTime(CurrentTime);
                if (index < 0 || index >= list.Count)
                {
                    continue;
                }
                if (_parent.IsMeasurementStarted)
                {
                    CurrentTime = list.MaxTime;
                }
                _model.SetValues(i, list.GetValueForDisplay(index, _bars[i].Zone, true));
            }
        }

        private void StartButtonClick(object sender, EventArgs e)
        {
            MessagingCenter.Send<Page, string>(this, "ButtonInBarWindowPressed", "start");
        }

        private void StatisticButtonClick(object sender, EventArgs e)
        {
            MessagingCenter.Send<Page, string>(this, "ButtonInBarWindowPressed", "statistic");
        }
    }
}
