using System;
using System.IO;
using System.Linq;
using CommonLib.Classes;
using loadpad.Helpers;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using Xamarin.Essentials;
using Xunit;

namespace loadpad.Tests
{
    /// <summary>
    /// Google Drive through the app against the local Drive replacement (stubs/GoogleDrive).
    /// </summary>
    [Collection("App")]
    public class GoogleDriveTests
    {
        private static readonly WebApplication Server = StartServer();
        private readonly AppFixture _app;

        public GoogleDriveTests(AppFixture app)
        {
            _app = app;
            _app.Reset();
        }

        private static WebApplication StartServer()
        {
            var server = GoogleDrive.DriveServer.Create(Directory.CreateTempSubdirectory("loadpad-gdrive").FullName, "http://127.0.0.1:0");
            server.Start();
            return server;
        }

        private static GlobalSettings Settings => (GlobalSettings)LibGlobalSettings.Settings;

        private static string RefreshToken => SecureStorage.GetAsync("refresh_token").Result;

        // Runs the commands, then waits up to 20 s for the text to be shown; returns all that was shown.
        private string Until(string text, params string[] commands)
        {
            var shown = string.Concat(commands.Select(_app.App.Execute));
            for (var i = 0; i < 20 && !shown.Contains(text); i++)
            {
                shown += _app.App.Execute("wait 1");
            }
            return shown;
        }

        // The setting points the app at the replacement; auto-upload is off and no sign-in is kept, as on a new phone.
        private string Prepare(string subject)
        {
            Settings.GoogleApiServer = Server.Urls.First() + "/";
            Settings.AutostoringToCloud = false;
            Settings.Save();
            File.Delete(Path.Combine(_app.Data, "prefs", "securestorage.json"));
            GoogleDriveRestApi.Account = null;
            GoogleDriveRestApi.Token = null;
            var file = Path.Combine(_app.Data, "data", "dataPDO", subject + "_21-03-04 10-20-30-123.pdo");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            PdoTestFile.Write(file, "", 70, 20, new PdoTestFile.Device { Name = "SimLeft", Sensors = 3, Records = 300 });
            return file;
        }

        private void Leave(string file)
        {
            Settings.AutostoringToCloud = false;
            Settings.Save();
            File.Delete(file);
            for (var i = 0; i < 5 && !_app.Run("show").Contains("(MainPageSecondTry)"); i++)
            {
                _app.Run("back");
            }
        }

        [Fact]
        public void SignsInUploadsListsDownloadsReplacesOnSaveAndSignsInSilentlyAfterARestart()
        {
            var file = Prepare("GDrive");
            var bytes = File.ReadAllBytes(file);
            try
            {
                // Auto-upload on: back on the main page the app signs in through the browser.
                _app.Run("tap SettingsButton", "tap Advanced", "tap AutoUploadHeaderLabel", "toggle GoogleDriveSwitch", "back");
                for (var i = 0; i < 20 && RefreshToken == null; i++)
                {
                    _app.Run("wait 1");
                }
                var refresh = RefreshToken;
                Assert.NotNull(refresh);

                const string uploaded = "toast: Uploaded to Google Drive";
                Assert.Contains(uploaded, Until(uploaded, "tap FilesButton", "wait 1", "hold GDrive |", "tap Upload to Google Drive"));
                _app.Run("back");

                File.Delete(file);
                Until("Node \"GDrive |", "tap FilesButton", "wait 1", "tap Google Drive");
                Assert.Contains("(FilesPage)", Until("(FilesPage)", "tap GDrive |"));
                Assert.Equal(bytes, File.ReadAllBytes(file));

                // A new comment saved on the open file replaces the Drive copy (deleted, then uploaded).
                Assert.Contains(uploaded, Until(uploaded, "tap GDrive |", "wait 2", "tap SavePdoButton", "type EditBox drive comment", "tap Ok"));

                // The process ends; the next start signs in with the stored refresh token, without the browser.
                GoogleDriveRestApi.Account = null;
                GoogleDriveRestApi.Token = null;
                _app.Restart();
                Until("FilesButton \"Files\"\n", "show");
                const string listed = "Node \"GDrive | 2021-03-04 10:20:30 | drive comment\"";
                Assert.Contains(listed, Until(listed, "tap FilesButton", "wait 1", "tap Google Drive"));
                Assert.Equal(refresh, RefreshToken);
            }
            finally
            {
                Leave(file);
            }
        }

        [Fact]
        public void ANameOnTheDriveOrOnThePhoneIsNotCopiedAgain()
        {
            var file = Prepare("GRule");
            try
            {
                string[] upload = { "hold GRule |", "tap Upload to Google Drive" };
                Until("Uploaded to Google Drive", new[] { "tap FilesButton", "wait 1" }.Concat(upload).ToArray());
                Assert.Contains("toast: File exists", Until("toast:", upload));

                // A tapped Drive file that the phone has already is not downloaded.
                Assert.Contains("alert \"File exists\"", Until("alert", "tap Google Drive", "wait 2", "tap GRule |"));
                Assert.Contains("(GoogleDrivePage)", _app.Run("answer Ok"));
                _app.Run("back");
            }
            finally
            {
                Leave(file);
            }
        }
    }
}
