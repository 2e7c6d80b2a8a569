/*
 * Lists the work folder's .pdo files so the user can pick one, delete files one at a time, by day
 * or all at once, open pages that fetch files from remote sources, and upload a file from a
 * long-press popup menu. OnAppearing refreshes the list through UpdateFileList, and FillFileList
 * fills Model.FilesList from GetFilesListAsync. The chosen file is kept in selectedFile and
 * published over MessagingCenter as "FileIsSelected" when the page disappears. Deletions record
 * lastSelected, rescan the work folder and rebuild the list. Uploads share one wrapper that shows
 * a busy indicator and hides the back button until the transfer ends.
 */
using CommonLib.Classes;
using loadpad.Helpers;
using loadpad.Interfaces;
using Syncfusion.XForms.PopupLayout;
using Syncfusion.XForms.TreeView;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace loadpad.FilesPages
{
	public partial class FilesPage : BaseFilePage
	{
		public FilesPage()
		{
			InitializeComponent();
			BindingContext = this;
			// The menu items are read once from the page resources, and PreparePopup builds its
			// popup rows from them.
			cellMenu = (MenuItemCollection)(this.Resources["longTemplateMenu"]);
		}

		public static readonly string NoInternetMessage = $"No internet connection. {Environment.NewLine} Please enable Wi-Fi or cellular data and try again.";

		/// <summary>
		/// This is set by FileSelected or by the iCloud picker callback. When it is non-null,
		/// OnDisappearing broadcasts it.
		/// </summary>
		private FilesPagesHelpers.NovelFileInfo selectedFile = null;
		/// <summary>
		/// This guards FileSelected so that only the first selection is handled. Nothing in this
		/// class sets it back to true.
		/// </summary>
		private bool selected = true;
		private readonly MenuItemCollection cellMenu;

		protected override async void OnAppearing()
		{
			base.OnAppearing();
			// The Google Drive cancel flag is cleared before the list is refreshed. The upload
			// lambda clears it again after each attempt.
			GoogleDriveRestApi.WasCanceled = false;

			await UpdateFileList();

			var settings = LibGlobalSettings.Settings as GlobalSettings;
			// The server and OwnCloud toolbar items follow the autostoring settings, and the
			// iCloud item follows HasICloud.
			ServerToolbarItem.IsEnabled = settings.AutostoringToNovelServerEnabled;
			OwnCloudToolbarItem.IsEnabled = settings.AutostoringToOwnCloudEnabled;
			iCloudToolbarItem.IsEnabled = HasICloud;
		}

		protected override void OnDisappearing()
		{
			if (selectedFile != null)
			{
				// The selection is sent before base.OnDisappearing. Because it is sent on every
				// disappearance, pushing another page after a file has been chosen sends it again.
				MessagingCenter.Send(selectedFile, "FileIsSelected");
			}

			base.OnDisappearing();
		}

		protected override async void FileSelected(object sender, SelectedItemChangedEventArgs args)
		{
			if (selected)
			{
				selected = false;
				selectedFile = (FilesPagesHelpers.NovelFileInfo)args.SelectedItem;
				// The chosen file's formatted date is remembered in lastSelected, which the base
				// page keeps.
				lastSelected = selectedFile.DateTimeFormatted;
				
				// Popping the page triggers OnDisappearing, which publishes selectedFile to
				// subscribers.
				await Navigation.PopAsync(false);
			}
		}

		/// <summary>
		/// Asks the platform file worker to rescan the work folder after files are removed on disk.
		/// </summary>
		public void RescanFolder()
		{
			var folder =  DependencyService.Get<IFileWorker>().GetWorkFolder();
			DependencyService.Get<IFileWorker>().ScanFileOrFolder(folder);
		}

		/// <summary>
		/// Returns false without deleting when the item is not a NovelFileInfo. It does not refresh
		/// Model.FilesList itself.
		/// </summary>
		protected override async Task<bool> Delete(IFileInfo fileInfo)
		{
			var novelFile = fileInfo as FilesPagesHelpers.NovelFileInfo;
			if (novelFile == null) return false;
			await Utilities.Delete(fileInfo.FullFilename);

			lastSelected = novelFile.DateTimeFormatted;
			RescanFolder();

			return true;
		}

		protected async void DeleteDailyClick(IFileInfo fileInfo)
		{
			// The shared popup handler runs before the null checks, so it runs even when no file
			// is given.
			CommonPopupMenuHandler();

			if (fileInfo == null) return;
			var novelFile = fileInfo as FilesPagesHelpers.NovelFileInfo;
			if (novelFile == null) return;

			var msg = $"All files for {novelFile.DateTimeFormatted} will be deleted. Continue?";
			if (!await Popup.TwoButtonsDialog.Show(msg, "Delete files", "Ok", "Cancel"))
			{
				return;
			}

			Utilities.ShowProgress(BusyIndicator, "Deleting...", true);
			try
			{
				// Files match on calendar date only. For example, files saved at 10:15 and 18:40
				// on the same day are both deleted. The loop reads Model.FilesList, which is not
				// changed until UpdateFileList rebuilds it.
				foreach (var f in Model.FilesList)
				{
					if (f.FileDateTime.Date == fileInfo.FileDateTime.Date)
					{
						await Utilities.Delete(f.FullFilename);
					}
				}

				lastSelected = novelFile.DateTimeFormatted;
				RescanFolder();
				await UpdateFileList();
			}
			finally
			{
				// The indicator is hidden even if a delete or the refresh throws.
				Utilities.HideProgress(BusyIndicator);
			}
		}

		protected async void DeleteAllClick(object sender, EventArgs args)
		{
			var msg = $"ALL files will be deleted. Continue?";
			if (!await Popup.TwoButtonsDialog.Show(msg, "Delete files", "Ok", "Cancel"))
			{
				return;
			}

			Utilities.ShowProgress(BusyIndicator, "Deleting...", true);
			try
			{
				// Only the files in the current list are deleted, so files in the work folder that
				// the list does not hold are left alone.
				foreach (var f in Model.FilesList)
				{
					await Utilities.Delete(f.FullFilename);
				}
				
				RescanFolder();
				await UpdateFileList();
			}
			finally
			{
				Utilities.HideProgress(BusyIndicator);
			}
		}

		public bool FileExists(string filename)
		{
			// Blank names never count as existing.
			if (string.IsNullOrWhiteSpace(filename)) return false;

			// The comparison is an exact string match on FileName, not on the full path.
			var exists = Model.FilesList.Any(f => f.FileName == filename);
			if (exists)
			{
				// The alert is queued on the main thread and is not awaited, so the result returns
				// at once.
				Device.BeginInvokeOnMainThread(async () =>
				{
					await DisplayAlert("File exists", $"File {filename} exists", "Ok");
				});
			}

			return exists;
		}

		/// <summary>
		/// Sets up a one-shot listener. The first "DownloadComplete" message removes the
		/// subscription and then rebuilds the list on the main thread.
		/// </summary>
		private void SubscribeForTreeUpdate()
		{
			MessagingCenter.Subscribe<Page>(this, "DownloadComplete", (Page callback) =>
			{
				MessagingCenter.Unsubscribe<Page>(this, "DownloadComplete");
				Device.BeginInvokeOnMainThread(async () =>
				{
					await UpdateFileList();
				});
			});
		}

		private async void GetFileListFromGoogleDriveClick(object sender, EventArgs args)
		{
			if (!Utilities.HasNetworkConnection())
			{
				await DisplayAlert("Warning", NoInternetMessage, "Ok");
				return;
			}
			// Subscribing happens after the network check, so no subscription is left behind when
			// the device is offline.
			SubscribeForTreeUpdate();

			await Navigation.PushAsync(new GoogleDrivePage(this), false);
		}

		private async void GetFileListFromServer(object sender, EventArgs args)
		{
			// The server and OwnCloud pages are opened without a connectivity check.
			SubscribeForTreeUpdate();

			await Navigation.PushAsync(new ServerPage(this), false);
		}
		private async void GetFileListFromOwnCloud(object sender, EventArgs args)
		{
			SubscribeForTreeUpdate();

			await Navigation.PushAsync(new OwnCloudPage(this), false);
		}

		private async void GetFileListFromiCloud(object sender, EventArgs args)
		{
			if (!App.IsIOS) return;
			if (!Utilities.HasNetworkConnection())
			{
				await DisplayAlert("Warning", NoInternetMessage, "Ok");
				return;
			}

			// This handler removes its own subscription, builds a NovelFileInfo from the picked
			// file and pops the page, so OnDisappearing publishes the pick. It bypasses the
			// selected guard.
			async void FileSelected(IICloudServer iCloud, string filename)
			{
				MessagingCenter.Unsubscribe<IICloudServer, string>(this, "iCloudFileIsSelected");
				selectedFile = await FilesPagesHelpers.NovelFileInfo.CreateFromPdoFile(filename);
				await Navigation.PopAsync(false);
			}

			MessagingCenter.Subscribe<IICloudServer, string>(this, "iCloudFileIsSelected", FileSelected);
			DependencyService.Get<IICloudServer>().ShowPicker();
		}

		/// <summary>
		/// Returns null when the work folder is missing or enumeration fails; the failure case also
		/// shows a toast. Without extendedInfo, any pattern gives name-only entries. With it,
		/// "*.pdo" files are parsed, "*.txt" files stay name-only, and any other pattern gives an
		/// empty list.
		/// </summary>
		public async Task<IEnumerable<IFileInfo>> GetFilesListAsync(bool extendedInfo, string searchPattern = "")
		{
			var workFolder = DependencyService.Get<IFileWorker>().GetWorkFolder();
			if (!Directory.Exists(workFolder))
			{
				return null;
			}

			var fileinfos = new List<FilesPagesHelpers.NovelFileInfo>();

			async Task AddFileInfo(string filename)
			{
				FilesPagesHelpers.NovelFileInfo fileInfo = await FilesPagesHelpers.NovelFileInfo.CreateFromPdoFile(filename);
				// Files that CreateFromPdoFile cannot turn into an entry (null) are skipped.
				if (fileInfo != null)
				{
					lock (fileinfos)
					{
						fileinfos.Add(fileInfo);
					}
				}
			}

			try
			{
				// The full paths are reduced to bare file names.
				var filenames = Directory.EnumerateFiles(workFolder, searchPattern)
					.Select(filepath => Path.GetFileName(filepath))
					.ToArray();

				if (!extendedInfo)
				{
					fileinfos.AddRange(filenames.Select(filename => new FilesPagesHelpers.NovelFileInfo(filename)));
					return fileinfos;
				}

				if (searchPattern == "*.pdo")
				{
					try
					{
						// Up to 32 files are parsed concurrently, which is why AddFileInfo adds to the
						// shared list under a lock.
						await filenames.ForEachAsync(32, async f =>
						{
							await AddFileInfo(f);
						});
					}
					catch (Exception ex)
					{
						// If the parallel pass fails, its partial results are dropped and every
						// file is parsed again one by one. An exception in that second pass falls
						// through to the outer catch, which returns null.
						Utilities.TrackError(ex);
						fileinfos.Clear();
						for (int i = 0; i < filenames.Length; ++i)
						{
							await AddFileInfo(filenames[i]);
						}
					}
				}
				else if (searchPattern == "*.txt")
				{
					for (int i = 0; i < filenames.Length; i++)
					{
						var txtInfo = new FilesPagesHelpers.NovelFileInfo(filenames[i]);
						lock (fileinfos)
						{
							fileinfos.Add(txtInfo);
						}
					}
					return fileinfos;
				}
				return fileinfos;
			}
			catch (Exception)
			{
				DependencyService.Get<IMainActivity>().MakeShortToast("Can't build file tree");
			}
			return null;
		}

		protected override async Task FillFileList()
		{
			var fileinfos = await GetFilesListAsync(true, "*.pdo");
			// A null result (missing folder or error) leaves the current list as it was.
			if (fileinfos == null) return;
			Model.FilesList = fileinfos.ToList();
		}

		protected override SfPopupLayout PreparePopup(ItemHoldingEventArgs eventArgs)
		{
			// The content template builds a fresh vertical menu each time it is realized. Menu
			// items whose target is disabled or unavailable are skipped. UplodadToCloudGDMenuItem
			// is never filtered.
			var popup = CreatePopup();

			popup.PopupView.ContentTemplate = new DataTemplate(() =>
			{
				var stackMenu = new StackLayout
				{
					Orientation = StackOrientation.Vertical
				};
				var settings = LibGlobalSettings.Settings as GlobalSettings;
				foreach (var item in cellMenu)
				{
					if (item.AutomationId == "UplodadToiCloudMenuItem" && !HasICloud) continue;
					if (item.AutomationId == "UploadToServerMenuItem" && !settings.AutostoringToNovelServerEnabled) continue;
					if (item.AutomationId == "UplodadToOwnCloudMenuItem" && !settings.AutostoringToOwnCloudEnabled) continue;

					var containerLayout = new StackLayout
					{
						Orientation = StackOrientation.Horizontal
					};

					var image = new Image
					{
						Source = item.IconImageSource,
						WidthRequest = 32,
						HeightRequest = 32,
						Margin = new Thickness(6, 2, 2, 2)
					};
					containerLayout.Children.Add(image);

					var label = new Label()
					{
						Text = item.Text,
						AutomationId = item.AutomationId,
						FontSize = 16,
						HorizontalTextAlignment = TextAlignment.Center,
						VerticalTextAlignment = TextAlignment.Center,
						Margin = new Thickness(10, 10, 10, 10),
						TextColor = (item.IsDestructive) ? Color.Red : Color.CornflowerBlue,
						BindingContext = item
					};

					var tapGestureRecognizer = new TapGestureRecognizer
					{
						NumberOfTapsRequired = 1
					};

					void PopupTapped(object s, EventArgs e)
					{
						// If the held node does not contain an IFileInfo, the tap is ignored and
						// the popup stays open.
						if (!(eventArgs.Node.Content is IFileInfo fileInfo)) return;

						// The handlers are async void, so the popup closes without waiting for
						// them. An unknown AutomationId only closes the popup.
						switch (item.AutomationId)
						{
							case "UploadToServerMenuItem":
								UploadToServer(fileInfo);
								break;
							case "UplodadToCloudGDMenuItem":
								UploadToCloudGD(fileInfo);
								break;
							case "UplodadToOwnCloudMenuItem":
								UploadToOwnCloudClick(fileInfo);
								break;
							case "UplodadToiCloudMenuItem":
								UploadToiCloudClick(fileInfo);
								break;
							case "DeleteCurrentMenuItem":
								DeleteCurrentClick(fileInfo);
								break;
							case "DeleteDailyMenuItem":
								DeleteDailyClick(fileInfo);
								break;
						}

						popup.IsOpen = false;
					}

					tapGestureRecognizer.Tapped += PopupTapped;

					label.GestureRecognizers.Add(tapGestureRecognizer);

					containerLayout.Children.Add(label);
					stackMenu.Children.Add(containerLayout);
				}

				return stackMenu;
			});

			return popup;
		}

		/// <summary>
		/// Returns false for a null file without showing any progress. The back button is hidden
		/// while the action runs so the page cannot be left mid-transfer. The finally block
		/// restores the button and indicator, but an exception from the action still reaches the
		/// async void caller.
		/// </summary>
		private async Task<bool> Upload(string message, IFileInfo fileInfo, Func<IFileInfo, Task> action)
		{
			CommonPopupMenuHandler();
			if (fileInfo == null) return false;

			NavigationPage.SetHasBackButton(this, false);
			Utilities.ShowProgress(BusyIndicator, message, true);
			try
			{
				await action(fileInfo);
			}
			finally
			{
				Utilities.HideProgress(BusyIndicator);
				NavigationPage.SetHasBackButton(this, true);
			}
			return true;
		}

		protected async void UploadToCloudGD(IFileInfo fileInfo)
		{
			if (!Utilities.HasNetworkConnection())
			{
				await DisplayAlert("Warning", NoInternetMessage, "Ok");
				return;
			}
			await Upload("Uploading to Google Drive...", fileInfo, async (a) =>
			{
				// Starts authentication, then polls once a second until
				// GoogleDrivePage.LockDisappearingOnWebIntent clears.
				DependencyService.Get<IMainActivity>().Autentication(null);
				while (GoogleDrivePage.LockDisappearingOnWebIntent)
				{
					await Task.Delay(1000);
				}
				// The upload runs only when the flow has a non-empty authorization server URL and
				// an account is set; otherwise nothing is uploaded. The result text is shown as a
				// toast.
				if (GoogleDriveRestApi.Flow.AuthorizationServerUrl != "" && GoogleDriveRestApi.Account != null)
				{
					var res = await GoogleDriveRestApi.UploadToGoogleDrive(a.FullFilename, a.Comments);
					DependencyService.Get<IMainActivity>().MakeLongToast(res);
				}
				GoogleDriveRestApi.WasCanceled = false;
			});
		}
		protected async void UploadToOwnCloudClick(IFileInfo fileInfo)
		{
			await Upload("Uploading to OwnCloud...", fileInfo, async (a) =>
			{
				// The work folder string is joined directly to the file name. For example,
				// "/work/" + "a.pdo" gives "/work/a.pdo", so no separator is added.
				var remoteFileName = DependencyService.Get<IFileWorker>().GetWorkFolder() + a.FileName;
				await Classes.OwnCloudServer.SaveAsync(remoteFileName);
			});
		}

		protected async void UploadToiCloudClick(IFileInfo fileInfo)
		{
			if (!Utilities.HasNetworkConnection())
			{
				await DisplayAlert("Warning", NoInternetMessage, "Ok");
				return;
			}
			await Upload("Uploading to iCloud...", fileInfo, async (a) =>
			{
				await DependencyService.Get<IICloudServer>().Upload(a.FileName);
			});
		}

		protected async void UploadToServer(IFileInfo fileInfo)
		{
			await Upload("Uploading to server...", fileInfo, async (a) =>
			{
				// The full local path is rebuilt from the file name as a Pdo file.
				var filename = Utilities.GetFullFileName(a.FileName, FileKind.Pdo);
				ServerTransfer.ConnectionToServer client = new ServerTransfer.ConnectionToServer();
				client.ProgressChanged += (s, args) =>
				{
					// Progress events are marshalled to the main thread before the indicator text
					// is updated.
					Device.BeginInvokeOnMainThread(() =>
					{
						Utilities.UpdateProgress(BusyIndicator, $"Uploading to server... ({args.Progress} %)");
					});
				};
				// RunClient runs on the thread pool so the awaiting UI code is not blocked.
				await Task.Run(() => client.RunClient(filename, ServerTransfer.TypeOfMessage.StartTransfer));
			});
		}

		/// <summary>
		/// Turns on the base page's long-press popup for this page.
		/// </summary>
		protected override bool CanUsePopup() => true;
	}

	public static class Extensions
	{
		/// <summary>
		/// Splits the source into dop partitions. Each partition is drained by its own Task.Run
		/// worker that awaits body one item at a time, so at most dop bodies run at once. For
		/// example, with 100 files and a dop of 32, 32 workers pull files on demand. WhenAll faults
		/// if any body throws.
		/// </summary>
		public static Task ForEachAsync<T>(this IEnumerable<T> source, int dop, Func<T, Task> body)
		{
			return Task.WhenAll(
				from partition in Partitioner.Create(source).GetPartitions(dop)
				select Task.Run(async delegate
				{
					// Each partition is disposed when its worker finishes or fails.
					using (partition)
						while (partition.MoveNext())
							await body(partition.Current);
				}));
		}
	}
}
