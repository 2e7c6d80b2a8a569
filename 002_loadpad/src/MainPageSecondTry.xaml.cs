/*
 * Main screen of the app. It connects to stored Bluetooth (BLE) devices, shows their live data or
 * a loaded file on the plot, and keeps the toolbar and buttons in step with the current mode. The
 * constructor loads global settings, the saved device list, the BLE manager and the save hooks,
 * then starts in file mode. OnAppearing checks permissions, may start a Google Drive login, builds
 * the web chart model and checks once for a partially saved recording to restore. On the first app
 * run it starts auto-connecting the stored devices. The IsMeasurementStarted and LastOperation
 * setters push each state change out to the devices, the data panels and the button states.
 */
using CommonLib.Classes;
using loadpad.Acceleration;
using CommonLib.Classes.Mathematics;
using Google.Apis.Drive.v3.Data;
using loadpad.Classes;
using loadpad.Components;
using loadpad.FilesPages;
using loadpad.Helpers;
using loadpad.Interfaces;
using loadpad.Plot;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.AppCenter.Analytics;
using Plugin.Geolocator.Abstractions;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using static loadpad.Helpers.Utilities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Syncfusion.SfPopupLayout.XForms;
using Xamarin.Auth;
using Xamarin.Forms;
using Xamarin.Forms.Shapes;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using System.IO.Compression;

using Color = Xamarin.Forms.Color;
using Device = Xamarin.Forms.Device;
using Label = Xamarin.Forms.Label;
using Timer = System.Threading.Timer;

namespace loadpad
{
    public partial class MainPageSecondTry : ContentPage, ICallback, IMainPage
    {
        #region private variables
        private ForceReceiveTypes ForceReceiveType;

        private TimeSpan _baseFileTime;
        public static bool CutOption;
        public static DateTime CutTime;

        private Task _taskRecalculateInBackground;
        private CancellationTokenSource _taskToken;

        private readonly IBleManager _manager;


        private readonly Label _realTimeLabel = new Label();
        private readonly IBattery _battery = DependencyService.Get<IBattery>();
        private readonly  AccelerationClass _accClass;
        private BarPage barPage;
        private readonly object _zoomandMoveCs = new object();
        private readonly object _screenUpdateAndProduceCs = new object();
        private bool _checkCrash;

        private int[][] _cvalues;
        private Orientation _deviceOrientation;
        private bool _hideSeries;
        private bool _isBluetoothEnabled;
        private bool _isBluetoothExists;
        private bool _isBluetoothWarned;
        private bool _isGeolocationEnabled;
        private bool _isGeolocationExists;
        private bool _isGeolocationWarned;
        private bool _isMeasurementStarted;
        private CalculationType _lastOperation;
        private readonly AHeaders _loadedFileHeader;
        private TimeSpan _maxMeasurementTime;
        private string _openFileName;
        private bool _saveAsciiEnabled = true;
        private bool isASCIISaving;
        private bool lockPDO;
        internal bool Started;
        public static DateTime StartMeasureTime;
        public static DateTime StopMeasureTime;
        private bool _statistictrackball;
        private bool _synclock = true;
        private bool _synclocksave = true;
        public bool TrackballAdded = true;
        private double _zPos;

        private bool _makingFeedback;
        private int _lastFeedbackItem;
        private readonly SaveClass _saveClass;

        private List<IBleDevice> devicesToConnect;
        private bool autoconnectWasStarted;
        private bool _isAutoconnecting;
        private double _maxPlotYvalue;
        private bool _zeroClicked;
        private int silentDataCount;
        private bool isCorruptedData;

        private const int AveSwitchIndex = 11;
        private const char SwitchSeparator = 'Ъ';
        private const string SwitchFullDevice = "F";
        private const string SwitchAve = "A";

        private bool _isSelectingCurvesVisible;
        private bool isCurvesFrameUpdated;
        private bool isLegendBeingDrawn;
        private bool _wasMessaged1st;
        private bool _wasMessaged2nd;
        private bool dataTooHighWasMessaged;
        #endregion

        #region public variables
        public static SignalRViewModel WebChartModel;
        public Command BarButtonCommand { get; set; }
        public Button StartButtonDoppel { get; set; }
        public NovelDevicesList Devices { get; set; }

        private readonly List<Label> _childLabelsList;
        public static ObservableCollection<IBleDevice> ConnectedDevices;

        private string _fileToOpen;
        /// <summary>
        /// Assigning a non-null path opens that file at once, inside the setter. Assigning null
        /// only clears the stored path.
        /// </summary>
        public string FileToOpen
        {
            get => _fileToOpen;
            set
            {
                _fileToOpen = value;
                if (_fileToOpen != null)
                {
                    OpenExternalFile();
                }
            }
        }

        /// <summary>
        /// Setting this starts or stops a measurement for the whole page. It informs the data
        /// producer and the devices, records the start or stop time, and locks or unlocks the
        /// editing buttons.
        /// </summary>
        public bool IsMeasurementStarted
        {
            get => _isMeasurementStarted;
            set
            {
                // Returning early on an unchanged value keeps repeated assignments from
                // overwriting StartMeasureTime or StopMeasureTime and from looping over the
                // devices again.
                if (_isMeasurementStarted == value) return;
                _isMeasurementStarted = value;

                // A failure here is tracked and swallowed, so the device flags and button states
                // below are still updated.
                try
                {
                    MeasurementDataProducer.IsMeasurementStarted = value;
                    App.Logger.WriteDebugLog($"MainPageSecondTry: IsMeasurementStarted = {IsMeasurementStarted}");
                }
                catch (Exception er)
                {
                    er.TrackError();
                }

                // On start, only devices in ConnectedDevices are flagged. On stop, every device in
                // Devices is cleared, so a device that dropped out of ConnectedDevices during the
                // run is still reset.
                if (value)
                {
                    foreach (IBleDevice device in ConnectedDevices)
                        device.IsMeasurementStarted = true;
                }
                else
                {
                    foreach (IBleDevice device in Devices)
                        device.IsMeasurementStarted = false;
                }

                if (_isMeasurementStarted)
                {
                    StartMeasureTime = DateTime.Now;
                }
                else
                {
                    StopMeasureTime = DateTime.Now;
                }

                // Only Button children are changed. Other views in the layout keep their enabled
                // state, and nested layouts are not searched.
                void SetChildrenEnabled(StackLayout view)
                {
                    foreach (View child in view.Children)
                    {
                        if (child is Button button)
                        {
                            button.IsEnabled = !value;
                        }
                    }
                }

                SetChildrenEnabled(ToolbarLayout);
                SetChildrenEnabled(ParentFourButtonsParentV);

                ZeroButton.IsEnabled = !value;
                FilesButton.IsEnabled = !value;

                // The bar button stays enabled in both states, so the bar view can be opened while
                // a measurement is running.
                BarButton.IsEnabled = true;
                AddButton.IsEnabled = !value;
                DeleteButton.IsEnabled = !value;
                ForwardButton.IsEnabled = !value;
                BackButton.IsEnabled = !value;
            }
        }

        /// <summary>
        /// There is no equality check, so every assignment, even of the current value, reruns the
        /// full setup chain and rebuilds the real-time string. The setup methods run before
        /// PdoDataset.PD gets the new value.
        /// </summary>
        public CalculationType LastOperation
        {
            get => _lastOperation;
            set
            {
                _lastOperation = value;
                SetupDeviceDescriptions();
                SetupInterface();
                SetButtonsEnabled();
                SetupSelectingCurvesFrame();
                PdoDataset.PD.LastOperation = value;
                // Exactly one of the two data panels is visible: live values for FromMeasure, file
                // data for FromFile.
                MeasurementDataStackLayout.IsVisible = LastOperation == CalculationType.FromMeasure;
                FileDataStackLayout.IsVisible = LastOperation == CalculationType.FromFile;
                // Child value labels are rebuilt only in measurement mode. In file mode the old
                // labels stay in a hidden panel.
                if (LastOperation == CalculationType.FromMeasure)
                {
                    FillChildLabelsLayout();
                }

                AddRealTimeString();
            }
        }

        public static bool InOBM { get; set; }

        /// <summary>
        /// True only while a bar page exists and reports itself as present. A closed bar page that
        /// is still referenced does not count.
        /// </summary>
        private bool BarPagePresent => barPage != null && barPage.IsPresent;

        private double _scaleZoom = 1d;

        private readonly object listLocker = new object();
        private readonly object locker = new object();

        /// <summary>
        /// Starts as "no sensor selected". OnAppearing resets it to that whenever no measurement is
        /// running.
        /// </summary>
        private (string Label, int SensorNo) _sensorForBiofeedback = SensorNotSelected;

        private readonly string DataTooHighMessage = "Data values are too high." + Environment.NewLine +
                                                     "Make zero measurement and try again.";

        private readonly List<string> _messagePersists = new List<string>();
        private readonly Dictionary<Button, Color> _buttonColors = new Dictionary<Button, Color>();
        #endregion

        //----------------------
        public MainPageSecondTry()
        {

            // The cancellation source is created first and owned by the page. It guards
            // _taskRecalculateInBackground.
            _taskToken = new CancellationTokenSource();

            // Library utilities and the global settings instance are set up and loaded before
            // InitializeComponent. _maxPlotYvalue is read from these settings further down.
            LibUtilities.InitInstance(new DeviceUtilities());
            LibGlobalSettings.InitInstance<GlobalSettings>();
            LibGlobalSettings.Settings.Load();

            Started = false;
            

            InitializeComponent();

            // The files button stays disabled until OnAppearing has finished its startup work,
            // including restore and auto-connect.
            FilesButton.IsEnabled = false;

            BarButtonCommand = new Command(BarButtonAction);

            NavigationPage.SetBackButtonTitle(this, "");

            // With video off, the renderer is shrunk to 1x1 instead of hidden, so it stays in the
            // layout.
            if (App.Video)
            {
                VideoRenderer.WidthRequest = 220;
                VideoRenderer.HeightRequest = 140;
            }
            else
            {
                VideoRenderer.WidthRequest = 1;
                VideoRenderer.HeightRequest = 1;
            }


            // The shared file list is cleared and pointed back at this page, so it reports to the
            // current main page.
            FileListClass.FLC.CleanAll();
            FileListClass.FLC.Parent = this;


            _saveClass = loadpad.SaveClass.Instanse();
            _saveClass.FileSaved += SaveClassFileSaved;
            _saveClass.FileSavingError += SaveClassFileSavingError;


            plotV.MainPage = this;
            plotV.OnTrackBallOnChange += OnPosTrackballChange;

            // The saved device list is loaded and handed to the BLE manager. Later, auto-connect
            // looks up stored addresses in this same list.
            Devices = new NovelDevicesList();
            Devices.Load();

            _manager = DependencyService.Get<IBleManager>().GetManager();
            _manager.Devices = Devices;

            ConnectedDevices = new ObservableCollection<IBleDevice>();

            _childLabelsList = new List<Label>();
            IsMeasurementStarted = false;

            BindingContext = this;

            _accClass = new AccelerationClass();

            _loadedFileHeader = new AHeaders();

            ZeroButton.PropertyChanged += ZeroButtonPropertyChanged;

            // Runs the full LastOperation setter chain once, so the page starts with the file
            // panel visible and the buttons set for file mode.
            LastOperation = CalculationType.FromFile;

            TrackballOptionsButton.IsEnabled = false;

            StartButtonDoppel = StartButton;
            Started = true;
            SetSaveButtonsEnabled(false);
            ProceedButtonsInLayout(MainLayout);

            _maxPlotYvalue = LibGlobalSettings.Settings.MaxForce;
            // Any page can send "needUpdateYvalue" to make this page recompute the plot's Y limit.
            MessagingCenter.Subscribe<Page, string>(this, "needUpdateYvalue", (page, s) => SetMaxYValueForPlot());

            // Each device state change rebuilds ConnectedDevices, which keeps the collection in
            // step with connections and disconnections.
            MessagingCenter.Subscribe<IBleDevice>(this, "DeviceStateChnaged", sender =>
            {
                UpdateConnectedDevices();
            });
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            NavigationPage.SetHasNavigationBar(this, false);
            IsMainActivity = true;
            plotV.Stopped = false;

            plotV.UpdatePlotSettings(ConnectedDevices);
            plotV.PlotChangeUnits();

            // On iOS, no checks are run and Bluetooth and location are assumed present and
            // enabled. On other platforms the checks fill these flags, and LoadStoredDevices
            // depends on them.
            if (App.IsIOS)
            {
                _isBluetoothExists = _isBluetoothEnabled = _isGeolocationExists = _isGeolocationEnabled = true;
            }
            else await CheckAndWarnPermissions();

            if (!_isMeasurementStarted)
            {
                _sensorForBiofeedback = SensorNotSelected;
            }

            // A true result means authentication was just started. The page then polls every 100
            // ms until the Google Drive web flow releases its lock, and only after that continues
            // with chart setup and restore.
            if (await GoogleDriveLogin())
            {
                while (GoogleDrivePage.LockDisappearingOnWebIntent)
                    await Task.Delay(100);
            }

            await CreateWebChartModel();
            DrawLegend();

            //допиливаем сохранение из-за зависания
            if (!_checkCrash)
            {
                var restorer = new PartSaveARecClass("");
                if (await restorer.CheckFiles())
                {
                    var s = restorer.RecoverFile() 
                        ? "The file has been restored" 
                        : "Can't restore the file";

                    DependencyService.Get<IMainActivity>().MakeLongToast(s);
                }
                _checkCrash = true;
            }

            // The trackball layout update is posted to the UI thread. It runs only when a
            // trackball is added, construction has finished and the chart is not locked.
            Device.BeginInvokeOnMainThread(() => { if (TrackballAdded && Started && !StartChartLock) plotV.TrackballLayoutUpdate(); });
            FilesButton.IsVisible = !LibGlobalSettings.Settings.PatientMode;

            SetMainToolbarCaptions();

            // Auto-connect starts only on the first app run and only when no external file is
            // waiting to be opened. Opening a file takes priority over connecting devices.
            if (FirstAppRun)
            {
                if (_fileToOpen == null)
                {
                    await LoadStoredDevices();
                }
            }
            FilesButton.IsEnabled = true;
        }

        protected override void OnDisappearing()
        {
            IsMainActivity = false;
            plotV.Stopped = false;
            base.OnDisappearing();
        }

        /// <summary>
        /// Width &lt; Height selects portrait. For example, 400x800 puts the toolbar and the four
        /// buttons in the vertical parents as a horizontal row and collapses grid column 1 to 0.
        /// 800x400, or a square size, gives landscape: the toolbar goes in the horizontal parent
        /// and the buttons stack vertically in a 44-wide column.
        /// </summary>
        private void OnPageSizeChanged(object sender, EventArgs args)
        {
            DrawLegend();
            Padding = new Thickness(0, 0, 0, 0);

            // Each branch first clears the parent it is about to leave, so each layout has only
            // one parent. DroppedFramesInfoButton moves between the button row and the toolbar.
            if (Width < Height)
            {
                ToolbarParentH.Children.Clear();
                ToolbarParentV.Children.Add(ToolbarLayout);
                ToolbarParentV.Children.Add(ParentFourButtonsParentV);
                MainGrid.ColumnDefinitions[1].Width = 0;
                ParentFourButtonsParentH.Children.Clear();
                ParentFourButtonsParentV.Children.Add(FourButtons);
                FourButtons.Orientation = StackOrientation.Horizontal;
                FourButtons.Spacing = 8;
                FourButtons.Margin = new Thickness(0, 0, 0, 0);
                _deviceOrientation = Orientation.Portrait;
                if (App.IsIOS) Padding = new Thickness(0, 30, 0, 0);
                ToolbarLayout.Children.Remove(DroppedFramesInfoButton);
                FourButtons.Children.Add(DroppedFramesInfoButton);
            } else
            {
                ToolbarParentV.Children.Clear();
                ToolbarParentH.Children.Add(ToolbarLayout);
                MainGrid.ColumnDefinitions[1].Width = 44;
                ParentFourButtonsParentV.Children.Clear();
                ParentFourButtonsParentH.Children.Add(FourButtons);
                FourButtons.Orientation = StackOrientation.Vertical;
                FourButtons.Spacing = 4;
                FourButtons.Margin = new Thickness(0, 4, 0, 0);
                _deviceOrientation = Orientation.Landscape;
                if (App.IsIOS && Device.Idiom == TargetIdiom.Tablet) Padding = new Thickness(0, 30, 0, 0);
                FourButtons.Children.Remove(DroppedFramesInfoButton);
                ToolbarLayout.Children.Add(DroppedFramesInfoButton);
            }

            AddRealTimeString();
            ToolbarLayout.Spacing = App.IsIOS ? 4 : 8;
        }

        #region GoogleDrive
        /// <summary>
        /// Returns true only when auto-storing to the cloud is on, the user has not canceled
        /// before, the network is up, no account is signed in yet, and the lock is clear (or the
        /// device is Android). In that case authentication has just been started. Without a network
        /// it warns the user and returns false.
        /// </summary>
        private async Task<bool> GoogleDriveLogin()
        {
            if ((LibGlobalSettings.Settings as GlobalSettings).AutostoringToCloud && !GoogleDriveRestApi.WasCanceled)
            {
                if (Utilities.HasNetworkConnection())
                {
                    if (!GoogleDrivePage.LockDisappearingOnWebIntent || App.IsAndroid)
                    {
                        if (GoogleDriveRestApi.Account == null)
                        {
                            DependencyService.Get<IMainActivity>().Autentication();
                            await Task.Delay(200);
                            return true;
                        }
                    }
                }
                else
                {
                    await DisplayAlert("Warning", FilesPage.NoInternetMessage, "Ok");
                }
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Auto-connect runs at most once per page. The flag is set before any other check, so even
        /// an early return because Bluetooth is missing or permission is refused blocks later
        /// attempts.
        /// </summary>
        private async Task LoadStoredDevices()
        {
            //another autoconnect is running
            if (autoconnectWasStarted) return;
            autoconnectWasStarted = true;

            if (!_isBluetoothExists) return;
            if (!_isBluetoothEnabled)
            {
                if (!await this.CheckAndRequestPermission<Permissions.LocationWhenInUse>())
                {
                    return;
                }
            }

            // Only stored addresses that match a device in the loaded Devices list are used.
            // Unknown addresses are dropped, and an empty result ends the method without showing
            // anything.
            if (Devices.Count == 0) return;

            var storedDevicesData = (LibGlobalSettings.Settings as GlobalSettings).LoadStoredDevices();
            if (storedDevicesData.Count == 0) return;

            devicesToConnect = new List<IBleDevice>();
            //find devices and create list for them
            foreach (var storedDeviceData in storedDevicesData)
            {
                var device = Devices.FindByAddress(storedDeviceData.Address);
                if (device != null) devicesToConnect.Add(device);
            }

            if (devicesToConnect.Count == 0) return;
            //sort devices for gui
            devicesToConnect.Sort((a, b) => a.Name.CompareTo(b.Name));

            // This one-shot handler unsubscribes itself when it first runs. It then refreshes
            // ConnectedDevices, unregisters this page's callback from each connected device, and
            // ends the auto-connecting state.
            MessagingCenter.Subscribe<MainPageSecondTry>(this, "StoredDeviceAreLoaded", async obj =>
            {
                MessagingCenter.Unsubscribe<MainPageSecondTry>(this, "StoredDeviceAreLoaded");

                //update connecteddevice list
                UpdateConnectedDevices();
                StoredDevicesCount = ConnectedDevices.Count;

                if (StoredDevicesCount > 0)
                {
                    foreach (var device in ConnectedDevices)
                    {
                        device.UnregisterCallback(this);
                    }

                    // Switching to measurement mode is delayed 900 ms on iOS and 400 ms elsewhere.
                    // Returning false makes the timer run only once. It runs only if at least one
                    // device ended up connected.
                    var defaultDelay = App.IsIOS ? 900 : 400;
                    Device.StartTimer(TimeSpan.FromMilliseconds(defaultDelay), () =>
                    {
                        LastOperation = CalculationType.FromMeasure;
                        CheckDevicesForObm();
                        return false;
                    });
                }

                IsAutoconnecting = false;
            });

            var devicesLayout = new StackLayout() { Orientation = StackOrientation.Vertical, Margin = 2 };

            foreach (var device in devicesToConnect)
            {
                var devLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
                var name = device.DeviceName;

                // The devices are sorted by Name, but the label shows DeviceName. A name
                // containing "-L" is red, "-R" is blue, and any other is black. "-L" is checked
                // first, so a name with both is red.
                var label = new Label
                {
                    Text = name,
                    FontSize = 14,
                    HorizontalTextAlignment = TextAlignment.Start,
                    VerticalTextAlignment = TextAlignment.Center,
                    Margin = new Thickness(4, 4, 4, 4),
                    TextColor = name.IndexOf("-L") > -1 ? Color.Red
                                            : name.IndexOf("-R") > -1 ? Color.Blue
                                            : Color.Black
                };

                devLayout.Children.Add(label);
                devicesLayout.Children.Add(devLayout);
            }

            // The container is cleared before the new list is added, so only one auto-connect list
            // is shown. Setting IsAutoconnecting last shows the list after it is filled.
            AutoconnectLayoutContaner.Children.Clear();
            AutoconnectLayoutContaner.Children.Add(devicesLayout);
            IsAutoconnecting = true;
        }

        void AutoconnectDevicesCancelClick(object sender, EventArgs e)
        {
            CancelAutoconnect();
        }

        /// <summary>
        /// Cancelling only clears IsAutoconnecting. The one-shot "StoredDeviceAreLoaded" handler
        /// stays subscribed.
        /// </summary>
        void CancelAutoconnect()
        {
            IsAutoconnecting = false;
        }
    }
}
