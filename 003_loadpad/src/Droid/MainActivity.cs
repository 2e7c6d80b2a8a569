/*
 * Hosts the whole Xamarin.Forms app on Android as a single-task activity that other apps can hand
 * files to, and implements the platform services the shared code asks for through
 * DependencyService. OnCreate sets up the runtime, registers this instance, loads App and reads
 * any file handed over in the launch intent. OnPause starts a timer that disconnects devices after
 * a stretch in the background, and the measurement flag is carried across relaunches. Measurement
 * runs in MeasurementService, fed through MessagingCenter. The Google Drive sign-in leaves for a
 * browser tab and returns by relaunching this activity. Sounds, toasts, permissions and chart
 * tweaks round out the services.
 */
using System;

using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Widget;

using Xamarin.Forms.Platform.Android;
using Xamarin.Forms;
using Android.Gms.Common.Apis;
using System.IO;

using System.Threading;
using System.Threading.Tasks;

using System.Collections.Concurrent;

using System.Collections.Generic;
using Android.Media;
using Rg.Plugins.Popup;

using System.Collections.ObjectModel;

using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;

using CommonLib;
using CommonLib.Classes;
using loadpad.Interfaces;

using Syncfusion.XForms.Android.PopupLayout;

using loadpad.Helpers;

using loadpad.googleAuth;
using Xamarin.Auth;
using AndroidX.Browser.CustomTabs;
using Android.Support.CustomTabs.Chromium.SharedUtilities;

using loadpad.Droid;

namespace loadpad.Droid
{
    /// <summary>
    /// Config changes listed here don't recreate the activity, and SingleTask keeps one instance,
    /// so later hand-offs arrive in OnNewIntent. The first filter accepts content URIs of any type.
    /// The second accepts file URIs ending in .pdo, and its variants with one to six extra
    /// dot-separated parts let names that contain more dots match too.
    /// </summary>
    [Activity(Label = "loadsol-s",
        Icon = "@drawable/icon",
        Theme = "@style/MainTheme",
        ConfigurationChanges = global::Android.Content.PM.ConfigChanges.ScreenSize | global::Android.Content.PM.ConfigChanges.Orientation | global::Android.Content.PM.ConfigChanges.UiMode | global::Android.Content.PM.ConfigChanges.Navigation | global::Android.Content.PM.ConfigChanges.LayoutDirection,
        AlwaysRetainTaskState = true,
        LaunchMode = LaunchMode.SingleTask)]
    [IntentFilter(new[] { Intent.ActionView, Intent.ActionSend, Intent.ActionEdit, Intent.ActionGetContent, Intent.ActionSendto },
        Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable, Intent.CategoryOpenable },
        Icon = "@drawable/icon",
        DataMimeType = "*/*",
        DataScheme = "content"
        )]
    [IntentFilter(new[] { Intent.ActionView, Intent.ActionSend, Intent.ActionEdit, Intent.ActionGetContent, Intent.ActionSendto },
        Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable, Intent.CategoryOpenable },
        Icon = "@drawable/icon",
        DataScheme = "file",
        DataHost = "*",
        DataMimeTypes = new[] { "*/*", "application/octet-stream", "application/pdo" },
        DataPathPatterns = new[] { @".*\.pdo", @".*\..*\.pdo", @".*\..*\..*\.pdo", @".*\..*\..*\..*\.pdo", @".*\..*\..*\..*\..*\.pdo", @".*\..*\..*\..*\..*\..*\.pdo", @".*\..*\..*\..*\..*\..*\..*\.pdo" }
        )]

    public class MainActivity :
        FormsAppCompatActivity,
        IMainActivity,
        IDialogInterfaceOnClickListener,
        MediaPlayer.IOnCompletionListener,
        Android.Gms.Common.Apis.IResultCallback, IVersionData,
        MediaScannerConnection.IOnScanCompletedListener, IGoogleAuthenticationDelegate, AndroidX.Core.App.ActivityCompat.IOnRequestPermissionsResultCallback
    {
        // Total device memory in bytes, refreshed by each OnCreate; DevMem keeps the same value on
        // the instance.
        public static long DeviceMemory = 0;
        // Lock taken around the creation and clearing of the shared toast.
        private static readonly object locker = new object();
        // Set by OnPause and cleared by OnResume; the inactivity timer callback reads it from
        // another thread.
        public static bool isBackground = false;
        public long DevMem { get; private set; }
        // The live activity, set first thing in OnCreate; FileWorker and the static helpers here
        // reach Android services through it.
        internal static MainActivity Context { get; private set; }


        public static GoogleDriveRestApi Auth;
        private SoundPool soundPool;
        private int okSound;
        private int aboveSound;
        private int belowSound;
        private int alertSound;
        private int connectSound;
        private int disconnectSound;
        private int noconnectSound;
        private int droppedSound;

        private ObservableCollection<IBleDevice> _devices;
        // Static so it outlives the activity object; OnSaveInstanceState and OnNewIntent carry it
        // under AndroidConstants.ServiceStartedKey.
        private static bool isMeasurementStarted = false;
        public static bool IsMeasurementStarted
        {
            get => isMeasurementStarted;
            set => isMeasurementStarted = value;
        }

        // Cleared in OnCreate and set by an activity result with request code 1; GetFileFolder
        // waits on it.
        bool freeze;

        private Android.Content.Intent startServiceIntent;
        private Android.Content.Intent stopServiceIntent;

        // Request code for the batch asked in SetPermissions; the location request in OnCreate
        // uses 0.
        private const int OurRequest = 2;

        protected override void OnCreate(Bundle bundle)
        {

            // Set before anything else, since the calls below and the services they load go
            // through MainActivity.Context.
            Context = this;
            App.DevicePlatform = App.DevicePlatformType.Android;


            freeze = false;

            Java.Lang.Thread.CurrentThread().Priority = 9;
            // The Java default time zone becomes UTC for the whole process, so Java date code
            // works in UTC whatever the device setting.
            Java.Util.TimeZone.Default = Java.Util.TimeZone.GetTimeZone(TimeZoneInfo.Utc.Id);

            // Permissions are requested before the base OnCreate; the answer comes back later
            // through OnRequestPermissionsResult.
            SetPermissions();

            base.OnCreate(bundle);
            Rg.Plugins.Popup.Popup.Init(this);

            Xamarin.Essentials.Platform.Init(this, bundle);

            // The handler is attached before Forms.Init so it sees the native views Forms creates,
            // charts included.
            Forms.ViewInitialized += Forms_ViewInitialized;
            Forms.SetFlags("FastRenderers_Experimental");
            Xamarin.Forms.Forms.Init(this, bundle);
            SfPopupLayoutRenderer.Init();
            // The app reaches this running activity through DependencyService.
            DependencyService.RegisterSingleton<IMainActivity>(this);
            // Both registrations come before LoadApplication so App can resolve them while it is
            // being built.
            DependencyService.RegisterSingleton<IVersionData>(this);
            LoadApplication(new App());
            global::Android.OS.Process.SetThreadPriority(global::Android.OS.ThreadPriority.UrgentDisplay);

            Utilities.PixelWidth = this.Resources.DisplayMetrics.WidthPixels;
            Utilities.PixelHeight = this.Resources.DisplayMetrics.HeightPixels;
            Utilities.DisplayDensity = this.Resources.DisplayMetrics.Density;

            ActivityManager.MemoryInfo mi = new ActivityManager.MemoryInfo();
            ((ActivityManager)MainActivity.Context.GetSystemService(MainActivity.ActivityService)).GetMemoryInfo(mi);
            // TotalMem is the device's total RAM in bytes.
            DeviceMemory = mi.TotalMem;
            DevMem = DeviceMemory;

            // The launch intent goes through the same path as later ones, so a file opened from
            // another app is picked up on a cold start too.
            OnNewIntent(Intent);

            // On API 23 and later, a missing fine location grant triggers a second, separate
            // request for both location permissions with request code 0.
            if ((int)Android.OS.Build.VERSION.SdkInt >= 23)
            {
                if (CheckSelfPermission(Android.Manifest.Permission.AccessFineLocation) != Android.Content.PM.Permission.Granted)
                {
                    string[] permiss = { Android.Manifest.Permission.AccessFineLocation, Android.Manifest.Permission.AccessCoarseLocation };
                    RequestPermissions(permiss, 0);
                }
            }
        }



        // Turns an incoming intent into App.FileToOpen. Intents without action or data leave it
        // unchanged, and any exception goes to Utilities.TrackError instead of breaking activity
        // start-up.
        private void CheckFileToOpen(Android.Content.Intent intent)
        {
            try
            {
                if (intent.Action != null && intent.Data != null)
                {
                    if ("content".Equals(intent.Data.Scheme))
                    {
                        // Content URIs don't carry a file path, so the path is looked up and kept
                        // only if it ends in .pdo.
                        string path = GetFilenameByUri(intent.Data);
                        if (path != null && path.EndsWith(".pdo"))
                        {
                            App.FileToOpen = path;
                        }
                    }
                    else
                    {
                        // Other schemes use the URI path with the storage tree prefix collapsed;
                        // for example /tree/primary:/document/primary:Download/a.pdo becomes
                        // /Download/a.pdo. No .pdo check is made on this branch.
                        App.FileToOpen = intent.Data.Path?.Replace("/tree/primary:/document/primary:", "/");
                    }
                }
            }
            catch (Exception e)
            {
                Utilities.TrackError(e);
            }

            string GetFilenameByUri(Android.Net.Uri uri)
            {
                if (uri == null)
                {
                    return "";
                }

                // Asks the content resolver for the _data column and reads it from the first row
                // as the file path.
                var loader = ContentResolver.Query(uri, new[] { "_data" }, null, null, null);
                loader.MoveToFirst();
                string result = loader.GetString(0);
                loader.Close();

                return result;
            }
        }

        // The measurement service is stopped and HardStop broadcast before the sound pool is
        // released and the base class tears down.
        protected override void OnDestroy()
        {
            StopMeasurement();
            MessagingCenter.Send(this, "HardStop");
            Task.Delay(50);

            if (soundPool != null)
            {
                soundPool.Dispose();
            }

            App.Logger.WriteDebugLog("OnDestroy");

            base.OnDestroy();
        }

        // Exists only while the app is in the background; OnPause creates it and OnResume disposes
        // it.
        public Timer inactivityTimer;

        protected override void OnStart()
        {
            base.OnStart();
        }

        protected override void OnPause()
        {
            base.OnPause();

            App.Logger.WriteDebugLog("OnPause");

            isBackground = true;

            if (inactivityTimer == null)
            {
                // InactivityTime is in minutes. For example, 5 gives 300000 ms, used both as first
                // delay and as period, so the check repeats every 5 minutes while paused.
                int elapsed = ((GlobalSettings)LibGlobalSettings.Settings).InactivityTime * 60000;
                inactivityTimer = new Timer(obj =>
                {
                    // Devices are disconnected only if the app is still in the background when the
                    // timer fires on its thread pool thread.
                    if (isBackground)
                    {
                        App.AppMainPage.DisconnectDevices();
                    }
                }, null, elapsed, elapsed);
            }
        }

        protected override void OnResume()
        {
            base.OnResume();

            App.Logger.WriteDebugLog("OnResume");
            isBackground = false;

            // Disposing and nulling the timer lets the next OnPause start a fresh countdown.
            if (inactivityTimer != null)
            {
                inactivityTimer.Dispose();
                inactivityTimer = null;
            }
        }

        protected override void OnRestart()
        {
            base.OnRestart();

            App.Logger.WriteDebugLog("OnRestart");
        }

        protected override void OnSaveInstanceState(Bundle outState)
        {
            // Stores whether measurement was running, under the same key OnNewIntent reads back
            // from intent extras.
            outState.PutBoolean(AndroidConstants.ServiceStartedKey, IsMeasurementStarted);

            App.Logger.WriteDebugLog("OnSaveInstanceState");

            base.OnSaveInstanceState(outState);
        }

        protected override void OnNewIntent(Android.Content.Intent intent)
        {
            base.OnNewIntent(intent);

            Bundle extras = intent?.Extras;
            // A relaunch intent carrying the key restores the flag; intents without it leave the
            // flag as it was.
            if (extras != null && extras.ContainsKey(AndroidConstants.ServiceStartedKey))
            {
                IsMeasurementStarted = extras.GetBoolean(AndroidConstants.ServiceStartedKey);
            }

            CheckFileToOpen(intent);
        }

        protected override void OnActivityResult(int requestCode, Android.App.Result resultCode, Intent data)
        {
            // Only request code 1 sets freeze, which releases a waiting GetFileFolder; other
            // results just go to the base class.
            if (requestCode == 1)
            {
                freeze = true;
            }

            base.OnActivityResult(requestCode, resultCode, data);
        }

        public override void OnBackPressed()
        {
            // While a modal page is shown, Back sends PopupWithWait to the shared code instead of
            // leaving the page or the activity.
            if (App.IsModal)
            {
                MessagingCenter.Send<object>(this, "PopupWithWait");
            }
            else
            {
                base.OnBackPressed();
            }
        }

        public void OnConnected()
        {
            Console.WriteLine("Client connected.");
        }

        public void OnConnectionSuspended()
        {
        }

        public void OnClick(IDialogInterface dialog, int which)
        {
        }

        public Statuses Status => null;

        public void OnProgress()
        {
        }

        public void ShowSaveErrorToast()
        {
            MakeLongToast("Error saving file");
        }

        public void ShowLoadErrorToast()
        {
            MakeLongToast("Error loading file");
        }

        static Toast _toast;
        // Shared by MakeLongToast and MakeShortToast. The toast is built and shown on the UI
        // thread, and an exception thrown while posting that work is swallowed.
        static void MakeToast(string message, Android.Widget.ToastLength length)
        {
            try
            {
                Context.RunOnUiThread(() =>
                {
                    while (_toast != null)
                    {
                        Task.Delay(250);
                    }
                    lock (locker)
                    {
                        _toast = Toast.MakeText(Context, message, length);

                        if (_toast != null)
                        {
                            _toast.Show();
                        }

                        _toast = null;
                    }
                });
            }
            catch
            {

            }

        }

        public void MakeLongToast(string message)
        {
            MakeToast(message, ToastLength.Long);
        }

        public void MakeShortToast(string message)
        {
            MakeToast(message, ToastLength.Short);
        }

        public EventHandler OnStartAction { get; set; }
        public EventHandler OnStopAction { get; set; }

        public EventHandler OnOpenAction { get; set; }

        public EventHandler OnSaveAction { get; set; }

        public EventHandler OnPositionAction { get; set; }

        public EventHandler OnCloseAction { get; set; }
        public EventHandler OnRotateAction { get; set; }

        public EventHandler OnResizeAction { get; set; }
        public double VideoPosition { get; set; }
        public string VideoFilename { get; set; }
        public int VideoShift { get; set; }
        public int VideoQuality { get; set; }
        public DateTime Time_data_start { get; set; }
        public DateTime Time_data_package { get; set; }
        public DateTime Time_video_starting { get; set; }
        public DateTime Time_video_runing { get; set; }

        // Keeps the collection that SendDataToService hands to the service; until this runs that
        // field is null.
        public void InitBluetoothData(ObservableCollection<IBleDevice> devices)
        {
            _devices = devices;
        }


        public void ForceOrient()
        {
        }

        public void ForceResize()
        {
        }

        public void ForcePosition()
        {
        }

        public void ForceVideoOpen()
        {
        }

        public void ForceVideoSave()
        {
        }

        // Sets the flag, subscribes to dataReady and then starts MeasurementService with the start
        // action. Each dataReady from a non-null service is answered with the device collection.
        public void StartMeasurement()
        {
            IsMeasurementStarted = true;

            startServiceIntent = new Android.Content.Intent(Context, typeof(MeasurementService));
            startServiceIntent.SetAction(AndroidConstants.ActionStartService);

            MessagingCenter.Subscribe<Android.App.Service>(this, "dataReady", service =>
            {
                if (service != null)
                {
                    SendDataToService();
                }
            }, null);

            Context.StartService(startServiceIntent);
        }

        public void StopMeasurement()
        {
            IsMeasurementStarted = false;

            // Unsubscribing first stops further dataReady messages from reaching this activity
            // while the service shuts down.
            MessagingCenter.Unsubscribe<Android.App.Service>(this, "dataReady");

            stopServiceIntent = new Android.Content.Intent(Context, typeof(MeasurementService));
            stopServiceIntent.SetAction(AndroidConstants.ActionStopService);

            Context.StopService(stopServiceIntent);


        }


        #region Sound
        // Built lazily on the first sound request; later calls return at once. At most five sounds
        // play at the same time, and each Load returns the ID that PlaySound picks from.
        private void BuildSoundPool()
        {
            if (soundPool != null)
            {
                return;
            }

            using (var builder = new SoundPool.Builder())
            {
                soundPool = builder.SetMaxStreams(5).Build();
            }

            belowSound = soundPool.Load(MainActivity.Context, Resource.Raw.below, 1);
            okSound = soundPool.Load(MainActivity.Context, Resource.Raw.ok, 1);
            aboveSound = soundPool.Load(MainActivity.Context, Resource.Raw.above, 1);
            alertSound = soundPool.Load(MainActivity.Context, Resource.Raw.alert, 1);
            droppedSound = soundPool.Load(MainActivity.Context, Resource.Raw.dropped, 1);

            connectSound = soundPool.Load(MainActivity.Context, Resource.Raw.devConnect, 1);
            disconnectSound = soundPool.Load(MainActivity.Context, Resource.Raw.devDisconnect, 1);

            noconnectSound = soundPool.Load(MainActivity.Context, Resource.Raw.failConnect, 1);
        }

        // Maps the feedback type to a loaded sound. None returns without playing, and a type with
        // no case here passes ID 0 on. The alert sound has its own method, PlayAlarmSound.
        public void PlaySound(FeedbackSoundType soundType)
        {
            int soundId = 0;

            switch (soundType)
            {
                case FeedbackSoundType.None:
                    return;

                case FeedbackSoundType.Below:
                    soundId = belowSound;
                    break;

                case FeedbackSoundType.Ok:
                    soundId = okSound;
                    break;

                case FeedbackSoundType.Above:
                    soundId = aboveSound;
                    break;

                case FeedbackSoundType.Dropped:
                    soundId = droppedSound;
                    break;

                case FeedbackSoundType.Connect:
                    soundId = connectSound;
                    break;

                case FeedbackSoundType.Disconnect:
                    soundId = disconnectSound;
                    break;

                case FeedbackSoundType.Noconnect:
                    soundId = noconnectSound;
                    break;
            }

            PlaySoundFromPool(soundId);
        }

        public void PlayAlarmSound()
        {
            PlaySoundFromPool(alertSound);
        }

        private void PlaySoundFromPool(int soundId)
        {
            try
            {
                BuildSoundPool();

                // Plays at full volume on both channels, priority 1, no loop and normal rate. The
                // returned stream ID is logged, and SoundPool reports failure as 0. Any exception,
                // including one from building the pool, is logged rather than thrown.
                int soundStream = soundPool.Play(soundId, 1, 1, 1, 0, 1f);

                App.Logger.WriteDebugLog("PlaySound res: " + soundStream);

            }
            catch (System.Exception e)
            {
                App.Logger.WriteDebugLog("PlaySoundFromPool error", e);
            }
        }
        #endregion

        [Obsolete]
        public void MakeVibration(int duration)
        {
            Vibrator v = (Vibrator)MainActivity.Context.GetSystemService(MainActivity.VibratorService);
            v.Vibrate(duration);
        }

        // Does nothing once GoogleDriveRestApi.Account is set; otherwise it creates Auth from
        // GConfiguration and may send the user to sign in.
        public void Autentication(Xamarin.Auth.OAuth2Authenticator authenticator)
        {
            if (GoogleDriveRestApi.Account != null)
                return;

            Auth = GConfiguration.CreateAuth(this);
            var auth = Auth.GetAuthenticator();

            // The browser sign-in opens only if the authenticator hasn't completed and no stored
            // refresh token could be used.
            if (!auth.HasCompleted && !GoogleDriveRestApi.CheckAndGetRefreshTocken())
            {
                var intent = auth.GetUI(Context);
                intent.SetFlags(ActivityFlags.SingleTop);

                Xamarin.Auth.CustomTabsConfiguration.UriAndroidOS = Android.Net.Uri.Parse("googlechrome://navigate?url=" + Xamarin.Auth.CustomTabsConfiguration.UriAndroidOS);
                Context.StartActivity(intent);
                // Stays true while the browser is open; StartGoogleIntent sets it back to false
                // when any sign-in outcome returns.
                FilesPages.GoogleDrivePage.LockDisappearingOnWebIntent = true;
            }
        }

        public void OnScanCompleted1()
        {
        }
        public void ExternalStart()
        {
        }
        public void ExternalStop()
        {
        }
        // Resets and releases the player whose playback finished.
        public void OnCompletion(MediaPlayer mp)
        {
            mp.Reset();
            mp.Release();
        }
        [Obsolete]
        public string GetDescription()
        {
            // API 28 and later read LongVersionCode, older ones VersionCode; for version name 2.1
            // and code 57 the result is 2.1 (build 57).
            var app = Context.PackageManager.GetPackageInfo(Context.PackageName, 0);
            if ((int)Android.OS.Build.VERSION.SdkInt >= 28)
                return $"{app.VersionName} (build {app.LongVersionCode})";
            else
                return $"{app.VersionName} (build {app.VersionCode})";
        }
        public bool LoadpadSertificate()
        {
            return true;
        }
        // Copies the example files bundled as assets into the work folder. examples.txt lists
        // their names one per line; if it can't be opened, the method returns with nothing copied.
        public void AssetsFile()
        {
            Stream sourceExamlpes;
            try
            {
                sourceExamlpes = Context.Assets.Open(@"examples.txt");
            }
            catch (Java.IO.IOException)
            {
                return;
            }
            catch (Exception)
            {
                throw;
            }

            using (Java.IO.File caliberFolder = new Java.IO.File(FileWorker.GetWorkFolderStatic()))
            {
                // Creates only the last folder level; Mkdir doesn't create missing parents.
                if (!caliberFolder.Exists())
                {
                    caliberFolder.Mkdir();
                }


                using (StreamReader reader = new StreamReader(sourceExamlpes))
                {
                    Stream source;
                    // Names are split on the platform newline and trimmed. A name with no matching
                    // asset is skipped, and any other failure for one file is ignored so the rest
                    // still copy.
                    foreach (string name in reader.ReadToEnd().Split(System.Environment.NewLine))
                    {

                        try
                        {
                            string FileName = name.Trim();
                            try
                            {
                                source = Context.Assets.Open(FileName);
                            }
                            catch (Java.IO.IOException)
                            {
                                continue;
                            }

                            // FileMode.Create overwrites an existing file of the same name, so
                            // each run refreshes the examples.
                            using (FileStream target = new FileStream($@"{caliberFolder}" + "/" + FileName, FileMode.Create, FileAccess.ReadWrite))
                            {
                                source.CopyTo(target);
                                target.Flush();
                                source.Flush();
                            }


                            // The folder is rescanned after each copied file so the new file shows
                            // up to other apps.
                            DependencyService.Get<IFileWorker>().ScanFileOrFolder(caliberFolder.AbsolutePath);
                            source.Close();
                        }
                        catch
                        {

                        }
                    }
                }

            }
        }


        // Queries total memory in bytes again instead of returning the value cached in OnCreate.
        public long DevMemInfo()
        {
            ActivityManager.MemoryInfo mi = new ActivityManager.MemoryInfo();
            ((ActivityManager)MainActivity.Context.GetSystemService(MainActivity.ActivityService)).GetMemoryInfo(mi);
            return mi.TotalMem;
        }
        // Adjusts each Syncfusion chart as its native view is created. Only a chart that already
        // has a zoom and pan behavior is changed. It becomes the chart the translator works on,
        // StartChartLock is cleared, and trackball behaviors 1 and 2 are added, plus 3 when
        // App.Pad is set.
        private void Forms_ViewInitialized(object sender, ViewInitializedEventArgs e)
        {
            if (e.NativeView is Com.Syncfusion.Charts.SfChart Chart)
            {
                for (int i = 0; i < Chart.Behaviors.Count; i++)
                {
                    if (Chart.Behaviors[i] is Com.Syncfusion.Charts.ChartZoomPanBehavior)
                    {
                        MainPageSecondTry.StartChartLock = false;
                        XFormToAndroidValueChartTranslator.Chart = Chart;
                        Chart.Behaviors.Add(new ChartTrackballBehaviorExt(1));
                        Chart.Behaviors.Add(new ChartTrackballBehaviorExt(2));
                        if (App.Pad)
                            Chart.Behaviors.Add(new ChartTrackballBehaviorExt(3));
                        // Stops at the first zoom and pan behavior so the trackballs are added
                        // once per chart.
                        break;
                    }
                }
            }
        }

        #region Files and Directories
        // Polls every 2.5 seconds until freeze is set by OnActivityResult with request code 1.
        // Since only OnCreate clears freeze, a later call after that returns at once.
        public async Task GetFileFolder()
        {

            while (!freeze)
            {
                await Task.Delay(2500);
            }

            await Task.FromResult(1);
        }
        #endregion
        // Broadcasts the device collection under devices, the reply to each dataReady.
        private void SendDataToService()
        {
            MessagingCenter.Send(_devices, "devices");
        }

        public void OnResult(Java.Lang.Object result)
        {
        }

        // Returns the screen diagonal in inches from the default display's pixels and dpi. For
        // example, 1080 by 1920 pixels at 480 dpi gives 2.25 by 4 inches and a diagonal of about
        // 4.59.
        public float GetDisplayScale()
        {
            DisplayMetrics dMetrics = new DisplayMetrics();
            IWindowManager wm = MainActivity.Context.GetSystemService(MainActivity.WindowService).JavaCast<IWindowManager>();
            wm.DefaultDisplay.GetMetrics(dMetrics);
            // let's get the display size in pixels
            var width = dMetrics.WidthPixels;
            var height = dMetrics.HeightPixels;
            // get the device's screen density in dpi
            var density = dMetrics.DensityDpi;
            var dpiDensityScale = (double)density;
            // get the screen size in inch
            var widthInches = width / dpiDensityScale;
            var heightInches = height / dpiDensityScale;
            // calculate the screen size using pythagorean theorem
            var widthInchesSquared = Math.Pow(widthInches, 2);
            var heightInchesSquared = Math.Pow(heightInches, 2);
            var screenSize = (float)Math.Sqrt(widthInchesSquared + heightInchesSquared);
            return screenSize;
        }

        // Called when a media scan reports back; the shared code is told a Google Drive download
        // finished, whichever path was scanned.
        public void OnScanCompleted(string path, Android.Net.Uri uri)
        {
            MessagingCenter.Send<IMainActivity>(this, "DownloadGoogleDriveComplete");
        }

        public void WriteDeviceDebugLog(string message)
        {
            Android.Util.Log.Debug(Consts.LogTag, message);
        }


        public void OnAuthenticationCompleted(GoogleOAuthToken token)
        {
            // On success the custom tab settings are reset and the helper objects dropped before
            // returning to this activity.
            CustomTabsConfiguration.IsActionBarToolbarIconUsed = false;
            CustomTabsConfiguration.IsShowTitleUsed = false;
            CustomTabsConfiguration.IsActionButtonUsed = false;
            CustomTabsConfiguration.IsDefaultShareMenuItemUsed = false;
            CustomTabsConfiguration.IsCloseButtonIconUsed = false;
            CustomTabsConfiguration.CustomTabActivityHelper = null;
            CustomTabsConfiguration.CustomTabsActivityManager = null;
            StartGoogleIntent();
        }

        public void OnAuthenticationFailed(string message, Exception exception)
        {
            StartGoogleIntent();
        }

        public void OnAuthenticationCanceled()
        {
            StartGoogleIntent();

            // The canceled flag is set after the activity is brought back, not before.
            GoogleDriveRestApi.WasCanceled = true;
        }

        // Common end of every sign-in outcome. It clears the closing message and brings this
        // activity back to the front with ClearTop and SingleTop, so the existing instance gets
        // the intent in OnNewIntent. It then unlocks the Google Drive page.
        private void StartGoogleIntent()
        {
            CustomTabsConfiguration.CustomTabsClosingMessage = null;
            Intent intent = new Intent(Context, typeof(MainActivity));
            intent.SetFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
            Context.StartActivity(intent);
            FilesPages.GoogleDrivePage.LockDisappearingOnWebIntent = false;
        }
        public void EnableGps()
        {
            Context.StartActivity(new Intent(Android.Provider.Settings.ActionLocationSourceSettings));
        }

        // Gathers missing permissions in pairs and asks for them in one request under OurRequest.
        // Each pair is added only when both of its checked permissions are missing. For Bluetooth,
        // the check looks at the privileged and admin grants but also asks for plain Bluetooth.
        // Nothing is asked when the list stays empty.
        private void SetPermissions()
        {

            List<string> permissions = new List<string>();
            if (AndroidX.Core.Content.ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.WriteExternalStorage) != Permission.Granted &&
               AndroidX.Core.Content.ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.ReadExternalStorage) != Permission.Granted)
            {
                permissions.Add(Android.Manifest.Permission.ReadExternalStorage);
                permissions.Add(Android.Manifest.Permission.WriteExternalStorage);
            }
            if (AndroidX.Core.Content.ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.BluetoothPrivileged) != Permission.Granted &&
                AndroidX.Core.Content.ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.BluetoothAdmin) != Permission.Granted)
            {
                permissions.Add(Android.Manifest.Permission.Bluetooth);
                permissions.Add(Android.Manifest.Permission.BluetoothAdmin);
                permissions.Add(Android.Manifest.Permission.BluetoothPrivileged);
            }
            if (AndroidX.Core.Content.ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.AccessCoarseLocation) != Permission.Granted &&
                AndroidX.Core.Content.ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.AccessFineLocation) != Permission.Granted)
            {
                permissions.Add(Android.Manifest.Permission.AccessCoarseLocation);
                permissions.Add(Android.Manifest.Permission.AccessFineLocation);
            }
            if (AndroidX.Core.Content.ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.Internet) != Permission.Granted &&
                AndroidX.Core.Content.ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.GetAccounts) != Permission.Granted)
            {
                permissions.Add(Android.Manifest.Permission.Internet);
                permissions.Add(Android.Manifest.Permission.GetAccounts);
            }

            if (AndroidX.Core.Content.ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.UseCredentials) != Permission.Granted)
            {
                permissions.Add(Android.Manifest.Permission.UseCredentials);
            }


            if (permissions.Count > 0)
            {
                AndroidX.Core.App.ActivityCompat.RequestPermissions(this, permissions.ToArray(), OurRequest);
            }
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            // Xamarin.Essentials sees the result first so its pending permission requests
            // complete.
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        public bool CanRunBackgroundTask()
        {
            return true;
        }

    }
}
