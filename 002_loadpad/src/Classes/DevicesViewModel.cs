
/*
 * Backs the device page: scanning, connecting selected BLE devices, removing all devices, and
 * enabling start and calibration commands. When the device list raises PropertyChanged, the three
 * gated commands are passed to Run. Scanning is switched through the IsScanning setter: a start
 * disconnects every device, begins a manager scan and sets a 15-second auto-stop, and a stop ends
 * the scan. Connecting is sequential per device. The ICallback methods OnConnected and
 * OnConnectFailed cancel the token that ConnectCommandAction waits on, which ends its timeout
 * early.
 */
namespace loadpad.Classes
{
    using loadpad.Helpers;
    using loadpad.Interfaces;
    using Popup;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Input;
    using Xamarin.Forms;

    /// <summary>
    /// Модель вью для девайсов
    /// </summary>
    public class DevicesViewModel : BaseModelClass, ICallback
    {
        private readonly IBleManager _manager;
        private readonly DevicesPage _page;
        /// <summary>
        /// Failure texts shown since the last Connect press, used so each distinct message is
        /// alerted only once.
        /// </summary>
        internal readonly List<String> _messages;
        /// <summary>
        /// Replaced on every Connect press; cancelling it ends the post-connect wait.
        /// </summary>
        private CancellationTokenSource cancellationToken;
        private bool _isScanning;
        private static int scanCount;
        /// <summary>
        /// Set by DeleteAllAction so that a running connect loop stops waiting for its current
        /// device.
        /// </summary>
        public bool _wasDeleted;
        private bool _isConnecting;
        private string _buttonText;

        public DevicesViewModel(NovelDevicesList devices, DevicesPage page)
        {
            _manager = DependencyService.Get<IBleManager>().GetManager();
            Devices = devices;
            Devices.SortDevices();
            Devices.PropertyChanged += Devices_PropertyChanged;
            CreateCommands();
            _isScanning = false;
            _page = page;
            _messages = new List<String>();
            // Android gets a label split over two lines with CRLF; other platforms get one line
            // padded with spaces.
            ButtonText = App.IsAndroid ? "Bipedal\r\ncalibration" : " Bipedal calibration ";
        }

        private void Devices_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Run(ConnectCommand);
            Run(BipedalCalibrationCommand);
            Run(StartCommand);
        }


        public NovelDevicesList Devices{ get; }
        public IBleDevice CurrentDevice { get; set; }

        /// <summary>
        /// The setter acts even when the value is unchanged: assigning true again restarts the
        /// scan.
        /// </summary>
        public bool IsScanning
        {
            get
            {
                return _isScanning;
            }
            set
            {
                _isScanning = value;
                if (_isScanning)
                    StartScan();
                else
                    StopScan();
                RaisePropertyChanged("IsScanning");
            }
        }

        /// <summary>
        /// The page's back button is hidden while this is true and shown again when it is false.
        /// </summary>
        public bool IsConnecting
        {
            get
            {
                return _isConnecting;
            }
            set
            {
                _isConnecting = value;
                NavigationPage.SetHasBackButton(_page, !_isConnecting);
            }
        }

        public bool CheckSelectedDevicesCount => Devices.CheckSelectedDevicesCount;

        public bool AreAllSelectedDevicesConnected => Devices.AreAllSelectedDevicesConnected;

        public byte SelectedDevicesCount => Devices.SelectedDevicesCount;

        public ICommand StartCommand { get; set; }
        public ICommand BipedalCalibrationCommand { get; set; }
        public ICommand ConnectCommand { get; set; }

        public ICommand ScanCommand { get; set; }
        public ICommand DeleteAllCommand { get; set; }

        public string OldListState
        {
            get;
            set;
        }

        public bool ConnectWasPressed { get; set; }

        public string ButtonText
        {
            get
            {
                return _buttonText;
            }
            set
            {
                _buttonText = value;
                RaisePropertyChanged("ButtonText");
            }
        }

        public void Register()
        {
            Devices.RegisterPage(this);
        }

        public void Unregister()
        {
            Devices.UnregisterPage(this);
        }

        private void CreateCommands()
        {
            StartCommand = new Command(StartCommandAction, CanStartCommand);
            BipedalCalibrationCommand = new Command(BipedalCalibrationCommandAction, CanBipedalCalibrationCommand);
            ConnectCommand = new Command(ConnectCommandAction, CanConnectCommand);
            ScanCommand = new Command(ScanCommandAction);
            DeleteAllCommand = new Command(DeleteAllAction);
        }

        /// <summary>
        /// After confirmation, on the main thread, scanning stops, every device is disconnected,
        /// and entries are removed from index 0 under a lock on the list.
        /// </summary>
        private async void DeleteAllAction(object obj)
        {
            if (!await TwoButtonsDialog.Show("Devices will be removed. Adjustments will be lost.", "Remove devices", "Ok", "Cancel"))
                return;

            Device.BeginInvokeOnMainThread(async () =>
            {
                _wasDeleted = true;
                IsScanning = false;
                await Devices.DisconnectAll();
                lock (Devices)
                {
                    while (Devices.Count > 0)
                        Devices.RemoveAt(0);
                }
            });
        }

        private void ScanCommandAction(object obj)
        {
            // Keeps OnConnectFailed from showing alerts for failures that happen while scanning.
            ConnectWasPressed = false;
            IsScanning = !IsScanning;
        }

        private bool CanConnectCommand(object arg)
        {
            return CheckSelectedDevicesCount;
        }

        /// <summary>
        /// Connects each selected, unconnected device in turn, polling every 50 ms while it is
        /// connecting. It then waits up to Consts.ConnectionTimeoutInSecs (converted to ms). A
        /// cancel from a callback throws TaskCanceledException, which is swallowed, so SortDevices
        /// runs only when the full timeout elapses.
        /// </summary>
        private async void ConnectCommandAction(object obj)
        {
            _messages.Clear();
            _wasDeleted = false;
            IsScanning = false;
            ConnectWasPressed = true;
            MeasurementDataProducer.ClearFlags();

            // Returns before the busy indicator and IsConnecting are set, so there is nothing to
            // undo.
            if (Devices.AreAllSelectedDevicesConnected)
                return;
            IsConnecting = true;
            cancellationToken?.Dispose();
            cancellationToken = new CancellationTokenSource();
            _page.BusyIndicator.ShowProgress("Connecting, please wait...", true);
            try
            {
                var tempList = Devices.GetTempList();

                foreach (var device in tempList)
                    if (device.IsSelected && !device.IsConnected)
                    {
                        // A device found by a scan after the page appeared is not registered yet.
                        device.RegisterCallback(this);
                        device.NeedReconnect = true;
                        device.Connect(true);
                        while (device.IsConnecting)
                        {
                            await Task.Delay(50);
                            if (_wasDeleted || device.IsConnected || !device.IsSelected)
                                break;
                        }
                    }

                await Task.Delay(Consts.ConnectionTimeoutInSecs * 1000, cancellationToken.Token);

                Devices.SortDevices();
            }
            catch (TaskCanceledException)
            {
            }
            catch (Exception exception)
            {
                exception.TrackError();
            }
            finally
            {
                _page.BusyIndicator.HideProgress();
                IsConnecting = false;
            }
        }

        /// <summary>
        /// Calibration needs exactly two selected devices, and both must be connected.
        /// </summary>
        private bool CanBipedalCalibrationCommand(object arg)
        {
            return SelectedDevicesCount == 2 && AreAllSelectedDevicesConnected;
        }

        private async void BipedalCalibrationCommandAction(object obj)
        {
            // Other code subscribed to "StartBipedalCalibration" reacts to this message; the page
            // is then popped without animation.
            MessagingCenter.Send<object>(this, "StartBipedalCalibration");
            await Application.Current.MainPage.Navigation.PopAsync(false);
        }

        private bool CanStartCommand(object arg)
        {
            return CheckSelectedDevicesCount && AreAllSelectedDevicesConnected;
        }

        private async void StartCommandAction(object obj)
        {
            await Application.Current.MainPage.Navigation.PopAsync(false);
        }

        /// <summary>
        /// Saves the list state as a string, then disconnects selected devices that are not
        /// connected. On the first app run only, it starts a scan when no devices are connected and
        /// clears the flag.
        /// </summary>
        internal void Prepare()
        {
            OldListState = Devices.GetListState();
            foreach (var device in Devices)
                if (device.IsSelected && !device.IsConnected)
                    device.Disconnect();
            if (MainPageSecondTry.FirstAppRun)
            {
                if (MainPageSecondTry.ConnectedDevices.Count == 0)
                    IsScanning = true;

                MainPageSecondTry.FirstAppRun = false;
            }
        }


        private async void StartScan()
        {
            // Awaited before the timer is set, so the 15 seconds count from after all devices are
            // disconnected.
            await Devices.DisconnectAll();
            // The scan is stopped automatically after 15 seconds, unless a later scan (of this
            // page or of a later one) has started meanwhile; returning false makes the timer fire
            // only once.
            var scan = ++scanCount;
            Device.StartTimer(TimeSpan.FromMilliseconds(15000), () =>
            {
                if (scan == scanCount)
                    IsScanning = false;
                return false;
            });
            MeasurementDataProducer.ClearFlags();
            _manager.StartScan(Devices);
        }

        private void StopScan()
        {
            _manager.StopScan();
        }

        public void OnConnecting(IBleDevice device)
        {
        }

        public void OnConnected(IBleDevice device)
        {
            // A device that connects while not selected is disconnected on the main thread and
            // logged as an error; the property notifications below are still raised.
            if (!device.IsSelected)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    device.Disconnect();
                });
                new InvalidOperationException(nameof(OnConnected) + "(IBleDevice device)").TrackError();
            }


            RaisePropertyChanged("Ready");
            RaisePropertyChanged("CheckSelectedDevicesCount");
            RaisePropertyChanged("AreAllSelectedDevicesConnected");

            // Once every selected device is connected, the connect timeout ends early.
            if (Devices.AreAllSelectedDevicesConnected)
                cancellationToken?.Cancel();
        }

        public void OnConnectFailed(IBleDevice device, string msg)
        {
            // Failures are reported only after a Connect press.
            if (!ConnectWasPressed)
                return;

            var message = "Device  " + device.Name + " cannot be found. \n" + msg;
            if (!device.IsConnected && device.IsSelected)
            {
                if (_messages.IndexOf(message) == -1)
                {
                    _messages.Add(message);

                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        // The state is checked again on the main thread because the device may
                        // have connected before the alert runs.
                        if (!device.IsConnected && device.IsSelected)
                            await _page.DisplayAlert(Consts.ProgramCaption, message, "Ok");
                    });
                }
                App.Logger.WriteDebugLog(
                    $"Connect to {device.Name} failed: \n{msg}");
                device.Disconnect();
            }

            // Cancels the wait whatever the device's state, so one failure ends
            // ConnectCommandAction's timeout.
            cancellationToken?.Cancel();
        }

        public void OnDisconnected(IBleDevice device)
        {
        }

        public void OnDeviceInfoAvailable()
        {
        }

        public void OnForceData(IBleDevice device, IRawMeasurementData data)
        {
        }

        public void OnBatteryLow(IBleDevice device)
        {
            device.ProceedLowBatteryCase();
        }
    }
}
