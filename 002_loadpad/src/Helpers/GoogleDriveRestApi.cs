/*
 * Signs the user in to Google with an OAuth2 authenticator, keeps the serialized account and
 * refresh token in secure storage, and uses them to list, upload, download and delete files on
 * Google Drive. All shared state is static. The constructor publishes Authenticator, which
 * CreateFlow reads, and CreateDriveService needs Flow, Token and RefreshToken to be set, so each
 * Drive operation first calls CreateFlow and checks Token. Upload, download and delete each list
 * every file the account can see, page by page, and then pick files by name. UpdateGoogleFileList
 * refills DiskFileNames from the app folder, and a completed sign-in runs it before sending
 * "UpdateTree".
 */
using CommonLib.Classes;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;
using Google.Apis.Download;
using Google.Apis.Http;
using Google.Apis.Services;
using Google.Apis.Upload;
using Google.Apis.Util.Store;
using loadpad.FilesPagesHelpers;
using loadpad.googleAuth;
using System;
using System.Collections.Generic;
using System.IO;
using System.Json;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Auth;
using Xamarin.Essentials;
using Xamarin.Forms;
using DirectoryInfo = System.IO.DirectoryInfo;
using File = System.IO.File;

namespace loadpad.Helpers
{
    /// <summary>
    /// To create the web authorization app flow a Google developers console account is required
    /// (see https://console.cloud.google.com/apis/).
    /// </summary>
    public class GoogleDriveRestApi
    {
        /// <summary>
        /// Guards UpdateGoogleFileList so that a call made while a refresh is running returns at
        /// once instead of clearing the list underneath it; the refresh's finally block resets it.
        /// </summary>
        private static bool updating = false;
        /// <summary>
        /// auth object self link
        /// </summary>
        public static GoogleOAuthToken Token = null;

        /// <summary>
        /// user account info obtained from google
        /// </summary>
        public static Account Account = null;

        /// <summary>
        /// Startup flow object
        /// </summary>
        public static GoogleAuthorizationCodeFlow Flow = null;

        /// <summary>
        /// refresh token for "get" GoogleApi requests
        /// </summary>
        public static string RefreshToken = "";

        public static bool WasCanceled = false;

        /// <summary>
        /// Url for authorization google page visiting (from the GoogleApiServer setting)
        /// </summary>
        private static string AuthorizeUrl => GConfiguration.AuthorizeUrl;
        /// <summary>
        ///  Url for getting token once authorized (from the GoogleApiServer setting)
        /// </summary>
        private static string AccessTokenUrl => GConfiguration.AccessTokenUrl;
        private const bool IsUsingNativeUI = true;
        /// <summary>
        /// Holds the most recently constructed authenticator; CreateFlow reads its client id and
        /// secret, so an instance must be constructed before any static Drive call or CreateFlow
        /// throws NullReferenceException.
        /// </summary>
        public static OAuth2Authenticator Authenticator;

        private readonly OAuth2Authenticator _auth;
        private readonly IGoogleAuthenticationDelegate _authenticationDelegate;
        /// <summary>
        /// Replaced by every CreateDriveService call, so it always holds the credential of the last
        /// service built.
        /// </summary>
        private static UserCredential credentials;

        /// <summary>
        /// Filled only by GetFile and cleared at the start of every refresh; each construction
        /// replaces the list object, so references kept to an older list see no later updates.
        /// </summary>
        public static List<CloudFileInfo> DiskFileNames
        {

            get;
            private set;
        }
        /// <summary>
        /// Tries a silent refresh from stored credentials first, and attaches the Completed and
        /// Error handlers only when that fails, so after a successful silent refresh this instance
        /// reacts to no interactive sign-in. The client secret passed is empty.
        /// </summary>
        public GoogleDriveRestApi(string clientId, string scope, string redirectUrl, IGoogleAuthenticationDelegate authenticationDelegate)
        {
            DiskFileNames = new List<CloudFileInfo>();
            _authenticationDelegate = authenticationDelegate;
            _auth = new OAuth2Authenticator(clientId, string.Empty, scope, new Uri(AuthorizeUrl), new Uri(redirectUrl), new Uri(AccessTokenUrl), isUsingNativeUI: IsUsingNativeUI);
            if (!CheckAndGetRefreshTocken())
            {
                _auth.Completed += OnAuthenticationCompleted;
                _auth.Error += OnAuthenticationFailed;
            }

            // Must be assigned before CreateFlow, which reads Authenticator's ClientId and
            // ClientSecret.
            Authenticator = _auth;
            CreateFlow();

        }

        /// <summary>
        /// Sent as the ApplicationName of every DriveService; App.Video takes precedence over
        /// App.Pad.
        /// </summary>
        private static string ApplicationName
        {
            get
            {
                if (App.Video)
                    return "videosol";
                return App.Pad ? "loadpad" : "loadsol";
            }
        }

        /// <summary>
        /// Refreshes the google drive access token from the stored refresh token
        /// </summary>
        /// <returns>True when a new access token was obtained</returns>
        public static bool CheckAndGetRefreshTocken()
        {
            // Secure storage yields null when no refresh token was ever saved, and then the method
            // returns false without any network call.
            RefreshToken = SecureStorage.GetAsync("refresh_token").Result;
            if (RefreshToken != null)
            {
                try
                {
                    // Restores the account serialized at sign-in under "google_drive"; a missing
                    // or unreadable value throws and ends in the catch below.
                    Account = Account.Deserialize(SecureStorage.GetAsync("google_drive").Result);
                    // A standard OAuth2 refresh_token grant that sends the stored refresh token
                    // and client id, with no client secret.
                    var values = new Dictionary<string, string>
                    {
                        { "refresh_token", RefreshToken},
                        { "client_id", GConfiguration.ClientId },
                        { "grant_type", "refresh_token" },
                    };

                    var request = new OAuth2Request("POST", new Uri(AccessTokenUrl), values, Account);
                    var response = request.GetResponseAsync().Result;
                    // The token and its type are read from the response as plain strings.
                    var jsonDictionary = JsonValue.Parse(response.GetResponseTextAsync().Result);
                    Token = new GoogleOAuthToken
                    {
                        TokenType = (string)jsonDictionary["token_type"],
                        AccessToken = (string)jsonDictionary["access_token"]
                    };
                    return true;
                }
                catch (Exception)
                {
                    // Any failure, such as a network error, a rejected refresh token or a missing
                    // access_token key, reports false and leaves Token as it was.
                    return false;
                }
            }
            else
                return false;


        }

        public OAuth2Authenticator GetAuthenticator()
        {
            return _auth;
        }

        /// <summary>
        /// Hands a loaded page address to the authenticator, which completes the flow when the
        /// address is the redirect URL and then raises Completed or Error.
        /// </summary>
        public void OnPageLoading(Uri uri)
        {
            _auth.OnPageLoading(uri);
        }

        /// <summary>
        /// An async void handler: exceptions from secure storage are swallowed here, and
        /// UpdateGoogleFileList catches its own errors.
        /// </summary>
        private async void OnAuthenticationCompleted(object sender, AuthenticatorCompletedEventArgs e)
        {
            if (e.IsAuthenticated)
            {
                Token = new GoogleOAuthToken { TokenType = e.Account.Properties["token_type"], AccessToken = e.Account.Properties["access_token"] };
                RefreshToken = e.Account.Properties["refresh_token"];
                // The delegate gets the token before the account is stored and before the file
                // list is refreshed, so listeners may see an empty DiskFileNames at this point.
                _authenticationDelegate.OnAuthenticationCompleted(Token);
                Account = e.Account;
                var data = Account.Serialize();

                try
                {
                    // Stored so that CheckAndGetRefreshTocken can restore the session when the
                    // next instance is constructed.
                    await SecureStorage.SetAsync("google_drive", data);
                    await SecureStorage.SetAsync("refresh_token", RefreshToken);
                }
                catch (Exception)
                {
                    // Possible that device doesn't support secure storage on device.
                }
                // The list is refreshed before "UpdateTree" is sent, so subscribers read the new
                // entries; the message is sent with this instance as sender.
                await UpdateGoogleFileList();
                MessagingCenter.Send(this, "UpdateTree");
            }
            else
            {
                _authenticationDelegate.OnAuthenticationCanceled();
            }
        }

        /// <summary>
        /// Refreshes DiskFileNames through GetFile; errors are passed to Utilities.TrackError and
        /// are not rethrown, so callers cannot tell a failed refresh from an empty folder.
        /// </summary>
        public static async Task UpdateGoogleFileList()
        {
            
            // A caller arriving while a refresh is running returns at once and does not wait for
            // the running refresh to finish.
            if (updating) return;
            updating = true;
            try
            {
                DiskFileNames.Clear();
                // A null Account means no sign-in was completed or restored, so the list stays
                // empty.
                if (Account == null) return;
                // An empty token marks the first page.
                await GetFile("");
                
            }
            catch (Exception ex)
            {
                Utilities.TrackError(ex);
            }
            finally {
                updating = false;
            }
        }

        /// <summary>
        /// Uploads a file to google drive 
        /// </summary>
        /// <param name="fileName">Name of file to uplod</param>
        /// <returns></returns>
        public static async Task<string> UploadToGoogleDrive(string fileName, string comment)
        {

            // Keeps the text after the last '/', so "/data/run1.pdo" becomes "run1.pdo"; without a
            // slash LastIndexOf gives -1 and the whole string is kept. Returns status text for a
            // missing token or an existing name, while failures during the upload are logged and
            // rethrown.
            var filenameOnly = fileName.Substring(fileName.LastIndexOf("/") + 1);
            IList<Google.Apis.Drive.v3.Data.File> allFiles;
            CreateFlow();
            if (Token == null)
            {
                return "Uploading to Google Drive failed";
            }
            DriveService service = CreateDriveService();
            allFiles = await GetFilesFromApi(service);
            // When several folders share the name, the first one listed is used; a file of the
            // same name in it already exists.
            if (FolderFiles(allFiles, out string folderID).Any(f => f.Name == filenameOnly)) return "File exists";
            // With no folder found, a new one is created synchronously in the drive root, and only
            // its id is requested back.
            if (folderID == null)//Check if folder exits
            {
                var fileMetadata = new Google.Apis.Drive.v3.Data.File()
                {
                    Name = "Loadsol_PDO",
                    MimeType = "application/vnd.google-apps.folder"
                };
                var folderRequest = service.Files.Create(fileMetadata);
                folderRequest.Fields = "id";
                var folder = folderRequest.Execute();
                folderID = folder.Id;
                await Task.Delay(1000);
            }
            try
            {
                await Task.Delay(1500);

                // FileMode.Open throws when the local file is missing; the catch below logs that
                // and rethrows it.
                using (FileStream inputStream = new FileStream(fileName, FileMode.Open))
                {
                    await UploadRequest(service, folderID, filenameOnly, inputStream, comment);
                }
            }
            catch (Exception e)
            {
                App.Logger.WriteDebugLog("Exception in UpdateToGoogleDrive", e);
                throw e;
            }
            return "Uploaded to Google Drive";
        }

        private static async Task UploadRequest(DriveService service, string folderID, string fileName, Stream stream, string comment)
        {
            // The comment becomes the Drive description, which GetFile reads back as the second
            // argument of GoogleDriveFileInfo.
            var fileMetadata = new Google.Apis.Drive.v3.Data.File()
            {
                Name = fileName,
                Parents = new List<String>()
                {
                    folderID
                },
                Description=comment
            };
            var request = service.Files.Create(fileMetadata, stream, "application/octet-stream");
            request.Fields = "id";
            // A resumable upload is sent in the library's smallest chunk size (256 KB), so large
            // files take several requests.
            request.ChunkSize = ResumableUpload.MinimumChunkSize;
            await request.UploadAsync();
        }

        /// <summary>
        /// Downloads a file from your google drive via injected "IFileWorker" platform-specific interface.
        /// </summary>
        /// <param name="fileName">Name of file to be downloaded</param>
        /// <returns>True on success</returns>
        public static async Task<bool> GoogleDriveApiDownload(string fileName)
        {
            var Filename = Utilities.GetFullFileName(fileName, FileKind.Pdo);
            // Returns false when there is no token or no file in the app folder has this name; a
            // download that does not complete shows a toast and throws.
            CreateFlow();
            if (Token == null)
            {
                return false;
            }
            DriveService service = CreateDriveService();
            IList<Google.Apis.Drive.v3.Data.File> allFiles = await GetFilesFromApi(service);
            // Exact name match in the app folder; among duplicates the first one listed wins.
            string fileid = FolderFiles(allFiles, out _).FirstOrDefault(f => f.Name == fileName)?.Id;
            if (fileid == null)
            {
                return false;
            }
            var getRequest = service.Files.Get(fileid);
            // The whole file is buffered in memory before anything is written locally.
            var stream = new System.IO.MemoryStream();

            try
            {
                var progress = await getRequest.DownloadAsync(stream);
                if (progress.Status == DownloadStatus.Completed)
                {
                    DependencyService.Get<IFileWorker>();
                    var result = fileName;
                    // Drops the last four characters, so "run1.pdo" (8 characters) gives count 4
                    // and "run1"; a name shorter than four characters makes count negative and
                    // Substring throws ArgumentOutOfRangeException.
                    var resultLeght = result.Length;
                    {
                        var start = 0;
                        var count = resultLeght - 4 - start;
                        fileName = result.Substring(start, count);
                    }
                    using (var s = new FileStream(Utilities.GetFullFileName(fileName, FileKind.Pdo), FileMode.Create, FileAccess.ReadWrite))
                    {
                        // The download leaves the position at the end, and without rewinding
                        // CopyToAsync would copy nothing.
                        stream.Position = 0;
                        // After the copy, the platform IFileWorker receives the trimmed name
                        // together with the still-open file stream.
                        await stream.CopyToAsync(s);
                        await DependencyService.Get<IFileWorker>().SaveFileAsync(fileName, s);
                    }
                    return true;
                }
                else
                {
                    DependencyService.Get<IMainActivity>().MakeShortToast("Download failed! Status:" + progress.Status.ToString());
                    throw new Exception("Download failed");
                }
            
            }
            finally
            {
                // Disposes the buffer on every path, including the thrown failure.
                if (stream != null)
                    stream.Dispose();
            }

        }

        public static async Task<bool> DeleteAsync(string fileName)
        {
            // Removes any directory part, so "dir/run1.pdo" becomes "run1.pdo".
            var shortfilename = Path.GetFileName(fileName);
            CreateFlow();

            if (Token == null)
            {
                return false;
            }
            DriveService service = CreateDriveService();
            IList<Google.Apis.Drive.v3.Data.File> allFiles = await GetFilesFromApi(service);
            string fileid = FolderFiles(allFiles, out _).FirstOrDefault(f => f.Name == shortfilename)?.Id;
            if (fileid == null)
            {
                // A name not in the app folder still reports true, so false only ever means there
                // was no token.
                return true;
            }
            // Runs synchronously and deletes only the first exact match; Drive v3 Delete removes
            // the file permanently instead of moving it to trash.
            service.Files.Delete(fileid).Execute();
            return true;
        }
        #region Helpers



        /// <summary>
        /// Attached only when the constructor's silent refresh failed.
        /// </summary>
        private void OnAuthenticationFailed(object sender, AuthenticatorErrorEventArgs e)
        {
            _authenticationDelegate.OnAuthenticationFailed(e.Message, e.Exception);
        }

        /// <summary>
        /// Builds a new flow on every call from the authenticator's client id and secret; the flow
        /// only backs the UserCredential built in CreateDriveService.
        /// </summary>
        private static void CreateFlow()
        {
            ClientSecrets clientSecrets = new ClientSecrets
            {
                ClientId = Authenticator.ClientId,
                ClientSecret = Authenticator.ClientSecret
            };
            GoogleAuthorizationCodeFlow.Initializer initializer = new FlowInitializer
            {
                ClientSecrets = clientSecrets,
                ProjectId = "YOUR_GOOGLE_PROJECT_ID",
            };
            Flow = new GoogleAuthorizationCodeFlow(initializer);
        }

        /// <summary>
        /// Google's flow on the sign-in and token addresses of the GoogleApiServer setting.
        /// </summary>
        private class FlowInitializer : GoogleAuthorizationCodeFlow.Initializer
        {
            public FlowInitializer() : base(AuthorizeUrl, AccessTokenUrl, GoogleAuthConsts.RevokeTokenUrl)
            {
            }
        }

        /// <summary>
        /// Requires a non-null Token: the public operations check it first, while a
        /// NullReferenceException raised on the GetFile path is caught by UpdateGoogleFileList.
        /// </summary>
        private static DriveService CreateDriveService()
        {
            TokenResponse tok = new TokenResponse
            {
                RefreshToken = RefreshToken,
                AccessToken = Token.AccessToken,
            };
            // With the refresh token attached, the credential can use Flow to ask for a new access
            // token.
            credentials = new UserCredential(Flow, "user", tok);
            DriveService service = new DriveService(new BaseClientService.Initializer
            {
                HttpClientInitializer = credentials,
                ApplicationName = ApplicationName,
                BaseUri = GConfiguration.DriveBaseUri,
            });
            return service;
        }

        /// <summary>
        /// Collects every file the account can see, 256 per page, asking only for id, parents, name
        /// and description. The loop runs once with no result and then continues while a next page
        /// token is returned, so 600 files take pages of 256, 256 and 88.
        /// </summary>
        static async Task<IList<Google.Apis.Drive.v3.Data.File>> GetFilesFromApi(DriveService service)
        {
            List<Google.Apis.Drive.v3.Data.File> allFiles = new List<Google.Apis.Drive.v3.Data.File>();
            Google.Apis.Drive.v3.Data.FileList partialResult = null;
            while (partialResult == null || !string.IsNullOrWhiteSpace(partialResult.NextPageToken))
            {
                FilesResource.ListRequest request = service.Files.List();
                request.PageSize = 256;
                request.Fields = "nextPageToken, files(id, parents, name, description)";
                if (partialResult != null) request.PageToken = partialResult.NextPageToken;
                partialResult = await request.ExecuteAsync();
                allFiles.AddRange(partialResult.Files);
            }
            return allFiles;
        }

        /// <summary>
        /// The direct children of the app folder "Loadsol_PDO" (the first one listed; files in
        /// nested subfolders are left out), none when there is no such folder.
        /// </summary>
        private static IEnumerable<Google.Apis.Drive.v3.Data.File> FolderFiles(IList<Google.Apis.Drive.v3.Data.File> allFiles, out string folderID)
        {
            string id = allFiles.FirstOrDefault(item => item.Name == "Loadsol_PDO")?.Id;
            folderID = id;
            return allFiles.Where(item => id != null && item.Parents != null && item.Parents.Contains(id));
        }

        internal static async Task GetFile(string token)
        {
            Dictionary<string, string> parameters = new Dictionary<string, string> { { "maxResults", "460" }, { "includeRemoved", "false" }, { "orderBy", "folder" } };

            if (token != "") { parameters.Add("pageToken", token); }
            // Lists the whole drive again and takes the first item whose name matches the app
            // folder exactly; when there is no such folder the list is emptied.
            IList<Google.Apis.Drive.v3.Data.File> allFiles = await GetFilesFromApi(CreateDriveService());
            var items = from item in FolderFiles(allFiles, out _)
                        select new GoogleDriveFileInfo(item.Name, item.Description);
            // Case-sensitive substring filter, so "run1.pdo" is kept and "run1.PDO" is dropped.
            var pdoFiles = from file in items where file.Name.IndexOf("pdo") != -1 select file;
            DiskFileNames.Clear();
            // AddRange accepts these entries because GoogleDriveFileInfo converts to
            // CloudFileInfo, the list's element type.
            DiskFileNames.AddRange(pdoFiles);
        }
        #endregion
    }
}
