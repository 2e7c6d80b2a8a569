/*
 * Builds and refines the point collections that a Syncfusion chart draws for one or more insole
 * devices and for a three-axis accelerometer, reading the samples from FileListClass.FLC. Each
 * device name maps to a list of observable collections in LiveCollection, created by Init and
 * bound by index to the chart series handed in through SetLRseries. UpdatePlot rebuilds every
 * collection at a reduced stride, UpdatePlotRealTime appends samples that arrived since its
 * previous call, and the zoom repaint methods insert skipped samples into gaps inside the visible
 * window. SetTrackBallFromTime and CutPlot map chart positions and times back to sample indices
 * using the sample index stored in each point as ForcePoint.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using CommonLib;
using CommonLib.Classes;
using CommonLib.Classes.Mathematics;
using CommonLib.Interfaces;
using loadpad.Acceleration;
using loadpad.Helpers;
using Microsoft.AppCenter.Crashes;
using Syncfusion.SfChart.XForms;
using Xamarin.Forms;

namespace loadpad.Plot
{
    /// <summary>
    /// Keeps per-device chart collections, cut ranges and real-time read positions as instance
    /// state. Chart-facing members such as chart and lineSeries must be assigned before any
    /// plotting method runs, because those methods use them without checking for null. Size raises
    /// PropertyChanged through the base class.
    /// </summary>
    public class ViewModel : Classes.BaseModelClass
    {
        /// <summary>
        /// Acceleration series on the chart. Their ItemsSource is rebound to fresh collections by
        /// ClearCash; SetLRseries assigns them.
        /// </summary>
        private FastLineSeries seriesoX;
        private FastLineSeries seriesoY;
        private FastLineSeries seriesoZ;
        /// <summary>
        /// Index into FileListClass.FLC.AccValues where the next UpdatePlotRealTime pass starts
        /// reading. UpdatePlot resets it to 0.
        /// </summary>
        private int realTimeUpdateAcceleration;

        /// <summary>
        /// The chart whose PrimaryAxis is read and changed by UpdatePlot, both zoom repaint methods
        /// and UpdateScale. It must be a DateTimeAxis for the casts in those methods to work.
        /// </summary>
        public SfChart chart;
        /// <summary>
        /// Per device, the sample index where the next real-time pass resumes. Init adds each
        /// device at 0, and SetLRPaintCount and UpdatePlotRealTime overwrite it.
        /// </summary>
        private readonly Dictionary<string, int> realTimeUpdateForce = new Dictionary<string, int>();
        /// <summary>
        /// Cut ranges as [start, end] sample indices, with -1 meaning no cut. CutPlot writes the
        /// same pair into both device arrays, and accIndxDL holds indices into the acceleration
        /// list instead.
        /// </summary>
        private readonly int[] leftIndxDL = { -1, -1 };
        private readonly int[] rigthIndxDL = { -1, -1 };
        private readonly int[] accIndxDL = { -1, -1 };
        private string lastDiffMessage = "";

        public MainPageSecondTry parent;
        /// <summary>
        /// Tags stored as a byte in every SeriesClassModel. Sensor points use LeftS to LeftSA3 for
        /// any device. Average points use the raw value 11, and acceleration and real-time points
        /// use 0.
        /// </summary>
        private enum AreaName
        {
            LeftS = 1,
            LeftSA1 = 2,
            LeftSA2 = 3,
            LeftSA3 = 4,
            RigthS = 5,
            RigthSA1 = 6,
            RigthSA2 = 7,
            RigthSA3 = 8,
            accOx = 9,
            accOy = 10,
            accOz = 11,
        }

        /// <summary>
        /// Cut start and end as TimeSpan strings, set by CutPlot and returned by the Get...CutTime
        /// methods. They stay null until a cut succeeds.
        /// </summary>
        private string cTimeS;
        private string cTimeE;
        /// <summary>
        /// Created once by InitStatistic and never replaced afterwards.
        /// </summary>
        private TotalStatistic Statistic;
        private CalculationOptions Coptions;
        private double size;

        /// <summary>
        /// Per device, the chart collections in order: index 0, then indices 1 to 3 when the device
        /// has more than one sensor, and last the average-peak-force series when that setting was
        /// on at Init.
        /// </summary>
        public ConcurrentDictionary<string, List<ObservableCollection<SeriesClassModel>>> LiveCollection { get; set; }
        /// <summary>
        /// One flag per LiveCollection entry, at the same index, set to true once that collection
        /// has received a point.
        /// </summary>
        public ConcurrentDictionary<string, List<bool>> SeriesCollectionAreas { get; set; }
        /// <summary>
        /// Acceleration X, Y and Z points, added in lockstep so that the same position in each
        /// collection holds the same AccValues index. ZoomUpdateAcc relies on that alignment when
        /// it inserts at one position in all three.
        /// </summary>
        public ObservableCollection<SeriesClassModel> LiveCollectionOx { get; set; }
        public ObservableCollection<SeriesClassModel> LiveCollectionOy { get; set; }
        public ObservableCollection<SeriesClassModel> LiveCollectionOz { get; set; }
        public bool SeriesCollectionAccOx { get; set; }
        public bool SeriesCollectionAccOy { get; set; }
        public bool SeriesCollectionAccOz { get; set; }

        /// <summary>
        /// Largest sample time seen during real-time updates. Taken modulo IntervalLength, it gives
        /// the position inside the current display window, and a drop in that position marks a wrap
        /// into a new window.
        /// </summary>
        public double DispalyTime { get; set; }

        /// <summary>
        /// Per device, the chart series bound by index to LiveCollection[device]. Every rebinding
        /// loop pairs lineSeries[device][i] with LiveCollection[device][i], so each device needs at
        /// least as many chart series as collections.
        /// </summary>
        public ConcurrentDictionary<string, ChartSeriesCollection> lineSeries = new ConcurrentDictionary<string, ChartSeriesCollection>();

        public int[] LeftIndxDL { get { return leftIndxDL; } }
        public int[] RigthIndxDL { get { return rigthIndxDL; } }
        public int[] AccIndxDL { get { return accIndxDL; } }
        /// <summary>
        /// In real time, only sample indices divisible by this value are plotted. With 2, that
        /// means the even indices.
        /// </summary>
        public int DROPEDVALUE = 2; // 1125 = 2250/2 -> разрядность MCU/разрядность телефона
        /// <summary>
        /// When true, UpdatePlotRealTime returns false at once without touching any series.
        /// </summary>
        public bool Stopped { get; set; }

        /// <summary>
        /// Puts all three cut ranges back to the no-cut marker -1.
        /// </summary>
        public void CleanCutArray()
        {
            for (int i = 0; i < 2; i++)
            {
                leftIndxDL[i] = -1;
                rigthIndxDL[i] = -1;
                accIndxDL[i] = -1;
            }
        }

        /// <summary>
        /// Creates empty containers only. Per-device entries come from Init, so no device can be
        /// plotted until Init has run for it.
        /// </summary>
        public ViewModel()
        {
            LiveCollection = new ConcurrentDictionary<string, List<ObservableCollection<SeriesClassModel>>>();
            SeriesCollectionAreas = new ConcurrentDictionary<string, List<bool>>();
            LiveCollectionOx = new ObservableCollection<SeriesClassModel>();
            LiveCollectionOy = new ObservableCollection<SeriesClassModel>();
            LiveCollectionOz = new ObservableCollection<SeriesClassModel>();
            SeriesCollectionAccOx = false;
            SeriesCollectionAccOy = false;
            SeriesCollectionAccOz = false;
        }

        /// <summary>
        /// Registers a device once. A null or empty name, or a name already in LiveCollection,
        /// returns without change, which also keeps realTimeUpdateForce.Add from throwing on a
        /// duplicate key.
        /// </summary>
        public void Init(string deviceName, int sensorCount)
        {
            if (string.IsNullOrEmpty(deviceName) || LiveCollection.ContainsKey(deviceName)) return;

            // One extra collection is reserved for the average series when AveragePeakForce is on
            // at this moment. Turning the setting on later needs AddAve.
            int ave = LibGlobalSettings.Settings.AveragePeakForce ? 1 : 0;
            this.realTimeUpdateForce.Add(deviceName, 0);
            LiveCollection.TryAdd(deviceName, new List<ObservableCollection<SeriesClassModel>>());
            SeriesCollectionAreas.TryAdd(deviceName, new List<bool>());
            // A multi-sensor device gets one collection more than its sensor count. For example,
            // sensorCount 3 with averaging on gives 3 + 1 + 1 = 5 collections: UpdatePlot fills
            // indices 0 to 3 from display channels 0 to 3, and index 4 with averages. A one-sensor
            // device with averaging gets 1 + 1 = 2.
            int seriesForDevice = sensorCount > 1 ? sensorCount + 1 + ave : sensorCount + ave;
            for (int i = 0; i < seriesForDevice; i++)
            {
                LiveCollection[deviceName].Add(new ObservableCollection<SeriesClassModel>());
                SeriesCollectionAreas[deviceName].Add(false);
            }
        }

        /// <summary>
        /// Appends one more empty collection and flag to a device already registered by Init.
        /// Unknown or empty names are ignored. Each call adds another collection, so calling it
        /// twice leaves two new ones.
        /// </summary>
        public void AddAve(string deviceName)
        {
            if (!string.IsNullOrEmpty(deviceName) && LiveCollection.ContainsKey(deviceName))
            {
                LiveCollection[deviceName].Add(new ObservableCollection<SeriesClassModel>());
                SeriesCollectionAreas[deviceName].Add(false);
            }
        }

        /// <summary>
        /// Replaces the whole lineSeries dictionary and the three acceleration series. The caller
        /// must supply series whose per-device order matches LiveCollection, because the clear and
        /// refresh methods bind them by index.
        /// </summary>
        public void SetLRseries(ConcurrentDictionary<string, ChartSeriesCollection> fs, FastLineSeries fsoX, FastLineSeries fsoY, FastLineSeries fsoZ)
        {
            lineSeries = fs;
            seriesoX = fsoX;
            seriesoY = fsoY;
            seriesoZ = fsoZ;
        }

        public double Size
        {
            get { return size; }
            set
            {
                size = value;
                RaisePropertyChanged("Size");
            }
        }

        /// <summary>
        /// Sets the track ball from time.
        /// </summary>
        /// <param name="time">Time.</param>
        /// <param name="secondTrackBall">If set to <c>true</c> second track ball.</param>
        /// <param name="wouttbUpdate">If set to <c>true</c> wouttb update.</param>
        /// <returns></returns>
        public async Task<int> SetTrackBallFromTime(double time, bool secondTrackBall = false, bool wouttbUpdate = false)
        {
            // When the longer list is null, the lifted comparison null <= 0 is false, so the
            // method continues. Only an empty list returns 0 here.
            if (FileListClass.FLC.GetLongerDataList()?.Count <= 0)
                return 0;

            if (FileListClass.FLC.InsoleDataDictionary.Keys.Count == 0)
                return 0;

            var dt = DateTime.MinValue;
            try
            {
                // Series are changed under SaveClass.LockSaveObj. A return inside this loop
                // releases the lock and leaves the whole method with 0, so the devices after it
                // are skipped and the trackball is not moved.
                lock (SaveClass.LockSaveObj)
                {
                    foreach (var deviceCollectionArray in FileListClass.FLC.InsoleDataDictionary)
                    {
                        var ocSens1 = LiveCollection[deviceCollectionArray.Key][0];                        
                        if (!(ocSens1.Count > 0)) return 0;

                        // Turns the requested time into a sample index of this device's data. A
                        // negative result means no sample was found and the method stops.
                        var index = deviceCollectionArray.Value.FindItemIndexByTime((float)time);
                        if (index < 0) return 0;

                        // Finds the last plotted point at or before that sample. For example, with
                        // ForcePoints 0, 10 and 20 and index 14, pnt is the point for sample 10 at
                        // position 1, and sample 14 is then inserted at position 2.
                        var pnt = ocSens1.LastOrDefault(item => item.ForcePoint <= index);
                        if (pnt == null) return 0;
                        dt = pnt.TimeValueInt;

                        int curPointx = ocSens1.IndexOf(pnt);
                        if (curPointx == -1) return 0;

                        // The sample is inserted into the sensor collections only when it is not
                        // already plotted. When pnt.ForcePoint equals index, the existing point is
                        // used as is.
                        if (pnt.ForcePoint < index)
                        {
                            InsertPointsForDevice(index, curPointx + 1, deviceCollectionArray.Key);
                        }

                        // After an insert, the entry following pnt is the new point. Without an
                        // insert, that entry has a larger ForcePoint, so the check below leaves dt
                        // at pnt's time. At the end of the series, pnt stays where it was.
                        if (ocSens1.Count > curPointx + 1)
                            pnt = ocSens1[curPointx + 1];
                        else if (ocSens1.Count == curPointx + 1)
                            pnt = ocSens1[curPointx];
                        // The trackball goes to the detail point inserted for the sample.
                        if (pnt.ForcePoint == index)
                            dt = pnt.TimeValueInt;

                        // The average collection also gets a point for the same sample, placed by
                        // time.
                        if (LibGlobalSettings.Settings.AveragePeakForce)
                        {
                            InsertAVEPointsForDevice(index, deviceCollectionArray.Key, (float)time);
                        }
                    }
                }

                // Waits one second after the collections were changed and before the trackball
                // call below.
                await Task.Delay(1000);
            }
            catch (Exception error)
            {
                // Errors are logged, and the method still goes on to the trackball call with
                // whatever dt was reached, possibly DateTime.MinValue.
                Utilities.TrackError(error, default);
            }

            // With wouttbUpdate set, only the collections are updated and 0 is returned.
            if (!wouttbUpdate)
            {
                // The native chart translator is resolved through the Xamarin.Forms
                // DependencyService. If it is not registered, the result is 0; otherwise the
                // translator's return value is passed through.
                var track = DependencyService.Get<IXFormToNativeValueChartTranslator>();

                return track == null ? 0 : track.SetTrackBallFromTime(dt, secondTrackBall);
            }

            return 0;
        }


        /// <summary>
        /// Turns two picked chart positions into a shared sample range and stores it in the cut
        /// arrays, in AccelerationClass and in cTimeS and cTimeE. It returns false only when no
        /// device is loaded. Any failure inside is reported by a toast, and true is returned either
        /// way.
        /// </summary>
        public bool CutPlot(int[] leftPoints, int[] rightPoints)
        {
            if (FileListClass.FLC.InsoleDataDictionary.Count == 0)
                return false;

            try
            {
                // longerSeries is the longer of the two first-sensor series. The cut positions index into
                // it.
                var longerSeries = LiveCollection[FileListClass.FLC.InsoleDataDictionary.First().Key][0].Count >
                         LiveCollection[FileListClass.FLC.InsoleDataDictionary.Last().Key][0].Count
                    ?
                         LiveCollection[FileListClass.FLC.InsoleDataDictionary.First().Key][0]
                    :
                         LiveCollection[FileListClass.FLC.InsoleDataDictionary.Last().Key][0];


                // m1 and m2 stay at their default values. The branches below use their CurrentTime
                // to choose how a position is converted.
                IMeasurementData m1 = default(MeasurementData);
                IMeasurementData m2 = default(MeasurementData);

                int pL = 0;
                int pR = 0;

                var firstDevice = FileListClass.FLC.InsoleDataDictionary.Keys.First();
                var secondDevice = FileListClass.FLC.InsoleDataDictionary.Keys.Last();

                // On iOS the picked values are used directly as sample indices. Elsewhere, when
                // m1's CurrentTime is 0, the picked value is a position in longerSeries, and that
                // point's ForcePoint gives the sample index.
                if (App.IsIOS)
                {
                    pL = leftPoints[0];
                }
                else
                {
                    pL = m1.CurrentTime == 0
                                 ? (int)longerSeries[leftPoints[0]].ForcePoint
                                 : FileListClass.FLC.InsoleDataDictionary[firstDevice].LastIndexOf(m1);
                }

                if (App.IsIOS)
                {
                    pR = rightPoints[0];
                }
                else
                {
                    pR = m2.CurrentTime == 0
                                 ? (int)longerSeries[rightPoints[0]].ForcePoint
                                 : FileListClass.FLC.InsoleDataDictionary[firstDevice].LastIndexOf(m2);
                }

                // The end is moved one past the picked sample before any swap. Picks 100 and 200
                // give [100, 201], while reversed picks 200 and 100 give pL 200, pR 101, which
                // swap to [101, 200].
                pR += 1;
                if (pL > pR)
                {
                    var swap = pR;
                    pR = pL;
                    pL = swap;
                }

                // Both devices get the same cut range, which is derived from the series chosen in
                // longerSeries.
                leftIndxDL[0] = pL; leftIndxDL[1] = pR;
                rigthIndxDL[0] = pL; rigthIndxDL[1] = pR;

                // The acceleration range is found by time. The start is one before the last
                // acceleration value at or before the cut start's time, so a match at index 40
                // stores 39. The end is the last value at or before the cut end's time.
                if (LibGlobalSettings.Settings.Acceleration)
                {
                    if (FileListClass.FLC.AccValues.Count > 0)
                    {
                        var accAtCutStart =
                            FileListClass.FLC.AccValues.LastOrDefault(df => df.time <= FileListClass.FLC.InsoleDataDictionary[firstDevice][pL].CurrentTime);
                        accIndxDL[0] = FileListClass.FLC.AccValues.IndexOf(accAtCutStart) - 1;

                        var accAtCutEnd =
                            FileListClass.FLC.AccValues.LastOrDefault(df => df.time <= FileListClass.FLC.InsoleDataDictionary[firstDevice][pR].CurrentTime);
                        accIndxDL[1] = FileListClass.FLC.AccValues.IndexOf(accAtCutEnd);
                    }
                }
                else
                {
                    // With acceleration off, the acceleration list is replaced by an empty one.
                    // accIndxDL keeps its earlier values, -1 after CleanCutArray, and these are
                    // still passed on below.
                    FileListClass.FLC.AccValues = new ThreadSafeList<AccelerationValue>();
                }

                // Publishes the acceleration cut bounds as AccelerationClass statics for code
                // outside this class.
                AccelerationClass.startCutLine = accIndxDL[0];
                AccelerationClass.stopCutLine = accIndxDL[1];


                // The time strings come from the device with more samples. When the counts are
                // equal, the second device is used. Both index arrays hold the same numbers, so
                // only the list being indexed differs.
                cTimeS = FileListClass.FLC.InsoleDataDictionary[firstDevice].Count >
                         FileListClass.FLC.InsoleDataDictionary[secondDevice].Count
                    ? FileListClass.FLC.InsoleDataDictionary[firstDevice][leftIndxDL[0]].CurrentTimeTS.ToString()
                    : FileListClass.FLC.InsoleDataDictionary[secondDevice][rigthIndxDL[0]].CurrentTimeTS.ToString();

                cTimeE = FileListClass.FLC.InsoleDataDictionary[firstDevice].Count >
                         FileListClass.FLC.InsoleDataDictionary[secondDevice].Count
                    ? FileListClass.FLC.InsoleDataDictionary[firstDevice][leftIndxDL[1]].CurrentTimeTS.ToString()
                    : FileListClass.FLC.InsoleDataDictionary[secondDevice][rigthIndxDL[1]].CurrentTimeTS.ToString();
            }
            catch (Exception ex)
            {
                DependencyService.Get<IMainActivity>().MakeLongToast("Something was wrong. Repeat please.");
            }
            return true;
        }

        /// <summary>
        /// Full TimeSpan text of the cut start, or null before any cut.
        /// </summary>
        public string GetSFCutTime()
        {
            return cTimeS;
        }

        public string GetEFCutTime()
        {
            return cTimeE;
        }

        /// <summary>
        /// Keeps the first eight characters of the TimeSpan text, the hh:mm:ss part. For example,
        /// "00:01:23.4560000" becomes "00:01:23". The result is null when no cut has been made.
        /// </summary>
        public string GetSCutTime()
        {
            return cTimeS?.Substring(0, 8);
        }

        public string GetECutTime()
        {
            return cTimeE?.Substring(0, 8);
        }

        /// <summary>
        /// Does nothing when no device is loaded. Otherwise it builds the options and the statistic
        /// only once: the ??= assignments keep the first instances, so FrameFrom and FrameTo
        /// reflect the sample counts at the first call even if the data changes later.
        /// </summary>
        internal void InitStatistic()
        {
            if (FileListClass.FLC.InsoleDataDictionary == null || FileListClass.FLC.InsoleDataDictionary.Keys?.Count == 0)
                return;


            var firstDevice = FileListClass.FLC.InsoleDataDictionary.Keys.First();
            var secondDevice = FileListClass.FLC.InsoleDataDictionary.Keys.Last();
            // FrameFrom is the last index of the first device and FrameTo the last index of the
            // second device, for a ForRange calculation.
            Coptions ??= new CalculationOptions(PdoDataset.PD.DevicesCount)
            {
                HowToCalculate = CalculateBy.ForRange,
                FrameFrom = FileListClass.FLC.InsoleDataDictionary[firstDevice].Count - 1,
                FrameTo = FileListClass.FLC.InsoleDataDictionary[secondDevice].Count - 1
            };
            Statistic ??= new TotalStatistic(PdoDataset.PD);
        }

        /// <summary>
        /// Updates the plot.
        /// </summary>
        /// <param name="loadFile">If set to <c>true</c> load file.</param>
        /// <returns></returns>
        public bool UpdatePlot(bool loadFile = false)
        {
            // Clearing Minimum and Maximum lets the axis fit the whole data set again, undoing a
            // fixed real-time window set by UpdateScale.
            var axis = chart.PrimaryAxis as DateTimeAxis;

            if (axis.Maximum != null)
                axis.Maximum = null;

            if (axis.Minimum != null)
                axis.Minimum = null;

            var firstDeviceKey = FileListClass.FLC.InsoleDataDictionary.Keys.FirstOrDefault();
            var secondDeviceKey = FileListClass.FLC.InsoleDataDictionary.Keys.LastOrDefault();
            var firstDevice = FileListClass.FLC.GetDataList(firstDeviceKey);
            var secondDevice = FileListClass.FLC.GetDataList(secondDeviceKey);
            if (axis != null)
            {
                var firstCount = firstDevice?.Count;
                var secondCount = secondDevice?.Count;
                axis.EnableAutoIntervalOnZooming = true;
                axis.RangePadding = DateTimeRangePadding.Auto;

                // The tick interval is chosen from sample counts. A count that is null makes its
                // comparisons false. With both counts equal: 120000 gives 2-minute ticks, 20000
                // gives 10 s, 500 gives 1 s, 3000 gives 3 s, and 45000 falls through to 25 s.
                if (secondCount > 1000000 || firstCount > 1000000)
                {
                    axis.IntervalType = DateTimeIntervalType.Minutes;
                    axis.Interval = 30;
                }
                else if (secondCount > 150000 || firstCount > 150000)
                {
                    axis.IntervalType = DateTimeIntervalType.Minutes;
                    axis.Interval = 5;
                }
                else if (secondCount > 100000 || firstCount > 100000)
                {
                    axis.IntervalType = DateTimeIntervalType.Minutes;
                    axis.Interval = 2;
                }
                else if ((secondCount < 40000 || firstCount < 40000)
                         && (secondCount > 5000 || firstCount > 5000))
                {
                    axis.IntervalType = DateTimeIntervalType.Seconds;
                    axis.Interval = 10;
                }
                else if (secondCount < 1000 || firstCount < 1000)
                {
                    axis.IntervalType = DateTimeIntervalType.Seconds;
                    axis.Interval = 1;
                }
                else if ((secondCount < 5000 || firstCount < 40000)
                         && (secondCount > 1000 || firstCount > 10000))
                {
                    axis.IntervalType = DateTimeIntervalType.Seconds;
                    axis.Interval = 3;
                }
                else
                {
                    axis.IntervalType = DateTimeIntervalType.Seconds;
                    axis.Interval = 25;
                }

            }

            // Real-time reading restarts from the first acceleration value and sample 0 for every
            // registered device after a full rebuild.
            realTimeUpdateAcceleration = 0;

            if (FileListClass.FLC.InsoleDataDictionary != null && FileListClass.FLC.InsoleDataDictionary.Count > 0)
            {
                foreach (string collectionDevice in FileListClass.FLC.InsoleDataDictionary.Keys)
                {
                    if (!string.IsNullOrEmpty(collectionDevice) && realTimeUpdateForce.ContainsKey(collectionDevice))
                    {
                        realTimeUpdateForce[collectionDevice] = 0;
                    }
                }
            }


            // Empties the collections in place while keeping their bindings, so the rebuild below
            // fills the same instances the chart already shows.
            Clear();
            // The stride keeps each series near 5000 points. MaxCount 23000 gives 23000 / 5000 =
            // 4, so every fourth sample is plotted. Anything under 10000 gives 0 or 1, and the
            // clamp makes the stride 1.
            var InsoleCount = FileListClass.FLC.MaxCount;
            var discret = InsoleCount / 5000;
            discret = discret < 1 ? 1 : discret;

            // Acceleration uses a stride that aims at about 2250 points. For example, 9000 values
            // give a stride of 4.
            var accdisc = FileListClass.FLC.AccValues.Count / 2250;
            accdisc = accdisc < 1 ? 1 : accdisc;

            #region Add to LiveCollection

            // Each device is filled on its own worker thread, and each worker writes only to its
            // own device's collections and flags.
            Parallel.ForEach(FileListClass.FLC.InsoleDataDictionary.Keys, (deviceName) =>
            {
                var deviceDataList = FileListClass.FLC.GetDataList(deviceName);
                // Skips empty lists, empty names, and devices that were never registered by Init.
                if (deviceDataList is {Count: 0} || string.IsNullOrEmpty(deviceName) || !LiveCollection.ContainsKey(deviceName))
                    return;

                var sens = deviceDataList.Description.SensorCount;
                for (var i = 0; i < deviceDataList.Count; i += discret)
                {
                    // A zero time marks a sample to skip, except at index 0, which is always
                    // plotted.
                    if (deviceDataList[i].CurrentTime == 0 && i != 0)
                        continue;

                    try
                    {
                        // The sample index i is stored as ForcePoint. The zoom, trackball and cut
                        // code later use it to find gaps and to map points back to samples.
                        LiveCollection[deviceName][0].Add(new SeriesClassModel(
                            deviceDataList[i].CurrentTime,
                            deviceDataList.GetValueForDisplay(i, 0),
                            i,
                            (byte)AreaName.LeftS));

                        if (!SeriesCollectionAreas[deviceName][0])
                        {
                            SeriesCollectionAreas[deviceName][0] = true;
                        }

                        // More than one sensor fills collections 1 and 2, and more than two fills
                        // collection 3 as well. These must exist, which Init guarantees by
                        // creating sensorCount + 1 collections.
                        if (sens > 1)
                        {
                            LiveCollection[deviceName][1].Add(new SeriesClassModel(
                                deviceDataList[i].CurrentTime,
                                deviceDataList.GetValueForDisplay(i, 1),
                                i,
                                (byte)AreaName.LeftSA1));

                            LiveCollection[deviceName][2].Add(new SeriesClassModel(
                                deviceDataList[i].CurrentTime,
                                deviceDataList.GetValueForDisplay(i, 2),
                                i,
                                (byte)AreaName.LeftSA2));

                            // Areas 1 and 2 are marked once, as area 0 is above.
                            if (!SeriesCollectionAreas[deviceName][1])
                            {
                                SeriesCollectionAreas[deviceName][1] = true;
                                if (sens > 1)
                                {
                                    SeriesCollectionAreas[deviceName][2] = true;
                                }
                            }

                            if (sens > 2)
                            {
                                LiveCollection[deviceName][3].Add(new SeriesClassModel(
                                    deviceDataList[i].CurrentTime,
                                    deviceDataList.GetValueForDisplay(i, 3),
                                    i,
                                    (byte)AreaName.LeftSA3));

                                if (!SeriesCollectionAreas[deviceName][3])
                                {
                                    SeriesCollectionAreas[deviceName][3] = true;
                                }
                            }
                        }

                        // Average points are added when pressure is off. When pressure is on, they
                        // are added only if the device has exactly two collections, which is what
                        // haveTwoDevices measures despite its name.
                        if (LibGlobalSettings.Settings.AveragePeakForce)
                        {
                            var avePressureOrForceShown = LibGlobalSettings.Settings.IsPressurePresent;
                            var haveTwoDevices = LiveCollection[deviceName].Count == 2;
                            var showAvePressureOrForceForFirstDevice = avePressureOrForceShown && haveTwoDevices;
                            if (!LibGlobalSettings.Settings.IsPressurePresent || showAvePressureOrForceForFirstDevice)
                            {
                                // MyInfinity means no average exists for this sample, so no point
                                // is added. A pressure value is the average divided by TotalArea *
                                // 1000; for example, 500 with area 2 gives 0.25.
                                if (deviceDataList.AvgPeakForce(i) != LibConsts.MyInfinity)
                                {
                                    var ave = deviceDataList.AvgPeakForce(i);
                                    if (LibGlobalSettings.Settings.IsPressurePresent)
                                    {
                                        ave /= (deviceDataList.Description.TotalArea * 1000);
                                    }
                                    // The average goes into the device's last collection. For a
                                    // device with averaging on, that is the slot Init or AddAve
                                    // reserved.
                                    LiveCollection[deviceName][LiveCollection[deviceName].Count - 1].Add(new SeriesClassModel(
                                        deviceDataList[i].CurrentTime,
                                        (float)ave,
                                        i,
                                        (byte)11));
                                }

                                // Lets NewpointsToAve add the sample into the sensor collections
                                // when it is missing there, and then marks the average collection
                                // as used.
                                NewpointsToAve(i, deviceName);
                                if (!SeriesCollectionAreas[deviceName][SeriesCollectionAreas[deviceName].Count - 1])
                                {
                                    SeriesCollectionAreas[deviceName][SeriesCollectionAreas[deviceName].Count - 1] = true;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A failing sample is logged and the loop continues with the next stride
                        // step.
                        App.Logger.WriteDebugLog("Exception in UpdatePlot", false);
                    }
                }

                #endregion
            });

            // Acceleration is drawn when that setting is on, or whenever a file is loaded.
            if (LibGlobalSettings.Settings.Acceleration || loadFile)
            {
                if (FileListClass.FLC.AccValues != null)
                {
                    for (var i = 0; i < FileListClass.FLC.AccValues.Count; i += accdisc)
                    {
                        try
                        {
                            // Inside this loop i is never negative, so the test reduces to
                            // skipping every nonzero index whose time is 0. Index 0 is always
                            // plotted.
                            if (i != 0 && (i <= 0 || FileListClass.FLC.AccValues[i].time == 0))
                                continue;

                            var accValue = FileListClass.FLC.AccValues[i];
                            // ForcePoint here is the index into AccValues, which ZoomUpdateAcc
                            // later uses to find gaps.
                            LiveCollectionOx.Add(new SeriesClassModel(accValue.time, accValue.mAX, i, (byte)0));

                            LiveCollectionOy.Add(new SeriesClassModel(accValue.time, accValue.mAY, i, (byte)0));

                            LiveCollectionOz.Add(new SeriesClassModel(accValue.time, accValue.mAZ, i, (byte)0));
                        }
                        catch (Exception ex)
                        {
                            Utilities.TrackError(ex);
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Inserts sample diffBPoints at position SerPointNum of OCSens1 unconditionally. It
        /// inserts into OCSens2 to OCSens4 only where the point already at that position has a
        /// different sample index. OCSens2 and OCSens3 must be non-null when the device has more
        /// than one sensor, and OCSens4 when it has three. Each of those must also hold an entry at
        /// SerPointNum; otherwise the lookup throws, and the callers' per-index catch blocks absorb
        /// it.
        /// </summary>
        private void ZoomUpdatePoints(ObservableCollection<SeriesClassModel> OCSens1,
                                      ObservableCollection<SeriesClassModel> OCSens2,
                                      ObservableCollection<SeriesClassModel> OCSens3,
                                      ObservableCollection<SeriesClassModel> OCSens4,
                                      string DeviceName,
                                      int diffBPoints,
                                      int SerPointNum)
        {
            var DeviceDataList = FileListClass.FLC.GetDataList(DeviceName);
            OCSens1.Insert(SerPointNum, new SeriesClassModel(DeviceDataList[diffBPoints].CurrentTime,
                DeviceDataList.GetValueForDisplay(diffBPoints, 0),
                diffBPoints,
                (byte)(AreaName.LeftS)));

            if (DeviceDataList.Description.SensorCount > 1)
            {

                if (OCSens2[SerPointNum].ForcePoint.IsNotEqual(diffBPoints))
                {

                    OCSens2.Insert(SerPointNum, new SeriesClassModel(DeviceDataList[diffBPoints].CurrentTime,
                        DeviceDataList.GetValueForDisplay(diffBPoints, 1),
                        diffBPoints,
                        (byte)AreaName.LeftSA1));
                }

                if (OCSens3[SerPointNum].ForcePoint.IsNotEqual(diffBPoints))
                {
                    OCSens3.Insert(SerPointNum, new SeriesClassModel(DeviceDataList[diffBPoints].CurrentTime,
                        DeviceDataList.GetValueForDisplay(diffBPoints, 2),
                        diffBPoints,
                        (byte)AreaName.LeftSA2));
                }

                if (DeviceDataList.Description.SensorCount == 3)
                {
                    if (OCSens4[SerPointNum].ForcePoint.IsNotEqual(diffBPoints))
                    {
                        OCSens4.Insert(SerPointNum, new SeriesClassModel(DeviceDataList[diffBPoints].CurrentTime,
                            DeviceDataList.GetValueForDisplay(diffBPoints, 3),
                            diffBPoints,
                            (byte)AreaName.LeftSA3));
                    }
                }
            }
        }

        /// <summary>
        /// Newpoints to ave.
        /// </summary>
        /// <param name="num">Number.</param>
        /// <param name="deviceName">Device name.</param>
        private void NewpointsToAve(int num, string deviceName)
        {
            // Finds the sample whose time equals sample num's time. If the last point of
            // collection 0 at or before it has a smaller index, that sample is inserted right
            // after it in every sensor collection through InsertPointsForDevice. Nothing happens
            // when the time lookup returns a negative index.
            var DataList = FileListClass.FLC.GetDataList(deviceName);
            var findindex = DataList.FindItemIndexByTime(DataList[num].CurrentTime);
            if (findindex >= 0)
            {
                var pnt = LiveCollection[deviceName][0].LastOrDefault(item => item.ForcePoint <= findindex);
                var curPointx = LiveCollection[deviceName][0].IndexOf(pnt);

                if (pnt.ForcePoint < findindex)
                {
                    InsertPointsForDevice(findindex, curPointx + 1, deviceName);
                }
            }
        }

        /// <summary>
        /// Zooms the ave peak force.
        /// </summary>
        /// <param name="observableCollection">Observable collection.</param>
        /// <param name="name">Name.</param>
        /// <param name="zoomPos">Zoom position.</param>
        /// <param name="zoomFactor">Zoom factor.</param>
        /// <param name="ratio">Ratio.</param>
        /// <param name="IOSEvent">I O S event.</param>
        private void ZoomAvePeakForce(
            ref ObservableCollection<SeriesClassModel> observableCollection,
            string name,
            double zoomPos,
            double zoomFactor,
            int ratio,
            IOSPlotEvent IOSEvent = IOSPlotEvent.None)
        {
            // Works only when averaging is on and the pressure rule used by UpdatePlot allows
            // averages for this device. The visible sample range comes from the zoom fractions:
            // 10000 samples with zoomPos 0.2 and zoomFactor 0.1 give StartPoint 2000 and EndPoint
            // 3000. EndPoint is clamped to the last index.
            int StartPoint = 0;
            int EndPoint = 0;
            var avePressureOrForceShown = LibGlobalSettings.Settings.IsPressurePresent;
            var haveTwoDevices = LiveCollection[name].Count == 2;
            var shouldShowAvePressureOrForce = avePressureOrForceShown && haveTwoDevices;
            if(LibGlobalSettings.Settings.AveragePeakForce && (!LibGlobalSettings.Settings.IsPressurePresent || shouldShowAvePressureOrForce))
            {
                double startPnt = FileListClass.FLC.GetDataList(name).Count * zoomPos;
                double endPnt = startPnt + FileListClass.FLC.GetDataList(name).Count * zoomFactor;
                StartPoint = (int)(startPnt >= 0 ? startPnt : 0);
                EndPoint = (int)endPnt < FileListClass.FLC.GetDataList(name).Count ? (int)endPnt : FileListClass.FLC.GetDataList(name).Count - 1;

                var prevPointx = 0;


                //Для AVe
                var CurStartDt = DateTime.FromOADate(chart.PrimaryAxis.CoefficientToValue(0));
                var CurEndDt = DateTime.FromOADate(chart.PrimaryAxis.CoefficientToValue(1));
                var TimeDiff = CurEndDt - CurStartDt;
                var d = TimeDiff;
                if (IOSEvent == IOSPlotEvent.None)
                {
                    if (CurStartDt != PlotV.JavaZeroTime)
                        CurStartDt -= d;
                    CurEndDt += d;
                }
                else if (IOSEvent == IOSPlotEvent.MoveForward)
                {
                    CurStartDt += d / 3;
                    CurEndDt += d / 3;
                }
                else if (IOSEvent == IOSPlotEvent.MoveBack)
                {
                    CurStartDt -= d / 3;
                    CurEndDt -= d / 3;
                }

                // Positions in the average collection of the last points at or before the range
                // ends. These are widened by one on each side so the gaps crossing the window
                // edges are filled too.
                prevPointx = observableCollection.IndexOf(observableCollection.LastOrDefault(item => item.ForcePoint <= StartPoint));
                var curPointx = observableCollection.IndexOf(observableCollection.LastOrDefault(item => item.ForcePoint <= EndPoint));

                var start = prevPointx;
                var end = curPointx;
                if (start > 0)
                {
                    start--;
                }

                if (end > 0)
                {
                    end++;
                }

                // When no point lies at or before StartPoint, the first sample from StartPoint
                // onward, stepping by ratio, that has an average is put at the front. end moves
                // with it.
                if (observableCollection.Count > 0 && start <= -1)
                {
                    if (StartPoint < observableCollection[0].ForcePoint)
                        for (var i = StartPoint; i < (int)observableCollection[0].ForcePoint; i += ratio)
                        {
                            double ave = FileListClass.FLC.GetDataList(name).AvgPeakForce(i);
                            if (LibGlobalSettings.Settings.IsPressurePresent)
                            {
                                ave /= (FileListClass.FLC.GetDataList(name).Description.TotalArea * 1000);
                            }
                            if (ave != LibConsts.MyInfinity)
                            {
                                observableCollection.Insert(0,
                                    new SeriesClassModel(FileListClass.FLC.GetDataList(name)[i].CurrentTime, (float)ave, i, (byte)11));
                                end++;
                                break;
                            }
                        }
                }

                // With nothing before the window but points inside it, filling starts from
                // position 0.
                if (start <= -1 && end > 0)
                {
                    start = 0;
                }

                if (end > observableCollection.Count)
                {
                    end = observableCollection.Count - 1;
                }

                // Walks each adjacent pair of points whose sample gap is diff, and for every k
                // that is a multiple of ratio, inserts one sample from inside the gap. For
                // example, with ratio 4 and points for samples 100 and 120, samples 105, 109, 113
                // and 117 are inserted. Sample 101 is never chosen, because the candidate starts
                // at ForcePoint + 1 + k.
                for (var i = start; i < end; i++)
                {
                    int j = 0;

                    // Skips the last position, which has no right neighbour. The second test
                    // compares a position with a sample index, so it also skips positions that
                    // reach the last point's ForcePoint.
                    if (i >= observableCollection.Count - 1 ||
                        i >= observableCollection[observableCollection.Count - 1].ForcePoint) continue;

                    // Only the first point of the pair is read from position i. The neighbour is
                    // read from i + 1 + j, because j counts attempts already made for this pair,
                    // each shifting the original neighbour one step right.
                    var diff = Convert.ToInt32(observableCollection[i + 1].ForcePoint) - Convert.ToInt32(observableCollection[i].ForcePoint);
                    for (int k = 1; k <= diff; k++)
                    {
                        var dont_insert = false;
                        if (k % ratio != 0) continue;


                        while (!dont_insert && k < diff)
                        {
                            var diffBPoints = (int)(observableCollection[i].ForcePoint + 1 + k);
                            if ((int)observableCollection[i].ForcePoint + 1 < (int)observableCollection[i + 1].ForcePoint)
                            {
                                try
                                {
                                    // A candidate is inserted only when it is more than two
                                    // samples away from the current neighbour. Closer candidates
                                    // advance k, so with ratio 1 and samples 100 and 110, samples
                                    // 102 to 107 go in and 108 and 109 do not.
                                    if ((Math.Abs(Convert.ToInt32(observableCollection[i + 1 + j].ForcePoint) - diffBPoints) > 2))
                                    {
                                        if (observableCollection[i + 1 + j].ForcePoint.IsNotEqual((double)diffBPoints))
                                        {
                                            double ave = FileListClass.FLC.GetDataList(name).AvgPeakForce(diffBPoints);
                                            if (LibGlobalSettings.Settings.IsPressurePresent)
                                            {
                                                ave /= (FileListClass.FLC.GetDataList(name).Description.TotalArea * 1000);
                                            }
                                            if (ave != LibConsts.MyInfinity)
                                            {
                                                // The insert is skipped when the sample has no
                                                // average, but dont_insert is still set, so that k
                                                // is given up. end grows only for real inserts, so
                                                // the outer loop also visits the new points, whose
                                                // gaps are then too small to fill.
                                                observableCollection.Insert(i + 1 + j,
                                                    new SeriesClassModel(FileListClass.FLC.GetDataList(name)[diffBPoints].CurrentTime, (float)ave, diffBPoints, (byte)11));
                                                end++;

                                            }

                                            dont_insert = true;
                                            
                                        }
                                    }
                                    else if (diff == 2 && observableCollection[i + 1 + j].ForcePoint.IsEqual(diffBPoints))
                                    {
                                        double ave = FileListClass.FLC.GetDataList(name).AvgPeakForce(diffBPoints - 1);
                                        if (LibGlobalSettings.Settings.IsPressurePresent)
                                        {
                                            ave /= (FileListClass.FLC.GetDataList(name).Description.TotalArea * 1000);
                                        }
                                        if (ave != LibConsts.MyInfinity)
                                        {
                                            observableCollection.Insert(i + 1 + j,
                                                new SeriesClassModel(FileListClass.FLC.GetDataList(name)[diffBPoints - 1].CurrentTime, (float)ave, diffBPoints - 1, (byte)11));
                                            end++;

                                        }
                                        dont_insert = true;
                                    }
                                    else
                                    {
                                        // Moves to a later sample in the same gap. The while loop
                                        // ends once k reaches diff.
                                        k++;
                                    }
                                }
                                catch (Exception e)
                                {
                                    // A failure ends the attempt for this k and still advances it,
                                    // so the loop cannot repeat the same failing index.
                                    dont_insert = true;
                                    k++;
                                }
                            }
                            else
                            {
                                k++;
                            }
                        }
                        j++;
                    }
                }
            }
        }

        /// <summary>
        /// Fills gaps in the three acceleration collections, using LiveCollectionOx's ForcePoints
        /// as AccValues indices and inserting the same index at the same position in all three. The
        /// method is marked async but awaits nothing, so it runs to completion on the calling
        /// thread before returning its task.
        /// </summary>
        private async Task ZoomUpdateAcc(double zoomPos, double zoomFactor, IOSPlotEvent IOSEvent = IOSPlotEvent.None)
        {
            int StartPoint = 0;
            int EndPoint = 0;
            int diffBPoints = 0;
            #region IosPlotEventsZoomUpdateAccs

            if (FileListClass.FLC.AccValues != null && FileListClass.FLC.AccValues.Count > 0)
            {

                // Step between inserted values, applied only when it is at least 1. For example,
                // 60000 values at zoomFactor 0.1 give 4, so only every fourth k is tried, while
                // zoomFactor 0.02 gives 0.8 and every k is tried.
                var accDiscret = FileListClass.FLC.AccValues.Count * zoomFactor / 1500;

                double startPnt = FileListClass.FLC.AccValues.Count * zoomPos;
                double endPnt = startPnt + FileListClass.FLC.AccValues.Count * zoomFactor;
                StartPoint = (int)(startPnt >= 0 ? startPnt : 0);
                EndPoint = (int)endPnt < FileListClass.FLC.AccValues.Count ? (int)endPnt : FileListClass.FLC.AccValues.Count - 1;

                var prevPointx = 0;


                //Для AVe
                var CurStartDt = DateTime.FromOADate(chart.PrimaryAxis.CoefficientToValue(0));
                var CurEndDt = DateTime.FromOADate(chart.PrimaryAxis.CoefficientToValue(1));
                var TimeDiff = CurEndDt - CurStartDt;
                var d = TimeDiff;
                if (IOSEvent == IOSPlotEvent.None)
                {
                    if (CurStartDt != PlotV.JavaZeroTime)
                        CurStartDt -= d;
                    CurEndDt += d;
                }
                else if (IOSEvent == IOSPlotEvent.MoveForward)
                {
                    CurStartDt += d / 3;
                    CurEndDt += d / 3;
                }
                else if (IOSEvent == IOSPlotEvent.MoveBack)
                {
                    CurStartDt -= d / 3;
                    CurEndDt -= d / 3;
                }

                // Unlike the sensor and average paths, the range found here is not widened. Only a
                // missing start is set to 0.
                prevPointx = LiveCollectionOx.IndexOf(LiveCollectionOx.LastOrDefault(item => item.ForcePoint <= StartPoint));
                var curPointx = LiveCollectionOx.IndexOf(LiveCollectionOx.LastOrDefault(item => item.ForcePoint <= EndPoint));
                var start = prevPointx;
                var end = curPointx;
                if (start == -1 && end > 0)
                {
                    start = 0;
                }

                if (end > LiveCollectionOx.Count)
                {
                    end = LiveCollectionOx.Count - 1;
                }

                for (var i = start; i < end; i++)
                {
                    try
                    {
                        var m = 0;
                        if (i + 1 < LiveCollectionOx.Count)
                        {
                            // Here the gap is counted without the endpoints, so points for 100 and
                            // 110 give diffBPoints 9. When i is the last position, the value from
                            // the previous pair is kept.
                            diffBPoints = Convert.ToInt32(LiveCollectionOx[i + 1].ForcePoint) -
                                          Convert.ToInt32(LiveCollectionOx[i].ForcePoint + 1);
                        }
                        for (int k = 1; k < diffBPoints + 1; k++)
                        {
                            if (accDiscret >= 1)
                                if (k % (int)accDiscret != 0)
                                    continue;
                            bool dont_insert = false;

                            while (!dont_insert && k < diffBPoints)
                            {
                                var diffBPoints2 = Convert.ToInt32(LiveCollectionOx[i].ForcePoint + 1 + k);
                                if (Convert.ToInt32(LiveCollectionOx[i].ForcePoint + 1) <
                                    Convert.ToInt32(LiveCollectionOx[i + 1].ForcePoint))
                                {
                                    // The same rule as the sensor gaps: a candidate more than two
                                    // indices from the neighbour at i + 1 + m is inserted into all
                                    // three axes. Otherwise k moves on.
                                    if ((Math.Abs(Convert.ToInt32(LiveCollectionOx[i + 1 + m].ForcePoint) - diffBPoints2) > 2))
                                    {
                                        LiveCollectionOx.Insert(i + 1 + m,
                                            new SeriesClassModel(FileListClass.FLC.AccValues[diffBPoints2].time,
                                                                            Convert.ToSingle(FileListClass.FLC.AccValues[diffBPoints2].mAX),
                                                                            diffBPoints2,
                                                                            (byte)0));
                                        LiveCollectionOy.Insert(i + 1 + m,
                                            new SeriesClassModel(FileListClass.FLC.AccValues[diffBPoints2].time,
                                                                            Convert.ToSingle(FileListClass.FLC.AccValues[diffBPoints2].mAY),
                                                                            diffBPoints2,
                                                                            (byte)0));
                                        LiveCollectionOz.Insert(i + 1 + m,
                                            new SeriesClassModel(FileListClass.FLC.AccValues[diffBPoints2].time,
                                                                            Convert.ToSingle(FileListClass.FLC.AccValues[diffBPoints2].mAZ),
                                                                            diffBPoints2,
                                                                            (byte)0));
                                        dont_insert = true;
                                    }
                                    else
                                        k++;
                                }
                                else
                                    k++;
                            }
                            m++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure for one pair is logged, and filling goes on with the next
                        // pair.
                        App.Logger.WriteDebugLog($"RepaintZoomChartDateTimeAcc", ex, false);
                    }
                }

                #endregion
            }
        }

        /// <summary>
        /// The iOS zoom repaint. It optionally rebuilds the collections, sets axis options and tick
        /// interval for the visible span, picks a stride, fills gaps in each device's sensor
        /// collections on worker tasks, then fills acceleration and average gaps. PointAdded
        /// reports whether points were inserted or a rebuild happened. Errors are tracked, and the
        /// result is true in every case.
        /// </summary>
        public bool RepaintZoomChartDateTimeIOS(double zoomPos, double zoomFactor, ref bool PointAdded)
        {
            try
            {
                if (FileListClass.FLC.InsoleDataDictionary.Keys.Count == 0) return true;

                var colection = FileListClass.FLC.GetLongerDataList();
                // Returns early when the longer list is null or empty, leaving PointAdded as it
                // was.
                if (colection != null && colection.Count > 0)
                {
                    var index = DependencyService.Get<IXFormToNativeValueChartTranslator>().PositionIndex();
                    if (index > 0 && index < colection.Count)
                        _ = colection[index].CurrentTime;
                    else
                    {
                        try
                        {
                            _ = colection[0].CurrentTime;
                        }
                        catch
                        {
                            // ignored
                        }
                    }
                }
                else return true;

                // Once either device's first collection holds more than 10000 points, everything
                // is rebuilt at the base stride by UpdatePlot and reported as a change.
                if (LiveCollection[FileListClass.FLC.InsoleDataDictionary.Keys.First()][0].Count > 10000 || LiveCollection[FileListClass.FLC.InsoleDataDictionary.Keys.Last()][0].Count > 10000)
                {
                    Clear();
                    ClearCash();
                    UpdatePlot(loadFile: true);
                    PointAdded = true;
                }

                // Turns off automatic scrolling, automatic zoom intervals and range padding so the
                // axis keeps the range the user zoomed to. Failures here are ignored.
                try
                {
                    // DateTimeAxis.AutoScrollingDelta property. 
                    if (chart.PrimaryAxis.AutoScrollingDelta != null)
                        chart.PrimaryAxis.AutoScrollingDelta = null;

                    if ((chart.PrimaryAxis.EnableAutoIntervalOnZooming))
                        chart.PrimaryAxis.EnableAutoIntervalOnZooming = false;

                    if (((chart.PrimaryAxis as DateTimeAxis)).RangePadding == DateTimeRangePadding.Auto)
                        ((chart.PrimaryAxis as DateTimeAxis)).RangePadding = DateTimeRangePadding.None;
                }
                catch (Exception)
                {
                }

                // The stride aims at about 2250 points across the visible part. 90000 samples at
                // zoomFactor 0.1 give 4. The smaller device's value is used when the second device
                // has data. Convert.ToInt32 rounds to the nearest even integer, so 4.5 becomes 4.
                var fp = zoomFactor * FileListClass.FLC.InsoleDataDictionary[FileListClass.FLC.InsoleDataDictionary.Keys.First()].Count / 2250;
                var pp = zoomFactor * FileListClass.FLC.InsoleDataDictionary[FileListClass.FLC.InsoleDataDictionary.Keys.Last()].Count / 2250;
                int ratio = Convert.ToInt32(fp);
                if (FileListClass.FLC.InsoleDataDictionary[FileListClass.FLC.InsoleDataDictionary.Keys.Last()].Count > 0)
                    ratio = Convert.ToInt32(fp < pp ? fp : pp);

                // For 500000 to 1000000 samples under 5 * 3600 of MaxTime, close zooms use fixed
                // strides: zoomFactor 0.05 or less gives 4, and 0.01 or less gives 2.
                if ((FileListClass.FLC.MaxCount > 500 * 1000) && (FileListClass.FLC.MaxCount < 1000 * 1000) && (FileListClass.FLC.MaxTime < 5 * 3600))
                {
                    if (zoomFactor <= 0.05) ratio = 4;
                    if (zoomFactor <= 0.01) ratio = 2;
                }

                // Above one million samples, deep zooms halve the stride once or twice. A stride
                // of 40 at zoomFactor 0.001 meets both tests and becomes 10.
                if ((FileListClass.FLC.MaxCount > 1000 * 1000) && (FileListClass.FLC.MaxCount < 100 * 1000 * 1000))
                {
                    if (zoomFactor <= 0.005) ratio = ratio / 2;
                    if (zoomFactor <= 0.001) ratio = ratio / 2;
                }

                // A zero stride would make the k % ratio tests divide by zero, so it becomes 1.
                if (ratio == 0)
                    ratio = 1;
                // Tick spacing follows the visible time span. A span falling exactly on a
                // boundary, such as 60 s, matches no branch and keeps the interval it had.
                var CurStartDt = DateTime.FromOADate(chart.PrimaryAxis.CoefficientToValue(0));
                var CurEndDt = DateTime.FromOADate(chart.PrimaryAxis.CoefficientToValue(1));
                var TimeDiff = CurEndDt - CurStartDt;
                if (TimeDiff.TotalSeconds > 10 && TimeDiff.TotalSeconds < 60)
                {
                    (chart.PrimaryAxis as DateTimeAxis).IntervalType = DateTimeIntervalType.Seconds;
                    (chart.PrimaryAxis as DateTimeAxis).Interval = 10;
                }
                else if (TimeDiff.TotalSeconds > 60 && TimeDiff.TotalSeconds < 5 * 60)
                {
                    (chart.PrimaryAxis as DateTimeAxis).IntervalType = DateTimeIntervalType.Seconds;
                    (chart.PrimaryAxis as DateTimeAxis).Interval = 30;
                }
                else if (TimeDiff.TotalSeconds > 5 * 60 && TimeDiff.TotalSeconds < 20 * 60)
                {
                    (chart.PrimaryAxis as DateTimeAxis).IntervalType = DateTimeIntervalType.Minutes;
                    (chart.PrimaryAxis as DateTimeAxis).Interval = 1;
                }
                else if (TimeDiff.TotalSeconds > 20 * 60 && TimeDiff.TotalSeconds < 60 * 60)
                {
                    (chart.PrimaryAxis as DateTimeAxis).IntervalType = DateTimeIntervalType.Minutes;
                    (chart.PrimaryAxis as DateTimeAxis).Interval = 10;
                }
                else if (TimeDiff.TotalSeconds > 60 * 60 && TimeDiff.TotalSeconds < 2 * 60 * 60)
                {
                    (chart.PrimaryAxis as DateTimeAxis).IntervalType = DateTimeIntervalType.Minutes;
                    (chart.PrimaryAxis as DateTimeAxis).Interval = 30;
                }
                else if (TimeDiff.TotalSeconds > 2 * 60 * 60 && TimeDiff.TotalSeconds < 10 * 60 * 60)
                {
                    (chart.PrimaryAxis as DateTimeAxis).IntervalType = DateTimeIntervalType.Hours;
                    (chart.PrimaryAxis as DateTimeAxis).Interval = 1;
                }
                else if (TimeDiff.TotalSeconds > 2 * 60 * 60 && TimeDiff.TotalSeconds < 10 * 60 * 60)
                {
                    (chart.PrimaryAxis as DateTimeAxis).IntervalType = DateTimeIntervalType.Hours;
                    (chart.PrimaryAxis as DateTimeAxis).Interval = 2;
                }
                else if (TimeDiff.TotalSeconds > 5 && TimeDiff.TotalSeconds < 10)
                {
                    (chart.PrimaryAxis as DateTimeAxis).IntervalType = DateTimeIntervalType.Seconds;
                    (chart.PrimaryAxis as DateTimeAxis).Interval = 1;
                }
                else if (TimeDiff.TotalSeconds < 5)
                {
                    (chart.PrimaryAxis as DateTimeAxis).IntervalType = DateTimeIntervalType.Milliseconds;
                    (chart.PrimaryAxis as DateTimeAxis).Interval = 500;
                }
                // Under ten visible seconds every missing sample is eligible.
                if (TimeDiff.TotalSeconds < 10)
                {
                    ratio = 1;
                }

                // Fills gaps in one device's sensor collections inside the visible window and
                // returns whether anything was inserted. It captures ratio and zoomPos from the
                // enclosing method, so a change made here is seen by the other device tasks and by
                // the later average pass.
                bool ZoomUpdatePlot(string deviceName)
                {
                    bool pointAdded = false;
                    if (zoomPos < 0)
                        zoomPos = 0;

                    var dataList = FileListClass.FLC.InsoleDataDictionary[deviceName];
                    double startPnt = dataList.Count * zoomPos;
                    double endPnt = startPnt + dataList.Count * zoomFactor;
                    int startPoint = (int)(startPnt >= 0 ? startPnt : 0);
                    int endPoint = (int)endPnt < dataList.Count ? (int)endPnt : dataList.Count - 1;

                    var startDt = DateTime.FromOADate(chart.PrimaryAxis.CoefficientToValue(0));
                    var endDt = DateTime.FromOADate(chart.PrimaryAxis.CoefficientToValue(1));
                    var firstSeries = LiveCollection[deviceName][0];
                    // The window is located by time against the axis edges at coefficients 0 and
                    // 1, not by the sample range computed above.
                    var prevPointx = firstSeries.IndexOf(firstSeries.LastOrDefault(item => item.TimeValueInt <= startDt));
                    var curPointx = firstSeries.IndexOf(firstSeries.LastOrDefault(item => item.TimeValueInt <= endDt));

                    try
                    {
                        // Raises a stride of 2 or less to 4 when the time at startPoint - 1
                        // exceeds the time at endPoint + 1 by more than 15. Index failures here
                        // are logged and ignored.
                        if (startPoint > 0 && Math.Abs(endPoint + 1) < dataList.Count - 1
                            && dataList[startPoint - 1].CurrentTime - dataList[Math.Abs(endPoint + 1)].CurrentTime > 15
                            && ratio <= 2)
                        {
                            ratio = 4;
                        }
                    }
                    catch (Exception)
                    {
                        App.Logger.WriteDebugLog("Exception in RepaintZoomChartDateTime", false);
                    }

                    // Widens the window by one point on each side so the gaps crossing its edges
                    // are filled. A missing start, -1, becomes 0 when the window holds points.
                    if (prevPointx > 0)
                        prevPointx--;
                    if (curPointx > 0)
                        curPointx++;
                    if (prevPointx == -1 && curPointx > 0)
                        prevPointx = 0;
                    if (curPointx > firstSeries.Count && firstSeries.Count > 0)
                        curPointx = firstSeries.Count - 1;

                    var start = prevPointx;
                    var end = curPointx;
                    if (dataList.Count == 0)
                        return pointAdded;

                    // The same gap walk as ZoomAvePeakForce, but every insert goes into all sensor
                    // collections through ZoomUpdatePoints. Small gaps get a middle sample: ratio
                    // 1 with samples 100 and 104 inserts 102, and 100 and 103 inserts 102.
                    for (var i = start; i < end; i++)
                    {
                        try
                        {
                            if (i > firstSeries.Count - 2)
                                break;

                            var diff = Convert.ToInt32(firstSeries[i + 1].ForcePoint) - Convert.ToInt32(firstSeries[i].ForcePoint);
                            int j = 0;
                            for (int k = 1; k <= diff; k++)
                            {
                                bool dontInsert = false;
                                if (k % ratio != 0) continue;

                                while (!dontInsert && k < diff)
                                {
                                    var diffBPoints = Convert.ToInt32(firstSeries[i].ForcePoint + 1 + k);
                                    if (firstSeries[i].ForcePoint + 1 < firstSeries[i + 1].ForcePoint)
                                    {
                                        var distance = Convert.ToInt32(firstSeries[i + 1 + j].ForcePoint) - diffBPoints;
                                        ObservableCollection<SeriesClassModel> ocSens2, ocSens3, ocSens4;
                                        // Picks the extra sensor collections to update. With one
                                        // collection, or two with averaging on, only collection 0
                                        // is used. With three, collections 1 and 2 are used.
                                        // Otherwise collections 1 to 3 are passed, and
                                        // ZoomUpdatePoints uses the third of them only for a
                                        // three-sensor device.
                                        if (LiveCollection[deviceName].Count == 1 || LiveCollection[deviceName].Count == 2 && LibGlobalSettings.Settings.AveragePeakForce)
                                        {
                                            ocSens2 = null;
                                            ocSens3 = null;
                                            ocSens4 = null;
                                        }
                                        else if (LiveCollection[deviceName].Count == 3)
                                        {
                                            ocSens2 = LiveCollection[deviceName][1];
                                            ocSens3 = LiveCollection[deviceName][2];
                                            ocSens4 = null;
                                        }
                                        else
                                        {
                                            ocSens2 = LiveCollection[deviceName][1];
                                            ocSens3 = LiveCollection[deviceName][2];
                                            ocSens4 = LiveCollection[deviceName][3];
                                        }

                                        if (Math.Abs(distance) > 2)
                                        {
                                            end++;
                                            ZoomUpdatePoints(firstSeries, ocSens2, ocSens3, ocSens4, deviceName, diffBPoints, i + 1 + j);
                                            pointAdded = dontInsert = true;
                                        }
                                        else if (Math.Abs(firstSeries[i + 1 + j].ForcePoint - diffBPoints).IsEqual(2) && diff == 4)
                                        {
                                            end++;
                                            ZoomUpdatePoints(firstSeries, ocSens2, ocSens3, ocSens4, deviceName, diffBPoints, i + 1 + j);
                                            pointAdded = dontInsert = true;
                                        }
                                        else if (Math.Abs(firstSeries[i + 1 + j].ForcePoint - diffBPoints).IsEqual(1) && diff == 3)
                                        {
                                            end++;
                                            ZoomUpdatePoints(firstSeries, ocSens2, ocSens3, ocSens4, deviceName, diffBPoints, i + 1 + j);
                                            pointAdded = dontInsert = true;
                                        }
                                        else if (firstSeries[i + 1 + j].ForcePoint.IsEqual(diffBPoints) && diff == 2)
                                        {
                                            end++;
                                            ZoomUpdatePoints(firstSeries, ocSens2, ocSens3, ocSens4, deviceName, diffBPoints - 1, i + 1 + j);
                                            pointAdded = dontInsert = true;
                                        }
                                        else
                                        {
                                            k++;
                                        }
                                    }
                                    else
                                    {
                                        k++;
                                    }
                                }
                                j++;
                            }
                        }
                        catch (Exception error)
                        {
                            App.Logger.WriteDebugLog("RepaintZoomChartDateTime", error, false);
                        }
                    }

                    return pointAdded;
                }

                // One task per device. PointAdd becomes true when any of them inserted a point.
                bool PointAdd = false;
                Task[] deviceTasks = new Task[FileListClass.FLC.InsoleDataDictionary.Count];
                var count = 0;
                foreach (var DeviceCollectionArray in FileListClass.FLC.InsoleDataDictionary)
                {
                    deviceTasks[count] = Task.Run(() =>
                    {

                        bool PointAdd1 = ZoomUpdatePlot(DeviceCollectionArray.Key);
                        if (!PointAdd) PointAdd = PointAdd1;
                    });

                    count++;
                }

                // The wait gives up after one second. Tasks still running keep changing their
                // collections, and PointAdded reflects only the result set so far.
                Task.WaitAll(deviceTasks, 1000);
                PointAdded = PointAdd;
                // Acceleration gaps are filled after the device tasks, on this thread.
                ZoomUpdateAcc(zoomPos, zoomFactor, IOSPlotEvent.None).Wait();
                // Each device's last collection is treated as its average collection and filled
                // with the final stride, which a device task may have raised to 4.
                if (LibGlobalSettings.Settings.AveragePeakForce)
                {
                    foreach (var name in LiveCollection.Keys)
                    {
                        var observableCollection = LiveCollection[name][LiveCollection[name].Count - 1];
                        ZoomAvePeakForce(
                            ref observableCollection,
                            name,
                            zoomPos,
                            zoomFactor,
                            ratio,
                            IOSPlotEvent.None);
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                Utilities.TrackError(e);
            }

            return true;
        }

        /// <summary>
        /// The zoom repaint used off iOS. It follows the same steps as the iOS version but rebuilds
        /// above 15000 points, aims at about 5000 points per visible window, leaves the tick
        /// interval alone, and runs the acceleration fill as one more task. All tasks are awaited
        /// with no time limit.
        /// </summary>
        public async Task<bool> RepaintZoomChartDateTime(double zoomPos, double zoomFactor)
        {
            try
            {
                if (FileListClass.FLC.InsoleDataDictionary.Keys.Count == 0) return true;
                // Item sources are detached during the batch, so the chart does not redraw on
                // every insert. They are reattached before BatchCommit, in finally.
                chart.BatchBegin();
                foreach (var deviceName in FileListClass.FLC.InsoleDataDictionary.Keys)
                {
                    if (!string.IsNullOrEmpty(deviceName) && LiveCollection.ContainsKey(deviceName) && lineSeries.ContainsKey(deviceName))
                    {
                        for (var i = 0; i < LiveCollection[deviceName].Count; i++)
                        {
                            lineSeries[deviceName][i].ItemsSource = null;
                        }
                    }
                }
                // Returns early when the longer list is null or empty.
                var collection = FileListClass.FLC.GetLongerDataList();
                if (collection != null && collection.Count > 0)
                {
                    var index = DependencyService.Get<IXFormToNativeValueChartTranslator>().PositionIndex();
                    if (index > 0 && index < collection.Count)
                        _ = collection[index].CurrentTime;
                    else
                    {
                        try
                        {
                            _ = collection[0].CurrentTime;
                        }
                        catch
                        {
                            // ignored
                        }
                    }
                }
                else return true;

                // Once either device's first collection has more than 15000 points, the
                // collections are replaced and rebuilt at the base stride.
                if (LiveCollection[FileListClass.FLC.InsoleDataDictionary.Keys.First()][0].Count > 15000 || LiveCollection[FileListClass.FLC.InsoleDataDictionary.Keys.Last()][0].Count > 15000)
                {
                    Clear();
                    ClearCash();
                    UpdatePlot(loadFile: true);
                }

                try
                {
                    // DateTimeAxis.AutoScrollingDelta property. 
                    if (chart.PrimaryAxis.AutoScrollingDelta != null)
                        chart.PrimaryAxis.AutoScrollingDelta = null;

                    if (((chart.PrimaryAxis as DateTimeAxis)).Maximum != null)
                        ((chart.PrimaryAxis as DateTimeAxis)).Maximum = null;


                }
                catch (Exception)
                {
                }

                // The stride aims at about 5000 visible points. 200000 samples at zoomFactor 0.1
                // give 4. The smaller device's value wins when the second device has data.
                var fp = zoomFactor * FileListClass.FLC.InsoleDataDictionary[FileListClass.FLC.InsoleDataDictionary.Keys.First()].Count / 5000;
                var pp = zoomFactor * FileListClass.FLC.InsoleDataDictionary[FileListClass.FLC.InsoleDataDictionary.Keys.Last()].Count / 5000;
                int ratio = Convert.ToInt32(fp);
                if (FileListClass.FLC.InsoleDataDictionary[FileListClass.FLC.InsoleDataDictionary.Keys.Last()].Count > 0)
                    ratio = Convert.ToInt32(fp < pp ? fp : pp);

                // Between 500000 and 1000000 samples under 5 * 3600 of MaxTime, zoomFactor above
                // 0.01 and up to 0.05 gives stride 4, and 0.01 or less gives 2.
                if ((FileListClass.FLC.MaxCount > 500 * 1000) && (FileListClass.FLC.MaxCount < 1000 * 1000) && (FileListClass.FLC.MaxTime < 5 * 3600))
                {
                    if ((zoomFactor <= 0.05) && (zoomFactor > 0.01)) ratio = 4;
                    if (zoomFactor <= 0.01) ratio = 2;
                }

                if ((FileListClass.FLC.MaxCount > 1000 * 1000) && (FileListClass.FLC.MaxCount < 100 * 1000 * 1000))
                {
                    if (zoomFactor <= 0.005) ratio = ratio / 2;
                    if (zoomFactor <= 0.001) ratio = ratio / 2;
                }

                // Keeps the k % ratio tests from dividing by zero.
                if (ratio == 0) ratio = 1;

                //Вычисление интервала отображения в масштабе
                var CurStartDt = DateTime.FromOADate(chart.PrimaryAxis.CoefficientToValue(0));
                var CurEndDt = DateTime.FromOADate(chart.PrimaryAxis.CoefficientToValue(1));
                var TimeDiff = CurEndDt - CurStartDt;
                if (TimeDiff.TotalSeconds < 10)
                {
                    ratio = 1;
                }

                // Fills one device's sensor gaps in the visible window. It shares ratio and
                // zoomPos with the enclosing method, so a raise to 4 here affects the other tasks
                // and the average pass below.
                void ZoomUpdatePlot(string deviceName)
                {
                    if (zoomPos < 0)
                        zoomPos = 0;

                    var dataList = FileListClass.FLC.InsoleDataDictionary[deviceName];
                    double startPnt = dataList.Count * zoomPos;
                    double endPnt = startPnt + dataList.Count * zoomFactor;
                    int startPoint = (int)(startPnt >= 0 ? startPnt : 0);
                    int endPoint = (int)endPnt < dataList.Count ? (int)endPnt : dataList.Count - 1;

                    var startDt = DateTime.FromOADate(chart.PrimaryAxis.CoefficientToValue(0));
                    var endDt = DateTime.FromOADate(chart.PrimaryAxis.CoefficientToValue(1));
                    var firstSeries = LiveCollection[deviceName][0];
                    // The window ends are found by point time against the axis edges at
                    // coefficients 0 and 1.
                    var prevPointx = firstSeries.IndexOf(firstSeries.LastOrDefault(item => item.TimeValueInt <= startDt));
                    var curPointx = firstSeries.IndexOf(firstSeries.LastOrDefault(item => item.TimeValueInt <= endDt));

                    try
                    {
                        if (startPoint > 0 && Math.Abs(endPoint + 1) < dataList.Count - 1
                            && dataList[startPoint - 1].CurrentTime - dataList[Math.Abs(endPoint + 1)].CurrentTime > 15
                            && ratio <= 2)
                        {
                            ratio = 4;
                        }
                    }
                    catch (Exception)
                    {
                        App.Logger.WriteDebugLog("Exception in RepaintZoomChartDateTime", false);
                    }

                    // Widens by one point on each side and turns a missing start into 0, so the
                    // gaps at the window edges are filled as well.
                    if (prevPointx > 0)
                        prevPointx--;
                    if (curPointx > 0)
                        curPointx++;
                    if (prevPointx == -1 && curPointx > 0)
                        prevPointx = 0;
                    if (curPointx > firstSeries.Count && firstSeries.Count > 0)
                        curPointx = firstSeries.Count - 1;

                    var start = prevPointx;
                    var end = curPointx;
                    if (dataList.Count == 0)
                        return;

                    // Gap walk as in the iOS version. This one also inserts when a candidate is
                    // one sample from the neighbour in a four-sample gap: with samples 100 and 104
                    // and ratio 1, candidate 102 goes in first, and then 103 is one from 104 and
                    // goes in too.
                    for (var i = start; i < end; i++)
                    {
                        try
                        {
                            if (i > firstSeries.Count - 2)
                                break;

                            var diff = Convert.ToInt32(firstSeries[i + 1].ForcePoint) - Convert.ToInt32(firstSeries[i].ForcePoint);
                            int j = 0;
                            for (int k = 1; k <= diff; k++)
                            {
                                bool dontInsert = false;
                                if (k % ratio != 0) continue;

                                while (!dontInsert && k < diff)
                                {
                                    var diffBPoints = Convert.ToInt32(firstSeries[i].ForcePoint + 1 + k);
                                    if (firstSeries[i].ForcePoint + 1 < firstSeries[i + 1].ForcePoint)
                                    {
                                        var distance = Convert.ToInt32(firstSeries[i + 1 + j].ForcePoint) - diffBPoints;
                                        ObservableCollection<SeriesClassModel> ocSens2, ocSens3, ocSens4;
                                        if (LiveCollection[deviceName].Count == 1 || LiveCollection[deviceName].Count == 2 && LibGlobalSettings.Settings.AveragePeakForce)
                                        {
                                            ocSens2 = null;
                                            ocSens3 = null;
                                            ocSens4 = null;
                                        }
                                        else if (LiveCollection[deviceName].Count == 3)
                                        {
                                            ocSens2 = LiveCollection[deviceName][1];
                                            ocSens3 = LiveCollection[deviceName][2];
                                            ocSens4 = null;
                                        }
                                        else
                                        {
                                            ocSens2 = LiveCollection[deviceName][1];
                                            ocSens3 = LiveCollection[deviceName][2];
                                            ocSens4 = LiveCollection[deviceName][3];
                                        }

                                        if (Math.Abs(distance) > 2)
                                        {
                                            end++;
                                            ZoomUpdatePoints(firstSeries, ocSens2, ocSens3, ocSens4, deviceName, diffBPoints, i + 1 + j);
                                            dontInsert = true;
                                        }
                                        else if (Math.Abs(firstSeries[i + 1 + j].ForcePoint - diffBPoints).IsEqual(2) && diff == 4)
                                        {
                                            end++;
                                            ZoomUpdatePoints(firstSeries, ocSens2, ocSens3, ocSens4, deviceName, diffBPoints, i + 1 + j);
                                            dontInsert = true;
                                        }
                                        else if (Math.Abs(firstSeries[i + 1 + j].ForcePoint - diffBPoints).IsEqual(1) && diff == 4)
                                        {
                                            end++;
                                            ZoomUpdatePoints(firstSeries, ocSens2, ocSens3, ocSens4, deviceName, diffBPoints, i + 1 + j);
                                            dontInsert = true;
                                        }
                                        else if (Math.Abs(firstSeries[i + 1 + j].ForcePoint - diffBPoints).IsEqual(1) && diff == 3)
                                        {
                                            end++;
                                            ZoomUpdatePoints(firstSeries, ocSens2, ocSens3, ocSens4, deviceName, diffBPoints, i + 1 + j);
                                            dontInsert = true;
                                        }
                                        else if (firstSeries[i + 1 + j].ForcePoint.IsEqual(diffBPoints) && diff == 2)
                                        {
                                            end++;
                                            ZoomUpdatePoints(firstSeries, ocSens2, ocSens3, ocSens4, deviceName, diffBPoints - 1, i + 1 + j);
                                            dontInsert = true;
                                        }
                                        else
                                        {
                                            k++;
                                        }
                                    }
                                    else
                                    {
                                        k++;
                                    }
                                }
                                j++;
                            }
                        }
                        catch (Exception error)
                        {
                            App.Logger.WriteDebugLog("RepaintZoomChartDateTime", error, false);
                        }
                    }
                }

                // One slot per device plus a final slot for the acceleration task.
                Task[] deviceCollectionTasks = new Task[FileListClass.FLC.InsoleDataDictionary.Count + 1];
                var taskCount = 0;
                foreach (var DeviceCollectionArray in FileListClass.FLC.InsoleDataDictionary)
                {
                    deviceCollectionTasks[taskCount] = Task.Run(() =>
                    {
                        ZoomUpdatePlot(DeviceCollectionArray.Key);
                    });
                    taskCount++;
                }

                deviceCollectionTasks[taskCount] = Task.Run(async () => { await ZoomUpdateAcc(zoomPos, zoomFactor); });
                // Waits for every device task and the acceleration task with no timeout, so the
                // average pass below sees finished sensor collections.
                Task.WaitAll(deviceCollectionTasks);
                if (LibGlobalSettings.Settings.AveragePeakForce)
                {
                    foreach (var name in LiveCollection.Keys)
                    {
                        var observableCollection = LiveCollection[name][LiveCollection[name].Count - 1];
                        ZoomAvePeakForce(
                            ref observableCollection,
                            name,
                            zoomPos,
                            zoomFactor,
                            ratio,
                            IOSPlotEvent.None);
                    }
                }
                return true;
            }
            catch (Exception error)
            {
                Utilities.TrackError(error);
            }
            finally
            {
                // Every path out, an early return or an error included, reattaches what was
                // detached and ends the batch, so the chart is not left blank and frozen.
                foreach (var deviceName in FileListClass.FLC.InsoleDataDictionary.Keys)
                {
                    if (!string.IsNullOrEmpty(deviceName) && LiveCollection.ContainsKey(deviceName) && lineSeries.ContainsKey(deviceName))
                    {
                        for (var i = 0; i < LiveCollection[deviceName].Count; i++)
                        {
                            lineSeries[deviceName][i].ItemsSource = LiveCollection[deviceName][i];

                        }
                    }
                }
                chart.BatchCommit();
            }

            return true;
        }

        /// <summary>
        /// Empties every collection in place and rebinds the device collections to their chart
        /// series. The acceleration collections are only emptied, keeping their instances and
        /// bindings.
        /// </summary>
        public void Clear()
        {
            ClearLineSeriesItemSources();

            foreach (var deviceCollectionArray in LiveCollection)
            {

                for (var i = 0; i < deviceCollectionArray.Value.Count; i++)
                {
                    deviceCollectionArray.Value[i].Clear();
                }
            }

            if (LiveCollection.Count > 0)
                foreach (var deviceName in lineSeries.Keys)
                {
                    if (!string.IsNullOrEmpty(deviceName) && LiveCollection.ContainsKey(deviceName))
                    {
                        for (var i = 0; i < LiveCollection[deviceName].Count; i++)
                        {
                            lineSeries[deviceName][i].ItemsSource = LiveCollection[deviceName][i];
                        }
                    }
                }

            LiveCollectionOx.Clear();
            LiveCollectionOy.Clear();
            LiveCollectionOz.Clear();
        }

        /// <summary>
        /// Detaches each device's chart series from its collections. Only devices present in both
        /// dictionaries are touched, and each needs at least as many chart series as collections.
        /// </summary>
        private void ClearLineSeriesItemSources()
        {
            if (LiveCollection.Count > 0)
                foreach (var deviceName in lineSeries.Keys)
                {
                    if (!string.IsNullOrEmpty(deviceName) && LiveCollection.ContainsKey(deviceName))
                    {
                        for (var i = 0; i < LiveCollection[deviceName].Count; i++)
                        {
                            lineSeries[deviceName][i].ItemsSource = null;
                        }
                    }
                }
        }

        /// <summary>
        /// Replaces every collection with a new instance instead of emptying it, then binds the new
        /// ones, so the chart must be rebound here or it would keep showing the old objects. Every
        /// device in FileListClass.FLC must have an entry in lineSeries, or the indexer throws.
        /// </summary>
        protected void ClearCash()
        {
            ClearLineSeriesItemSources();

            foreach (var deviceCollectionArray in LiveCollection)
            {
                for (var i = 0; i < deviceCollectionArray.Value.Count; i++)
                {
                    deviceCollectionArray.Value[i] = null;
                    deviceCollectionArray.Value[i] = new ObservableCollection<SeriesClassModel>();
                }
            }

            foreach (var deviceCollection in FileListClass.FLC.InsoleDataDictionary.Keys)
            {
                for (var i = 0; i < lineSeries[deviceCollection].Count; i++)
                    lineSeries[deviceCollection][i].ItemsSource = LiveCollection[deviceCollection][i];
            }

            // The acceleration collections are replaced and rebound only when acceleration is
            // enabled, which needs the three series from SetLRseries.
            if (LibGlobalSettings.Settings.Acceleration)
            {
                LiveCollectionOx = null;
                LiveCollectionOy = null;
                LiveCollectionOz = null;

                LiveCollectionOx = new ObservableCollection<SeriesClassModel>();
                LiveCollectionOy = new ObservableCollection<SeriesClassModel>();
                LiveCollectionOz = new ObservableCollection<SeriesClassModel>();

                seriesoX.ItemsSource = LiveCollectionOx;
                seriesoY.ItemsSource = LiveCollectionOy;
                seriesoZ.ItemsSource = LiveCollectionOz;
            }
        }

        /// <summary>
        /// Resets the real-time time high mark, so window wraps are measured from zero again.
        /// </summary>
        public void ClearDisplayTime()
        {
            DispalyTime = 0;
        }

        /// <summary>
        /// Appends the average for sample index to the device's last collection. It does nothing
        /// when averaging is off, the list is missing, the index is 0 or out of range, or no
        /// average exists. A pressure value is divided by TotalArea * 1000, and real-time points
        /// carry tag 0.
        /// </summary>
        public void AddAveragePeakForceRealTime(int index, string name)
        {
            if (!LibGlobalSettings.Settings.AveragePeakForce) return;

            var deviceDataList = FileListClass.FLC.GetDataList(name);
            if (deviceDataList == null) return;


            if (index <= 0 || index >= deviceDataList.Count)
                return;

            var time = deviceDataList[index].CurrentTime;
            double ave = deviceDataList.AvgPeakForce(index);
            if (LibGlobalSettings.Settings.IsPressurePresent)
            {
                ave /= (deviceDataList.Description.TotalArea * 1000);
            }

            if (ave != LibConsts.MyInfinity)
            {
                if (ave == 0)
                {
                    LiveCollection[name][LiveCollection[name].Count - 1].Add(new SeriesClassModel(time, 0, index, (byte)0));
                }
                else
                {
                    LiveCollection[name][LiveCollection[name].Count - 1].Add(new SeriesClassModel(time, (float)ave, index, (byte)0));
                }
            }
        }

        /// <summary>
        /// Detaching and then reattaching every device's collections makes the chart reread them
        /// all. Each device in FileListClass.FLC must be registered in both dictionaries.
        /// </summary>
        public void RefreshSeries()
        {
            foreach (var deviceName in FileListClass.FLC.InsoleDataDictionary.Keys)
            {
                for (var i = 0; i < LiveCollection[deviceName].Count; i++)
                {
                    lineSeries[deviceName][i].ItemsSource = null;
                }
            }

            foreach (var deviceName in FileListClass.FLC.InsoleDataDictionary.Keys)
            {
                for (var i = 0; i < LiveCollection[deviceName].Count; i++)
                {
                    lineSeries[deviceName][i].ItemsSource = LiveCollection[deviceName][i];
                }
            }
        }

        /// <summary>
        /// Appends samples that arrived since the last pass, under a chart batch. It then moves the
        /// axis window when the display time wraps and sets the resume positions a little back for
        /// the next pass. It returns false when stopped or when no device is loaded, and otherwise
        /// returns whether Stopped is still false at the end.
        /// </summary>
        public bool UpdatePlotRealTime()
        {
            // Adds one device's samples from lastPointCount to the current end, keeping only
            // indices divisible by DROPEDVALUE.
            void UpdateCollection(string deviceName, int lastPointCount)
            {

                if (!FileListClass.FLC.InsoleDataDictionary.ContainsKey(deviceName) || FileListClass.FLC.InsoleDataDictionary[deviceName].Count == 0)
                    return;

                var collection = FileListClass.FLC.InsoleDataDictionary[deviceName];
                for (int i = lastPointCount; i < collection.Count; i++)
                {
                    try
                    {
                        // The filter uses the absolute index, so a resume position of 4901 still
                        // plots 4902, 4904 and so on.
                        if (i % DROPEDVALUE != 0) continue;

                        // A sample older than the last plotted point is skipped. This drops most
                        // of the overlap replayed after the 100-sample rewind further down.
                        if (LiveCollection[deviceName][0].Count > 0 &&
                            i > 0 &&
                            LiveCollection[deviceName][0][LiveCollection[deviceName][0].Count - 1].TimeValueInt >
                            PlotV.JavaZeroTime.Add(collection[i].CurrentTimeTS))
                        {
                            continue;
                        }

                        LiveCollection[deviceName][0].Add(
                            new SeriesClassModel(collection[i].CurrentTime,
                                                      collection.GetValueForDisplay(i, 0),
                                                      i,
                                                      (byte)0));

                        if (collection.Description.SensorCount > 1)
                        {
                            LiveCollection[deviceName][1].Add(
                                new SeriesClassModel(collection[i].CurrentTime,
                                                          collection.GetValueForDisplay(i, 1), i, (byte)0));

                            LiveCollection[deviceName][2].Add(
                                new SeriesClassModel(collection[i].CurrentTime,
                                                          collection.GetValueForDisplay(i, 2), i, (byte)0));
                            if (!SeriesCollectionAreas[deviceName][1])
                            {
                                SeriesCollectionAreas[deviceName][1] = true;
                                SeriesCollectionAreas[deviceName][2] = true;
                            }
                            if (collection.Description.SensorCount == 3)
                            {
                                LiveCollection[deviceName][3].Add(
                                    new SeriesClassModel(collection[i].CurrentTime,
                                                              collection.GetValueForDisplay(i, 3), i, (byte)0));
                                if (!SeriesCollectionAreas[deviceName][3])
                                {
                                    SeriesCollectionAreas[deviceName][3] = true;
                                }
                            }
                        }

                        // Tracks the newest sample time seen, never letting DispalyTime decrease.
                        var ti = collection[collection.Count - 1].CurrentTime;
                        DispalyTime = DispalyTime > ti ? DispalyTime : ti;
                    }
                    catch (Exception e)
                    {
                        App.Logger.WriteDebugLog("updatePlotRealTime", e, false);
                    }
                }

                // Only the newest sample's average is added in each pass, under the same pressure
                // rule as UpdatePlot.
                if (LibGlobalSettings.Settings.AveragePeakForce)
                {
                    var avePressureOrForceShown = LibGlobalSettings.Settings.IsPressurePresent;
                    var haveTwoDevices = LiveCollection[deviceName].Count == 2;
                    var showAvePressureOrForceForFirstDevice = avePressureOrForceShown && haveTwoDevices;
                    if (!LibGlobalSettings.Settings.IsPressurePresent || showAvePressureOrForceForFirstDevice)
                    {
                        AddAveragePeakForceRealTime(FileListClass.FLC.InsoleDataDictionary[deviceName].Count - 1, deviceName);
                    }
                }
            }
            if (Stopped)
            {
                return false;
            }
            // A zero interval would break the modulo arithmetic below, so it is replaced by 10 and
            // written back to the settings.
            if (LibGlobalSettings.Settings.IntervalLength == 0) LibGlobalSettings.Settings.IntervalLength = 10;
            string firstDevice = FileListClass.FLC.InsoleDataDictionary.Keys.FirstOrDefault();
            string secondDevice = FileListClass.FLC.InsoleDataDictionary.Keys.LastOrDefault();
            if (firstDevice == null) return false;
            // Position inside the display window before this pass. With IntervalLength 10 and
            // DispalyTime 27.4, 27.4 % 10 = 7.4 gives 7, and an interval of 1 uses DispalyTime
            // directly. oldSensors does the same with a window 1000 times larger.
            var oldDisplayTime = (int)(LibGlobalSettings.Settings.IntervalLength != 1 ? DispalyTime % LibGlobalSettings.Settings.IntervalLength : DispalyTime);
            var oldSensors = (int)(LibGlobalSettings.Settings.IntervalLength != 1 ? DispalyTime % (LibGlobalSettings.Settings.IntervalLength * 1000) : DispalyTime);


            // Batching makes all appends redraw once. finally commits even when a device update
            // throws.
            chart.BatchBegin();
            try
            {
                foreach (var deviceName in FileListClass.FLC.InsoleDataDictionary.Keys)
                {
                    UpdateCollection(deviceName, realTimeUpdateForce[deviceName]);
                }
            }
            finally
            {
                chart.BatchCommit(); 
            }

            // When the position in the larger window goes backwards, a wrap, CollectCG is called
            // on the platform file worker.
            if (oldSensors > (int)(DispalyTime % (LibGlobalSettings.Settings.IntervalLength * 1000)))
            {
                DependencyService.Get<IFileWorker>().CollectCG();
            }
            // Passes the old window position so UpdateScale can detect a wrap of the
            // IntervalLength window.
            UpdateScale(oldDisplayTime);

            // Once the last device has more than 200 samples, every device resumes 100 samples
            // before its current count. 5000 samples means the next pass starts at 4900, and the
            // time check above skips the replayed ones.
            var backVal = FileListClass.FLC.InsoleDataDictionary[secondDevice].Count > 200;
            foreach (var deviceName in FileListClass.FLC.InsoleDataDictionary.Keys)
            {
                realTimeUpdateForce[deviceName] = FileListClass.FLC.InsoleDataDictionary[deviceName].Count;
                if (backVal)
                {
                    realTimeUpdateForce[deviceName] = realTimeUpdateForce[deviceName] - 100;
                }
            }

            if (LibGlobalSettings.Settings.Acceleration)
            {
                var a0Collection = FileListClass.FLC.AccValues;
                if (a0Collection != null)
                {
                    // The next pass restarts five values back once more than 50 exist. 300 values
                    // make it start at 295, where the existing check keeps already-plotted values
                    // from being added twice.
                    var accCount = a0Collection.Count;
                    if (realTimeUpdateAcceleration > -1)
                    {
                        for (int i = realTimeUpdateAcceleration; i < accCount; i++)
                        {
                            // Only even acceleration indices are plotted, and only those after the
                            // last plotted one, so the rewound samples are not added twice.
                            if (i % 2 == 0 && (LiveCollectionOx.Count == 0 || LiveCollectionOx[LiveCollectionOx.Count - 1].ForcePoint < i))
                            {
                                var a0Value = a0Collection[i];
                                LiveCollectionOx.Add(new SeriesClassModel(a0Value.time, Convert.ToSingle(a0Value.mAX), i, (byte)0));
                                LiveCollectionOy.Add(new SeriesClassModel(a0Value.time, Convert.ToSingle(a0Value.mAY), i, (byte)0));
                                LiveCollectionOz.Add(new SeriesClassModel(a0Value.time, Convert.ToSingle(a0Value.mAZ), i, (byte)0));
                            }
                        }
                    }
                    realTimeUpdateAcceleration = accCount;
                    if (realTimeUpdateAcceleration > 50)
                        realTimeUpdateAcceleration -= 5;
                }
            }

            return !Stopped;
        }

        /// <summary>
        /// Sets the real-time resume index of every registered device to the same value.
        /// </summary>
        public void SetLRPaintCount(int right)
        {
            foreach (var deviceName in FileListClass.FLC.InsoleDataDictionary.Keys)
            {
                if (!string.IsNullOrEmpty(deviceName) && realTimeUpdateForce.ContainsKey(deviceName))
                    realTimeUpdateForce[deviceName] = right;
            }
        }

        /// <summary>
        /// When the position inside the IntervalLength window has dropped since the last pass, for
        /// example from 9 to 0.3, the collections are replaced and the axis is set to a new window.
        /// The window starts at the measurement time and is IntervalLength seconds wide.
        /// </summary>
        internal void UpdateScale(int oldDisplayTime)
        {
            var displayTime = LibGlobalSettings.Settings.IntervalLength != 1
                ? DispalyTime % LibGlobalSettings.Settings.IntervalLength
                : DispalyTime;
            if (!(oldDisplayTime > displayTime)) return;

            var axis = chart.PrimaryAxis as DateTimeAxis;

            ClearCash();

            axis.Minimum = PlotV.JavaZeroTime.Add(FileListClass.FLC.GetMeasurementTime()); 
            #region Xamarin.Forms

            var minimum = axis.Minimum;
            // BaseUtcOffset is the local standard offset without daylight saving. Off iOS it is
            // subtracted from the window start.
            var diff = TimeZoneInfo.Local.BaseUtcOffset;
            if(!App.IsIOS)
            axis.Minimum = minimum - diff;

            #endregion


            // The window is exactly IntervalLength seconds long from its start.
            axis.Maximum = axis.Minimum.Value.AddSeconds(LibGlobalSettings.Settings.IntervalLength);
        }

        /// <summary>
        /// Inserts sample pointNumber at position insertIndex in collection 0, and in collections 1
        /// to 3 as the sensor count requires. When insertIndex equals the count it appends instead,
        /// and beyond the count it does nothing. The sensor collections must be aligned with
        /// collection 0, since they all use the same position. The average collection is left to
        /// InsertAVEPointsForDevice.
        /// </summary>
        public void InsertPointsForDevice(int pointNumber, int insertIndex, string deviceName)
        {
            // Returns for a non-empty name missing from FileListClass.FLC, or for any name missing
            // from LiveCollection.
            if ((!string.IsNullOrEmpty(deviceName) && !FileListClass.FLC.InsoleDataDictionary.ContainsKey(deviceName))
                || !LiveCollection.ContainsKey(deviceName))
                return;

            var m = FileListClass.FLC.InsoleDataDictionary[deviceName];
            // Returns when the device has fewer samples than pointNumber.
            if (m.Count < pointNumber)
            {
                return;
            }

            float time = m[pointNumber].CurrentTime;

            if (LiveCollection[deviceName][0].Count > insertIndex)
            {
                LiveCollection[deviceName][0].Insert(insertIndex,
                        new SeriesClassModel(time, m.GetValueForDisplay(pointNumber, 0),
                            pointNumber,
                            (byte)(AreaName.LeftS)));
                if (m.Description.SensorCount > 1)
                {
                    LiveCollection[deviceName][1].Insert(insertIndex,
                        new SeriesClassModel(
                            time,
                            m.GetValueForDisplay(pointNumber, 1),
                            pointNumber,
                            (byte)(AreaName.LeftSA1)));

                    LiveCollection[deviceName][2].Insert(insertIndex,
                        new SeriesClassModel(time,
                            m.GetValueForDisplay(pointNumber, 2),
                            pointNumber,
                            (byte)(AreaName.LeftSA2)));

                    if (m.Description.SensorCount == 3)
                    {
                        LiveCollection[deviceName][3].Insert(insertIndex,
                            new SeriesClassModel(time,
                                m.GetValueForDisplay(pointNumber, 3),
                                pointNumber,
                                (byte)(AreaName.LeftSA3)));
                    }
                }
            }
            else if (LiveCollection[deviceName][0].Count == insertIndex)
            {
                LiveCollection[deviceName][0].Add(
                        new SeriesClassModel(time, m.GetValueForDisplay(pointNumber, 0),
                            pointNumber,
                            (byte)(AreaName.LeftS)));
                if (m.Description.SensorCount > 1)
                {
                    LiveCollection[deviceName][1].Add(
                        new SeriesClassModel(time,
                            m.GetValueForDisplay(pointNumber, 1),
                            pointNumber,
                            (byte)(AreaName.LeftSA1)));

                    LiveCollection[deviceName][2].Add(
                        new SeriesClassModel(time,
                            m.GetValueForDisplay(pointNumber, 2),
                            pointNumber,
                            (byte)(AreaName.LeftSA2)));

                    if (m.Description.SensorCount == 3)
                    {
                        LiveCollection[deviceName][3].Add(
                            new SeriesClassModel(time,
                                m.GetValueForDisplay(pointNumber, 3), pointNumber, (byte)(AreaName.LeftSA3)));
                    }
                }
            }
        }


        /// <summary>
        /// Insert the average points for the device.
        /// </summary>
        /// <param name="pointNumber">Point number.</param>
        /// <param name="deviceName">Device name.</param>
        /// <param name="time">Time.</param>
        public void InsertAVEPointsForDevice(int pointNumber, string deviceName, float time)
        {
            // Places a point for sample pointNumber into the last collection by time, right after
            // the last point earlier than JavaZeroTime plus time seconds. With points at 1.0, 2.0
            // and 3.0 s and time 2.5, it goes in at position 2. Time 3.5 would land past the end,
            // so nothing is added; this method never appends.
            if ((!string.IsNullOrEmpty(deviceName) && !LiveCollection.ContainsKey(deviceName)))
            {
                return;
            }
            
            var liveData = LiveCollection[deviceName];
            if (liveData.Count == 0)
                return;

            var liveDataPoints = liveData[liveData.Count - 1];
            var pnt1 = liveDataPoints.LastOrDefault(t =>
                t.TimeValueInt < PlotV.JavaZeroTime.AddSeconds(time));

            // When no earlier point exists, IndexOf of the null result is -1, so the insert goes
            // to the front.
            var curPoint1 = liveDataPoints.IndexOf(pnt1) + 1;
            if (curPoint1 > liveDataPoints.Count -1)
                return;

            // The spot already holds this sample, so inserting again would duplicate it.
            if (liveDataPoints[curPoint1].ForcePoint == pointNumber)
            {
                return;
            }
            var dList = FileListClass.FLC.GetDataList(deviceName);
            if (dList == null)
                return;

            double ave = dList.AvgPeakForce(pointNumber);
            if (ave != LibConsts.MyInfinity)
            {
                // As in the rest of the average series, a pressure is shown as force per area.
                if (LibGlobalSettings.Settings.IsPressurePresent)
                {
                    ave /= (dList.Description.TotalArea * 1000);
                }
                if (ave == 0)
                {
                    liveDataPoints.Insert(curPoint1, new SeriesClassModel(time, 0, pointNumber, (byte)11));
                }
                else
                {
                    liveDataPoints.Insert(curPoint1, new SeriesClassModel(time, (float)ave, pointNumber, (byte)11));
                }
            }
        }

        /// <summary>
        /// Clears the dictionary.
        /// </summary>
        public void ClearDictionary()
        {
            // Forgets every registered device, so Init can register devices again from scratch.
            // lineSeries is kept on iOS.
            LiveCollection.Clear();
            realTimeUpdateForce.Clear();
            SeriesCollectionAreas.Clear();
            if (!App.IsIOS)
            {
                lineSeries.Clear();
            }
        }
    }
}
