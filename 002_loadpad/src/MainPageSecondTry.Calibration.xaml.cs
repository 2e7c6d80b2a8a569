/*
 * Runs the main page's bipedal insole calibration, zeroing, measurement start and stop, files-page
 * navigation and saving after a measurement. DoBipedalCalibration is a stage machine: each stage
 * awaits a dialog or a device confirmation and then calls itself with the next stage number. The
 * stages share the captured force totals through _cvalues, and a failed or cancelled step jumps to
 * stage 8. Zeroing and calibration both go through UnloadDevice, which asks the user to unload an
 * insole and waits for the device to confirm a zero command. InitFileSaving picks a save mode from
 * settings or a dialog and passes it to DoFileSaving, which writes on a background task behind a
 * loading indicator.
 */
using loadpad.Classes;
using loadpad.Helpers;
using loadpad.Interfaces;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using loadpad.Plot;
using Xamarin.Forms;
using Xamarin.Essentials;
using CommonLib.Classes;
using CommonLib.Interfaces;
using CommonLib.Classes.Mathematics;
using Microsoft.AppCenter.Crashes;
using loadpad.Popup;
using loadpad.FilesPages;
using loadpad.FilesPagesHelpers;
using Rg.Plugins.Popup.Extensions;
using Mathematics = CommonLib.Classes.Mathematics;
using static loadpad.Helpers.FileListClass;

namespace loadpad
{
    public partial class MainPageSecondTry :ContentPage, ICallback, IMainPage
    {
        /// <summary>
        /// Stages run in order from 0 to 7: enter the weight, zero the left insole, zero the right
        /// insole and start measuring, load left, load right, stop and zero both again, then
        /// compute and send the factors. Stage 8 is the shared failure exit. Each next stage is
        /// started without being awaited, so the current call reaches its break and returns while
        /// the next stage goes on.
        /// </summary>
        private async void DoBipedalCalibration(int stage)
        {
            // Yielding first makes every stage, including the ones the method starts from inside
            // itself, continue asynchronously instead of running synchronously inside the caller's
            // switch case.
            await Task.Yield();

            // Calibration needs exactly one pair. Two devices that are not one left and one right
            // fail it at once.
            if (ConnectedDevices.Count != 2) return;

            var firstDevice = ConnectedDevices.FirstOrDefault(d => d.LeftRight == LeftRightEnum.Left);
            var secondDevice = ConnectedDevices.FirstOrDefault(d => d.LeftRight == LeftRightEnum.Right);
            // A missing left or missing right device forces the failure stage, whatever stage was
            // asked for. Stage 8 is the only stage that does not use either device.
            if (firstDevice == null || secondDevice == null) stage = 8;

            int rightFactor;
            int leftFactor;

            switch (stage)
            {
                case 0:
                    // _cvalues[side][phase]: row 0 holds the left totals and row 1 the right
                    // totals. Column 0 is captured while the load is on the first device and
                    // column 1 while it is on the second.
                    _cvalues = new int[2][]; _cvalues[0] = new int[2]; _cvalues[1] = new int[2];
                    _cvalues[0][0] = 0; _cvalues[0][1] = 0; _cvalues[1][0] = 0; _cvalues[1][1] = 0;

                    // The dialog is prefilled with the stored body weight, and the prompt shows
                    // the configured units.
                    var page = new InputDialog(DialogButtons.OKCancel, null, LibGlobalSettings.Settings.BodyWeight.ToString(), "", "Enter weight [" + 
                                               LibGlobalSettings.Settings.Units.ToString() + "]");
                    await Navigation.PushPopupAsync(page, false);
                    await page.PopupClosedTask;

                    if (page.IsCancel)
                        DoBipedalCalibration(8);
                    else 
                    {
                        // The weight is saved only on OK. Cancel ends the calibration as a
                        // failure.
                        GlobalSettings.UpdateWeightAndSave(page.Text);
                        DoBipedalCalibration(1);
                    }
                    break;

                case 1:
                    // Old samples, acceleration values, produced data and the plot are cleared
                    // before zeroing, so the averages taken later in stages 3 and 4 use only this
                    // session's data.
                    FLC.CleanValues();
                    FLC.AccValues.Clear();
                    MeasurementDataProducer.Clear();
                    ClearPlot();
                    plotV.PreStartPlotOptions();
                    PaintPlot();

                    if (await UnloadDevice(firstDevice)) DoBipedalCalibration(2);
                    else DoBipedalCalibration(8);

                    break;

                case 2:
                    if (await UnloadDevice(secondDevice))
                    {
                        // The receive type is set before the callbacks and start commands, so data
                        // arriving from both devices is handled as calibration data.
                        ForceReceiveType = ForceReceiveTypes.BipedalCalibration;
                        firstDevice.RegisterCallback(this);
                        firstDevice.SendStartMeasurementCommand();
                        secondDevice.RegisterCallback(this);
                        secondDevice.SendStartMeasurementCommand();
                        // The measurement timer is limited by the configured measurement time in
                        // seconds.
                        _maxMeasurementTime = TimeSpan.FromSeconds(LibGlobalSettings.Settings.MeasurementTime);
                        IsMeasurementStarted = true;
                        DoMeasurementTimer();

                        plotV.UpdatePlotSettings(ConnectedDevices, false, false);
                        PaintPlot();

                        DoBipedalCalibration(3);
                    }
                    else DoBipedalCalibration(8);

                    break;

                case 3:

                    if (await LoadDevice(firstDevice))
                    {
                        // Both sides are sampled at the same moment, the point where the user
                        // confirmed that the values were stable with the load on the first device.
                        // GetAverageTotalForce supplies the averaged value.
                        _cvalues[0][0] = GetAverageTotalForce(LeftRightEnum.Left, firstDevice, secondDevice); _cvalues[1][0] = GetAverageTotalForce(LeftRightEnum.Right, firstDevice, secondDevice);
                        DoBipedalCalibration(4);
                    }
                    else DoBipedalCalibration(8);

                    break;

                case 4:
                    if (await LoadDevice(secondDevice))
                    {
                        // Same sampling as in stage 3, with the load now on the second device.
                        // This fills column 1 for both sides.
                        _cvalues[0][1] = GetAverageTotalForce(LeftRightEnum.Left, firstDevice, secondDevice); _cvalues[1][1] = GetAverageTotalForce(LeftRightEnum.Right, firstDevice, secondDevice);
                        DoBipedalCalibration(5);
                    }
                    else DoBipedalCalibration(8);

                    break;

                case 5:
                    // Measurement stops before the second pair of zeroing steps. Marking the plot
                    // stopped freezes it while the insoles are unloaded.
                    StopMeasurement( StopMeasurementReason.BipedalCalibration);
                    plotV.Stopped = true;
                    if (await UnloadDevice(firstDevice)) DoBipedalCalibration(6);
                    else DoBipedalCalibration(8);
                    break;

                case 6:
                    if (await UnloadDevice(secondDevice)) DoBipedalCalibration(7);
                    else DoBipedalCalibration(8);
                    break;

                case 7:
                    // TryCalculateCalibrationFactors returning false means the captured totals gave
                    // no usable factors, which counts as a failure.
                    if (TryCalculateCalibrationFactors(out rightFactor, out leftFactor, firstDevice, secondDevice))
                    {
                        // The first factor goes with the right foot's readings and the second with
                        // the left foot's, so each device gets the factor of its own readings.
                        firstDevice.SendCalibrationCorrectionFactorCommand(leftFactor);
                        // The factors are sent before the password prompt. A wrong password or a
                        // cancel only skips the save commands below.
                        secondDevice.SendCalibrationCorrectionFactorCommand(rightFactor);

                        // The validator compares the entered text with a fixed string. Only
                        // PasswordIsGood decides whether the devices are told to save.
                        var passDialog = new InputDialog(DialogButtons.OKCancel, (string value) => value == "<CALIBRATION_PASSWORD>", "", "Verify", "Please enter password:");
                        await Navigation.PushPopupAsync(passDialog, false);
                        await passDialog.PopupClosedTask;

                        if (passDialog.PasswordIsGood)
                        {
                            firstDevice.SendSaveCalibrationDataCommand();
                            secondDevice.SendSaveCalibrationDataCommand();
                        }
                        // The totals are released once factors have been calculated, whether or
                        // not the save commands were sent.
                        _cvalues = null;
                    }
                    else DoBipedalCalibration(8);
                    break;

                case 8:
                    // Every failure path ends here. It stops any running measurement with an error
                    // reason and shows one general message.
                    StopMeasurement(StopMeasurementReason.ErrorOccured);
                    await DisplayAlert(Consts.ProgramCaption, "Calibration process failed (error, no acknowledgement, user break).", "Ok");
                    break;
            }



        }



        /// <summary>
        /// Hides the trackball, empties the plot and redraws the legend so the cleared plot still
        /// shows it.
        /// </summary>
        private void ClearPlot()
        {
            plotV.HideTb();
            
            plotV.ClearPlot();

            DrawLegend();
        }

        /// <summary>
        /// Returns true only when there is at least one device description and every TotalArea lies
        /// strictly between 0 and 100. With areas 50 and 120 the loop stops at 120 and returns
        /// false. A null dataset, a null list or an empty list also return false.
        /// </summary>
        private bool CheckArea()
        {
            bool res = false;

            if (PdoDataset.PD != null && PdoDataset.PD.DeviceDescriptions != null)
            {
                foreach (var dd in PdoDataset.PD.DeviceDescriptions)
                {
                    res = dd.TotalArea > 0 && dd.TotalArea < 100;
                    if (!res)
                        break;
                }
            }

            return res;
        }

        private async void ShowSettingsPage(object sender, EventArgs e)
        {

            // Navigation is blocked while devices are autoconnecting.
            if (IsAutoconnecting)
                return;

            try
            {
                await Navigation.PushAsync(new NewSettingsPage(), false);
            }
            catch (Exception ex)
            {
                // A stack-space failure gets a fixed message. Any other failure shows its own
                // exception message.
                if (ex.Message.StartsWith("Insufficient stack space"))
                {
                    await DisplayAlert(Consts.ProgramCaption, "Error!\n Insufficient stack space", "Ok");
                }
                else
                {
                    await DisplayAlert(Consts.ProgramCaption, ex.Message, "Ok");
                }
            }
        }

        /// <summary>
        /// Visibility is written only when it differs from the wanted state, so repeated calls
        /// leave the label alone.
        /// </summary>
        private void UpdateTotalForceVisibility()
        {
            if (IsTotalForceVisible())
            { 
                if (!TotalForceLabel.IsVisible) 
                    TotalForceLabel.IsVisible = true;
            }           
            else 
                if (TotalForceLabel.IsVisible) 
                    TotalForceLabel.IsVisible = false;
        }
        /// <summary>
        /// Picks the Y-axis maximum: configured pressure or force by default, or a value taken from
        /// the loaded file when that option applies.
        /// </summary>
        private void SetMaxYValueForPlot()
        {
            if (LibGlobalSettings.Settings.IsPressurePresent)
                _maxPlotYvalue = LibGlobalSettings.Settings.MaxPressure;
            else
                _maxPlotYvalue = LibGlobalSettings.Settings.MaxForce;

            // File-based scaling applies only while the last operation is FromFile and the option is
            // on. Otherwise the configured pressure or force maximum is used.
            if (LibGlobalSettings.Settings.UseMaxForceFromFile && this.LastOperation == Mathematics.CalculationType.FromFile)
            {
                if (FLC.TotalCount > 0)
                {
                    _maxPlotYvalue = FLC.MaxForce;
                    // A file with zero peak force falls back to the configured maximum divided by
                    // 1.2, for example 1200 gives 1000.
                    if (_maxPlotYvalue == 0)
                        _maxPlotYvalue = (int)(LibGlobalSettings.Settings.MaxForce / 1.2);
                }
                // In pressure mode this result replaces the force-based value above. The peak
                // force is divided by the smallest zone area of the first device, in thousandths.
                if (LibGlobalSettings.Settings.IsPressurePresent && PdoDataset.PD.DeviceDescriptions != null && PdoDataset.PD.DeviceDescriptions.Length > 0)
                {
                    // The area starts at 0.01, and only positive zone areas below it replace it.
                    // With a peak of 500 and a smallest area of 0.005, the axis maximum is 500 / 5
                    // = 100.
                    float minArea = 0.01f;


                    foreach (var z in PdoDataset.PD.DeviceDescriptions[0].Zones)
                    {
                        if (z.Area.ValueM < minArea && z.Area.ValueM > 0)
                            minArea = z.Area.ValueM;
                    }

                    _maxPlotYvalue = FLC.MaxForce / (minArea * 1000);
                }
            }
            UpdatePlotYaxis(_maxPlotYvalue);

        }

        /// <summary>
        /// Runs the Bluetooth and geolocation checks and warnings in sequence. It returns true in
        /// every case, so callers cannot learn the outcome from it.
        /// </summary>
        private async Task<bool> CheckAndWarnPermissions()
        {
            await CheckBluetooth();
            await WarnAboutBluetooth();
            await CheckGeolocation();
            await WarnAboutGeolocation();
            return true;
        }


        /// <summary>
        /// A request is shown only when the permission is not already granted. The result is true
        /// only if the final status is Granted.
        /// </summary>
        private async Task<bool> CheckAndRequestPermission<T>() where T : Xamarin.Essentials.Permissions.BasePermission, new()
        {
            PermissionStatus status = await Permissions.CheckStatusAsync<T>();
            if (status != PermissionStatus.Granted)
                status = await Permissions.RequestAsync<T>();

            return status == PermissionStatus.Granted;
        }

        private async void ShowFilesPageButtonClick(object sender, EventArgs args)
        {

            if (IsAutoconnecting) return;
            if (IsMeasurementStarted) return;


            // The button stays disabled until permission handling and navigation finish, which
            // blocks double taps. The finally block turns it back on even after an early return.
            FilesButton.IsEnabled = false;
            try
            {
                if (!await CheckAndRequestPermission<Permissions.StorageWrite>())
                {
                    await DisplayAlert(Consts.ProgramCaption, "Storage permissions should be enabled for data viewing.", "Ok");
                    return;
                }

                try
                {
                    // When the work folder has no .pdo files, AssetsFile is called on the platform
                    // service. Failures here are tracked and do not block opening the page.
                    if (Directory.GetFiles(DependencyService.Get<IFileWorker>().GetWorkFolder(), "*.pdo").Length == 0)
                        DependencyService.Get<IMainActivity>().AssetsFile();
                }
                catch (Exception ex)
                {
                    ex.TrackError();
                }

                // The handler unsubscribes itself before opening the file, so one subscription
                // opens at most one selected file.
                MessagingCenter.Subscribe<NovelFileInfo>(this, "FileIsSelected",
                async (obj) =>
                {
                    MessagingCenter.Unsubscribe<NovelFileInfo>(this, "FileIsSelected");
                    await OpenFile(obj);
                });

                await Navigation.PushAsync(new FilesPage(), false);
            }
            finally
            {
                FilesButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Every non-sync device is asked in turn, even after an earlier refusal. The result is
        /// true if any device confirmed zeroing, for example answers false and true give true.
        /// </summary>
        private async Task<bool> UnloadDevices()
        {
            bool res = false;
            var valuableDevices = ConnectedDevices.Where(d => !d.IsSyncDevice).ToArray();
            if (valuableDevices.Any())
            {
                var count = valuableDevices.Count();
                var answers = new bool[count];
                for (int i = 0; i < count; i++)
                    answers[i] = await UnloadDevice(valuableDevices[i]);

                for (int i = 0; i < count; i++)
                    res = res || answers[i];
            }
            return res;

        }

        /// <summary>
        /// A device that is not ready returns false without showing a dialog.
        /// </summary>
        private async Task<bool> UnloadDevice(IBleDevice device)
        {
            bool res = false;
            if (device.Ready)
            {
                // Start stays disabled while the dialog and the confirmation wait are open, and
                // finally re-enables it on every path.
                StartButton.IsEnabled = false;
                try
                {
                    res = await TwoButtonsDialog.Show("Please unload the insole " + device.FriendlyName + ".", "Zeroing", "Ok", "Cancel");

                    // The zero command is sent through WaitForConfirmation. Success counts only
                    // when it reports Confirmed, and the failure callback shows the reset advice.
                    if (res)
                        res = await device.WaitForConfirmation(0, () => device.SendZeroMeasurementCommand(), 
                                             async () => await DisplayAlert("Zeroing", "Unloading failed. Please reset the insole and try again.", "Ok")) == ConfirmationCheckResult.Confirmed;
                }
                finally
                {
                    StartButton.IsEnabled = true;
                }


            }
            return res;
        }

        /// <summary>
        /// No command is sent. Success is only the user's OK once the load is shifted onto the
        /// named insole, and a device that is not ready returns false.
        /// </summary>
        private async Task<bool> LoadDevice(IBleDevice device)
        {
            bool res = false;
            if (device.Ready)
                res = await TwoButtonsDialog.Show("Please shift load towards\n" + device.FriendlyName + ".\nClick OK when values stable.", "Bipedal calibration", "Ok", "Cancel");
            return res;
        }
        

        

        private bool ZeroClicked
        {
            get => _zeroClicked;
            // ZeroButton is changed only when the value changes. ZeroButtonClick writes the
            // backing field directly, so this setter's button update does not run there.
            set
            {
                if (_zeroClicked != value)
                {
                    _zeroClicked = value;
                    ZeroButton.IsEnabled = value;
                }
            }
        }

        private async void ZeroButtonClick(object sender, EventArgs e)
        {
            // Taps are ignored while a zero operation is already running or while measuring. The
            // flag is cleared in finally on every exit.
            if (_zeroClicked || _isMeasurementStarted)
                return;
            _zeroClicked = true;
            try
            { 
                // A running background recalculation is closed and cancelled before the view
                // changes mode.
                if (_taskRecalculateInBackground != null && _taskRecalculateInBackground.Status == TaskStatus.Running)
                {
                    // stop the background task
                    FLC.CloseCalc();

                    _taskToken.Cancel();
                }

                CutOption = false;
                plotV.DisableCut();


                // When the last operation is FromFile, this tap only resets to FromMeasure and
                // biofeedback selection. No zeroing is done until the next tap.
                if (LastOperation == Mathematics.CalculationType.FromFile)
                {
                    _sensorForBiofeedback = SensorNotSelected;
                    this.LastOperation = Mathematics.CalculationType.FromMeasure;
                    return;
                }

                this.CancelTaskCalc();

                this.LastOperation = Mathematics.CalculationType.FromMeasure;
                DrawLegend();


                // If no device confirmed zeroing, the plot and flags are left as they are.
                if (!await UnloadDevices())
                    return;

                PrepareToMeasurement();

                // The ASCII-save flag and the low-battery flag start cleared for the next
                // measurement.
                _saveAsciiEnabled = false;
                MeasurementDataProducer.IsLowBattery = false;
            }
            finally
            {
                _zeroClicked=false;
            }

        }

        /// <summary>
        /// Resets the sample buffers, labels and plot, and hides both trackball layers when a
        /// trackball was added, so a new measurement starts with an empty view.
        /// </summary>
        private void PrepareToMeasurement()
        {
            FLC.CleanValues();
            ClearLabels();
            ClearPlot();
            plotV.Stopped = false;
            plotV.PreStartPlotOptions();

            HideTrackBall();
            if (TrackballAdded)
            {
                plotV.HideTb();
                plotV.HideTb2();
            }

        }

        private void StartButtonClick(object sender, EventArgs e)
        {
            // The button is disabled for one second to absorb repeated taps. The timer callback
            // returns false, so it runs only once.
            StartButton.IsEnabled = false;
            Device.StartTimer(TimeSpan.FromSeconds(1), () => { StartButton.IsEnabled = true; return false; });
            if (IsMeasurementStarted)
            {
                StopMeasurement(StopMeasurementReason.ButtonPressed);
            }
            else
            {
                StartMeasurement();
            }
        }



        /// <summary>
        /// _synclocksave acts as a gate: when false, a save flow is already in progress and this
        /// call returns at once. The finally block reopens the gate.
        /// </summary>
        private async void InitFileSaving(StopMeasurementReason reason)
        {
            if (!_synclocksave)
                return;

            _synclocksave = false;


            try
            {
                // This two-space string is passed as the dialog's prompt text.
                string date = "  ";
                              
                // When the phone battery is low, the data is saved without ASCII and without
                // asking.
                if (reason == StopMeasurementReason.PhoneBatteryLow)
                {
                    DoFileSaving(false);
                }
                else 
                {
                    InputDialog dialog;
                    if (LibGlobalSettings.Settings.Autostoring)
                    {
                        if (LibGlobalSettings.Settings.AutostoringWithComments)
                        {
                            dialog = new InputDialog(DialogButtons.OKCancel,  null, "",  "Save data with comment", date);
                            await Navigation.PushPopupAsync(dialog, false);
                            await dialog.PopupClosedTask;
                            switch (dialog.Result)
                            {
                                case DialogResult.Ok:
                                    // _saveAsciiEnabled ends up true exactly when the ASCII data
                                    // was not written in this save.
                                    _saveAsciiEnabled = !LibGlobalSettings.Settings.AutostoringWithASCII;
                                    DoFileSaving(LibGlobalSettings.Settings.AutostoringWithASCII, dialog.Text);
                                    break;
                                case DialogResult.Cancel:
                                    // Cancelling discards the temporary recording data instead of
                                    // saving it.
                                    PartSaveARecClass.Init("").CleanTemp(true);
                                    break;
                            }
                        }
                        else
                        {
                            _saveAsciiEnabled = !LibGlobalSettings.Settings.AutostoringWithASCII;
                            DoFileSaving(LibGlobalSettings.Settings.AutostoringWithASCII);
                        }
                    }
                    else
                    {
                        dialog = new InputDialog(DialogButtons.YesNoWithAscii,  null, "", "Save data with comment", date);
                        await Navigation.PushPopupAsync(dialog, false);
                        await dialog.PopupClosedTask;
                        switch (dialog.Result)
                        {
                            // OK and Cancel do nothing in this dialog, and the temporary data is
                            // kept. Only No discards it.
                            case DialogResult.Ok:
                                {
                                    break;
                                }
                            case DialogResult.Cancel:
                                {
                                    break;
                                }
                            case DialogResult.Yes:
                                _saveAsciiEnabled = true;
                                DoFileSaving(false, dialog.Text);
                                break;
                            case DialogResult.YesWithAscii:
                                _saveAsciiEnabled = false;
                                DoFileSaving(true, dialog.Text);
                                break;
                            case DialogResult.No:
                                PartSaveARecClass.Init("").CleanTemp(true);
                                break;
                        }
                        
                         
                    }
                }

                // this way it can be selected on Ios and not selected on Android
                Device.BeginInvokeOnMainThread(() =>
                    {
                        // DoFileSaving is started without being awaited, so this refresh and the
                        // reopening of the gate can happen before the file write ends.
                        plotV.TrackballLayoutUpdate();
                    });

            }
            finally
            {
                
                _synclocksave = true;
            }
        }

        /// <summary>
        /// Writes the current data as a PDO file on a background task. A cut save names the file
        /// after the opened file plus the cut name, and startIndex and endIndex are passed through
        /// to the save.
        /// </summary>
        private async void DoFileSaving(bool withASCII, string comments = "", bool cut = false, string cutName = null, int startIndex = -1, int endIndex = -1)
        {
            // The indicator is shown through the main thread, because this method may be called
            // off it.
            Device.BeginInvokeOnMainThread(async () => { await LoadIndicator.Show(this, "Saving..."); });

            try
            {
                if (cut)
                {
                    // Colons become dashes. For "/data/run1.pdo" and "12:30" the text after the
                    // last slash is "/run1.pdo", and Substring(1, 9 - 4 - 1) gives "run1", so the
                    // name is "run1_[12-30]". The four trimmed characters assume a four-character
                    // extension.
                    cutName = cutName.Replace(':', '-');
                    int last = _openFileName.LastIndexOf('/');
                    cutName = _openFileName.Substring(last, _openFileName.Length - last).Substring(1, _openFileName.Substring(last, _openFileName.Length - last).Length - 4 - 1)
                        + "_[" + cutName + "]";
                }
                else
                {
                    cutName = null;
                }
                

                // Acceleration data is written only when the acceleration setting is on.
                var accelerationValues = LibGlobalSettings.Settings.Acceleration ? FLC.AccValues : null;
                await Task.Run(() => _saveClass.SaveStandartPDO(accelerationValues, null, _loadedFileHeader, withASCII, comments, cutName, 
                                  false, startIndex, endIndex));

            }
            finally
            {
                // The indicator is hidden even when saving throws. On iOS a message tells
                // subscribers that saving has ended.
                Device.BeginInvokeOnMainThread(async () => 
                {
                    await LoadIndicator.Hide();
                    if (App.IsIOS)
                        MessagingCenter.Send<object>(this, "IOS");
                });
                
            }

        }


    }

}
