/*
 * Shows the user's cloud-drive files through the static GoogleDriveRestApi, which must hold an
 * Account before anything is listed or deleted. GetRawFileList refreshes DiskFileNames, and
 * FillFileList turns those entries into NovelFileInfo items on the shared Model.
 */
using loadpad.FilesPagesHelpers;
using loadpad.Helpers;
using loadpad.Interfaces;
using Syncfusion.SfBusyIndicator.XForms;
using Syncfusion.SfChart.XForms;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace loadpad.FilesPages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class GoogleDrivePage : CloudFilePage
	{
		public static bool LockDisappearingOnWebIntent = false;

		public GoogleDrivePage(FilesPage page) : base(page)
		{
			InitializeComponent();
			// The handler unsubscribes itself first, so each page instance refreshes its list on
			// only one "UpdateTree" message.
			MessagingCenter.Subscribe<GoogleDriveRestApi>(this, "UpdateTree", async sender =>
			{
				MessagingCenter.Unsubscribe<GoogleDriveRestApi>(this, "UpdateTree");
				await UpdateFileList();
			});

		}

		protected override async void FileSelected(object sender, SelectedItemChangedEventArgs args)
		{
			// "DownloadComplete" is sent only after the download has been awaited.
			await DoFileSelected(async () => {
					await GoogleDriveRestApi.GoogleDriveApiDownload(SelectedFile.FileName);
					MessagingCenter.Send<Page>(this, "DownloadComplete");
			}, args);
		}


		protected override async Task<List<CloudFileInfo>> GetRawFileList()
		{
			if (GoogleDriveRestApi.Account != null)
			{
				await GoogleDriveRestApi.UpdateGoogleFileList();
				return GoogleDriveRestApi.DiskFileNames;
			}

			// Without an account this returns null, so FillFileList keeps the current list.
			return null;
		}


		protected override async Task<bool> Delete(IFileInfo fileInfo)
		{
			if (GoogleDriveRestApi.Account != null)
			{
				await GoogleDriveRestApi.DeleteAsync(fileInfo.FileName);
			}

			// This returns true whether or not an account was present.
			return true;
		}

		protected override async Task FillFileList()
		{
			var files = await GetRawFileList();

			if (files == null)
			{
				return;
			}

			Model.FilesList = new List<IFileInfo>();
			foreach (var fileInfo in files)
			{
				try
				{
					// An entry that is not a GoogleDriveFileInfo throws here; the exception is
					// logged and that entry is skipped.
					GoogleDriveFileInfo file = (GoogleDriveFileInfo)fileInfo;
					// The match is case-sensitive: "notes_ASCII.txt" is skipped, but
					// "notes_ascii.txt" is listed.
					if (file.Name.IndexOf("ASCII") == -1)
					{
						NovelFileInfo info = new NovelFileInfo(file.Name)
						{
							Comments = file.Comment
						};
						Model.FilesList.Add(info);
					}
				}
				catch (Exception e)
				{
					App.Logger.WriteDebugLog("FillFileList error: " + e.Message, false);
				}
			}
		}

	}
}
