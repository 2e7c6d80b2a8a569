/*
 * Android renderer for the GoogleLogin page that starts Google sign-in when the page appears and
 * receives the outcome. It skips sign-in after an earlier cancel, or when an account and refresh
 * token already exist. Otherwise it stores a new authenticator in MainActivity.Auth, where
 * GoogleAuthInterceptor delivers the redirect, and opens the login UI unless
 * CheckAndGetRefreshTocken succeeds. Each of the three callbacks brings the existing MainActivity
 * back to the front and clears LockDisappearingOnWebIntent, which is set just before the login UI
 * opens.
 */
using Android.Content;
using loadpad.Droid.Renderer;
using loadpad.FilesPages;
using loadpad.Helpers;
using Xamarin.Auth;
using AndroidX.Browser.CustomTabs;
using System;

using T = System.Threading.Tasks.Task;
using loadpad.googleAuth;
using Xamarin.Essentials;

using GoogleDrive = loadpad.FilesPages.GoogleDrivePage;

[assembly: Xamarin.Forms.ExportRenderer(typeof(loadpad.GoogleLogin), typeof(LoginPageRenderer))]
namespace loadpad.Droid.Renderer
{
    public class LoginPageRenderer : Xamarin.Forms.Platform.Android.PageRenderer,
                                      IGoogleAuthenticationDelegate
    {
        private readonly Context mycontext;

        public LoginPageRenderer(Context context) : base(context)
        {
            mycontext = context;
        }

        protected override void OnElementChanged(Xamarin.Forms.Platform.Android.ElementChangedEventArgs<Xamarin.Forms.Page> e)
        {
            base.OnElementChanged(e);

            if (GoogleDriveRestApi.WasCanceled)
                return;

            if (GoogleDriveRestApi.Account != null &&
                !string.IsNullOrWhiteSpace(GoogleDriveRestApi.RefreshToken))
                return;

            // Stored statically so the redirect activity, which has no reference to this renderer,
            // can reach the authenticator.
            MainActivity.Auth = GConfiguration.CreateAuth(this);
            var auth = MainActivity.Auth.GetAuthenticator();

            if (!auth.HasCompleted)
            {
                if (!GoogleDriveRestApi.CheckAndGetRefreshTocken())
                {
                    var activity = Context as Android.App.Activity;
                    GoogleDrive.LockDisappearingOnWebIntent = true;
                    activity.StartActivity(auth.GetUI(mycontext as Android.App.Activity));
                }
            }
        }

        #region IGoogleAuthenticationDelegate

        /// <summary>
        /// Clears the static Custom Tabs settings, including the activity manager and helper,
        /// before returning to the app.
        /// </summary>
        public void OnAuthenticationCompleted(GoogleOAuthToken token)
        {
            CustomTabsConfiguration.CustomTabsClosingMessage = null;
            CustomTabsConfiguration.IsActionBarToolbarIconUsed = false;
            CustomTabsConfiguration.IsShowTitleUsed = false;
            CustomTabsConfiguration.IsActionButtonUsed = false;
            CustomTabsConfiguration.IsDefaultShareMenuItemUsed = false;
            CustomTabsConfiguration.IsCloseButtonIconUsed = false;
            CustomTabsConfiguration.CustomTabActivityHelper = null;
            CustomTabsConfiguration.CustomTabsActivityManager = null;

            // Now that we're logged in, reopen MainActivity
            Intent intent = new Intent(MainActivity.Context, typeof(MainActivity));
            // ClearTop with SingleTop reuses the running MainActivity and closes activities above
            // it, instead of creating a new one.
            intent.SetFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
            MainActivity.Context.StartActivity(intent);
            GoogleDrive.LockDisappearingOnWebIntent = false;
        }

        public void OnAuthenticationFailed(string message, Exception exception)
        {
            CustomTabsConfiguration.CustomTabsClosingMessage = null;
            Intent intent = new Intent(MainActivity.Context, typeof(MainActivity));
            intent.SetFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
            MainActivity.Context.StartActivity(intent);
            GoogleDrive.LockDisappearingOnWebIntent = false;
        }

        public void OnAuthenticationCanceled()
        {
            CustomTabsConfiguration.CustomTabsClosingMessage = null;
            Intent intent = new Intent(MainActivity.Context, typeof(MainActivity));
            intent.SetFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
            MainActivity.Context.StartActivity(intent);
            GoogleDrive.LockDisappearingOnWebIntent = false;
            // Once set, OnElementChanged returns early, so sign-in is not offered again
            // automatically.
            GoogleDriveRestApi.WasCanceled = true;
        }
        #endregion
    }
}
