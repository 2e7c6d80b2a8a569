/*
 * Runs one flash-only measurement session across a fixed set of BLE insole devices, from start
 * through stop, size query, download, PDO file save and optional flash erase, then returns to the
 * previous page. Each device has an ObmDispatcher whose State tells OnForceData how to read the
 * next incoming packet, so the commands sent and the states set must stay paired: Start, Stop,
 * then Size, then Data or EraseFlash. A one-second timer, created by Register through IsActive,
 * ticks the measurement clock and triggers periodic status checks and reconnects. Downloaded
 * packets flow through one ObmProducer per device into FileListClass.FLC. When every producer
 * reports finished, MakePdoFile resamples each device's list to the start–stop span and saves the
 * file.
 */
using CommonLib.Classes;
using CommonLib.Interfaces;
using loadpad.Helpers;
using loadpad.Interfaces;
using loadpad.Popup;
using Rg.Plugins.Popup.Extensions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace loadpad.Classes
{
    public class ObmModel : BaseModelClass, ICallback
    {
        /// <summary>
        /// Seconds between automatic status checks and reconnect attempts; the timer counts
        /// AutoReconnectRemaining down from this value once per second.
        /// </summary>
        public const int AutoReconnectInterval = 30;

        /// <summary>
        /// One-second tick created when IsActive is set to true and disposed on every later set, so
        /// at most one tick runs at a time.
        /// </summary>
        private System.Threading.Timer timer;
        public ObservableCollection<IBleDevice> Devices { get; }

        private readonly IMessageService messageService;

        private readonly Logger logger;

        /// <summary>
        /// One dispatcher per device, filled in the constructor. OnForceData drops packets from any
        /// device missing here.
        /// </summary>
        private readonly Dictionary<IBleDevice, ObmDispatcher> dispatchers;

        private long totalFramesCount;
        private string comment;
        private DateTime startMeasurementTime;
        private DateTime stopMeasurementTime;
        /// <summary>
        /// True once a stop timestamp has been captured, so every device gets the same
        /// stopMeasurementTime. StartMeasurement resets it.
        /// </summary>
        private bool syncStopTime;

        /// <summary>
        /// Filled by DownloadAction with one producer per device. CheckAllProducers and ResizeData
        /// read it after the transfer.
        /// </summary>
        public Dictionary<IBleDevice, ObmProducer> producers;
        /// <summary>
        /// Sum of the devices' DataSize values, set in the Size branch of OnForceData.
        /// TransferringTime and the download progress both divide by or read it.
        /// </summary>
        private int totalSize;
        private int downloadedSize;
        /// <summary>
        /// Count of erase confirmations received in OnForceData. EraseFlash resets it to zero and
        /// waits for it to reach Devices.Count.
        /// </summary>
        private int confirmations;

        public bool IsActive
        {
            // Setting true starts a fresh tick with the countdown reset. Setting false only
            // disposes the old tick, so the clock and auto-reconnect stop.
            set
            {
                MainPageSecondTry.InOBM = value;
                timer?.Dispose();
                if (value)
                {
                    // The timer first fires after one second and then every second.
                    int period = 1 * 1000;
                    AutoReconnectRemaining = AutoReconnectInterval;
                    timer = new System.Threading.Timer(async (stateInfo) =>
                    {
                        if (IsMeasurementStarted)
                        {
                            // Elapsed time is measured from the start timestamp, not counted in
                            // ticks, so a late tick does not skew it.
                            MeasurementTime = DateTime.Now - startMeasurementTime;
                            // After 30 ticks while a measurement runs, the countdown is reset,
                            // status is polled and a reconnect is tried. InternalReconnect returns
                            // at once when everything is connected.
                            if (--AutoReconnectRemaining <= 0)
                            {
                                AutoReconnectRemaining = AutoReconnectInterval;
                                CheckStatus();
                                await InternalReconnect(false);
                            }
                            // maxMeasurementTime comes from settings and is compared in seconds.
                            // Once it is exceeded, the measurement is stopped as if the user
                            // pressed Stop.
                            if (MeasurementTime.TotalSeconds > maxMeasurementTime)
                            {
                                IsMeasurementStarted = false;
                            }
                        }
                    }, null, period, period);
                }
            }
        }
        private bool _isMeasurementStarted;
        public bool IsMeasurementStarted
        {
            get => _isMeasurementStarted;
            // Every assignment, even of an unchanged value, queues StartMeasurement or
            // StopMeasurement on the main thread. The derived flags are raised here because they
            // depend on this value.
            set
            {
                _isMeasurementStarted = value;
                RaisePropertyChanged("IsMeasurementStarted");
                RaisePropertyChanged("IsMeasurementStopped");
                RaisePropertyChanged("CanShowMeasurementTime");
                RaisePropertyChanged("CanShowContinuingLabel");
                if (_isMeasurementStarted)
                    Device.BeginInvokeOnMainThread(() => StartMeasurement());
                else
                    Device.BeginInvokeOnMainThread(() => StopMeasurement());
                logger.WriteDebugLog(new LogBuilder().
                    Init(IsMeasurementStarted.ToString(), "IsMeasurementStarted"));
            }
        }

        public bool IsMeasurementStopped => !IsMeasurementStarted;

        private bool _isConnected;
        public bool IsConnected
        {
            get => _isConnected;
            set
            {
                // Setting this also refreshes every command's can-execute state, because most
                // commands depend on the connection.
                _isConnected = value;
                RaisePropertyChanged("IsConnected");
                UpdateConnectCommandsAndProperties();
                // The busy indicator stays up only while a measurement is running, where
                // StartMeasurement shows it.
                if (IsMeasurementStopped)
                    _page.HideBusyIndicator();
                logger.WriteDebugLog(new LogBuilder().
                    Init(IsConnected.ToString(), "IsConnected"));
            }
        }

        /// <summary>
        /// Fixed row height of 50 per device; for example, two devices give 100.
        /// </summary>
        public int ListViewHeight => Devices.Count * 50;

        public bool AllDevicesConnected => Devices.All(device => device.Ready);
        /// <summary>
        /// DataSize is -1 until the device answers the size request, so this becomes true only
        /// after every device has reported.
        /// </summary>
        public bool AllDataSizeReceived => Devices.All(device => device.DataSize > -1);

        private bool _isReconnecting;
        public bool IsReconnecting
        {
            get => _isReconnecting;
            set
            {
                _isReconnecting = value;
                RaisePropertyChanged("IsReconnecting");
                UpdateConnectCommandsAndProperties();
                logger.WriteDebugLog(new LogBuilder().
                    Init(IsReconnecting.ToString(), "IsReconnecting"));
            }
        }
        /// <summary>
        /// A reconnect is offered only during a running measurement that has lost at least one
        /// link. CanPressReconnect also blocks it while an attempt is already in progress.
        /// </summary>
        public bool CanPerformReconnect => IsMeasurementStarted && !IsConnected;
        public bool CanPressReconnect => CanPerformReconnect && !IsReconnecting;

        private int _autoReconnectRemaining;
        public int AutoReconnectRemaining
        {
            get { return _autoReconnectRemaining; }
            set { _autoReconnectRemaining = value; RaisePropertyChanged("AutoReconnectRemaining"); }
        }

        private bool _isTransferring;
        public bool IsTransferring
        {
            get { return _isTransferring; }
            set
            {
                _isTransferring = value;
                RaisePropertyChanged("IsTransferring");
                UpdateConnectCommandsAndProperties();
                logger.WriteDebugLog(new LogBuilder().
                    Init(IsTransferring.ToString(), "IsTransferring"));
            }
        }

        /// <summary>
        /// Gives a rough download estimate from totalSize, taken as bits and allowing 3 ms per KB.
        /// </summary>
        public string TransferringTime
        {
            get
            {
                if (totalSize <= 0)
                    return "-";
                // For example, totalSize 262144 gives 262144/8/1024 = 32 KB, and 32*3 = 96 s. That
                // is over 60, so 1.6 min is shown as "2 min".
                float sec  = totalSize / 8f/* bit -> byte*/ / 1024 * 3/*msec/KB*/;
                if (sec > 60)
                {
                    float min = sec / 60;
                    return string.Format("{0:F0} min", min);
                }
                else if (sec < 1)
                {
                    // Estimates under one second are shown as one second rather than a fraction.
                    return "1 sec";
                }
                else
                    return string.Format("{0} sec", sec);
            }
        }
        /// <summary>
        /// Set by StopMeasurement. While true, a device that reconnects is sent the stop command it
        /// may have missed, and MakePdoFile clears it.
        /// </summary>
        public bool DownloadRequired { get; set; }
        private TimeSpan measurementTime;
        public TimeSpan MeasurementTime
        {
            get => measurementTime;
            set { measurementTime = value; RaisePropertyChanged("MeasurementTime"); }
        }
        private RequestType requestType;
        public RequestType RequestType
        {
            get => requestType;
            // Only the stored value is read back by the getter. Each dispatcher also receives the
            // value, overwriting any per-device state set earlier.
            set
            {
                requestType = value;
                foreach (ObmDispatcher dispatcher in dispatchers.Values)
                {
                    dispatcher.State = value;
                }
            }
        }

        private bool _continueExistingMeasurement;
        public bool ContinueExistingMeasurement
        {
            get { return _continueExistingMeasurement; }
            set { _continueExistingMeasurement = value;
                RaisePropertyChanged("ContinueExistingMeasurement");
                RaisePropertyChanged("ContinueExistingMeasurement");
                RaisePropertyChanged("CanShowContinuingLabel");
            }
        }

        /// <summary>
        /// In continue mode no start timestamp is sent to the devices, so a continuing label
        /// replaces the elapsed-time display.
        /// </summary>
        public bool CanShowMeasurementTime => IsMeasurementStarted && !ContinueExistingMeasurement;

        public bool CanShowContinuingLabel => IsMeasurementStarted && ContinueExistingMeasurement;

        public ICommand StopCommand { get; set; }
        public ICommand AbortMeasurementCommand { get; set; }
        public ICommand DownloadCommand { get; set; }
        public ICommand ReturnCommand { get; set; }
        public ICommand ReconnectCommand { get; set; }
        public ICommand AbortTransferCommand { get; set; }
        public ICommand ReconnectAfterCommand { get; set; }

        private readonly object locker = new object();
        private bool _wasAborted;
        private readonly OBMWindow _page;
        private readonly int maxMeasurementTime;

        /// <summary>
        /// Takes a copy of the device list, so later changes to the caller's collection do not
        /// reach this model.
        /// </summary>
        public ObmModel(ObservableCollection<IBleDevice> devices, bool continueExisting, OBMWindow page)
        {
            _page = page;
            _continueExistingMeasurement = continueExisting;
            messageService = DependencyService.Get<IMessageService>();
            maxMeasurementTime = LibGlobalSettings.Settings.MeasurementTime;
            Devices = new ObservableCollection<IBleDevice>(devices);
            dispatchers = new Dictionary<IBleDevice, ObmDispatcher>();
            foreach (IBleDevice device in Devices)
            {
                // Devices are switched to flash streaming here. Unregister switches them back to
                // normal streaming.
                dispatchers.Add(device, new ObmDispatcher());
                device.StreamType = Helpers.StreamTypes.Flash;
            }

            // Commands must exist before IsConnected is set below, because its setter refreshes
            // them.
            CreateCommands();

            // The logger must exist before IsConnected and IsMeasurementStarted are set, because
            // both setters write to it.
            logger = new Logger("obm.txt");

            IsConnected = AllDevicesConnected;
            // When every device is already connected, the measurement starts at once, and the
            // setter queues StartMeasurement.
            if (IsConnected)
                IsMeasurementStarted = true;
        }

        /// <summary>
        /// Raises the derived reconnect flags and passes each command to Run, so that buttons bound
        /// to them can re-evaluate their state.
        /// </summary>
        private void UpdateConnectCommandsAndProperties()
        {
            RaisePropertyChanged("CanPerformReconnect");
            RaisePropertyChanged("CanPressReconnect");
            Run(StopCommand);
            Run(AbortMeasurementCommand);
            Run(DownloadCommand);
            Run(ReturnCommand);
            Run(ReconnectCommand);
            Run(AbortTransferCommand);
            Run(ReconnectAfterCommand);
        }

        private void CreateCommands()
        {
            StopCommand = new Command(StopAction, CanStop);
            AbortMeasurementCommand = new Command(AbortMeasurementAction, CanAbortMeasurement);
            DownloadCommand = new Command(DownloadAction, CanDownload);
            ReturnCommand = new Command(ReturnAction, CanReturn);
            ReconnectCommand = new Command(ReconnectAction, CanReconnect);
            AbortTransferCommand = new Command(AbortTransferAction, CanAbortTransfer);
            ReconnectAfterCommand = new Command(ReconnectAfterAction, CanReconnectAfter);
        }
        /// <summary>
        /// Enabled whenever any device is not ready and no reconnect is in progress, regardless of
        /// measurement state.
        /// </summary>
        private bool CanReconnectAfter(object arg) => !AllDevicesConnected && !IsReconnecting;
        private async void ReconnectAfterAction(object obj)
        {
            logger.WriteDebugLog(new LogBuilder().Init(""));
            // The indicator is hidden later by IsConnected's setter or by OnConnectFailed.
            _page.ShowBusyIndicator("");
            // Uses the slow path with pauses, giving devices time to settle between disconnect and
            // connect.
            await InternalReconnect(true);
        }

        private bool CanDownload(object arg) => IsConnected && !IsTransferring;
        private bool CanReturn(object arg) => !IsTransferring;

        private void StopAction(object obj) => IsMeasurementStarted = false;
        /// <summary>
        /// Stopping needs all links up so that each device gets the stop timestamp. Devices
        /// connected later are handled in OnConnected.
        /// </summary>
        private bool CanStop(object obj) => IsMeasurementStarted && IsConnected;

        private async void AbortMeasurementAction(object obj)
        {
            if (!await messageService.ShowDialogAsync("Abort the measurement?" + Environment.NewLine + "No data will be saved."))
                return;
            // Set before stopping, so that StopMeasurement returns early and no stop command or
            // download follows an abort.
            _wasAborted = true;
            IsMeasurementStarted = false;
            // The flash is erased only if the setting allows it. The page is left either way.
            await EraseFlash();
            await ReturnToMainPage();
        }

        private bool CanAbortMeasurement(object obj)
        {
            return IsMeasurementStarted;
        }
        private async void DownloadAction(object obj)
        {
            // Guards direct calls; the bound command is already disabled when the devices are not
            // connected.
            if (!IsConnected)
            {
                logger.WriteDebugLog(new LogBuilder().Init("not connected", "DownloadAction"));
                return;
            }
            logger.WriteDebugLog(new LogBuilder().Init(""));
            if (IsTransferring)
            {
                DependencyService.Get<IMainActivity>().MakeShortToast("Transferring in progress already");
                return;
            }
            // Set before the comment dialog is awaited, so a second press during the dialog hits
            // the guard above.
            IsTransferring = true;
            InputDialog dialog = new InputDialog(DialogButtons.OKCancel, null, "", "Comment", "Add comment to the measurement?");
            await Application.Current.MainPage.Navigation.PushPopupAsync(dialog, false);
            await dialog.PopupClosedTask;
            // A cancelled dialog leaves the measurement comment empty.
            comment = dialog.Result == DialogResult.Ok
                ? dialog.Text
                : "";

            logger.WriteDebugLog(new LogBuilder().Init("Headers initialized"));
            // Every dispatcher switches to Data before any stream command is sent, so the first
            // packets already reach the producers.
            RequestType = RequestType.Data;
            downloadedSize = 0;
			_page.SetProgress(0);
			producers = new Dictionary<IBleDevice, ObmProducer>();
            // Clears earlier results, because each device's data list is filled from empty by
            // ProducerTransferData.
            FileListClass.FLC.CleanValues();
            foreach (IBleDevice device in Devices)
            {
                ObmProducer producer = new ObmProducer(device, this);
                producer.TransferData += ProducerTransferData;
                producer.TransferFinished += ProduserTransferFinished;
                producer.TransferError += ProducerTransferError;
                producers.Add(device, producer);
                // Each device streams its flash contents in response. OnForceData routes the
                // packets to this device's producer.
                device.SendStreamDataFromFlashCommand();
            }
        }
        private async void ReturnAction(object obj)
        {
            await ReturnToMainPage();
        }
        private async void ReconnectAction(object obj)
        {
            await InternalReconnect(false);
        }
        private bool CanReconnect(object arg)
        {
            return CanPressReconnect;
        }
        private async void AbortTransferAction(object obj)
        {
            if (!await messageService.ShowDialogAsync("Abort the transfer?" + Environment.NewLine + "No data will be saved."))
                return;
            // Cleared first, so that packets still arriving are logged and no longer fed to the
            // producers.
            IsTransferring = false;
            foreach (IBleDevice device in Devices)
            {
                device.SendStopStreamDataFromFlashCommand();
            }
            await EraseFlash();
            await ReturnToMainPage();
        }
        private bool CanAbortTransfer(object obj) => IsTransferring;
        /// <summary>
        /// Also unregisters the callbacks and stops the timer, so no device events reach this model
        /// after the page is popped.
        /// </summary>
        private async Task ReturnToMainPage()
        {
            logger.WriteDebugLog(new LogBuilder().Init("").NeedFlush(true));
            DeviceDisplay.KeepScreenOn = false;
            Unregister();
            await Application.Current.MainPage.Navigation.PopAsync();
        }
        private void ProducerTransferData(object sender, DataTransferEventArgs e)
        {
            try
            {
                IMeasurementData data = e.Data;
                // Each decoded frame is appended to its device's list by device name. Failures are
                // logged and the frame is dropped, so the transfer continues.
                FileListClass.FLC.Add(ref data, e.Device.DeviceName);
            }
            catch (Exception ex)
            {
                logger.WriteDebugLog(new LogBuilder().Init("").AddDevice(e.Device).AddException(ex));
            }
        }
        private async void ProducerTransferError(object sender, BaseTransferEventArgs e)
        {
            // Any producer error ends the whole session with an alert, and the flash is erased
            // when the setting allows it.
            IsTransferring = false;
            logger.WriteDebugLog(new LogBuilder().Init("").AddDevice(e.Device));
            await CleanUpAndExit("Corrupted data. Transfer is stopped.", true);
        }
        private async void ProduserTransferFinished(object sender, TransferFinishedEventArgs e)
        {
            logger.WriteDebugLog(new LogBuilder().
                Init($"StopReason {e.StopReason}", "ProduserTransferFinished").AddDevice(e.Device));
            try
            {
                // ByPhone and unknown reasons give an empty message, so no toast is shown for
                // them.
                string message = GetStopReasonMessage(e.StopReason);
                if (!string.IsNullOrEmpty(message))
                {
                    DependencyService.Get<IMainActivity>().MakeShortToast(message);
                }
            }
            catch (Exception ex)
            {
                logger.WriteDebugLog(new LogBuilder().Init("", "ProduserTransferFinished").
                    AddDevice(e.Device).AddException(ex));
            }
            // Each producer raises this once. Only the last one to finish gets through
            // CheckAllProducers to the file save.
            await CheckAllProducers();
        }
        
        private async Task CheckAllProducers()
        {
            // Returns while any producer is still running, so MakePdoFile runs once, after the
            // final device finishes.
            if (producers.Any(producer => !producer.Value.IsFinished))
                return;
            await MakePdoFile();
        }
        private async Task EraseFlash()
        {
            // Erasing is optional. When the setting is off, the flash keeps the measurement and
            // nothing is awaited.
            if (!((GlobalSettings)LibGlobalSettings.Settings).ClearFlashAfterBtTransfer)
                return;
            confirmations = 0;
            foreach (IBleDevice device in Devices)
            {
                // Each dispatcher is set to EraseFlash first, so the confirmation packet is
                // recognised and counted in OnForceData.
                dispatchers[device].State = RequestType.EraseFlash;
                device.SendEraseFlashCommand(EraseType.Last);
            }
            DateTime start = DateTime.Now;
            TimeSpan timeout = TimeSpan.FromSeconds(10);
            // Polls every 50 ms until every device has confirmed or 10 s have passed. On timeout
            // the caller proceeds without every confirmation.
            while (confirmations < Devices.Count)
            {
                await Task.Delay(50);
                if (DateTime.Now - start > timeout)
                    break;
            }
        }
        private string GetStopReasonMessage(StopReason reason)
        {
            switch (reason)
            {
                case StopReason.ByPhone:
                    return "";
                case StopReason.FlashFull:
                    return "flash is full";
                case StopReason.BatteryEmpty:
                    return "battery is empty";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Must be called before device events are expected. It starts the tick and subscribes this
        /// model as each device's callback.
        /// </summary>
        public void Register()
        {
            IsActive = true;
            foreach (IBleDevice device in Devices)
            {
                device.RegisterCallback(this);
            }
            // Raised again so a page that is just attaching picks up the current connection state.
            RaisePropertyChanged("IsConnected");
        }
        public void Unregister()
        {
            foreach (IBleDevice device in Devices)
            {
                device.UnregisterCallback(this);
                device.StreamType = Helpers.StreamTypes.Stream;
            }
            // Setting false disposes the timer, so the clock and auto-reconnect stop.
            IsActive = false;
        }
        /// <summary>
        /// Runs on the main thread from the IsMeasurementStarted setter. It puts every dispatcher
        /// into Start and, unless continuing a measurement, sends names and the start timestamp.
        /// </summary>
        public void StartMeasurement()
        {
            RequestType = RequestType.None;
            foreach (IBleDevice device in Devices)
                device.DataSize = -1;// indicator that it's not received
            Task.Delay(100);
            syncStopTime = false;
            startMeasurementTime = DateTime.Now;
            logger.WriteDebugLog("StartMeasurementTime sent " + startMeasurementTime.ForLog(), false);
            // Logs only the two low bytes of the millisecond part of the start time.
            byte[] milliseconds = BitConverter.GetBytes(startMeasurementTime.Millisecond);
            logger.WriteDebugLog($"StartMeasurementTime milliseconds {milliseconds[0]} {milliseconds[1]}", false);
            foreach (IBleDevice device in Devices)
            {
                dispatchers[device].State = RequestType.Start;
                // In continue mode the devices are already recording, so no command is sent. The
                // dispatcher still expects a Start reply, and any packet in that state just resets
                // it to None.
                if (!_continueExistingMeasurement)
                {
                    device.SendInsoleNamesCommand(Devices);
                    device.SendStartMeasurementFlashOnlyCommand(startMeasurementTime);
                }
            }
            _page.ShowBusyIndicator("");
        }
        public void StopMeasurement()
        {
            // After an abort, no stop commands are sent, so no size request or download follows.
            if (_wasAborted)
            {
                return;
            }
            _page.HideBusyIndicator();
            foreach (IBleDevice device in Devices)
            {
                // Disconnected devices are skipped here. OnConnected sends them the stop later,
                // because DownloadRequired becomes true below.
                if (device.IsConnected)
                {
                    SendStopCommand(device);
                }
            }
            DeviceDisplay.KeepScreenOn = true;
            DownloadRequired = true;
        }
        /// <summary>
        /// Sends the shared stop timestamp and marks the dispatcher as StopSent, so that
        /// OnConnected does not send it twice. The dispatcher switches to Stop so the reply is read
        /// as a stop confirmation.
        /// </summary>
        private void SendStopCommand(IBleDevice device)
        {
            if (!dispatchers.ContainsKey(device))
            {
                logger.WriteDebugLog(new LogBuilder().Init("Wrong device!", "SendStopCommand").AddDevice(device));
            }
            logger.WriteDebugLog(new LogBuilder().Init("", "SendStopCommand").AddDevice(device));
            // The first device stopped fixes the timestamp. Later devices, including late
            // reconnects, reuse it, so all devices record the same end.
            if (!syncStopTime)
            {
                stopMeasurementTime = DateTime.Now;
                syncStopTime = true;
            }
            logger.WriteDebugLog("StopMeasurementTime sent " + stopMeasurementTime.ForLog(), false);
            byte[] milliseconds = BitConverter.GetBytes(stopMeasurementTime.Millisecond);
            logger.WriteDebugLog($"StopMeasurementTime milliseconds {milliseconds[0]} {milliseconds[1]}", false);
            dispatchers[device].State = RequestType.Stop;
            dispatchers[device].StopSent = true;
            device.SendStopMeasurementCommand(stopMeasurementTime);
        }
        /// <summary>
        /// Runs every 30 s from the timer. A reply with service code 0 in the Status state means
        /// the sensor stopped the measurement on its own.
        /// </summary>
        private void CheckStatus()
        {
            if (!IsMeasurementStarted)
            {
                RequestType = RequestType.Stop;// because stop status is not implemented
                return;
            }
            RequestType = RequestType.Status;
            foreach (IBleDevice device in Devices)
            {
                if (device.IsConnected)
                {
                    // Only connected devices are polled. A device that drops out keeps its Status
                    // state until another state is set.
                    device.SendGetOBMStatusCommand();
                }
            }
        }
        /// <summary>
        /// needDelay true waits 1 s between each disconnect and connect and 500 ms at the end. The
        /// timer and the Reconnect button use false.
        /// </summary>
        private async Task InternalReconnect(bool needDelay)
        {
            // Returning when connected or mid-reconnect stops the timer and the buttons from
            // overlapping attempts.
            if (IsConnected || IsReconnecting)
                return;
            IsReconnecting = true;
            try
            {
                foreach (IBleDevice device in Devices)
                {
                    // Only devices that dropped out are cycled; devices that are still connected
                    // keep their link.
                    if (!device.IsConnected)
                    {
                        logger.WriteDebugLog(new LogBuilder().Init("").AddDevice(device));
                        device.Disconnect();
                        if (needDelay)
                            await Task.Delay(1000);
                        device.Connect(false);
                    }
                }
                if (needDelay)
                    await Task.Delay(500);
            }
            finally
            {
                // Cleared in finally, so a failed connect call cannot leave reconnect blocked for
                // good.
                IsReconnecting = false;
            }
        }
        /// <summary>
        /// Runs once, after every producer has finished. It fixes the time span, resamples the
        /// data, saves the PDO file off the UI thread and then cleans up.
        /// </summary>
        private async Task MakePdoFile()
        {
            // The largest frame count any producer received sets totalFramesCount, which is used
            // for the start-time fallback below.
            totalFramesCount = producers.Values.Max(producer => producer.TotalFramesCountReceived);
            startMeasurementTime = producers.Values.Max(producer => producer.StartMeasurementTime);
            // A MinValue result means no producer supplied a start time. The start is then worked
            // back from the stop time, for example 6000 frames at a period of 10 give stop minus
            // 60 s.
            if (startMeasurementTime == DateTime.MinValue)
            {
                byte period = Devices.Max(device => device.StoredScanPeriod);
                startMeasurementTime = stopMeasurementTime - 
                    TimeSpan.FromMilliseconds(period * totalFramesCount);
            }
            MainPageSecondTry.StartMeasureTime = startMeasurementTime;

            AHeaders loadedFileHeader = new AHeaders();
            loadedFileHeader.TranslateBLEDevice(PdoDataset.PD, null);
            // Must run before the save, because the save writes the resampled lists and the header
            // record counts set there.
            ResizeData();

            // pdo file saving produces CPU high load. 
            // It causes data loss if it is not offloaded to separate thread
            SaveClass saveClass = SaveClass.Instanse();
            // Nothing else makes the work folder when no streamed measurement ran before.
            System.IO.Directory.CreateDirectory(DependencyService.Get<IFileWorker>().GetWorkFolder());
            await Task.Run(() => 
            {
                try
                {
                    // Any exception inside the save is only logged. Cleanup and return still run
                    // after the task finishes.
                    string filename = saveClass.SaveStandartPDO(null, null, loadedFileHeader,
                        LibGlobalSettings.Settings.AutostoringWithASCII, comment, null, false);
                    if (!string.IsNullOrEmpty(filename))
                    {
                        // Other parts of the app can subscribe to this message to receive the
                        // saved file name.
                        MessagingCenter.Send(filename, "ObmFileIsReady");
                    }
                }
                catch (Exception e)
                {
                    logger.WriteDebugLog(new LogBuilder().Init("").AddException(e));
                }
            });
            IsTransferring = false;
            DownloadRequired = false;
            logger.WriteDebugLog(new LogBuilder().Init("Transfer finished.").NeedFlush(true));
            await CleanUpAndExit("All data transferred.", false);
        }

        /// <summary>
        /// Resamples each device's data list so its length matches the stop-minus-start span
        /// divided by its scan period, with times rebuilt from the new index.
        /// </summary>
        private void ResizeData()
        {
            if (FileListClass.FLC.IsEmpty)
                return;
            
            // Indexes the header's device descriptions and advances only for devices whose list
            // has data.
            int idx = 0;
            foreach (IBleDevice device in producers.Keys)
            {
                // Returns index times StoredScanPeriod divided by 1000, or 0 for index 0; for
                // example, index 3 with period 10 gives 0.03.
                float GetPreciseTime(long index)// in msec
                {
                    if (index == 0)
                        return 0;
                    return index * device.StoredScanPeriod / 1000f;
                }
                ObmProducer producer = producers[device];
                {
                    IDataList dataList = FileListClass.FLC.GetDataList(device.DeviceName);
                    if (dataList == null || dataList.Count == 0)
                        continue;
					// The device's own frame counter is reset here; the resampled list becomes the
					// count that matters.
					device.TotalFramesCount = 0;
                    int countFromData = dataList.Count; // real count
					int count = dataList.Count;

                    int newCount;
                    List<IMeasurementData> newDataList;
                    // First we check missed data at the end
                    IMeasurementData lastItem = dataList[dataList.Count - 1];
                    float currentTime = lastItem.CurrentTime;
                    for (int i = count; i < producer.TotalFramesCountReceived; i++)
                    {
                        currentTime += GetPreciseTime(i);
                        IMeasurementData item = MeasurementDataFactory.Create(lastItem, device, currentTime, true);
                        dataList.Add(ref item);
					}
                    count = dataList.Count;
                    // The cast applies to the milliseconds before the integer division. For
                    // example, 60000 ms at a period of 10 gives 6000.
                    newCount = (int)(stopMeasurementTime - startMeasurementTime).TotalMilliseconds / device.StoredScanPeriod;
                    newDataList = new List<IMeasurementData>(newCount) { Capacity = newCount };
                    for (long i = 0; i < newCount; i++)
                    {
                        // Then we resize the general list to eliminate 'broken' time frames in the middle
                        long j;
                        if (newCount > count)
                        {// gap shifting
                            // When upsampling, for example 5 items to 10, j = (i+1)*4/10 gives
                            // 0,0,1,1,2,2,2,3,3,4, so earlier items repeat to fill the gaps.
                            j = (i + 1) * (count - 1) / newCount;
                        }
                        else
                        {// merging
                            // When downsampling, for example 10 items to 5, j = i*9/4 gives
                            // 0,2,4,6,9, so the first and last items are always kept.
                            j = i * (count - 1) / (newCount - 1);
                        }
                        try
                        {
                            if (i < 10 && device.SensorCount == 3)
                            {
                                App.Logger.WriteDebugLog($"i {i}, j {j}, dataList[i]: " +
                                    $"{dataList[(int)i].TotalForce()}, { dataList[(int)i].GetForce(0)}," +
                                    $" { dataList[(int)i].GetForce(1)}, { dataList[(int)i].GetForce(2)}", false);
                            }
                        }
                        catch (Exception) { }
                        // Copies item j into the new list, timed by its new position i.
                        AddItem(j, i);
                    }
                    void AddItem(long index, long newIndex)
                    {
                        try
                        {
                            // An out-of-range source index is logged and skipped, so the new list
                            // can come out shorter than newCount.
                            if (index < 0 || index >= dataList.Count)
                            {
                                App.Logger.WriteDebugLog($"Bad index {index}, count {count}, dataList.Count { dataList.Count}", false);
                                return;
                            }
                        }
                        catch (Exception) { }
                        MeasurementData item = MeasurementDataFactory.Create(dataList[(int)index], device, GetPreciseTime(newIndex));
                        newDataList.Add(item);
                    }
                    if (newCount != newDataList.Count)// for debug purposes
                    {
                        App.Logger.WriteDebugLog($"newCount {newCount} != newDataList.Count {newDataList.Count}", false);
                        // The header count and the copy loop below use the real length, so they
                        // never read past the end of newDataList.
                        newCount = newDataList.Count;
                    }
                    // The device's list is replaced under the lock, so other code holding the same
                    // lock cannot see it half-filled.
                    lock (locker)
                    {
                        dataList.Clear();
                        dataList.Init();
                        dataList.Capacity = newCount;
                        for (int i = 0; i < newCount; i++)
                        {
                            IMeasurementData data = newDataList[i];
                            dataList.Add(ref data);
                        }
                    }

                    // preserve header RecordCount value for obm
                    FileListClass.FLC.Header.DeviceDescriptions[idx++].RecordCount = newCount;

                    // Builds a per-device log comparing the expected, received and resampled frame
                    // counts.
                    double measurementTime = (stopMeasurementTime - startMeasurementTime).TotalMilliseconds;
                    long expectedCount = (long)(measurementTime / device.StoredScanPeriod);
                    StringBuilder sb = new StringBuilder(Environment.NewLine)
                        .AppendLine("Device: " + device.DeviceName)
                        .AppendLine("StartMeasurementTime: " + startMeasurementTime.ForLog())
                        .AppendLine("StopMeasurementTime: " + stopMeasurementTime.ForLog())
                        .AppendLine($"Expected measurementTime {measurementTime}")
                        .AppendLine($"From StopMeasurementTime - StartMeasurementTime expected count: {expectedCount}")
                        .AppendLine($"Received from header count: {producer.TotalFramesCountReceived}")
                        .AppendLine($"Received from data count: {countFromData}")
                        .AppendLine($"newCount: {newCount}")
                        .AppendLine($"Result data count: {dataList.Count}");
                    App.Logger.WriteDebugLog(new LogBuilder().Init(sb));
                }
            }
        }
        /// <summary>
        /// Erases flash when the setting allows it, then shows the message: an alert for errors, a
        /// toast for success. It always returns to the previous page, which also unregisters the
        /// callbacks.
        /// </summary>
        private async Task CleanUpAndExit(string message, bool useAlert)
        {
            await EraseFlash();
            if (useAlert)
                messageService.ShowAlertAsync(message);
            else
                Device.BeginInvokeOnMainThread(() =>
                {
                    DependencyService.Get<IMainActivity>().MakeShortToast(message);
                });
            Device.BeginInvokeOnMainThread(async () =>
            {
                await ReturnToMainPage();
            });
        }
        
        internal void WriteDebugLog(LogBuilder builder) => logger.WriteDebugLog(builder);
        /// <summary>
        /// Moves the device's dispatcher to Size, so the next service reply is read as a flash data
        /// size.
        /// </summary>
        private void RequestSize(IBleDevice device)
        {
            if (!dispatchers.ContainsKey(device))
            {
                logger.WriteDebugLog(new LogBuilder().Init("Unknown dispatcher", "RequestSize").AddDevice(device));
                return;
            }
            logger.WriteDebugLog(new LogBuilder().Init("", "RequestSize").AddDevice(device));
            dispatchers[device].State = RequestType.Size;
            device.SendRequestDataSizeFromFlashCommand();
        }

        /// <summary>
        /// Returns null for a device this model was not built with.
        /// </summary>
        public ObmDispatcher GetDispatcher(IBleDevice device)
        {
            if (dispatchers.ContainsKey(device))
                return dispatchers[device];
            return null;
        }

        // ICallback
        public void OnConnecting(IBleDevice device)
        {
        }
        public async void OnConnected(IBleDevice device)
        {
            // Logs whether the connection came from a reconnect attempt.
            logger.WriteDebugLog(new LogBuilder().Init(IsReconnecting ? "from autoreconnect" : "").AddDevice(device));
            // Connected means every device is ready, so one device coming back does not set it
            // while another is still down.
            IsConnected = AllDevicesConnected;
            if (IsMeasurementStarted)
            {
                DependencyService.Get<IMainActivity>().PlaySound(FeedbackSoundType.Connect);
            }
            // A device that reconnects after stop may never have got the stop command. After a 2 s
            // settle it is sent once, unless StopSent shows it was already done.
            if (DownloadRequired)
            {
                logger.WriteDebugLog(new LogBuilder().Init("DownloadRequired").AddDevice(device));
                await Task.Delay(2000);
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (dispatchers.ContainsKey(device) && !dispatchers[device].StopSent)
                    {
                        SendStopCommand(device);
                    }
                });
            }
        }
        public void OnConnectFailed(IBleDevice device, string msg)
        {
            logger.WriteDebugLog(new LogBuilder().Init("").AddDevice(device));
            // A single failed device marks the whole set as disconnected, which enables reconnect
            // while a measurement runs.
            IsConnected = false;
            _page.HideBusyIndicator();
        }
        public void OnDisconnected(IBleDevice device)
        {
            logger.WriteDebugLog(new LogBuilder().Init("").AddDevice(device));
            IsConnected = false;
            // Losing any link ends the transfer flag, so later data packets are only logged.
            IsTransferring = false;
            if (IsMeasurementStarted)
                DependencyService.Get<IMainActivity>().PlaySound(FeedbackSoundType.Disconnect);
        }
        public void OnDeviceInfoAvailable()
        {
        }
        public async void OnForceData(IBleDevice device, IRawMeasurementData data)
        {
            // Device packets are expected to be ObmRawMeasurementData here, and their raw bytes
            // are kept for logging and for the producer.
            byte[] bytes = ((ObmRawMeasurementData)data).RawData;
            string raw = bytes.AsString();
            if (!dispatchers.ContainsKey(device))
            {
                logger.WriteDebugLog(new LogBuilder().Init("Unknown dispatcher: " + raw, "OnForceData").AddDevice(device));
                return;
            }
            // The dispatcher's current state decides how the packet is read. Each branch sets the
            // next state, or leaves it for a later command.
            RequestType state = dispatchers[device].State;
            if (state != RequestType.Data)
                logger.WriteDebugLog(new LogBuilder().Init($"State: {state}, Data: {raw}", "OnForceData").AddDevice(device));
            switch (state)
            {
                case RequestType.Status:
                    // Service reply code 0 during a status poll means the sensor ended the
                    // measurement, so it is stopped here too.
                    if (data.IsService && data.ResponceCode == 0)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            DependencyService.Get<IMainActivity>().
                                MakeShortToast("Measurement stopped by sensor " + device.Name);
                        });
                        IsMeasurementStarted = false;
                    }
                    break;
                case RequestType.Stop:
                    // Service reply code 4 confirms the stop, and the data size is requested 300
                    // ms later. Other replies leave the state at Stop.
                    if (data.IsService && data.ResponceCode == 4)
                    {
                        logger.WriteDebugLog(new LogBuilder().Init("Responce received, requesting size").AddDevice(device));
                        await Task.Delay(300);
                        RequestSize(device);
                    }
                    await Task.Delay(300);
                    break;
                case RequestType.Size:
                    if (data.IsService && data.ResponceCode > 0)
                    {
                        // The reply code counts 128 KB blocks; for example, code 3 gives
                        // 3*128*1024 = 393216.
                        device.DataSize = data.ResponceCode * 128 * 1024;
                        dispatchers[device].State = RequestType.None;
                        logger.WriteDebugLog(new LogBuilder().Init($"Size received: ResponceCode {data.ResponceCode}, DataSize {device.DataSize}").AddDevice(device));
                        RaisePropertyChanged("AllDataSizeReceived");
						// Devices that have not answered yet still add their -1 to the sum.
						totalSize = Devices.Sum(e => e.DataSize);
						if (Devices.Count == 2)
						{
							if (Devices.Any(g => g.DataSize == -1))
							{
                                totalSize *= 2;
                            }
						}
                        RaisePropertyChanged("TransferringTime");
                        logger.WriteDebugLog(new LogBuilder().Init("AllDataSizeReceived, TransferringTime " + TransferringTime));
                    }
                    else
                        logger.WriteDebugLog(new LogBuilder().Init("Out of RequestType.Size: " + raw, "OnForceData").AddDevice(device));
                    break;
                case RequestType.Data:
                    if (IsTransferring)
                    {
                        if (producers.ContainsKey(device))
                        {
                            try
                            {
                                // Progress counts raw bytes received from all devices against
                                // totalSize. A zero total hides the bar, so no division by zero
                                // happens.
                                downloadedSize += bytes.Length;
                                logger.WriteDebugLog(new LogBuilder().Init($"downloadedSize {downloadedSize}, / totalSize {totalSize}", "OnForceData").AddDevice(device));
                                if (totalSize == 0)
                                {
                                    _page.SetProgressVisible(false);
                                }
                                else
                                {
                                    _page.SetProgress((double)downloadedSize / totalSize);
                                }
                                // Frames decoded by the producer come back through
                                // ProducerTransferData, and completion comes through
                                // ProduserTransferFinished.
                                producers[device].ProduceRaw(ref bytes);
                            }
                            catch (Exception e)
                            {
                                logger.WriteDebugLog(new LogBuilder().Init("", "OnForceData").AddDevice(device).AddException(e));
                            }
                        }
                        else
                        {
                            logger.WriteDebugLog(new LogBuilder().Init("Producer not found for " + device.Name, "OnForceData").AddDevice(device));
                        }
                    }
                    else
                        logger.WriteDebugLog(new LogBuilder().Init("Out of RequestType.Data: " + raw, "OnForceData").AddDevice(device));
                    break;
                case RequestType.EraseFlash:
                    logger.WriteDebugLog(new LogBuilder().Init($"RequestType.EraseFlash {data.ResponceCode}", "OnForceData").AddDevice(device));
                    // Only the confirmation code counts toward EraseFlash's wait. Other replies
                    // leave the device in the EraseFlash state.
                    if (data.ResponceCode == IBleDevice.FlashErasedConfirmationCode)
                    {
                        dispatchers[device].State = RequestType.None;
                        confirmations++;
                    }
                    break;
                // Any packet in the Start state is taken as the start acknowledgement, and the
                // device returns to None.
                case RequestType.Start:
                    logger.WriteDebugLog(new LogBuilder().Init("RequestType.Start received", "OnForceData").AddDevice(device));
                    dispatchers[device].State = RequestType.None;
                    break;
                case RequestType.None:
                    break;
            }
        }
		public void OnBatteryLow(IBleDevice device)
		{
			logger.WriteDebugLog(new LogBuilder().Init("", "OnBatteryLow").AddDevice(device));
			// Low-battery handling is left to the device.
			device.ProceedLowBatteryCase();
		}
	}
}
