/*
 * Handles part of the measurement page's work: what happens after a recording is saved, opening a
 * file handed in from outside, stopping both devices, averaging the latest forces, solving for
 * two-device calibration factors and drawing legend icons. The saved-file handler makes the file
 * name absolute and then sends it to each enabled target in turn: own server, WebDAV, iCloud and
 * Google Drive. When the saving writer is a PdoFileWriter, it treats the save as a rewrite and
 * replaces the stored copy. The helpers read shared static state: PdoDataset.PD,
 * FileListClass.FLC, the global settings and the _cvalues array.
 */
using CommonLib.Classes.Files;
using loadpad.FilesPages;
using loadpad.FilesPagesHelpers;
using loadpad.Helpers;
using loadpad.Interfaces;
using Plugin.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;
using loadpad.Plot;
using Xamarin.Forms.Xaml;
using CommonLib.Classes;
using CommonLib.Interfaces;
using CommonLib;
using Microsoft.AppCenter.Analytics;
using Xamarin.Essentials;
using System.IO;
using loadpad.ServerTransfer;
using Xamarin.Forms.Internals;
using loadpad.Classes;

namespace loadpad
{
    /// <summary>
    /// Represent Measurement Page
    /// Some complex code of working with BLE included
    /// </summary>
    public partial class MainPageSecondTry : ContentPage, ICallback, IMainPage
    {
        public static int StoredDevicesCount { get; set; } = -1;
        public static bool InspectStartService = true;
        public static bool LockUpdateIndicator = false;
        public static bool IsMainActivity = true;
        public static bool ZoomAndMoveLock = false;
        public static bool StartChartLock = true;
        public static bool FirstAppRun = true;
        public static bool[] IsAccelerationToggled = new bool[] { true, true, true };
        static readonly (string, int) SensorNotSelected = ("", -1);

        /// <summary>
        /// Runs as an async void event handler, so the writer that raised it does not wait for the
        /// uploads. The comment is written to the dataset and to the label before any upload
        /// starts.
        /// </summary>
        private async void SaveClassFileSaved(object sender, CommonLib.Classes.FileSavedEventArgs args)
        {
            Device.BeginInvokeOnMainThread(() =>
              {
                  CommentsLabel.Text = args.Comment;
              });
            PdoDataset.PD.Comment = args.Comment;

            // A save raised by PdoFileWriter counts as a rewrite of an existing file. Every target
            // below then replaces its copy instead of adding a new one.
            bool rewrite = sender is PdoFileWriter;

            var settings = (GlobalSettings)LibGlobalSettings.Settings;
            if (!string.IsNullOrEmpty(args.Message))
            {
                DependencyService.Get<IMainActivity>().MakeLongToast(args.Message);
            }
            string filename = args.Filename;
            string worksFolder = DependencyService.Get<IFileWorker>().GetWorkFolder();
            // The match ignores case and only checks that the work folder appears somewhere in the
            // name. A bare name such as "a" becomes WorkFolder/a.pdo (the kind's extension is
            // added when missing), while a name that already holds the folder path is kept as it is.
            if (!filename.ToLower().Contains(worksFolder.ToLower()))
            {
                filename = Utilities.GetFullFileName(filename, args.FileKind);
            }
            if (args.FileKind == FileKind.Pdo && !CutOption)
            {
                // Only PDO saves update the page's current open-file name; a saved cut is a new
                // file beside the open one. ASCII exports leave it unchanged.
                _openFileName = filename;
            }
            switch (args.FileKind)
            {
                case FileKind.Pdo:
                    // Both switches must be on. A rewrite sends only the new header and comment,
                    // while a new file starts a full transfer.
                    if (settings.AutostoringToServer && settings.AutostoringToNovelServerEnabled) //если параметры отправки на сервер включены
                    {
                        var diag = new ConnectionToServer();
                        if(rewrite)
                        {
                            await diag.RunClient(filename, TypeOfMessage.CHANGE_HEADER, -1, args.Comment);
                        }
                        else
                        {
                            await diag.RunClient(filename, TypeOfMessage.StartTransfer, -1, null);
                        }
                    }
                    break;
                case FileKind.Ascii:
                    break;
                default:
                    break;
            }
            // WebDAV has the same two-switch rule as the server. A rewrite deletes the remote file
            // before saving it again, and both calls are awaited one after the other.
            if (settings.AutostoringToOwnCloud && settings.AutostoringToOwnCloudEnabled)
            {
                if(rewrite)
                {
                    await OwnCloudServer.DeleteFileAsync(filename);
                }
                await OwnCloudServer.SaveAsync(filename);
            }

            // The iCloud step is posted to the main thread and not awaited. It can therefore still
            // be running while the Google Drive upload below goes ahead.
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (settings.AutostoringToICloud) //если параметры отправки на сервер включены
                {
                    if (BaseFilePage.HasICloud)
                    {
                        bool b = true;
                        if (rewrite)
                        {
                            b = await DependencyService.Get<IICloudServer>().Delete(filename);
                        }
                        // On a rewrite, the upload runs only if the delete reported success.
                        // Otherwise b stays true and the upload always runs.
                        if (b)
                        {
                            await DependencyService.Get<IICloudServer>().Upload(filename);
                        }
                    }
                }
            });
            if (settings.AutostoringToCloud)
            {
                string mess = "";
                try
                {
                    // Authentication is requested first when the flow's authorization URL is
                    // empty; when Flow is null the comparison is false and this is skipped.
                    if (GoogleDriveRestApi.Flow?.AuthorizationServerUrl == "")
                    {
                        DependencyService.Get<IMainActivity>().Autentication();
                    }
                    if(rewrite) //у google drive нельзя перезаписывать одноименные файлы - можно только пытаться это сделать с помощью API - вначале нужно удалить файл
                    {
                        await GoogleDriveRestApi.DeleteAsync(filename);
                    }
                    mess = await GoogleDriveRestApi.UploadToGoogleDrive(filename, args.Comment);
                }
                catch (Exception ex)
                {
                    mess = "Uploading to Google Drive failed";
                    Utilities.TrackError(ex);
                }
                // The toast is shown on success and on failure. A caught exception replaces the
                // upload result with a fixed failure text.
                DependencyService.Get<IMainActivity>().MakeLongToast(mess);
            }
        }
        /// <summary>
        /// Analyzes the open file request and opens the requested file if current primary page os this and the page is not modal
        /// </summary>
        /// <returns>Must return false to give opportunity to other pages if (true - accepted, false - deny)</returns>
        public async Task<bool> OpenExternalFile()
        {
            // Returns false when nothing is queued, so that other pages get a chance to take the
            // request.
            if (string.IsNullOrEmpty(FileToOpen) )
            {
                return false;
            }
            // When the page is busy, FileToOpen is kept, so a later call can still open it. It is
            // cleared only after a successful open.
            if (IsMeasurementStarted || App.PageStackCount() != 1 || App.IsModal)
            {
                DependencyService.Get<IMainActivity>()
                    .MakeLongToast("Application is busy, the file cannot be opened");
                return false;
            }
            NovelFileInfo fileInfo = await NovelFileInfo.CreateFromPdoFile(FileToOpen);
            await OpenFile(fileInfo);
            FileToOpen =null;
            return true;
        }

        /// <summary>
        /// Checks whether no sensors are assigned to the devices of the current dataset
        /// </summary>
        /// <returns>True if every device of the dataset has no sensors</returns>
        internal static bool NoSensorsAssigned()
        {
            // With one device, only the first description is checked. Any other count reads
            // descriptions 0 and 1, so the dataset must hold at least two of them.
            if (PdoDataset.PD.DevicesCount == 1)
            {
                return ((IDescriptionWithAreas)PdoDataset.PD.DeviceDescriptions[0]).SensorCount == 0;
            }
            return ((IDescriptionWithAreas)PdoDataset.PD.DeviceDescriptions[0]).SensorCount == 0
                && ((IDescriptionWithAreas)PdoDataset.PD.DeviceDescriptions[1]).SensorCount == 0;
        }

        /// <summary>
        /// Stops the measurement on both devices
        /// </summary>
        private void StopMeasurement(IBleDevice firstDevice, IBleDevice secondDevice)
        {
            // The page unregisters itself from each device before sending that device's stop
            // command. ForceReceiveType is reset to None only after both devices have been told to
            // stop.
            ClearLabels();
            IsMeasurementStarted = false;
            firstDevice.UnregisterCallback(this);
            firstDevice.SendStopMeasurementCommand(DateTime.MinValue);
            secondDevice.UnregisterCallback(this);
            secondDevice.SendStopMeasurementCommand(DateTime.MinValue);
            ForceReceiveType = ForceReceiveTypes.None;
        }

        /// <summary>
        /// Ends a running measurement: the devices stop streaming, the measurement service stops,
        /// the user is told why, and a recording (not a calibration or the check before an OBM
        /// run) is offered for saving. A call after the stop does nothing.
        /// </summary>
        private void StopMeasurement(StopMeasurementReason reason)
        {
            if (!IsMeasurementStarted)
                return;

            var receiveType = ForceReceiveType;
            IsMeasurementStarted = false;
            ForceReceiveType = ForceReceiveTypes.None;
            foreach (var device in ConnectedDevices)
            {
                if (device.Ready)
                {
                    device.UnregisterCallback(this);
                    device.SendStopMeasurementCommand(DateTime.Now);
                }
            }
            DependencyService.Get<IMainActivity>().StopMeasurement();
            SetStartButtonText("Start");

            if (receiveType == ForceReceiveTypes.TestBeforeOBM)
                _ = Popup.LoadIndicator.Hide();

            string message = reason switch
            {
                StopMeasurementReason.ButtonPressed or StopMeasurementReason.BipedalCalibration => null,
                StopMeasurementReason.MaxTimeReached => "Measurement time is over",
                StopMeasurementReason.PhoneBatteryLow => "Low power",
                StopMeasurementReason.ConnectionLost => "Connection to the sensor is lost",
                StopMeasurementReason.CorruptedData => DataTooHighMessage,
                StopMeasurementReason.NeedToResend => "The sensor has to send its data again",
                StopMeasurementReason.ServiceNotStarted => "No data came from the sensors",
                StopMeasurementReason.RadioModuleError => "Radio module error",
                StopMeasurementReason.DisbalanceError => "The force stays at zero. Check the insoles and make zero measurement.",
                _ => "Measurement stopped: " + reason
            };
            if (message != null)
                DependencyService.Get<IMainActivity>().MakeLongToast(message);

            if (receiveType == ForceReceiveTypes.None)
                InitFileSaving(reason);
        }

        /// <summary>
        /// Returns the average total force of the last three measured values of the requested side
        /// </summary>
        private int GetAverageTotalForce(LeftRightEnum leftRight, IBleDevice firstDevice, IBleDevice secondDevice)
        {
            if (firstDevice == null || secondDevice == null)
            {
                return 0;
            }
            List<int> lastForces = new List<int>();
            // Left reads the data list named after the first device. Any other side reads the
            // second device's list.
            IDataList dataList = FileListClass.FLC.GetDataList(leftRight == LeftRightEnum.Left ? firstDevice.DeviceName : secondDevice.DeviceName);
            if (dataList == null)
            {
                return 0;
            }
            // Walks backwards from the newest entry and keeps at most three. With fewer entries it
            // averages what is there, and an empty list gives 0.
            for (int i = dataList.Count - 1; i >= 0; i--)
            {
                lastForces.Add(Convert.ToInt32(dataList[i].TotalForce()));
                if (lastForces.Count == 3)
                {
                    break;
                }
            }
            if (lastForces.Count > 0)
            {
                // The average is truncated by the int cast, so 100, 101 and 103 give 101.33, which
                // becomes 101.
                return (int)lastForces.Average(x => x);
            }
            return 0;
        }

        /// <summary>
        /// Calculates calibration factors of two devices from the collected values and the body weight
        /// </summary>
        /// <returns>True if the factors were found</returns>
        private bool TryCalculateCalibrationFactors(out int factor1, out int factor2, IBleDevice firstDevice, IBleDevice secondDevice)
        {
            factor1 = 0;
            factor2 = 0;
            float bodyWeight = LibGlobalSettings.Settings.BodyWeightInNewtons;
            // Each _cvalues[d] holds two readings of device d. The method solves c1*_cvalues[1][k]
            // + c2*_cvalues[0][k] = bodyWeight for k = 0 and 1, and it needs a positive first
            // reading from device 1 to form the ratio.
            if (_cvalues[1][0] > 0)
            {
                // Multiplying the k = 0 equation by ratio and subtracting it removes c1. For
                // example, with weight 700 and readings 200/300 (device 0) and 500/400 (device 1),
                // ratio is 0.8, c2 = 140/140 = 1 and c1 = (700 - 200)/500 = 1.
                float ratio = (float)_cvalues[1][1] / (float)_cvalues[1][0];
                float c2 = (bodyWeight - bodyWeight * ratio) / (_cvalues[0][1] - _cvalues[0][0] * ratio);
                float c1 = (bodyWeight - c2 * _cvalues[0][0]) / _cvalues[1][0];
                // A negative factor is rejected. Readings that are proportional make the
                // denominator zero, and the resulting infinity or NaN fails this check or the
                // residual check.
                if (c2 < 0d || c1 < 0d)
                {
                    return false;
                }
                float firstError = bodyWeight - (c1 * _cvalues[1][0] + c2 * _cvalues[0][0]);
                float secondError = bodyWeight - (c1 * _cvalues[1][1] + c2 * _cvalues[0][1]);
                // Both equations are put back in and must balance to within 0.1 N of body weight
                // before the result is accepted.
                if (Math.Abs(firstError) < 0.1 && Math.Abs(secondError) < 0.1)
                {
                    // Factors are stored scaled by 1000 and truncated, so 1 becomes 1000. factor1
                    // goes with device 1's readings, and factor2 goes with device 0's.
                    factor1 = (int)(c1 * 1000f);
                    factor2 = (int)(c2 * 1000f);
                    StringBuilder protocol = new StringBuilder();
                    protocol.AppendFormat("{0} {1} {2}\n", firstDevice.FriendlyName, _cvalues[0][0], _cvalues[0][1]);
                    protocol.AppendFormat("{0} {1} {2}\n", secondDevice.FriendlyName, _cvalues[1][0], _cvalues[1][1]);
                    protocol.AppendFormat("c1 * {0} N + c2 *{1} N = {2} N\n", _cvalues[1][0], _cvalues[0][0], bodyWeight);
                    protocol.AppendFormat("c1 * {0} N + c2 *{1} N = {2} N\n", _cvalues[1][1], _cvalues[0][1], bodyWeight);
                    protocol.AppendFormat("c1 = {0}  \nc2 = {1}\n", c1, c2);
                    // The alert is not awaited, so the method returns true while the protocol is
                    // still on screen.
                    DisplayAlert("Protocol of calibration", protocol.ToString(), "Ok");
                    return true;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Creates a small legend icon made of a dashed line of the given color
        /// </summary>
        /// <param name="color">Color of the dashes</param>
        /// <returns>Layout containing the icon</returns>
        internal static StackLayout CreateLegendIcon(Color color)
        {
            StackLayout icon = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Spacing = 0,
                HeightRequest = 12,
                MinimumWidthRequest = 16
            };
            StackLayout dashLine = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 0,
                HeightRequest = 3,
                HorizontalOptions = LayoutOptions.Start
            };
            for (byte i = 0; i < 5; i++)
            {
                BoxView dash = new BoxView
                {
                    WidthRequest = 3,
                    HeightRequest = 3,
                    HorizontalOptions = LayoutOptions.Start
                };
                dash.Color = color;
                dashLine.Children.Add(dash);
            }
            StackLayout topSpacer = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Spacing = 0,
                HeightRequest = 3
            };
            StackLayout bottomSpacer = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Spacing = 0,
                HeightRequest = 3
            };
            // The two 3-unit spacers on either side of the 3-unit line fill 9 of the icon's 12
            // requested units.
            icon.Children.Add(topSpacer);
            icon.Children.Add(dashLine);
            icon.Children.Add(bottomSpacer);
            return icon;
        }
    }
}
