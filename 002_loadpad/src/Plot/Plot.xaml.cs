/*
 * Hosts a chart control in a Xamarin.Forms view. It plots per-device force series and three
 * acceleration series against a date-time axis, and keeps zoom, scroll and trackballs in step with
 * a native chart helper obtained through DependencyService. The bound view model owns the point
 * collections; this view builds one FastLineSeries per collection, keys them by device name in
 * fastLineSeries, and hands that dictionary back to the view model in Init. Zoom input from chart
 * events or callers lands in ZoomPosChart and the axis, then goes through UpdateZoom, which asks
 * the view model to repaint and moves the native trackballs on the main thread. Static flags on
 * the main page (CutOption, ZoomAndMoveLock, LockUpdateIndicator) decide the cut mode and whether
 * the load indicator appears. A device must be added through Init or AddSeries before the methods
 * that index fastLineSeries by its name are used.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using loadpad.Helpers;
using loadpad.Interfaces;
using CommonLib.Classes;
using CommonLib.Classes.Mathematics;
using CommonLib.Interfaces;
using loadpad.Popup;

using Syncfusion.SfChart.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace loadpad.Plot
{
    public partial class PlotV : ContentView
    {
        /// <summary>
        /// Carries the two point indices forwarded through OnTrackBallOnChange; the attribute lets
        /// the delegate be marshalled as an unmanaged function pointer using the stdcall
        /// convention.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void TrackBallPosition(int pos, int num);
        public static double width;
        /// <summary>
        /// Base time of the x axis. Every constructor call overwrites this shared static for all
        /// instances, and ConfigurateBaseAxisValue reads it as the axis minimum.
        /// </summary>
        public static DateTime JavaZeroTime;
        /// <summary>
        /// Holds the array references the view model returned during construction; the public
        /// getters below expose the same arrays.
        /// </summary>
        private readonly int[] leftIndxDL;
        private readonly int[] rigthIndxDL;
        private readonly int[] accIndxDL;
        public int[] LeftIndxDL => leftIndxDL;
        public int[] RigthIndxDL => rigthIndxDL;
        public int[] AccIndxDL => accIndxDL;
        /// <summary>
        /// Set when CheckSeriesVisibility finds no visible series with data. A later pass that does
        /// find one uses the flag to reset the zoom factor to 1.
        /// </summary>
        private bool HideAllSeries;
        /// <summary>
        /// Per device name, the series in order: index 0 is the main series, then one series per
        /// zone, and, when average peak force is on, an "Ave" series last. Most methods index
        /// [deviceName][0] without checking, so the device must already be present.
        /// </summary>
        private readonly ConcurrentDictionary<string, ChartSeriesCollection> fastLineSeries = new ConcurrentDictionary<string, ChartSeriesCollection>();
        public string CutEnd;
        public string CutStart;
        private MainPageSecondTry mainPage;
        public float MaxValue;
        public static string CutTimeStart;
        public static string CutTimeEnd;
        private bool stopped;
        /// <summary>
        /// Taken from the chart's BindingContext, so the XAML must bind a ViewModel there; the
        /// constructor dereferences it at once.
        /// </summary>
        private readonly ViewModel VM;
        /// <summary>
        /// Builds the chart setup in this order: XAML components, y-axis range from settings, event
        /// wiring, acceleration colors, the native index subscription, and finally the initial
        /// acceleration visibility.
        /// </summary>
        public PlotV()
        {
            // The base time for the x axis differs by platform; ConfigurateBaseAxisValue later
            // turns it into the axis minimum.
            if (App.IsAndroid)
            {
                JavaZeroTime = new DateTime(1971, 1, 1, 0, 0, 0, 0);
            }
            else
            {
                JavaZeroTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            }
            InitializeComponent();
            Chart.MinimumHeightRequest = 10000;
            Chart.VerticalOptions = LayoutOptions.StartAndExpand;
            // The as-cast gives null when the binding context is not a ViewModel, and the next
            // line would then throw.
            VM = Chart.BindingContext as ViewModel;
            VM.chart = Chart;
            NumericalAxis numAxis = (NumericalAxis)Chart.SecondaryAxis;
            leftIndxDL = VM.LeftIndxDL;
            rigthIndxDL = VM.RigthIndxDL;
            accIndxDL = VM.AccIndxDL;

            // The y axis runs from 0 to MaxForce in about ten steps. MaxForce 153.4 gives a
            // maximum of 153 and an interval of 15; MaxForce 8 keeps a maximum of 8 with an
            // interval of 0.8.
            numAxis.Minimum = 0;
            numAxis.PlotOffset = 1;
            double MaximumValue = LibGlobalSettings.Settings.MaxForce;
            numAxis.Maximum = MaximumValue > 10 ? Math.Round(MaximumValue, 0) : MaximumValue;
            numAxis.Interval = MaximumValue > 10 ? Math.Round(MaximumValue / 10) : Math.Round(MaximumValue / 10, 1);

            Chart.SelectionChanged += SelectorChange;
            DateTimeAxis mainAxis = (DateTimeAxis)Chart.PrimaryAxis;
            // Sets the x axis minimum to the base time and the maximum IntervalLength seconds
            // later.
            ConfigurateBaseAxisValue();
            // ZoomStart suspends series notification and ZoomProp resumes it, so each gesture
            // brackets the redraw in one suspend/resume pair.
            Chart.ZoomEnd += ZoomProp;
            Chart.ZoomStart += ZoomStart;

            // Tick labels show hours, minutes, seconds and milliseconds, because zooming can
            // narrow the window to a few milliseconds.
            mainAxis.LabelStyle.LabelFormat = "HH:mm:ss:fff";

            Chart.Scroll += ScrollProp;
            Chart.ResetZoom += ResetZoomEV;
            Chart.MeasureInvalidated += CMeasureInvalidated;
            Chart.SelectionChanged += SelectionChanged;
            Chart.SelectionZoomStart += SelectionZoomStart;
            Chart.SelectionZoomEnd += SelectionZoomEnd;

            // Runs on every pinch step. The zoom factor is the fraction of the axis that is
            // visible, so a falling factor means zooming in.
            Chart.ZoomDelta += (obj, arg) =>
            {
                SfChart Cht = obj as SfChart;
                DateTimeAxis xxAxis = (DateTimeAxis)Cht.PrimaryAxis;
                // CoefficientToValue(0) and (1) return the axis values at the left and right edges
                // of the visible window, as OLE automation dates.
                DateTime From = DateTime.FromOADate(Cht.PrimaryAxis.CoefficientToValue(0));
                DateTime End = DateTime.FromOADate(Cht.PrimaryAxis.CoefficientToValue(1));
                TimeSpan Diff = End - From;
                // Refuses to zoom in further once fewer than 150 ms are visible. For example, a
                // 120 ms window with the factor going from 0.002 to 0.001 is cancelled.
                if (arg.CurrentZoomFactor < arg.PreviousZoomFactor && Diff < TimeSpan.FromMilliseconds(150))
                {
                    arg.Cancel = true;
                }
                // Zooming out turns zooming back on if UpdateZoom left it off.
                if (!ZoomBehevior.EnableZooming && arg.CurrentZoomFactor > arg.PreviousZoomFactor)
                {
                    ZoomBehevior.EnableZooming = true;
                }
                // The native trackball is hidden on each zoom step; later zoom and scroll handlers
                // redraw it.
                DependencyService.Get<IXFormToNativeValueChartTranslator>().TrackballHide();
            };

            Chart.BackgroundColor = Color.Transparent;
            Chart.Legend.IsVisible = false;
            // After a resize the native trackball is refreshed; any exception from the native call
            // is swallowed, so resizing continues regardless.
            Chart.SizeChanged += (o, arg) =>
            {
                try
                {
                    DependencyService.Get<IXFormToNativeValueChartTranslator>().UpdateTrackBallAfterOrientChange();
                }
                catch
                {
                }
            };
            SeriesAccOx.Color = GetAccelerationColor(AcceleratorAxes.accX);
            SeriesAccOy.Color = GetAccelerationColor(AcceleratorAxes.accY);
            SeriesAccOz.Color = GetAccelerationColor(AcceleratorAxes.accZ);

            // The native side sends "Index1" with two boxed ints. They are stored in PointInx and
            // forwarded to OnTrackBallOnChange; exceptions from subscribers are only logged. The
            // unboxing casts sit outside the try, so the payload must hold ints.
            MessagingCenter.Subscribe<IXFormToNativeValueChartTranslator, object[]>(this, "Index1",
                (page, indx1) =>
                {
                    PointInx[0] = (int)indx1[0];
                    PointInx[1] = (int)indx1[1];
                    try
                    {
                        OnTrackBallOnChange?.Invoke(PointInx[0], PointInx[1]);
                    }
                    catch (Exception)
                    {
                        App.Logger.WriteDebugLog($"Exception in PlotV", false);
                    }
                },
                null);

            // With fromFile false, the acceleration series start hidden unless the Acceleration
            // setting is on.
            SetAccVisibility(false, new bool[] { true, true, true });
        }

        public void PlotChangeUnits()
        {
            YaxisTitle.Text = LibGlobalSettings.Settings.DataNameWithUnits;
        }

        /// <summary>
        /// The page is also passed to the view model as its parent. LoadIndicator calls use it, and
        /// HideTb and SeriesAccelerationVisibility dereference it, so it must be set before those
        /// methods run.
        /// </summary>
        public MainPageSecondTry MainPage
        {
            get => mainPage;
            set
            {
                mainPage = value;
                if (VM != null)
                {
                    VM.parent = value;
                }
            }
        }
        /// <summary>
        /// Mirrors the flag into the view model so both sides read the same stop state.
        /// </summary>
        public bool Stopped
        {
            get => stopped;
            set
            {
                stopped = value;
                VM.Stopped = value;
            }
        }

        /// <summary>
        /// Factor 1 shows the whole axis and position 0 starts it at the axis origin, which
        /// restores the unzoomed view.
        /// </summary>
        public void RezetIOSZoom()
        {
            Chart.PrimaryAxis.ZoomFactor = 1;
            Chart.PrimaryAxis.ZoomPosition = 0;
        }

        /// <summary>
        /// Creates the series for a device once. An empty name or an already known device adds
        /// nothing, and true is returned in every case.
        /// </summary>
        public bool AddSeries(string deviceName, int sensorCount)
        {
            if (!string.IsNullOrEmpty(deviceName) && !fastLineSeries.ContainsKey(deviceName))
            {
                // A single-sensor device gets only series 0. Otherwise the loop makes sensorCount
                // + 1 series; for example, 3 sensors give 4 series bound to
                // LiveCollection[device][0..3].
                if (sensorCount == 1) sensorCount = 0;
                fastLineSeries.TryAdd(deviceName, new ChartSeriesCollection());
                for (var i = 0; i <= sensorCount; i++)
                {
                    // Each series binds to one of the view model's live collections, using
                    // TimeValueInt for x and ForceValue for y, so points appear as the view model
                    // fills those collections.
                    var fastLineSer = new FastLineSeries
                    {
                        ItemsSource = VM.LiveCollection[deviceName][i],
                        XBindingPath = "TimeValueInt",
                        YBindingPath = "ForceValue",
                        EnableDataPointSelection = true,
                        EnableAnimation = false,
                        EnableAntiAliasing = false,
                        Label = deviceName + " " + i,
                    };
                    Chart.Series.Add(fastLineSer);
                    fastLineSeries[deviceName].Add(fastLineSer);
                    // With average peak force on, the collection after the last sensor collection
                    // gets an extra series. Its label contains "Ave" after the device name, which
                    // is how RemoveAveSeries and AveSwitcher find it.
                    if (LibGlobalSettings.Settings.AveragePeakForce && i == sensorCount)
                    {
                        var fastLineSerPeak = new FastLineSeries
                        {
                            ItemsSource = VM.LiveCollection[deviceName][i + 1],
                            XBindingPath = "TimeValueInt",
                            YBindingPath = "ForceValue",
                            EnableDataPointSelection = false,
                            EnableAnimation = false,
                            EnableAntiAliasing = false,
                            Label = deviceName + "Ave " + i,
                        };
                        Chart.Series.Add(fastLineSerPeak);
                        fastLineSeries[deviceName].Add(fastLineSerPeak);
                    }
                }
            }
            return true;
        }

        public void ClearPlotSeries()
        {
            // The view model's clear below empties fastLineSeries too (it is the same dictionary),
            // so the series are made again: the old ones leave the chart.
            if (!App.IsIOS)
            {
                foreach (var series in fastLineSeries.Values.SelectMany(s => s))
                {
                    Chart.Series.Remove(series);
                }
            }

            VM.Clear();
            VM.ClearDictionary();

            // Puts the x axis back to minute ticks and the base time range used for live plotting.
            SetupXAxis();
        }
        /// <summary>
        /// The order matters. The view model must create LiveCollection for the device before
        /// AddSeries binds to it, and SetLRseries receives the finished dictionary and the
        /// acceleration series.
        /// </summary>
        public void Init(string deviceName, int sensorCount)
        {
            VM.Init(deviceName, sensorCount);
            AddSeries(deviceName, sensorCount);
            VM.SetLRseries(fastLineSeries, SeriesAccOx, SeriesAccOy, SeriesAccOz);
            if (App.IsIOS)
            {
                // On iOS, double-tap zoom is turned off once a device is initialised.
                if (ZoomBehevior.EnableDoubleTap)
                {
                    ZoomBehevior.EnableDoubleTap = false;
                }
            }
        }

        public event TrackBallPosition OnTrackBallOnChange;

        /// <summary>
        /// VM.AddAve runs first so the new last collection exists. The series binds to that
        /// collection, copies the main series color, and takes its label index from collection
        /// count minus 1; for example, 4 collections give "devAve 3". The repaint is queued on the
        /// main thread, and its Task is not awaited.
        /// </summary>
        public void AddAveSeries(string deviceName)
        {
            VM.AddAve(deviceName);
            if (!string.IsNullOrEmpty(deviceName) && fastLineSeries.ContainsKey(deviceName) && LibGlobalSettings.Settings.AveragePeakForce)
            {
                var fastLineSerPeak = new FastLineSeries
                {
                    ItemsSource = VM.LiveCollection[deviceName][VM.LiveCollection[deviceName].Count - 1],
                    XBindingPath = "TimeValueInt",
                    YBindingPath = "ForceValue",
                    EnableDataPointSelection = false,
                    EnableAntiAliasing = false,
                    Color = fastLineSeries[deviceName][0].Color,
                    Label = deviceName + "Ave " + (VM.LiveCollection[deviceName].Count - 1),
                };
                Chart.Series.Add(fastLineSerPeak);
                fastLineSeries[deviceName].Add(fastLineSerPeak);
            }
            Device.BeginInvokeOnMainThread(() =>
            {
                UpdatePlot();
            });
        }
        /// <summary>
        /// Drops a device's average data: the first series with "Ave" after the first character of
        /// its label is detached, and the device's last live collection is emptied and removed. The
        /// lookup throws for a device that has never been added.
        /// </summary>
        public void RemoveAveSeries(string deviceName)
        {
            var delSeries = fastLineSeries[deviceName].Where(x => x.Label.IndexOf("Ave") > 0);
            if (delSeries.Count() > 0)
            {
                var item = delSeries.First();
                if (item != null)
                {
                    // The last collection is emptied and its slot set to null. The Remove call
                    // then receives null and deletes the first null entry, which is that last slot
                    // as long as no earlier entry is null.
                    VM.LiveCollection[deviceName][VM.LiveCollection[deviceName].Count - 1].Clear();
                    VM.LiveCollection[deviceName][VM.LiveCollection[deviceName].Count - 1] = null;
                    VM.LiveCollection[deviceName].Remove(VM.LiveCollection[deviceName][VM.LiveCollection[deviceName].Count - 1]);
                    item.ItemsSource = null;
                    fastLineSeries[deviceName].Remove(item);
                    item = null;
                }
            }
        }

        /// <summary>
        /// Re-creates the average series by removing it and adding it again for the same device.
        /// </summary>
        public void RefreshAVESeriesIOS(string deviceName)
        {
            RemoveAveSeries(deviceName);
            AddAveSeries(deviceName);
        }

        /// <summary>
        /// Turns trackball info on or off for the first average series of each device; devices
        /// without one are skipped.
        /// </summary>
        public void AveSwitcher(bool switchAve)
        {
            foreach (var fastLineSeriesChartSeries in fastLineSeries.Values)
            {
                var delSeries = fastLineSeriesChartSeries.Where(x => x.Label.IndexOf("Ave") > 0);
                if (delSeries.Count() > 0)
                {
                    (delSeries.First() as CartesianSeries).ShowTrackballInfo = switchAve;
                }
            }
        }

        /// <summary>
        /// Start of the visible window as a fraction of the axis, 0 to 1 - factor. Scroll, zoom and
        /// reset handlers keep it current, and UpdateZoom passes it to the view model repaint.
        /// </summary>
        public double ZoomPosChart { get; set; }

        /// <summary>
        /// An axis shows only when loading from a file or the Acceleration setting allows it and
        /// its own toggle is on. The array needs at least three entries, in X, Y, Z order.
        /// </summary>
        public void SetAccVisibility(bool fromFile, bool[] isAccelerationToggled)
        {
            var isEnabled = fromFile || LibGlobalSettings.Settings.Acceleration;
            SeriesAccOx.IsVisible = isEnabled && isAccelerationToggled[0];
            SeriesAccOy.IsVisible = isEnabled && isAccelerationToggled[1];
            SeriesAccOz.IsVisible = isEnabled && isAccelerationToggled[2];
        }

        /// <summary>
        /// Waits 100 ms before switching the native trackball's statistics display. Because the
        /// method is async void, callers cannot await it or observe its exceptions.
        /// </summary>
        public async void UseStatisticInTrackBall(bool useStatistic)
        {
            await Task.Delay(100);
            DependencyService.Get<IXFormToNativeValueChartTranslator>().UseStatisticTrackBall(useStatistic);
        }

        public void SelectionZoomEnd(object sender, ChartSelectionZoomEventArgs arg)
        {
        }


        /// <summary>
        /// Moves the main trackball to a time and shifts the window so the trackball lands near 45%
        /// of its width. The first view model call is not awaited; the queued main-thread block
        /// awaits a second call, applies the position again outside iOS, and refreshes the
        /// trackball layout. The finally block can hide the indicator before the queued block runs.
        /// </summary>
        public async Task SetTrackBallFromTime(double Time, bool CutOption = false, bool TbUpdate = false)
        {
            await LoadIndicator.Show(mainPage, "");
            try
            {
                VM.SetTrackBallFromTime(Time, false, true);
                ChartAxis axis = Chart.PrimaryAxis;
                DependencyService.Get<IXFormToNativeValueChartTranslator>().setZoomPosition();
                double CurrZoom = GetZoomFactor();
                double trackBallPosition = DependencyService.Get<IXFormToNativeValueChartTranslator>().setZoomPosition();
                if (CurrZoom > 1)
                {
                    CurrZoom = 1;
                }
                // trackBallPosition is the native relative trackball position; the shift is scaled by the
                // zoom factor capped at 1. For example, trackball at 0.75 with factor 0.2 adds
                // (0.75 - 0.45) * 0.2 = 0.06 to the position.
                ZoomPosChart = Math.Clamp(ZoomPosChart + (trackBallPosition - (0.45)) * CurrZoom, 0, 1 - CurrZoom);
                // In cut mode the window is not moved, although ZoomPosChart still keeps the new
                // value.
                if (!CutOption)
                {
                    SetZoomPosition(ZoomPosChart);
                }

                Device.BeginInvokeOnMainThread(async () =>
                {
                    await VM.SetTrackBallFromTime(Time, false, false);
                    if (!App.IsIOS)
                    {
                        if (!CutOption)
                        {
                            SetZoomPosition(ZoomPosChart);
                        }
                        await Task.Yield();
                    }
                    TrackballLayoutUpdate();
                    await Task.Yield();
                    await Task.Delay(1500);
                });
            }
            finally
            {
                await LoadIndicator.Hide();
            }
        }

        /// <summary>
        /// Moves the second trackball to a time. Only on Android does the queued block await the
        /// view model again and refresh the layout and the native second trackball.
        /// </summary>
        public async void SetSecondTrackBallFromTime(double Time)
        {
            await LoadIndicator.Show(mainPage, "");
            try
            {
                VM.SetTrackBallFromTime(Time, true, false);
                Device.BeginInvokeOnMainThread(async () =>
                {
                    if (App.IsAndroid)
                    {
                        await VM.SetTrackBallFromTime(Time, true, false);
                        await Task.Yield();
                        TrackballLayoutUpdate();
                        await Task.Yield();
                        DependencyService.Get<IXFormToNativeValueChartTranslator>().UpdateSecondTrackBall();
                    }
                });
            }
            finally
            {
                await LoadIndicator.Hide();
            }
        }
        /// <summary>
        /// The left and right index arrays come from the native trackballs in Cut; the view model
        /// trims the data between them.
        /// </summary>
        public void CutPlot(int[] Lt, int[] Rt)
        {
            VM.CutPlot(Lt, Rt);
        }

        /// <summary>
        /// Records the zoom position when the sender is a NumericalAxis; any other sender is
        /// ignored.
        /// </summary>
        public void ActualRangeChanged(object sender)
        {
            {
                NumericalAxis axis = sender as NumericalAxis;
                if (axis != null)
                {
                    ZoomPosChart = axis.ZoomPosition;
                }
            }
        }
        /// <summary>
        /// Handles the end of a zoom gesture. A zero position does not overwrite ZoomPosChart,
        /// notifications suspended in ZoomStart are resumed, and UpdateZoom repaints.
        /// </summary>
        public void ZoomProp(object sender, ChartZoomEventArgs arg)
        {
            if (MathHelper.IsNotZero(arg.CurrentZoomPosition))
            {
                ZoomPosChart = arg.CurrentZoomPosition;
            }
            SfChart Cht = (SfChart)sender;
            DateTimeAxis xxAxis = (DateTimeAxis)Cht.PrimaryAxis;
            DateTime From = DateTime.FromOADate(Cht.PrimaryAxis.CoefficientToValue(0));
            DateTime End = DateTime.FromOADate(Cht.PrimaryAxis.CoefficientToValue(1));
            TimeSpan Diff = End - From;

            Chart.ResumeSeriesNotification();
            UpdateZoom();
            // A window under 70 ms is widened by adding the current factor to the axis factor; for
            // example, 0.001 becomes 0.002, which doubles the visible span.
            if (Diff < TimeSpan.FromMilliseconds(70))
            {
                Cht.PrimaryAxis.ZoomFactor += arg.CurrentZoomFactor;
            }
        }


        /// <summary>
        /// Repaints the visible window and returns at once if no file is loaded. Zooming is
        /// disabled while it runs; the view model repaints for ZoomPosChart and the current factor,
        /// and the main-thread block then applies cut mode and moves the native trackballs inside
        /// one chart batch. The finally block turns zooming back on.
        /// </summary>
        public async void UpdateZoom(bool isMove = false)
        {
            if (FileListClass.FLC.IsEmpty)
            {
                return;
            }
            ZoomBehevior.EnableZooming = false;
            Chart.ResumeSeriesNotification();
            var ready = false;
            // The factor is saved so that iOS can restore it after the pinned minimum and maximum
            // are released in the finally block.
            var iosZoom = Chart.PrimaryAxis.ZoomFactor;

            // LockUpdateIndicator suppresses both the show here and the hide in the finally block.
            if (!MainPageSecondTry.LockUpdateIndicator)
            {
                await LoadIndicator.Show(mainPage, "");
            }
            try
            {
                if (!App.IsIOS)
                {
                    ready = await VM.RepaintZoomChartDateTime(ZoomPosChart, Chart.PrimaryAxis.ZoomFactor);
                }
                else
                {
                    // On iOS the axis minimum and maximum are pinned to the visible edges read
                    // right after the repaint. The finally block clears them after 500 ms and
                    // re-applies the saved factor and ZoomPosChart.
                    ready = await VM.RepaintZoomChartDateTime(ZoomPosChart, Chart.PrimaryAxis.ZoomFactor);
                    var IsMinusZoom = 1;
                    var minVal = DateTime.FromOADate(Chart.PrimaryAxis.CoefficientToValue(0));
                    var maxVal = DateTime.FromOADate(Chart.PrimaryAxis.CoefficientToValue(1));
                    if (IsMinusZoom != 0)
                    {
                        ((DateTimeAxis)Chart.PrimaryAxis).Minimum = minVal;
                        ((DateTimeAxis)Chart.PrimaryAxis).Maximum = maxVal;
                    }
                }
                MainPageSecondTry.ZoomAndMoveLock = false;
                Device.BeginInvokeOnMainThread(async () =>
                {
                    Chart.BatchBegin();
                    while (!ready)
                    {
                        await Task.Delay(50);
                    }
                    if (MainPageSecondTry.CutOption)
                    {
                        DependencyService.Get<IXFormToNativeValueChartTranslator>().UseCut();
                    }
                    var zoomFactor = Chart.PrimaryAxis.ZoomFactor;
                    // Android moves the native trackball at once. iOS does it only when the factor
                    // is at most 1, and queues it once more on the main thread.
                    if (!App.IsIOS)
                    {
                        DependencyService.Get<IXFormToNativeValueChartTranslator>().UpdateTrackBallAfterZoomingChange(Chart.PrimaryAxis.ZoomPosition, zoomFactor);
                    }
                    else if (zoomFactor <= 1 && App.IsIOS)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            DependencyService.Get<IXFormToNativeValueChartTranslator>().UpdateTrackBallAfterZoomingChange(Chart.PrimaryAxis.ZoomPosition, Chart.PrimaryAxis.ZoomFactor);
                        });
                    }

                    Chart.BatchCommit();
                    MainPageSecondTry.ZoomAndMoveLock = false;
                });
            }
            finally
            {
                if (!MainPageSecondTry.LockUpdateIndicator)
                {
                    if (App.IsIOS)
                    {
                        await Task.Yield();
                        // Waits before releasing the pinned axis range, then restores the zoom and
                        // the native trackball.
                        await Task.Delay(500);
                        ((DateTimeAxis)Chart.PrimaryAxis).Minimum = null;
                        ((DateTimeAxis)Chart.PrimaryAxis).Maximum = null;
                        if (App.IsIOS)
                        {
                            // AutoScrollingDelta is cleared; if assigning null throws, 0 is
                            // assigned instead.
                            try
                            {
                                ((DateTimeAxis)Chart.PrimaryAxis).AutoScrollingDelta = null;
                            }
                            catch (Exception)
                            {
                                ((DateTimeAxis)Chart.PrimaryAxis).AutoScrollingDelta = 0;
                            }
                        }

                        Chart.PrimaryAxis.ZoomFactor = iosZoom;
                        Chart.PrimaryAxis.ZoomPosition = ZoomPosChart;
                        await Task.Yield();
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            DependencyService.Get<IXFormToNativeValueChartTranslator>().UpdateTrackBallAfterZoomingChange(Chart.PrimaryAxis.ZoomPosition, Chart.PrimaryAxis.ZoomFactor);
                        });

                    }
                    await LoadIndicator.Hide();
                }
                ZoomBehevior.EnableZooming = true;
            }
        }


        /// <summary>
        /// Pushes the current axis position and factor to the native chart helper on the main
        /// thread, without repainting the series.
        /// </summary>
        public void ZoomAndScaleNativeUpdate()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                DependencyService.Get<IXFormToNativeValueChartTranslator>().UpdatePosAndScaleAfterPropertiChanged(Chart.PrimaryAxis.ZoomPosition, Chart.PrimaryAxis.ZoomFactor);
            });
        }

        /// <summary>
        /// Like UpdateZoom but without asking the view model to repaint; only the native trackball
        /// follows the axis, inside one chart batch.
        /// </summary>
        public async void UpdateZoomForTrackBallscroll()
        {
            await LoadIndicator.Show(mainPage, "");
            try
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    Chart.BatchBegin();
                    DependencyService.Get<IXFormToNativeValueChartTranslator>().UpdateTrackBallAfterZoomingChange(Chart.PrimaryAxis.ZoomPosition, Chart.PrimaryAxis.ZoomFactor);
                    Chart.BatchCommit();
                    MainPageSecondTry.ZoomAndMoveLock = false;
                });
            }
            finally
            {
                await LoadIndicator.Hide();
            }
        }

        public void HideTb()
        {
            // The trackball is hidden only once the main page reports that it was added; MainPage
            // must be set.
            if (MainPage.TrackballAdded)
            {
                DependencyService.Get<IXFormToNativeValueChartTranslator>().TrackballHide();
            }

        }
        /// <summary>
        /// Toggles cut mode. Outside cut mode it shows the cut and main trackballs, refreshes the
        /// layout on Android, enters cut mode and returns false. Inside cut mode it only clears the
        /// flag and returns true, without hiding any trackball.
        /// </summary>
        public bool ShowTb2()
        {
            if (!MainPageSecondTry.CutOption)
            {
                DependencyService.Get<IXFormToNativeValueChartTranslator>().TrackballCutShow();
                DependencyService.Get<IXFormToNativeValueChartTranslator>().TrackballShow();
                if (App.IsAndroid)
                {
                    DependencyService.Get<IXFormToNativeValueChartTranslator>().TrackballLayoutUpdate();
                }
                MainPageSecondTry.CutOption = true;
                return false;
            }
            else
            {
                MainPageSecondTry.CutOption = false;
                return true;
            }
        }
        /// <summary>
        /// Reads the left and right index arrays from the native trackballs, and uses them to cut
        /// the plot only when useCut is set. Any exception, including one from the native calls,
        /// makes the method return false.
        /// </summary>
        public bool Cut(bool useCut)
        {
            try
            {
                int[] LeftArg = DependencyService.Get<IXFormToNativeValueChartTranslator>().GetLeft();
                int[] RightArg = DependencyService.Get<IXFormToNativeValueChartTranslator>().GetRight();
                Task.Delay(10);

                if (useCut)
                {
                    CutPlot(LeftArg, RightArg);
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Hides the main and cut trackballs but leaves CutOption unchanged, unlike HideTb2, which
        /// also clears it.
        /// </summary>
        public void DisableCut()
        {
            if (!App.IsIOS)
            {
                DependencyService.Get<IXFormToNativeValueChartTranslator>().TrackballLayoutUpdate();
            }
            DependencyService.Get<IXFormToNativeValueChartTranslator>().TrackballHide();
            DependencyService.Get<IXFormToNativeValueChartTranslator>().TrackballCutHide();
        }

        public void HideTb2()
        {
            DependencyService.Get<IXFormToNativeValueChartTranslator>().TrackballHide();
            DependencyService.Get<IXFormToNativeValueChartTranslator>().TrackballCutHide();
            MainPageSecondTry.CutOption = false;
        }

        /// <summary>
        /// Stores one pair of formatted cut times in the statics CutTimeStart and CutTimeEnd. It
        /// returns "period-&lt;start&gt;-&lt;end&gt;" built from the other pair of view model
        /// getters.
        /// </summary>
        public string GetCutPeriond()
        {
            CutTimeStart = VM.GetSFCutTime();
            CutTimeEnd = VM.GetEFCutTime();
            return "period-" + VM.GetSCutTime() + "-" + VM.GetECutTime();
        }

        /// <summary>
        /// Suspends series notification for the gesture; ZoomProp resumes it when the zoom ends.
        /// </summary>
        public void ZoomStart(object sender, ChartZoomStartEventArgs arg)
        {
            Chart.SuspendSeriesNotification();
        }

        public void SelectionZoomStart(object sender, ChartSelectionZoomEventArgs arg)
        {
        }
        /// <summary>
        /// Keeps ZoomPosChart at the scrolled position and makes the native trackball follow the
        /// axis.
        /// </summary>
        public void ScrollProp(object sender, ChartScrollEventArgs arg)
        {
            ZoomPosChart = arg.ZoomPosition;
            DependencyService.Get<IXFormToNativeValueChartTranslator>().UpdateTrackBallAfterZoomingChange(Chart.PrimaryAxis.ZoomPosition, Chart.PrimaryAxis.ZoomFactor);
        }

        public void SelectionChanged(object sender, ChartSelectionEventArgs arg)
        {
        }

        public void CMeasureInvalidated(object sender, EventArgs ev)
        {
        }

        /// <summary>
        /// Keeps the position that was in effect before the reset.
        /// </summary>
        public void ResetZoomEV(object sender, ChartResetZoomEventArgs arg)
        {
            ZoomPosChart = arg.PreviousZoomPosition;
        }

        /// <summary>
        /// Restores emphasis: series 0 of each device gets opacity 0.8 and width 3, and every later
        /// series gets 0.6 and 1.5. MakeInvisible fades them all to 0.05.
        /// </summary>
        public void MakeVisible(bool fromFile = false)
        {
            if (PdoDataset.PD.PdoDeviceDescriptions != null)
            {
                foreach (var description in PdoDataset.PD.PdoDeviceDescriptions)
                {
                    // Once any device has series, each described device is looked up directly, so
                    // a description whose name has no series throws KeyNotFoundException.
                    if (fastLineSeries.Count > 0)
                    {
                        var deviceName = description.DeviceName;
                        if (!string.IsNullOrEmpty(deviceName))
                        {
                            fastLineSeries[deviceName][0].Opacity = 0.8;
                            fastLineSeries[deviceName][0].StrokeWidth = 3;
                            for (var i = 1; i < fastLineSeries[deviceName].Count; i++)
                            {
                                fastLineSeries[deviceName][i].Opacity = 0.6;
                                fastLineSeries[deviceName][i].StrokeWidth = 1.5;
                            }
                        }
                    }
                }
            }
            // Shows all three acceleration axes when loading from a file or when the setting is
            // on, ignoring the per-axis toggles that SetAccVisibility uses.
            SeriesAccOx.IsVisible = fromFile || LibGlobalSettings.Settings.Acceleration;
            SeriesAccOx.Opacity = 0.5;
            SeriesAccOy.IsVisible = fromFile || LibGlobalSettings.Settings.Acceleration;
            SeriesAccOy.Opacity = 0.5;
            SeriesAccOz.IsVisible = fromFile || LibGlobalSettings.Settings.Acceleration;
            SeriesAccOz.Opacity = 0.5;

        }

        /// <summary>
        /// Fades every device series to opacity 0.05 and width 1. Acceleration visibility here
        /// follows only the Acceleration setting.
        /// </summary>
        public void MakeInvisible()
        {
            if (PdoDataset.PD.PdoDeviceDescriptions != null)
            {
                foreach (var description in PdoDataset.PD.PdoDeviceDescriptions)
                {
                    if (fastLineSeries.Count > 0)
                    {
                        var deviceName = description.DeviceName;
                        if (!string.IsNullOrEmpty(deviceName))
                        {
                            fastLineSeries[deviceName][0].Opacity = 0.05;
                            fastLineSeries[deviceName][0].StrokeWidth = 1;
                            for (var i = 1; i < fastLineSeries[deviceName].Count; i++)
                            {
                                fastLineSeries[deviceName][i].Opacity = 0.05;
                                fastLineSeries[deviceName][i].StrokeWidth = 1;
                            }
                        }
                    }
                }
            }
            SeriesAccOx.IsVisible = LibGlobalSettings.Settings.Acceleration;
            SeriesAccOx.Opacity = 0.05;
            SeriesAccOy.IsVisible = LibGlobalSettings.Settings.Acceleration;
            SeriesAccOy.Opacity = 0.05;
            SeriesAccOz.IsVisible = LibGlobalSettings.Settings.Acceleration;
            SeriesAccOz.Opacity = 0.05;

        }
        /// <summary>
        /// Sets the zoom factor, and also the position unless the position is the -0.1 sentinel
        /// (compared within 0.0004), then repaints through UpdateZoom. For example, UpdatePlot
        /// calls Zoomingf(1, 0) to show the whole range from the start. Any exception while
        /// clearing AutoScrollingDelta is swallowed.
        /// </summary>
        public async void Zoomingf(double scalef, double position = -0.1)
        {
            var Ca = (DateTimeAxis)Chart.PrimaryAxis;
            try
            {
                if (App.IsIOS)
                {
                    await Task.Yield();
                }

                if (Ca.AutoScrollingDelta != null)
                    Ca.AutoScrollingDelta = null;

            }
            catch
            {

            }
            Ca.ZoomFactor = scalef;
            if (MathHelper.IsNotEqual(position, -0.1, 0.0004))
            {
                ZoomPosChart = position;
                Ca.ZoomPosition = position;
            }
            UpdateZoom();

        }

        /// <summary>
        /// Zooms to scalef around the current trackball. It hides the trackballs, reads the
        /// trackball's fraction of the visible window from the native side, maps that fraction onto
        /// the whole axis, and places the new window around it.
        /// </summary>
        public void ZoomingAdd(double scalef, double position = -0.1, bool updateplot = false, bool IOSMinus = false)
        {
            Chart.SuspendSeriesNotification();
            var Ca = (DateTimeAxis)Chart.PrimaryAxis;
            IXFormToNativeValueChartTranslator translator = DependencyService.Get<IXFormToNativeValueChartTranslator>();
            translator.TrackballHide();
            if (MainPageSecondTry.CutOption)
            {
                translator.TrackballCutHide();
            }
            double trackBallPosition = translator.setZoomPosition();

            // Keeps the old window inside the axis: position 0.9 with factor 0.2 becomes 0.8.
            if (Ca.ZoomPosition + Ca.ZoomFactor > 1)
            {
                Ca.ZoomPosition = 1 - Ca.ZoomFactor;
            }

            double zPos = 0;
            translator.getTime();

            ZoomBehevior.EnableZooming = false;
            // Maps the trackball from window fraction to axis fraction. For example, position 0.3,
            // factor 0.5 and trackball 0.4 give 0.3 + 0.4 * 0.5 = 0.5; at factor 1 the trackball
            // fraction is used as it stands.
            zPos = (Ca.ZoomFactor == 1) ? trackBallPosition : (Ca.ZoomPosition > 0 ? Ca.ZoomPosition : 0) + trackBallPosition * Ca.ZoomFactor;
            zPos = ((zPos - Ca.ZoomFactor) > 1) ? 1 - scalef : zPos;
            // The new window starts 0.45 of its width before the trackball, e.g. zPos 0.5 and
            // scalef 0.2 give 0.41, and stays within the data; if that cannot be computed, the
            // given position, possibly the -0.1 sentinel, is kept.
            position = Convert.ToDouble((zPos > 0 && zPos - (0.45) * scalef < 1) ? Math.Max(0, Math.Min(zPos - (0.45) * scalef, 1 - scalef)) : position);
            Ca.ZoomFactor = scalef;
            // A negative factor becomes 0.05 and anything above 1 becomes 1; exactly 0 passes
            // unchanged.
            if (Ca.ZoomFactor < 0)
            {
                Ca.ZoomFactor = 0.05;
            }
            if (Ca.ZoomFactor > 1)
            {
                Ca.ZoomFactor = 1;
            }
            if (MathHelper.IsNotEqual(position, -0.1, 0.0004))
            {
                Ca.ZoomPosition = ZoomPosChart = position;
            }
            DateTime From = DateTime.FromOADate(Chart.PrimaryAxis.CoefficientToValue(0));
            DateTime End = DateTime.FromOADate(Chart.PrimaryAxis.CoefficientToValue(1));
            // A window wider than 3 s always repaints through UpdateZoom, whatever updateplot
            // says, unless IOSMinus is set. Otherwise only the native trackball is moved and
            // zooming is turned back on.
            if ((End - From).TotalSeconds > 3)
            {
                updateplot = false;
            }

            if (!updateplot && !IOSMinus)
            {
                UpdateZoom();
            }
            else
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    DependencyService.Get<IXFormToNativeValueChartTranslator>().UpdateTrackBallAfterZoomingChange(Ca.ZoomPosition, Ca.ZoomFactor);
                    ZoomBehevior.EnableZooming = true;
                    MainPageSecondTry.ZoomAndMoveLock = false;
                });
            }
        }

        public double GetZoomFactor()
        {
            var Ca = (DateTimeAxis)Chart.PrimaryAxis;
            return Ca.ZoomFactor;
        }
        /// <summary>
        /// Returns the stored position, which can differ from the axis value until the next handler
        /// updates it.
        /// </summary>
        public double GetZoomPosition()
        {
            return (ZoomPosChart);
        }

        public void SelectorChange(object sender, ChartSelectionEventArgs arg)
        {
        }

        /// <summary>
        /// Sets both the stored and the axis position, invalidates the native chart and repaints.
        /// It returns the axis position read back after the assignment.
        /// </summary>
        public double SetZoomPosition(double zoomPos)
        {
            var Ca = (DateTimeAxis)Chart.PrimaryAxis;
            ZoomPosChart = zoomPos;
            Ca.ZoomPosition = zoomPos;
            DependencyService.Get<IXFormToNativeValueChartTranslator>().InvalidateChart();
            UpdateZoom();
            return Ca.ZoomPosition;
        }
        /// <summary>
        /// Same as SetZoomPosition, except that only the native trackball is moved and the series
        /// are not repainted.
        /// </summary>
        public double SetZoomPositionScroll(double zoomPos)
        {
            var Ca = (DateTimeAxis)Chart.PrimaryAxis;
            ZoomPosChart = zoomPos;
            Ca.ZoomPosition = zoomPos;
            DependencyService.Get<IXFormToNativeValueChartTranslator>().InvalidateChart();
            UpdateZoomForTrackBallscroll();
            return Ca.ZoomPosition;
        }
        public void RefreshSeries()
        {
            VM.RefreshSeries();
        }

        /// <summary>
        /// Prepares live plotting: statistics are reset, the x axis is set to minutes, zoom is
        /// turned off and the trackballs are hidden. DROPEDVALUE comes from the first connected
        /// device's stored scan period: 10 or less gives 4, more or unknown gives 2.
        /// </summary>
        public async void StartPainting()
        {
            VM.InitStatistic();
            SetupXAxis();
            if (IsZoomMode)
            {
                ZoomBehevior.EnableZooming = false;
                IsZoomMode = false;
            }
            SetTrackballVis(false);

            Task.Delay(200);
            if (MainPageSecondTry.ConnectedDevices.Count > 0)
            {
                int? curDelay = MainPageSecondTry.ConnectedDevices.First()?.StoredScanPeriod;
                if (curDelay <= 10)
                {
                    VM.DROPEDVALUE = 4;
                }
                else
                {
                    VM.DROPEDVALUE = 2;
                }
            }
            else
            {
                VM.DROPEDVALUE = 2;
            }
            VM.ClearDisplayTime();
        }

        /// <summary>
        /// Minute ticks with at most 10 labels, and an auto-scrolling window of IntervalLength
        /// seconds; for example, 30 keeps the last 30 s in view. The minimum and maximum are then
        /// reset to the base time range.
        /// </summary>
        public void SetupXAxis()
        {
            var Ca = (DateTimeAxis)Chart.PrimaryAxis;
            Ca.MaximumLabels = 10;
            Ca.EnableAutoIntervalOnZooming = false;
            Ca.IntervalType = DateTimeIntervalType.Minutes;
            Ca.Interval = 1;
            Ca.RangePadding = DateTimeRangePadding.Additional;
            Ca.AutoScrollingDeltaType = DateTimeDeltaType.Seconds;
            Ca.AutoScrollingDelta = LibGlobalSettings.Settings.IntervalLength;
            ConfigurateBaseAxisValue();
        }

        /// <summary>
        /// Errors from the view model's real-time update are reported through TrackError instead of
        /// propagating to the caller.
        /// </summary>
        public void UpdatePlotRealTime()
        {
            try
            {
                VM.UpdatePlotRealTime();
            }
            catch (Exception e)
            {
                Utilities.TrackError(e);
            }
        }

        /// <summary>
        /// Clears the data and moves the axis forward one interval: the old maximum becomes the
        /// minimum. For example, a range ending at 0:30 with a 30 s interval becomes 0:30 to 1:00.
        /// Maximum must already be set, because Value is read.
        /// </summary>
        public void ChangeMinMaxPrimaryAxis()
        {
            var Ca = (DateTimeAxis)Chart.PrimaryAxis;
            ClearPlot();
            Ca.Minimum = Ca.Maximum;
            Ca.Maximum = Ca.Maximum.Value.AddSeconds(LibGlobalSettings.Settings.IntervalLength);
        }

        /// <summary>
        /// Before a start, the x axis gets 500 ms ticks, a 10 s auto-scrolling window, auto
        /// intervals while zooming, and position 0.
        /// </summary>
        public void PreStartPlotOptions()
        {
            var Ca = (DateTimeAxis)Chart.PrimaryAxis;
            ConfigurateBaseAxisValue();
            Ca.MaximumLabels = 10;
            Ca.EnableAutoIntervalOnZooming = true;
            Ca.AutoScrollingDeltaType = DateTimeDeltaType.Seconds;
            Ca.AutoScrollingDelta = 10;

            Ca.IntervalType = DateTimeIntervalType.Milliseconds;
            Ca.Interval = 500;

            Ca.ZoomPosition = 0;
        }

        /// <summary>
        /// The loop variable shadows the field name; it is each device's series collection. Index
        /// 0, the main series, is left as it is.
        /// </summary>
        public void SetSeriesAnimDuration(bool anim)
        {
            foreach (var fastLineSeries in fastLineSeries.Values)
            {
                for (var i = 1; i < fastLineSeries.Count; i++)
                {
                    fastLineSeries[i].EnableAnimation = anim;
                }
            }
        }

        /// <summary>
        /// Shows the trackballs and lets the view model repaint. For a loaded file with
        /// acceleration values, the three acceleration series follow the main page toggles.
        /// zoomscale resets to the full range, and zooming is turned back on if StartPainting
        /// turned it off.
        /// </summary>
        public async Task UpdatePlot(bool zoomscale = false, bool loadFile = false, ThreadSafeList<AccelerationValue> AccValues = null)
        {
            SetTrackballVis(true);
            VM.UpdatePlot(loadFile);
            if (loadFile)
            {
                if (AccValues != null)
                {
                    SeriesAccOx.YAxis.IsVisible = true;
                    SeriesAccOx.IsVisibleOnLegend = MainPageSecondTry.IsAccelerationToggled[0];
                    SeriesAccOy.IsVisibleOnLegend = MainPageSecondTry.IsAccelerationToggled[1];
                    SeriesAccOz.IsVisibleOnLegend = MainPageSecondTry.IsAccelerationToggled[2];
                    SeriesAccOx.IsVisible = MainPageSecondTry.IsAccelerationToggled[0];
                    SeriesAccOy.IsVisible = MainPageSecondTry.IsAccelerationToggled[1];
                    SeriesAccOz.IsVisible = MainPageSecondTry.IsAccelerationToggled[2];
                }
            }
            if (zoomscale)
            {
                Zoomingf(1, 0);
            }
            if (!IsZoomMode)
            {
                ZoomBehevior.EnableZooming = true;
                IsZoomMode = true;
            }
        }

        /// <summary>
        /// Set false by StartPainting and true by UpdatePlot; it guards the EnableZooming toggles
        /// so each runs once per switch.
        /// </summary>
        private bool IsZoomMode = true;
        /// <summary>
        /// The latest pair of indices received from the native "Index1" message.
        /// </summary>
        public int[] PointInx = new int[2];
        /// <summary>
        /// Series 0 gets the device's total color and toggle. Zone series i takes PdoZones[i - 1]
        /// for color and Zones[i - 1] for visibility. With average on, the last series gets the
        /// total color and is left out of the loop; for example, 4 series give zones at 1 and 2 and
        /// the average at 3.
        /// </summary>
        public void UpdatePlotColors(IPdoDeviceDescription[] headers)
        {
            if (headers == null)
                return;
            for (var j = 0; j < headers.Length; j++)
            {
                var deviceName = headers[j].DeviceName;
                if (!string.IsNullOrEmpty(deviceName) && fastLineSeries.ContainsKey(deviceName))
                {
                    fastLineSeries[deviceName][0].Color = headers[j].TotalColor;
                    fastLineSeries[deviceName][0].StrokeWidth = 3;
                    fastLineSeries[deviceName][0].Opacity = 0.8;
                    fastLineSeries[deviceName][0].IsVisible = headers[j].IsToggled;
                    int dx = 0;
                    if (LibGlobalSettings.Settings.AveragePeakForce)
                    {
                        fastLineSeries[deviceName][fastLineSeries[deviceName].Count - 1].Color = headers[j].TotalColor;
                        dx = 1;
                    }
                    for (var i = 1; i < fastLineSeries[deviceName].Count - dx; i++)
                    {
                        fastLineSeries[deviceName][i].Color = headers[j].PdoZones[i - 1].ZoneColor;
                        fastLineSeries[deviceName][i].StrokeWidth = 1.5;
                        fastLineSeries[deviceName][i].Opacity = 0.6;
                        fastLineSeries[deviceName][i].IsVisible = headers[j].Zones[i - 1].IsToggled;
                    }
                }
            }
        }

        /// <summary>
        /// The y maximum is rounded to a whole number above 10 and to one decimal otherwise. With
        /// the file setting, or a maximum of 200 or less, the interval is about a tenth: 153.4
        /// gives 153 and 15, while 8.26 gives 8.3 and 0.83. Otherwise the interval is fixed at 200.
        /// </summary>
        public void SetMaximumAndAutoscroll(double maxValue, int autoScrollingDelta)
        {
            var axis = Chart.SecondaryAxis as NumericalAxis;
            if (axis != null)
            {
                axis.Maximum = maxValue > 10 ? Math.Round(maxValue, 0) : Math.Round(maxValue, 1);
                if (LibGlobalSettings.Settings.UseMaxForceFromFile || maxValue <= 200)
                {
                    axis.Interval = maxValue > 10 ? Math.Round(maxValue / 10, 0) : Math.Round(maxValue, 1) / 10;
                    if (axis.Maximum < 200)
                    {
                        Chart.SecondaryAxis.PlotOffset = 0;
                    }
                }
                else
                {
                    axis.Interval = 200;
                    if (axis.Maximum > 200)
                    {
                        Chart.SecondaryAxis.PlotOffset = 1;
                    }
                }
            }
            // The same call also sets the x axis auto-scrolling window, counted in the axis's
            // current delta type.
            var axis2 = Chart.PrimaryAxis as DateTimeAxis;
            if (axis2 != null)
            {
                axis2.AutoScrollingDelta = autoScrollingDelta;
            }
        }

        /// <summary>
        /// Shows or hides one series of a device; areaNumber is its index in the device's
        /// collection, with 0 for the main series. An unknown device or an index past the end
        /// returns without changes.
        /// </summary>
        public void SeriesVisibility(IDeviceDescription description, int areaNumber, bool value)
        {
            ZoomBehevior.EnableZooming = false;
            if (!fastLineSeries.TryGetValue(description.DeviceName, out var series))
            {
                return;
            }
            var num = areaNumber == 0 ? 0 : areaNumber;
            if (num >= series.Count)
            {
                return;
            }
            series[num].IsVisible = value;
            series[num].IsVisibleOnLegend = value;
            CheckSeriesVisibility();

            DependencyService.Get<IXFormToNativeValueChartTranslator>().TrackballLayoutUpdate();
            ZoomBehevior.EnableZooming = true;
        }

        /// <summary>
        /// Scans the series. Finding a visible series with data sets isAllHide to true and stops
        /// the scan; each hidden series sets it to false. When isAllHide ends false, the trackball
        /// is hidden, HideAllSeries is set, and the method returns false with series notification
        /// still suspended.
        /// </summary>
        public bool CheckSeriesVisibility()
        {
            var PA = (DateTimeAxis)Chart.PrimaryAxis;

            var isAllHide = true;
            foreach (var chartSeriesCollection in fastLineSeries.Values)
            {
                for (var i = 0; i < chartSeriesCollection.Count; i++)
                {
                    if (!chartSeriesCollection[i].IsVisible)
                    {
                        isAllHide = false;
                    }
                    else
                    {
                        if (chartSeriesCollection[i].ItemsSource != null)
                        {
                            isAllHide = true;
                            PA.RangePadding = DateTimeRangePadding.Auto;
                            break;
                        }
                    }
                }
                if (isAllHide) break;
            }
            Chart.SuspendSeriesNotification();
            if (!isAllHide)
            {
                HideAllSeries = true;
                DependencyService.Get<IXFormToNativeValueChartTranslator>().TrackballHide();
                return false;
            }
            else
            {
                // When series return after everything was hidden, a full-range zoom factor is
                // applied again.
                if (HideAllSeries && GetZoomFactor() == 1)
                {
                    GetZeroZoom();
                }
            }
            Chart.ResumeSeriesNotification();
            HideAllSeries = false;
            // RangePadding None is kept; any other padding is switched to Auto.
            if (PA.RangePadding != DateTimeRangePadding.None)
            {
                PA.RangePadding = DateTimeRangePadding.Auto;
            }
            return true;
        }

        /// <summary>
        /// The minimum is JavaZeroTime, shifted back by the local standard UTC offset except on
        /// iOS, and the maximum is IntervalLength seconds later. For example, an offset of +2 h
        /// moves the minimum two hours earlier. BaseUtcOffset ignores daylight saving time.
        /// </summary>
        public void ConfigurateBaseAxisValue()
        {
            var axis2 = Chart.PrimaryAxis as DateTimeAxis;
            var minimum = JavaZeroTime;
            if (!App.IsIOS)
            {
                minimum -= TimeZoneInfo.Local.BaseUtcOffset;
            }
            axis2.Minimum = minimum;
            axis2.Maximum = minimum.AddSeconds(LibGlobalSettings.Settings.IntervalLength);
        }

        /// <summary>
        /// Axe 0, 1 and 2 are X, Y and Z; any other value changes nothing but still runs the check
        /// below. On Android the trackball layout is refreshed when some axis is visible and the
        /// main page reports Started.
        /// </summary>
        public void SeriesAccelerationVisibility(int Axe, bool vis)
        {
            switch (Axe)
            {
                case 0:
                    SeriesAccOx.IsVisible = vis;
                    SeriesAccOx.IsVisibleOnLegend = vis;
                    break;
                case 1:
                    SeriesAccOy.IsVisible = vis;
                    SeriesAccOy.IsVisibleOnLegend = vis;
                    break;
                case 2:
                    SeriesAccOz.IsVisible = vis;
                    SeriesAccOz.IsVisibleOnLegend = vis;
                    break;
            }
            var Any = SeriesAccOx.IsVisible || SeriesAccOy.IsVisible || SeriesAccOz.IsVisible;
            if (App.IsAndroid)
            {
                if (Any && MainPage.Started)
                {
                    TrackballLayoutUpdate();
                }
            }
        }
        /// <summary>
        /// Sends the native touch to the first trackball before the layout update, and the two
        /// calls always run in this order.
        /// </summary>
        public void TrackballLayoutUpdate()
        {
            DependencyService.Get<IXFormToNativeValueChartTranslator>().tb1Touch();
            DependencyService.Get<IXFormToNativeValueChartTranslator>().TrackballLayoutUpdate();
        }

        /// <summary>
        /// Uses the same axis numbering as SeriesAccelerationVisibility; an unknown index reads as
        /// hidden.
        /// </summary>
        public bool IsAccelerationSeriesVisible(int Axe)
        {
            switch (Axe)
            {
                case 0:
                    return SeriesAccOx.IsVisible;
                case 1:
                    return SeriesAccOy.IsVisible;
                case 2:
                    return SeriesAccOz.IsVisible;
            }
            return false;
        }

        /// <summary>
        /// An unknown axis index returns Transparent.
        /// </summary>
        public Xamarin.Forms.Color GetAccelerationSeriesColor(int Axe)
        {
            switch (Axe)
            {
                case 0:
                    return SeriesAccOx.Color;
                case 1:
                    return SeriesAccOy.Color;
                case 2:
                    return SeriesAccOz.Color;
            }
            return Color.Transparent;
        }

        /// <summary>
        /// Each axis has a fixed color that the constructor applies; any other value returns
        /// Color.Default.
        /// </summary>
        public Xamarin.Forms.Color GetAccelerationColor(AcceleratorAxes axe)
        {
            switch (axe)
            {
                case AcceleratorAxes.accX:
                    return Xamarin.Forms.Color.Gray;
                case AcceleratorAxes.accY:
                    return Xamarin.Forms.Color.Pink;
                case AcceleratorAxes.accZ:
                    return Xamarin.Forms.Color.MediumSeaGreen;
            }
            return Color.Default;
        }

        /// <summary>
        /// Runs synchronously and returns an already completed task, so callers may skip awaiting
        /// it.
        /// </summary>
        public Task<bool> ClearPlot()
        {
            VM.Clear();
            return Task.FromResult(true);
        }

        /// <summary>
        /// With average peak force on, adds an average series to every device and sets the
        /// visibility of the device's last series from the last zone toggle of its matching
        /// description. With the setting off, the average series are removed.
        /// </summary>
        public void UpdateAvePeakForce()
        {
            if (LibGlobalSettings.Settings.AveragePeakForce)
            {
                foreach (KeyValuePair<string, ChartSeriesCollection> Serie in fastLineSeries)
                {
                    AddAveSeries(Serie.Key);
                    for (int i = 0; i < PdoDataset.PD.DeviceDescriptions.Length; i++)
                    {
                        if (PdoDataset.PD.DeviceDescriptions[i].DeviceName == Serie.Key)
                        {
                            var Zones = PdoDataset.PD.DeviceDescriptions[i].Zones;
                            var res = Zones[Zones.Length - 1].IsToggled;
                            Serie.Value[Serie.Value.Count - 1].IsVisible = res;
                        }
                    }
                }
            }
            else
            {
                foreach (KeyValuePair<string, ChartSeriesCollection> Serie in fastLineSeries)
                {
                    RemoveAveSeries(Serie.Key);
                }
            }
        }

        /// <summary>
        /// With two or more devices and Appearing false, recolors the main series of the first two
        /// devices; any exception in that step is ignored. The method then rounds the y interval,
        /// sets the plot offset, places the limit strip line, and, unless UseMaxForce is set,
        /// resets the maximum and interval from MaxPressure or MaxForce.
        /// </summary>
        public void UpdatePlotSettings(ObservableCollection<IBleDevice> devices, bool Appearing = false, bool UseMaxForce = false)
        {
            if (devices != null && devices.Count != 0)
            {
                if (devices.Count >= 2)
                {
                    var leftFoot = devices.First();
                    var rightFoot = devices.Skip(1).First();
                    try
                    {
                        if (!Appearing)
                        {
                            if (leftFoot != null && rightFoot != null)
                            {
                                // If the first device is marked Right, each of the two keeps its
                                // own total color. If it is marked Left, the second device's main
                                // series takes the first device's color.
                                if (leftFoot != null && leftFoot.LeftRight == LeftRightEnum.Right)
                                {
                                    fastLineSeries[leftFoot.DeviceName][0].Color = leftFoot == null ? Color.Red : leftFoot.TotalColor;
                                    fastLineSeries[rightFoot.DeviceName][0].Color = rightFoot == null ? Color.Blue : rightFoot.TotalColor;
                                }
                                else if (leftFoot != null && leftFoot.LeftRight == LeftRightEnum.Left)
                                {
                                    fastLineSeries[rightFoot.DeviceName][0].Color = leftFoot.TotalColor;
                                }
                            }
                            else if (rightFoot == null)
                            {
                                if (leftFoot != null && leftFoot.LeftRight != LeftRightEnum.Right)
                                {
                                    fastLineSeries[rightFoot.DeviceName][0].Color = leftFoot == null ? Color.Blue : leftFoot.TotalColor;
                                }
                                if (leftFoot != null && leftFoot.LeftRight == LeftRightEnum.Right)
                                {
                                    fastLineSeries[leftFoot.DeviceName][0].Color = leftFoot == null ? Color.Red : leftFoot.TotalColor;
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            var axis = Chart.SecondaryAxis as NumericalAxis;
            // Rounds the interval to a whole number when MaxForce is above 10 and to two decimals
            // otherwise; Interval must already be set.
            axis.Interval = LibGlobalSettings.Settings.MaxForce > 10 ? Math.Round(axis.Interval.Value, 0) : Math.Round(axis.Interval.Value, 2);
            if (axis.Maximum > 200)
            {
                ((NumericalAxis)Chart.SecondaryAxis).PlotOffset = 1;
            }
            else
            {
                ((NumericalAxis)Chart.SecondaryAxis).PlotOffset = 0;
            }
            if (LibGlobalSettings.Settings.ShowForceLines)
            {
                // The band needs a span larger than divisor: 3 when the axis maximum is above 50,
                // and 0.5 otherwise; pressure limits need more than 0.1. For example, limits 40
                // and 42 on a maximum of 100 fall back to a band starting at 39 with width 3.
                var divisor = axis.Maximum > 50 ? 3 : 0.5;
                var isResult = !LibGlobalSettings.Settings.IsPressurePresent ? (LibGlobalSettings.Settings.UpperLimit - LibGlobalSettings.Settings.LowerLimit) > divisor : (LibGlobalSettings.Settings.UpperPressureLimit - LibGlobalSettings.Settings.LowerPressureLimit) > 0.1;

                NumStripLine.IsVisible = true;
                if (isResult)
                {
                    NumStripLine.Start = !LibGlobalSettings.Settings.IsPressurePresent
                        ? LibGlobalSettings.Settings.LowerLimit
                        : LibGlobalSettings.Settings.LowerPressureLimit;

                    NumStripLine.Width = !LibGlobalSettings.Settings.IsPressurePresent
                        ? (LibGlobalSettings.Settings.UpperLimit - LibGlobalSettings.Settings.LowerLimit)
                        : ((LibGlobalSettings.Settings.UpperPressureLimit) - (LibGlobalSettings.Settings.LowerPressureLimit));
                }
                else
                {
                    NumStripLine.Start = !LibGlobalSettings.Settings.IsPressurePresent ? LibGlobalSettings.Settings.LowerLimit - 1 : LibGlobalSettings.Settings.LowerPressureLimit - 1;
                    NumStripLine.Width = 3;
                }
            }
            else
            {
                NumStripLine.IsVisible = false;
            }
            if (!UseMaxForce)
            {
                if (LibGlobalSettings.Settings.IsPressurePresent)
                {

                    // About ten steps again: MaxPressure 153.4 gives 153 and 15, and 8 gives 8 and
                    // 0.8.
                    axis.Maximum = LibGlobalSettings.Settings.MaxPressure > 10 ? Math.Round(LibGlobalSettings.Settings.MaxPressure, 0) : LibGlobalSettings.Settings.MaxPressure;
                    axis.Interval = LibGlobalSettings.Settings.MaxPressure > 10 ? Math.Round(LibGlobalSettings.Settings.MaxPressure / 10, 0) : LibGlobalSettings.Settings.MaxPressure / 10;
                }
                else
                {
                    axis.Maximum = LibGlobalSettings.Settings.MaxForce > 10 ? Math.Round(LibGlobalSettings.Settings.MaxForce, 0) : LibGlobalSettings.Settings.MaxForce;
                    axis.Interval = LibGlobalSettings.Settings.MaxForce > 10 ? Math.Round(LibGlobalSettings.Settings.MaxForce / 10, 0) : LibGlobalSettings.Settings.MaxForce / 10;
                }
            }
        }

        public void GetZeroZoom()
        {
            // Factor 1 shows the whole axis; the position is left as it is.
            var Ca = (DateTimeAxis)Chart.PrimaryAxis;
            Ca.ZoomFactor = 1;
        }

        public void SetDeviceDescriptionToAndroid()
        {
            // Hands the shared dataset to the native chart helper so the trackballs can read the
            // device descriptions.
            DependencyService.Get<IXFormToNativeValueChartTranslator>().SetDeviceDescription(loadpad.Helpers.PdoDataset.PD);
        }

        public void SetTrackballVis(bool visible)
        {
            DependencyService.Get<IXFormToNativeValueChartTranslator>().SetVisibility(visible);
        }
        public void AddTrackballs()
        {
            // The trackballs are created first, then laid out and touched, so later native calls
            // find them present.
            DependencyService.Get<IXFormToNativeValueChartTranslator>().AddChartTrackBalls();
            DependencyService.Get<IXFormToNativeValueChartTranslator>().TrackballLayoutUpdate();
            DependencyService.Get<IXFormToNativeValueChartTranslator>().tb1Touch();
        }

        /// <summary>
        /// The paint count comes from the last entry of InsoleDataDictionary, so at least one entry
        /// must exist before the view model rescales from oldDisplayTime.
        /// </summary>
        public void UpdateScale(int oldDisplayTime)
        {
            var data = FileListClass.FLC.InsoleDataDictionary.Values.Last();
            VM.SetLRPaintCount(data.Count);
            VM.UpdateScale(oldDisplayTime);
        }

        /// <summary>
        /// A new Command is built on every read; it forwards each tap point to OnCanvasTapped.
        /// </summary>
        public Command<Point> CanvasTappedCommand =>
            new Command<Point>(p =>
            {
                OnCanvasTapped(p);
            });

        public void OnCanvasTapped(Point p)
        {
        }
    }
}
