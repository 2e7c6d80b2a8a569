// Stand-in for Xamarin.Auth's Android part: the sign-in page opens in the browser, and the custom-tab settings are plain values.
using Android.Content;

namespace Xamarin.Auth
{
    public partial class OAuth2Authenticator
    {
        public Intent GetUI(Context context) => new Intent(Intent.ActionView, Android.Net.Uri.Parse(GetInitialUrl().AbsoluteUri));
    }

    public static class CustomTabsConfiguration
    {
        public static Android.Net.Uri UriAndroidOS { get; set; }

        public static string CustomTabsClosingMessage { get; set; }

        public static object CustomTabActivityHelper { get; set; }

        public static object CustomTabsActivityManager { get; set; }

        public static bool IsActionBarToolbarIconUsed { get; set; }

        public static bool IsShowTitleUsed { get; set; }

        public static bool IsActionButtonUsed { get; set; }

        public static bool IsDefaultShareMenuItemUsed { get; set; }

        public static bool IsCloseButtonIconUsed { get; set; }
    }
}
