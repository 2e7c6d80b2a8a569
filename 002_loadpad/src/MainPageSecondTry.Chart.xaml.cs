/*
 * Handles the main page's chart actions: statistics over the whole record or the cut range,
 * building the legend, zooming and panning, showing or hiding series, cutting, saving PDO and
 * ASCII files, the dropped-frames and bar pages, the trackball time labels, and Bluetooth
 * connection callbacks. Most handlers first return when a measurement is running or
 * FileListClass.FLC is empty, and the ones that read or save data await WaitForBackgroundRecalc
 * before they touch it. Re-entry is blocked by shared flags: ZoomAndMoveLock for zoom and move,
 * lockPDO for PDO saving and cutting, isASCIISaving for ASCII export, and isLegendBeingDrawn for
 * the legend. CutOption decides throughout whether work covers the range between the two
 * trackballs or the whole record.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;
using loadpad.Helpers;
using loadpad.Interfaces;
using loadpad.Components;
using Rg.Plugins.Popup.Extensions;
using loadpad.Plot;
using CommonLib.Classes;
using CommonLib.Classes.Files;
using CommonLib.Classes.Mathematics;
using loadpad.Popup;
using CommonLib.Interfaces;
using loadpad.Acceleration;

namespace loadpad
{
    public partial class MainPageSecondTry : ContentPage, ICallback, IMainPage
    {
        /// <summary>
        /// Builds a TotalStatistic for the whole record or the cut range, shows it in a popup and
        /// waits until the popup closes; the button stays disabled for the whole run so a second
        /// tap can't start another calculation.
        /// </summary>
        private async void ShowStatisticsClick(object sender, EventArgs e)
        {
            if (_isMeasurementStarted || FileListClass.FLC.IsEmpty)
                return;

            this.StatisticsButton.IsEnabled = false;
            try
            {
                // The load indicator is shown only when TotalCount is above 10000.
                bool isProgressBarNeeded = FileListClass.FLC.TotalCount > 10000;

                if (isProgressBarNeeded) await LoadIndicator.Show(this, "");
                try
                {
                    await WaitForBackgroundRecalc(false);
                    TotalStatistic statistic = new TotalStatistic(PdoDataset.PD);
                    CalculationOptions options;
                    // With a cut, the trackball layout is refreshed on the main thread and 500 ms
                    // are allowed to pass before both trackball positions are read, so the indices
                    // come from the updated layout.
                    if (CutOption)
                    {
                        Device.BeginInvokeOnMainThread(
                        () =>
                        {
                            plotV.TrackballLayoutUpdate();
                        });
                        await Task.Delay(500);

                        int end = DependencyService.Get<IXFormToNativeValueChartTranslator>().PositionIndex();
                        // The second index gets +1, and Min/Max order the range whichever
                        // trackball is on the left: end 120 and second 40 give the range 41..120,
                        // while end 30 and second 80 give 30..81.
                        int start = DependencyService.Get<IXFormToNativeValueChartTranslator>().SecondPositionIndex() + 1;
                        int iStart = Math.Min(end, start);
                        int iEnd = Math.Max(end, start);

                        options = new CalculationOptions(PdoDataset.PD.DevicesCount)
                        {
                            HowToCalculate = CalculateBy.ForRange,
                            FrameFrom = iStart,
                            FrameTo = iEnd
                        };
                    }
                    else
                    {
                        options = new CalculationOptions(PdoDataset.PD.DevicesCount)
                        {
                            HowToCalculate = CalculateBy.All
                        };
                    }
                    // Calculate fills the statistic object in place; the popup chosen below only
                    // displays it.
                    await Calculations.Calculate(FileListClass.FLC, statistic, options);

                    PopupWithWait dialog;

                    // The force-lines setting takes precedence; otherwise more than two devices
                    // get the large page, and one or two devices get StatisticPage, which also
                    // receives this page.
                    if(LibGlobalSettings.Settings.ShowForceLines)
                        dialog = new StatisticPageBW(statistic);
                    else if (PdoDataset.PD.DevicesCount > 2)
                        dialog = new StatisticLargePage(statistic);
                    else
                        dialog = new StatisticPage(this, statistic);

                    await Navigation.PushPopupAsync(dialog, false);
                    // Awaiting the close keeps the indicator up and the button disabled until the
                    // user dismisses the popup.
                    await dialog.PopupClosedTask;
                }
                finally
                {
                    if (isProgressBarNeeded) await LoadIndicator.Hide();
                }

                // On iOS the trackball layout is refreshed again after the popup; Task.Yield lets
                // pending main-thread work run first.
                if (App.IsIOS)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await Task.Yield();
                        plotV.TrackballLayoutUpdate();
                    });
                }
            }
            finally
            {
                this.StatisticsButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// For a loaded record (FromFile) the legend shows acceleration only if acceleration values
        /// were stored. During a measurement it follows the acceleration setting. Any other
        /// operation shows none.
        /// </summary>
        private bool IsAccelerationVisible()
        {
            switch (LastOperation)
            {
                case CalculationType.FromFile:
                    return FileListClass.FLC.AccValues.Count > 0;
                case CalculationType.FromMeasure:
                    return LibGlobalSettings.Settings.Acceleration;
            }
            return false;

        }

        /// <summary>
        /// Decides whether a legend entry and curve apply: index 0 is the device total,
        /// AveSwitchIndex is the average, and indices 1..6 map to Zones[index - 1] (index 3 checks
        /// Zones[2]). A null device or any other index gives false.
        /// </summary>
        private bool NeedToShowArea(IPdoDeviceDescription device, int index)
        {
            if (device == null)
                return false;

            switch (index)
            {
                case 0:
                    return device.IsToggled;
                case AveSwitchIndex:
                    return device.IsAveToggled;
                default:
                    if (index > 0 && index <= 6)
                    {
                        return device.Zones[index - 1].IsToggled;
                    }
                    return false;
            }
        }

        /// <summary>
        /// Rebuilds LegendLayout from scratch: one row per device that has sensors, then an
        /// acceleration row when acceleration is visible.
        /// </summary>
        private void DrawLegend()
        {

            // As written this returns true, so the legend is always laid out vertically and each
            // added row raises HeightRequest by 12.
            bool NeedBreak()
            {
                return true;
            }

            StackLayout DrawBoxView(Xamarin.Forms.Color color)
            {
                StackLayout mainLayout = new StackLayout()
                {
                    HeightRequest = 12, 
                    MinimumWidthRequest = 16,
                    Orientation = StackOrientation.Vertical,
                    Spacing = 0
                };

                StackLayout stackLayoutBoxView = new StackLayout()
                {
                    HeightRequest = 3,
                    HorizontalOptions = LayoutOptions.Start,
                    Orientation = StackOrientation.Horizontal,
                    Spacing = 0
                };

                for (byte i = 0; i < 5; i++)
                {
                    var b = new BoxView
                    {
                        WidthRequest = 3,
                        HeightRequest = 3,
                        HorizontalOptions = LayoutOptions.Start,
                    };
                    b.Color = color;
                    stackLayoutBoxView.Children.Add(b);
                }

                StackLayout stackUp = new StackLayout()
                {
                    HeightRequest = 3,
                    Orientation = StackOrientation.Vertical,
                    Spacing = 0
                };

                StackLayout stackDn = new StackLayout()
                {
                    HeightRequest = 3,
                    Orientation = StackOrientation.Vertical,
                    Spacing = 0
                };
                
                mainLayout.Children.Add(stackUp);
                mainLayout.Children.Add(stackLayoutBoxView);
                mainLayout.Children.Add(stackDn);

                return mainLayout;
            }

            // Adds a swatch and a label for one curve and returns whether anything was added,
            // which lets the caller fall back from the average entry to the total entry.
            bool SetupLegendForOneArea(StackLayout layout, IPdoDeviceDescription device, int index)
            {
                if (!NeedToShowArea(device, index)) return false;

                Color color;
                // The total and the average use the device color; zones use the matching PdoZones
                // color.
                if (index == 0 || index == AveSwitchIndex)
                {
                    color = device.TotalColor;
                }
                else
                {
                    color = device.PdoZones[index - 1].ZoneColor;
                }
                layout.Children.Add(DrawBoxView(color));

                Label label = new Label
                {
                    Text = "  ",
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                };

                // Total and average are labelled with the device name. A zone uses only its own
                // name when the device total is toggled and pressure is absent; otherwise it is
                // prefixed with the device name, e.g. "Dev-Zone1".
                if (index == 0 || index == AveSwitchIndex)
                {
                    label.Text += device.DeviceName;
                }
                else if (device.IsToggled && !LibGlobalSettings.Settings.IsPressurePresent)
                {
                    label.Text += device.Zones[index - 1].Name;
                }
                else
                {
                    label.Text += device.DeviceName + "-" + device.Zones[index - 1].Name;
                }

                label.Text += "   ";

                layout.Children.Add(label);

                return true;
            }

            // An axis is listed only while its plot series is visible, and its label is the enum
            // member name.
            void SetupLegendForOneAccelerator(StackLayout layout, AcceleratorAxes index)
            {
                if (plotV.IsAccelerationSeriesVisible((int)index) == false) return;

                layout.Children.Add(DrawBoxView(plotV.GetAccelerationSeriesColor((int)index)));
                Label label = new Label
                {
                    Text = "  " + index.ToString() + "   ",
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                };
                layout.Children.Add(label);
            }

            // Devices with no sensors get no row.
            void SetupLegendForOneDevice(IPdoDeviceDescription device)
            {
                if (device.SensorCount == 0) return;
                StackLayout innerStackLayout = new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        Padding = 2,
                        Spacing = 0
                    };

                // The total or average entry appears only without pressure or for a single sensor.
                // When AveragePeakForce is set, the average is tried first and the total is added
                // only if the average is not shown.
                if (!LibGlobalSettings.Settings.IsPressurePresent || device.SensorCount == 1)
                {
                    if (!LibGlobalSettings.Settings.AveragePeakForce || !SetupLegendForOneArea(innerStackLayout, device, AveSwitchIndex))
                        SetupLegendForOneArea(innerStackLayout, device, 0);
                }

                // Zone entries 1..SensorCount are added only for devices with more than one
                // sensor.
                if (device.SensorCount > 1)
                    for (byte i = 1; i <= device.SensorCount; i++)
                    {
                        SetupLegendForOneArea(innerStackLayout, device, i);
                    }

                if (NeedBreak())
                    LegendLayout.HeightRequest += 12;

                LegendLayout.Children.Add(innerStackLayout);
            }

            // Skips the redraw while the curves frame is being updated or another redraw is
            // running.
            if (isCurvesFrameUpdated || isLegendBeingDrawn)
                return;

            // The flag is cleared and the batch committed in finally, so an exception can't leave
            // the legend locked or the layout stuck in batch mode.
            isLegendBeingDrawn = true;
            LegendLayout.BatchBegin();
            try
            {
                if (NeedBreak())
                {
                    LegendLayout.Orientation = StackOrientation.Vertical;
                    // Height starts from 0 and grows by 12 per row that is added.
                    LegendLayout.HeightRequest = 0;
                }
                else
                {
                    LegendLayout.Orientation = StackOrientation.Horizontal;
                    LegendLayout.HeightRequest = 22;
                }

                LegendLayout.Children.Clear();

                if (PdoDataset.PD.PdoDeviceDescriptions != null)
                    foreach (var device in PdoDataset.PD.PdoDeviceDescriptions)
                    {
                        SetupLegendForOneDevice(device);
                    }

                // Acceleration entries go into one extra row under the device rows.
                if (IsAccelerationVisible())
                {
                    StackLayout innerStackLayout = new StackLayout
                        {
                            Orientation = StackOrientation.Horizontal,
                            Padding = 2,
                            Spacing = 0
                        };

                    SetupLegendForOneAccelerator(innerStackLayout, AcceleratorAxes.accX);
                    SetupLegendForOneAccelerator(innerStackLayout, AcceleratorAxes.accY);
                    SetupLegendForOneAccelerator(innerStackLayout, AcceleratorAxes.accZ);

                    if (NeedBreak())
                        LegendLayout.HeightRequest += 12;

                    LegendLayout.Children.Add(innerStackLayout);
                }
            }
            finally
            {
                LegendLayout.BatchCommit();
                isLegendBeingDrawn = false;
            }
        }

        /// <summary>
        /// Zoom buttons: AutomationId "plus" halves the visible fraction (zoom factor); any other
        /// id doubles it.
        /// </summary>
        private void ZoomEv(object sender, EventArgs e)
        {
            // Picks a zoom depth from MaxCount: 100,000–1,000,000 gives 9 if MaxTime is under 5 h
            // (18000 s) and 12 otherwise; 1–10 million gives 12; 10–100 million gives 15;
            // everything else gives 7. Bounds are strict, so exactly 1,000,000 falls through to 7.
            int GetMaxZoom()
            {
                int MaxZoom;
                double maxCount = FileListClass.FLC.MaxCount;
                if (maxCount > 1.0 * 100000 && maxCount < 1.0 * 1000000)
                {
                    if (FileListClass.FLC.MaxTime < 5 * 60 * 60)
                    {
                        MaxZoom = 9;
                    }
                    else
                    {
                        MaxZoom = 12;
                    }
                }
                else if (maxCount > 1.0 * 1000000 && maxCount < 1.0 * 10000000)
                {
                    MaxZoom = 12;
                }
                else if (maxCount > 1.0 * 10000000 && maxCount < 1.0 * 100000000)
                {
                    MaxZoom = 15;
                }
                else
                {
                    MaxZoom = 7;
                }

                return MaxZoom;
            }

            // ZoomAndMoveLock keeps zoom and move from overlapping, and each early return inside
            // the lock clears it again.
            if (_isMeasurementStarted || FileListClass.FLC.IsEmpty || ZoomAndMoveLock)
                return;

            ZoomAndMoveLock = true;

            lock (_zoomandMoveCs)
            {
                int maxZoom = GetMaxZoom();
                Button button = sender as Button;
                _zPos = plotV.ZoomPosChart;
                _scaleZoom = plotV.GetZoomFactor();

                // The factor is clamped to 1, the full view.
                if (_scaleZoom > 1)
                {
                    _scaleZoom = 1;
                }

                if (button.AutomationId == "plus")
                {
                    // Zooming in stops at a floor for each depth: 7→0.001, 9→0.0001, 12→5e-5,
                    // 15→5e-6.
                    if (maxZoom == 7 && _scaleZoom < 0.001)
                    {
                        ZoomAndMoveLock = false;
                        return;
                    }

                    if (maxZoom == 9 && _scaleZoom < 0.0001)
                    {
                        ZoomAndMoveLock = false;
                        return;
                    }
                    if (maxZoom == 12 && _scaleZoom < 5e-05)
                    {
                        ZoomAndMoveLock = false;
                        return;
                    }

                    if (maxZoom == 15 && _scaleZoom < 5e-06)
                    {
                        ZoomAndMoveLock = false;
                        return;
                    }
                    // Taken together, these branches pass true exactly when the factor is at most
                    // 1/2^maxZoom. For depth 7 that is 0.0078125, so a factor of 0.25 becomes
                    // ZoomingAdd(0.125, pos, false).
                    if (_scaleZoom <= 1 / Math.Pow(2, maxZoom + 1))
                    {
                        plotV.ZoomingAdd(_scaleZoom / 2, _zPos, true);
                    }
                    else if (_scaleZoom > 1 / Math.Pow(2, maxZoom))
                    {
                        plotV.ZoomingAdd(_scaleZoom / 2, _zPos, false);
                    }
                    else if (_scaleZoom > 0.5)
                    {
                        plotV.ZoomingAdd(_scaleZoom / 2, _zPos, false);
                    }
                    else
                    {
                        plotV.ZoomingAdd(_scaleZoom / 2, _zPos, true);
                    }
                    return;
                }
                else
                {
                    // Zooming out on platforms other than iOS resets to the full view with
                    // Zoomingf(1, pos) once the factor is already 1; otherwise the factor doubles,
                    // with true passed only at or below 1/2^(maxZoom+1).
                    if (!App.IsIOS)
                    {
                        if (_scaleZoom >= 1)
                        {
                            plotV.Zoomingf(1, _zPos);
                        }
                        else if (_scaleZoom <= 1 / Math.Pow(2, maxZoom + 1))
                        {
                            plotV.ZoomingAdd(_scaleZoom * 2, _zPos, true);
                        }
                        else
                        {
                            plotV.ZoomingAdd(_scaleZoom * 2, _zPos, false);
                        }
                    }
                    else
                    {
                        // On iOS the deep-zoom case also passes an extra true argument.
                        if (_scaleZoom <= 1 / Math.Pow(2, maxZoom + 1))
                        {
                            plotV.ZoomingAdd(_scaleZoom * 2, _zPos, true, true);
                        }
                        else
                        {
                            plotV.ZoomingAdd(_scaleZoom * 2, _zPos, false);
                        }
                    }

                }

                ZoomAndMoveLock = false;
            }
        }

        /// <summary>
        /// Pans the visible window by a third of its width; "forward" moves right, any other button
        /// moves left.
        /// </summary>
        private void Move(object sender, EventArgs e)
        {
            if (_isMeasurementStarted || FileListClass.FLC.IsEmpty)
                return;

            if (ZoomAndMoveLock)
                return;

            ZoomAndMoveLock = true;
            plotV.HideTb();

            lock (_zoomandMoveCs)
            {
                if (!(sender is Button button))
                    return;

                if (button.AutomationId == "forward")
                {
                    // Before a forward move, the trackballs (and the cut trackball when cutting)
                    // are hidden and the native chart's zoom position and time are synchronised.
                    IXFormToNativeValueChartTranslator chartTranslator = DependencyService.Get<IXFormToNativeValueChartTranslator>();
                    chartTranslator.TrackballHide();
                    if(CutOption)
                        chartTranslator.TrackballCutHide();
                    chartTranslator.setZoomPosition();
                    chartTranslator.getTime();

                    // Forward moves only while the window's right edge is short of 1, then clamps
                    // to 1: factor 0.3 at position 0.5 moves to 0.6.
                    if (plotV.ZoomPosChart < 1 - plotV.GetZoomFactor())
                    {
                        plotV.ZoomPosChart = plotV.ZoomPosChart + (plotV.GetZoomFactor() / 3);

                        if (plotV.ZoomPosChart > 1)
                            plotV.ZoomPosChart = 1;
                        plotV.SetZoomPosition(plotV.ZoomPosChart);
                    }
                }
                else
                {
                    // Backward always subtracts a third of the factor and clamps at 0.
                    plotV.ZoomPosChart = plotV.ZoomPosChart - (plotV.GetZoomFactor()/3);

                    if (plotV.ZoomPosChart < 0)
                        plotV.ZoomPosChart = 0;

                    plotV.SetZoomPosition(plotV.ZoomPosChart);
                }
                DependencyService.Get<IXFormToNativeValueChartTranslator>().getTime();

                // The lock is released on the main thread only after the trackball has been
                // repositioned for the new window.
                Device.BeginInvokeOnMainThread(() =>
                {
                    DependencyService.Get<IXFormToNativeValueChartTranslator>().UpdateTrackBallAfterZoomingChange(plotV.ZoomPosChart, plotV.GetZoomFactor());
                    ZoomAndMoveLock = false;
                });
            }
        }

        /// <summary>
        /// Toggles every series between visible and hidden, then lets the plot re-check visibility.
        /// </summary>
        private void ShowHideChartButtonClick(object sender, EventArgs e)
        {
            if (_hideSeries)
            {
                plotV.MakeVisible(false);
            }
            else
            {
                plotV.MakeInvisible();
            }
            _hideSeries = !_hideSeries;
            plotV.CheckSeriesVisibility();
        }

        /// <summary>
        /// Runs only when _synclock is set and no PDO save holds lockPDO.
        /// </summary>
        private void CutSeries(object sender, EventArgs e)
        {
            if (!_synclock)
                return;

            if (lockPDO)
                return;

            bool ShowCutElements = plotV.ShowTb2();

            // When ShowTb2 returns false, the acceleration data is cloned by _accClass; when it
            // returns true, the cut is dropped, the shared cut line indices are reset to -1 and
            // cutting is disabled.
            if (!ShowCutElements)
                _accClass.CloneAcc();

            if (ShowCutElements)
            {
                plotV.Cut(false);
                AccelerationClass.startCutLine = -1;
                AccelerationClass.stopCutLine = -1;
                plotV.DisableCut();
            }

            _synclock = true;
        }

        /// <summary>
        /// Saves the record, or only its cut, as a PDO file after asking for a comment; Cancel
        /// aborts before anything is locked.
        /// </summary>
        private async void SavePdoButtonClick(object sender, EventArgs args)
        {
            if (FileListClass.FLC.IsEmpty)
                return;

            if (lockPDO)
                return;

            await WaitForBackgroundRecalc(true);

            string oldComment = PdoDataset.PD.Comment;
            InputDialog dialog = new InputDialog(DialogButtons.OKCancel, null, oldComment, "Comment", "Enter comment");
            await Application.Current.MainPage.Navigation.PushPopupAsync(dialog, false);
            await dialog.PopupClosedTask;
            if (dialog.Result == DialogResult.Cancel)
                return;

            string comment = dialog.Text;
            // lockPDO is held for the whole save and released in finally, including on the "File
            // exists" returns.
            lockPDO = true;

            try
            {
                if (CutOption)
                {
                    // For a cut, the cut bounds are applied first; a cut file that already exists
                    // is overwritten only when the comment changed.
                    plotV.Cut(true);
                    if (File.Exists(Utilities.GetFullFileName(GetCutMeasFileNameBase(), FileKind.Pdo)) && String.Equals(comment, oldComment))
                    {
                        DependencyService.Get<IMainActivity>().MakeLongToast("File exists");
                        return;
                    }

                    await Task.Run(() => SavePdoFile(comment));
                }
                else
                {
                    // For an existing open file, a new comment is written into that file by
                    // PdoFileWriter; an unchanged comment only shows a toast.
                    if (File.Exists(_openFileName))
                    {
                        if (String.Equals(comment, oldComment))
                        {
                            DependencyService.Get<IMainActivity>().MakeLongToast("File exists");
                            return;
                        }

                        PdoFileWriter fileWriter = new PdoFileWriter();
                        fileWriter.FileSaved += SaveClassFileSaved;
                        fileWriter.FileSavingError += SaveClassFileSavingError;
                        if (!fileWriter.ChangeComment(_openFileName, comment))
                            return;
                    }
                    else
                    {
                        // Without an existing open file, a new PDO file is written on a worker
                        // thread.
                        await Task.Run(() => SavePdoFile(comment));
                    }
                }
            }
            finally
            {
                lockPDO = false;
            }
        }

        /// <summary>
        /// The name of a cut of the open file: the file's name and the cut period, with ':'
        /// replaced by '-'.
        /// </summary>
        private string GetCutMeasFileNameBase()
        {
            // Example: an open file "test.pdo" with a cut period "10:20" gives "test_[10-20]".
            return Path.GetFileNameWithoutExtension(_openFileName) + "_[" + plotV.GetCutPeriond().Replace(':', '-') + "]";
        }

        /// <summary>
        /// Saves the record, or only its cut, as a PDO file with the comment.
        /// </summary>
        private void SavePdoFile(string comment)
        {
            // Acceleration values are included only when the acceleration setting is on; otherwise
            // null is passed.
            var accelerationValues = LibGlobalSettings.Settings.Acceleration ? FileListClass.FLC.AccValues : null;
            if (CutOption)
                _saveClass.SaveStandartPDO(accelerationValues, null, _loadedFileHeader, false, comment,
                    GetCutMeasFileNameBase(), false, plotV.LeftIndxDL[0], plotV.RigthIndxDL[1]);
            else
                _saveClass.SaveStandartPDO(accelerationValues, null, _loadedFileHeader, false, comment);
        }

        /// <summary>
        /// Exports the data as ASCII on a worker thread; isASCIISaving rejects taps while an export
        /// runs.
        /// </summary>
        private async void SaveASCIIButtonClick(object sender, EventArgs args)
        {
            if (FileListClass.FLC.IsEmpty || isASCIISaving)
                return;

            isASCIISaving = true;

            await WaitForBackgroundRecalc(true);
            await LoadIndicator.Show(this, "");

            try
            {
                string baseFileName = null;
                // A base file name is derived only for data loaded from a file, with the cut
                // period appended as in GetCutMeasFileNameBase; otherwise null is passed.
                if (_openFileName != null && PdoDataset.PD.LastOperation == CalculationType.FromFile)
                {
                    baseFileName = Path.GetFileNameWithoutExtension(_openFileName);
                    if (CutOption)
                    {
                        plotV.Cut(true);
                        baseFileName = baseFileName + "_[" + plotV.GetCutPeriond().Replace(':', '-') + "]";
                    }
                }

                ThreadSafeList<AccelerationValue> accelerationValues =
                    LibGlobalSettings.Settings.Acceleration ? FileListClass.FLC.AccValues : null;

                // -1 for both indices means no cut range.
                int startIndex = CutOption ? plotV.LeftIndxDL[0] : -1;
                int endIndex = CutOption ? plotV.RigthIndxDL[1] : -1;

                await Task.Run(() => _saveClass.SaveASCIIOnly(accelerationValues, _loadedFileHeader, baseFileName, startIndex, endIndex));

            }
            catch (Exception e)
            {
                // Export errors are only written to the debug log; the flag and indicator are
                // still reset in finally.
                App.Logger.WriteDebugLog(e.Message);
            }
            finally
            {
                isASCIISaving = false;
                await LoadIndicator.Hide();
            }
        }

        private async void ShowDroppedFramesClick(object sender, EventArgs args)
        {
            if (_isMeasurementStarted || FileListClass.FLC.IsEmpty)
                return;

            // Here the load indicator is shown only when TotalCount is above 100000.
            bool isProgressBarNeeded = FileListClass.FLC.TotalCount > 100000;
            if (isProgressBarNeeded) await LoadIndicator.Show(this, "");
            try
            {
                await WaitForBackgroundRecalc(false);

                DroppedFramePage dialog = new DroppedFramePage();
                await Navigation.PushPopupAsync(dialog, false);
                await dialog.PopupClosedTask;
            }
            finally
            {
                if(isProgressBarNeeded) await LoadIndicator.Hide();
            }

        }

        /// <summary>
        /// Disables the bar button for 1.2 s, so repeated taps are ignored for that time.
        /// </summary>
        private async void BarButtonClick(object sender, EventArgs e)
        {
            BarButton.IsEnabled = false;
            await Task.Delay(1200);
            BarButton.IsEnabled = true;
        }

        /// <summary>
        /// Opens the modal bar page and, while it is open, routes its "start" and "statistic"
        /// button messages to the matching handlers on this page.
        /// </summary>
        private async void BarButtonAction()
        {
            try
            {
                MessagingCenter.Subscribe<Page, string>(this, "ButtonInBarWindowPressed", (page, buttonName) =>
                {
                    if (buttonName == "start")
                    {
                        StartButtonClick(null, null);
                    }
                    else if (buttonName == "statistic")
                    {
                        ShowStatisticsClick(null, null);
                    }
                });

                plotV.TrackballLayoutUpdate();

                await WaitForBackgroundRecalc(true);
                await Task.Yield();
                
                // During a measurement the bar page receives DateTime.MinValue instead of the
                // trackball time.
                DateTime start = DateTime.MinValue;
                if (!_isMeasurementStarted)
                {
                    start = GetCurrentTrackballTime();
                }

                // An existing barPage is reused; it is set to null in finally, so the next call
                // builds a new one.
                if(this.barPage == null)
                    barPage = new BarPage(this, start, this._maxPlotYvalue);

                await Navigation.PushModalAsync(barPage, false);

                await barPage.PopupClosedTask;
            }
            finally
            {
                if (_isMeasurementStarted)
                {
                    //to prevent moving of trackball during measurement
                    plotV.UpdateScale(LibGlobalSettings.Settings.IntervalLength + 1);
                }
                else if (BarPagePresent && (FileListClass.FLC.TotalCount > 0))
                {
                    float tbtime = barPage.CurrentTime;
                    await Task.Yield();
                    await plotV.SetTrackBallFromTime(tbtime, false);
                }

                // Unsubscribing in finally keeps stale handlers from firing after the bar page is
                // gone.
                MessagingCenter.Unsubscribe<Page, string>(this, "ButtonInBarWindowPressed");

                barPage = null;
            }
        }

        /// <summary>
        /// Returns the native trackball index; when there is none (-1) and data exists, it uses the
        /// last index of the longer data list, e.g. 499 for 500 entries.
        /// </summary>
        private static int GetCurrentTrackballPosition()
        {
            int iPos = DependencyService.Get<IXFormToNativeValueChartTranslator>().PositionIndex();
            if (iPos == -1 && FileListClass.FLC.TotalCount > 0)
                iPos = FileListClass.FLC.GetLongerDataList().Count - 1;

            return iPos;
        }
        private static DateTime GetCurrentTrackballTime()
        {
            return DependencyService.Get<IXFormToNativeValueChartTranslator>().TbFirstTime;
        }

        /// <summary>
        /// Toggles whether the trackball shows statistics.
        /// </summary>
        private void TrackballOptionsButtonClick(object sender, EventArgs e)
        {
           
            _statistictrackball = !_statistictrackball;
            plotV.UseStatisticInTrackBall(_statistictrackball);
        }

        /// <summary>
        /// Fills the time label from the trackball positions, converting indices to seconds; with a
        /// cut, CutTime comes from the second trackball in the same way.
        /// </summary>
        private void TimeLabelTimeChanging(object sender, TimeChangingEventArgs e)
        {
            int iPos = DependencyService.Get<IXFormToNativeValueChartTranslator>().PositionIndex();
            var curTime = FileListClass.FLC.GetTimeFromIndex(iPos);

            if (sender is TimeEditLabel timeLabel)
            {
                if (MathHelper.IsZero(curTime))
                {
                    //workoround for some time not zero at first (some bug exists)
                    curTime = FileListClass.FLC.MaxTime;
                }
                timeLabel.RealTime = TimeSpan.FromSeconds(curTime);
                timeLabel.UseCut = CutOption;
                if (CutOption)
                {
                    int iCut = DependencyService.Get<IXFormToNativeValueChartTranslator>().SecondPositionIndex();
                    var curTimeCut = FileListClass.FLC.GetTimeFromIndex(iCut);
                    if (MathHelper.IsZero(curTimeCut))
                    {
                        //workoround for some time not zero at first (some bug exists)
                        curTimeCut = FileListClass.FLC.MaxTime;
                    }
                    timeLabel.CutTime = TimeSpan.FromSeconds(curTimeCut);
                }
            }
        }

        /// <summary>
        /// Snaps the entered time to the nearest dataset time and moves the main trackball, passing
        /// CutOption along.
        /// </summary>
        private async void TimeLabelTimeChanged(object sender, TimeChangedEventArgs e)
        {
            double curTime = PdoDataset.PD.GetNearestTime(e.ToDouble());
            await plotV.SetTrackBallFromTime(curTime, CutOption);
        }

        /// <summary>
        /// Moves the second (cut) trackball to the nearest dataset time.
        /// </summary>
        private void TimeLabelCutTimeChanged(object sender, TimeChangedEventArgs e)
        {
            double curTime = PdoDataset.PD.GetNearestTime(e.ToDouble());
            plotV.SetSecondTrackBallFromTime(curTime);
        }

        public void OnConnecting(IBleDevice device)
        {

        }

        public void OnConnected(IBleDevice device)
        {
            // Once every device in devicesToConnect is connected, StoredDeviceAreLoaded is
            // broadcast.
            if (devicesToConnect.TrueForAll(d => d.IsConnected))
            {
                MessagingCenter.Send(this, "StoredDeviceAreLoaded");
            }
            // Removing the name lets a later failure for this device show a prompt again.
            _messagePersists.Remove(device.DeviceName);
        }

        public void OnConnectFailed(IBleDevice device, string msg)
        {
            // Failures are reported only when one page is on the stack, i.e. no other page or
            // modal is open above this one.
            if (App.PageStackCount() != 1) return;


            Device.BeginInvokeOnMainThread(async () =>
            {
                // _messagePersists holds names that already have an open prompt, so repeated
                // failures for one device don't stack dialogs; the check and add both run on the
                // main thread.
                if (_messagePersists.IndexOf(device.DeviceName) > -1) return;
                _messagePersists.Add(device.DeviceName);

                if (await TwoButtonsDialog.Show(
                    "Device " + device?.DeviceName + " not found. Try again?",
                    "",
                    "Ok", "Cancel"))
                {
                    // On "Ok" the name is cleared and a new connection attempt starts.
                    _messagePersists.Remove(device.DeviceName);
                    device.Connect(true);
                }
                else
                {
                    // On cancel the device is dropped from the auto-connect list under listLocker.
                    // Auto-connect stops once the list is empty, and ends with the others when
                    // they are all connected.
                    lock (listLocker)
                    {
                        device.Disconnect();
                        devicesToConnect.Remove(device);
                        if (devicesToConnect.Count == 0)
                            CancelAutoconnect();
                        else if (devicesToConnect.TrueForAll(d => d.IsConnected))
                            MessagingCenter.Send(this, "StoredDeviceAreLoaded");
                    }
                }
            });
        }

        public void OnDisconnected(IBleDevice device)
        {

        }

        public void OnDeviceInfoAvailable()
        {

        }

    }
}
