/*
 * Builds the application: it registers the message service and licensing, creates the shared
 * logger and the main page wrapped in a navigation page, and exposes static state such as the
 * platform type and the main page to other code. Analytics and crash reporting start in OnStart,
 * and stored devices are saved when the app sleeps on platforms other than iOS.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using loadpad.Helpers;

using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using loadpad.Classes;

[assembly: XamlCompilation(XamlCompilationOptions.Compile)]
namespace loadpad
{
    public partial class App : Application
    {
        /// <summary>
        /// The values follow declaration order; DevicePlatform is not assigned in this class, so it
        /// stays Android (0) until other code sets it, and IsAndroid is true by default.
        /// </summary>
        public enum DevicePlatformType
        {
            Android,        // 0
            IOS,            // 1 
            UWP}            // 2

        public static bool IsIOS
        {
            get
            {
                return DevicePlatform == DevicePlatformType.IOS;
            }
        }

        public static bool IsAndroid
        {
            get
            {
                return DevicePlatform == DevicePlatformType.Android;
            }
        }

        public static bool IsModal;
        public static bool Video;
        public static bool Pad;

        public static DevicePlatformType DevicePlatform;
        public static string FileToOpen
        {
            // The value is forwarded to the main page and is dropped if the main page has not been
            // created yet.
            set
            {
                if (AppMainPage != null)
                {
                    AppMainPage.FileToOpen = value;
                }
            }
        }

        public static MainPageSecondTry AppMainPage;
        public static Classes.Logger Logger;

        public App()
        {
            DependencyService.Register<Interfaces.IMessageService, Classes.MessageService>();
            Syncfusion.Licensing.SyncfusionLicenseProvider.RegisterLicense("YOUR_SYNCFUSION_LICENSE_KEY");
            InitializeComponent();
            Logger = new Classes.Logger("log.txt");

            try
            {
                AppMainPage = new MainPageSecondTry();

                MainPage = new NavigationPage(AppMainPage)
                {
                    BarBackgroundColor = Color.CornflowerBlue,
                    BarTextColor = Color.White,
                };
            }
            catch (Exception e)
            {
                // Construction errors are reported and then rethrown, so the app still fails to
                // start.
                Utilities.TrackError(e);
                throw;
            }
        }

        protected override void OnStart()
        {
            AppCenter.Start("ios={your-ios-app-secret};android={your-android-app-secret}",
                              typeof(Analytics), typeof(Crashes));
        }

        protected override void OnSleep()
        {
            if (!IsIOS) 
                AppMainPage.SaveStoredDevices();
        }

        public static int PageStackCount()
        {
            // Assumes MainPage is the NavigationPage set in the constructor; if it is replaced by
            // another page type, the cast throws InvalidCastException.
            return ((NavigationPage)Application.Current.MainPage).Navigation.NavigationStack.Count;
        }
    }
}
