/*
 * Talks to an ownCloud server over WebDAV to upload, list, download and delete measurement files
 * and to test the connection. Each public method first checks that autostoring is enabled, then
 * builds a fresh WebDavSession from the stored server, user name and password, and disposes it in
 * a finally block. Remote paths join the server address, the WebDAV files path, the user name and,
 * for file work, a subfolder named after the current subject. Failures become false or null
 * results, often with a long toast from the main activity.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using CommonLib.Classes;
using DecaTec.WebDav;
using loadpad.FilesPagesHelpers;
using loadpad.Helpers;
using Xamarin.Forms;

namespace loadpad.Classes
{ 
    internal class OwnCloudServer
    {
        /// <summary>
        /// Appended to the server address, followed by the user name, to reach the user's file
        /// area.
        /// </summary>
        private const string DavPath = "remote.php/dav/files/";
        private const string DefaultMessage = "Check path, login and password. If path, login and password are entered correctly, then ownCloud is unavailable now.";
        /// <summary>
        /// Casts the shared library settings on every access; a settings object of another type
        /// would throw here.
        /// </summary>
        private static GlobalSettings Settings => (GlobalSettings) LibGlobalSettings.Settings; 

        /// <summary>
        /// Returns true when the file was uploaded or already exists remotely, and false when
        /// autostoring is disabled, no client is built, or any step fails. The local file is opened
        /// before any network call, so a missing file ends in the catch with the upload error
        /// message.
        /// </summary>
        public static async Task<bool> SaveAsync(string filename)
        {
            var result = false;
            if (!Settings.AutostoringToOwnCloudEnabled)
                return result;

            var message = "";
            var client = CreateClient();
            if (client == null)
                message = DefaultMessage;

            try
            {
                if (client != null)
                {
                    var fileWorker = DependencyService.Get<IFileWorker>();
                    var deviceFilename = fileWorker.GetDeviceSpecificPath(filename);
                    using (var file = new FileStream(deviceFilename, FileMode.Open, FileAccess.Read))
                    {
                        var uri = GetBaseUri(true);
                        // The subject folder is created when missing; the result of that step is
                        // overwritten by the file check that follows.
                        result = await client.ExistsAsync(uri).ConfigureAwait(false);
                        if (!result)
                            result = await client.CreateDirectoryAsync(uri).ConfigureAwait(false);
                        var basePath = GetBasePath(true);
                        uri = new Uri(basePath + Path.GetFileName(deviceFilename));
                        result = await client.ExistsAsync(uri).ConfigureAwait(false);
                        // An existing remote file is never overwritten; the method reports it and
                        // returns true.
                        if (result)
                        {
                            message = "File exists";
                        }
                        else
                        {
                            result = await client.UploadFileAsync(uri, file).ConfigureAwait(false);
                            if (!result)
                                message = GetErrorMessage(null);
                            else if (Utilities.IsPdoFile(filename))
                                message = "Uploaded to ownCloud";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                result = false;
                message = GetErrorMessage(ex);
            }
            finally
            {
                client?.Dispose();
            }

            // Also covers a client that could not be built, since the try body is then skipped and
            // message holds the default text.
            if (!string.IsNullOrWhiteSpace(message))
                Xamarin.Forms.DependencyService.Get<IMainActivity>().MakeLongToast(message);
            return result;
        }

        /// <summary>
        /// Checks access by listing the user's root folder without the subject subfolder; true only
        /// if the listing has items. A client that can't be built gives false without a toast.
        /// </summary>
        public static async Task<bool> TestAsync()
        {
            var result = false;
            if (!Settings.AutostoringToOwnCloudEnabled)
                return result;

            var message = "Test failed";
            var client = CreateClient();
            if (client == null)
                return result;
            try
            {
                var uri = GetBaseUri(false);
                var list = await client.ListAsync(uri, UriKind.Absolute).ConfigureAwait(false);
                result = list.Count > 0;
                if (result)
                    message = "";
            }
            catch (Exception)
            {
                message = "Test failed. Check path, login and password. If path, login and password are entered correctly, then ownCloud is unavailable now.";
            }
            finally
            {
                client?.Dispose();
            }

            if (message != "")
                Xamarin.Forms.DependencyService.Get<IMainActivity>().MakeLongToast(message);
            return result;
        }

        /// <summary>
        /// Returns the item names in the subject folder, creating the folder first when absent.
        /// Returns null when autostoring is disabled or on any failure, with a toast in the failure
        /// cases.
        /// </summary>
        public static async Task<List<CloudFileInfo>> GetListAsync()
        {
            if (!Settings.AutostoringToOwnCloudEnabled)
                return null;

            var client = CreateClient();
            if (client == null)
            {
                Xamarin.Forms.DependencyService.Get<IMainActivity>().MakeLongToast(DefaultMessage);
                return null;
            }
            try
            {
                var uri = GetBaseUri(true);
                var exist = await client.ExistsAsync(uri).ConfigureAwait(false);
                if (!exist)
                    await client.CreateDirectoryAsync(uri).ConfigureAwait(false);
                var itemList = await client.ListAsync(uri, UriKind.Absolute).ConfigureAwait(false);
                return itemList.Select(x => new CloudFileInfo(x.Name)).ToList();
            }
            catch (Exception)
            {
                Xamarin.Forms.DependencyService.Get<IMainActivity>().MakeLongToast(DefaultMessage);
                return null;
            }
            finally
            {
                client?.Dispose();
            }
        }

        /// <summary>
        /// Saves a remote file from the subject folder to the local pdo path, replacing any local
        /// file of that name. Nothing is saved unless exactly one listed item has exactly this
        /// name; errors show the exception message in a toast.
        /// </summary>
        public static async Task DownloadFileAsync(string filename)
        {
            if (!Settings.AutostoringToOwnCloudEnabled)
                return;

            var client = CreateClient();
            if (client == null)
                return;
            try
            {
                var uri = GetBaseUri(true);
                var folderExists = await client.ExistsAsync(uri).ConfigureAwait(false);
                if (!folderExists)
                    return;
                var deviceFilesItems = await client.ListAsync(uri, UriKind.Absolute).ConfigureAwait(false);
                var fileItem = deviceFilesItems.Where(x => x.Name == filename);
                if (fileItem.Count() != 1)
                    return;
                var downloadedFilename= Utilities.GetFullFileName(filename, FileKind.Pdo);
                using (var stream = File.Create(downloadedFilename))
                    await client.DownloadFileAsync(fileItem.First(), stream).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                Xamarin.Forms.DependencyService.Get<IMainActivity>().MakeLongToast(exception.Message);
            }
            finally
            {
                client?.Dispose();
            }
        }

        /// <summary>
        /// Deletes the file from the subject folder only if it exists, after dropping any directory
        /// part of filename. Gives false without a toast when autostoring is disabled, the file is
        /// missing or a step fails.
        /// </summary>
        public static async Task<bool> DeleteFileAsync(string filename)
        {
            if (!Settings.AutostoringToOwnCloudEnabled)
                return false;

            var client = CreateClient();
            if (client == null)
                return false;
            try
            {
                var basePath = GetBasePath(true);
                var uri = new Uri(basePath + Path.GetFileName(filename));
                var result =await client.ExistsAsync(uri).ConfigureAwait(false);
                if (result)
                    result = await client.DeleteAsync(uri).ConfigureAwait(false);
                return result;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                client?.Dispose();
            }
        }

        /// <summary>
        /// Returns the same fixed text whatever exception is passed.
        /// </summary>
        internal static string GetErrorMessage(Exception e)
        {
            return "Uploading to ownCloud failed. " + DefaultMessage;
        }

        /// <summary>
        /// Adds a slash after the server address if needed, e.g. server S, user U and subject N
        /// give S/remote.php/dav/files/U/N/ with the subfolder, and the same without N/ otherwise.
        /// </summary>
        private static string GetBasePath(bool needAddSubfolder)
        {
            var serverAddress = Settings.OwnCloudServer;
            if (!serverAddress.EndsWith("/", StringComparison.InvariantCulture))
                serverAddress += "/";
            serverAddress = serverAddress + DavPath + Settings.OwnCloudUserName + "/";
            if (needAddSubfolder)
                serverAddress = serverAddress + Settings.SubjectName + "/";
            return serverAddress;
        }

        private static Uri GetBaseUri(bool needAddSubfolder)
        {
            return new Uri(GetBasePath(needAddSubfolder));
        }

        /// <summary>
        /// Returns null instead of throwing when the session can't be built; every caller checks
        /// for null.
        /// </summary>
        private static WebDavSession CreateClient()
        {
            try
            {
                var networkCredential =
                    new NetworkCredential(Settings.OwnCloudUserName, Settings.OwnCloudPassword);
                return new WebDavSession(Settings.OwnCloudServer, networkCredential, false);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
