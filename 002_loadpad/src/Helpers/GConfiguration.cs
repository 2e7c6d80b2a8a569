/*
 * Supplies the settings for signing in to Google Drive and calling it. The client ID and the
 * redirect scheme depend on which App flag is set, with Video checked before Pad. The sign-in,
 * token and Drive addresses all derive from the GoogleApiServer setting. Every value is recomputed
 * on each read, so CreateAuth picks up the flags and settings in force at the moment it is called.
 */
using CommonLib.Classes;
using loadpad.googleAuth;

namespace loadpad.Helpers
{
    public static class GConfiguration
    {
        public static string ClientId
        {
            get
            {
                // If both App.Video and App.Pad are true, the Video ID wins; with neither set, the
                // default ID is returned.
                if (App.Video)
                {
                    return "VIDEO_CLIENT_ID.apps.googleusercontent.com";
                }
                if (App.Pad)
                {
                    return "PAD_CLIENT_ID.apps.googleusercontent.com";
                }
                return "DEFAULT_CLIENT_ID.apps.googleusercontent.com";

            }
        }

        public static string ApplicationPrefixUrl
        {
            get
            {
                if (App.Video)
                {
                    return "com.example.videosol";
                }
                if (App.Pad)
                {
                    return "com.example.loadpad";
                }
                return "com.example.loadsol";
            }
        }

        /// <summary>
        /// Built from the current prefix, e.g. with only App.Pad set this gives
        /// "com.example.loadpad:/oauth2redirect".
        /// </summary>
        public static string RedirectUrl => $"{ApplicationPrefixUrl}:/oauth2redirect";

        public const string Scope = "https://www.googleapis.com/auth/drive";

        /// <summary>
        /// The default of the GoogleApiServer setting: Google's own servers.
        /// </summary>
        public const string GoogleApis = "https://www.googleapis.com/";

        private static string ApiServer => ((LibGlobalSettings.Settings as GlobalSettings)?.GoogleApiServer ?? GoogleApis).TrimEnd('/') + "/";

        /// <summary>
        /// Google's sign-in page is on accounts.google.com; a replacement set in GoogleApiServer
        /// serves the sign-in page, the token endpoint and Drive from its own root.
        /// </summary>
        public static string AuthorizeUrl => ApiServer == GoogleApis ? "https://accounts.google.com/o/oauth2/v2/auth" : ApiServer + "o/oauth2/v2/auth";

        public static string AccessTokenUrl => ApiServer + "oauth2/v4/token";

        /// <summary>
        /// With the default root this is GoogleApis followed by "drive/v3/".
        /// </summary>
        public static string DriveBaseUri => ApiServer + "drive/v3/";



        public static GoogleDriveRestApi CreateAuth(IGoogleAuthenticationDelegate authenticationDelegate)
        {
            // Only the client ID, scope and redirect address are passed here; the endpoint
            // addresses above are not.
            return new GoogleDriveRestApi(ClientId, Scope, RedirectUrl, authenticationDelegate);
        }

    }
}
