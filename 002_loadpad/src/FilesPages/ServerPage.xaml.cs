/*
 * Talks to the app's own server through ConnectionToServer. A list request fills the static
 * FilesList. A download finds the selected name's key there and shows progress on the busy
 * indicator.
 */
using loadpad.FilesPagesHelpers;
using loadpad.Helpers;
using loadpad.Interfaces;
using loadpad.ServerTransfer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace loadpad.FilesPages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ServerPage : CloudFilePage
	{
		public ServerPage(FilesPage page) : base(page)
		{
			InitializeComponent();
		}

		protected override async void FileSelected(object sender, SelectedItemChangedEventArgs args)
		{
			await DoFileSelected(async () =>
			{
				ConnectionToServer client = new ConnectionToServer();
				// This deferred query reads FilesList as left by the last list request. First()
				// throws if no entry has this name.
				var fileKeys = ConnectionToServer.FilesList.Where(x => x.Value.Name == SelectedFile.FileName).Select(x => x.Key);
				client.ProgressChanged += (s, args) =>
				{
					// The update is posted to the main thread because BusyIndicator is a UI
					// element.
					Device.BeginInvokeOnMainThread(() =>
					{
						Utilities.UpdateProgress(BusyIndicator, $"Downloading... ({args.Progress} %)");

					});
				};

				await client.RunClient(null, TypeOfMessage.GETFILE, fileKeys.First(), null);
				MessagingCenter.Send<Page>(this, "DownloadComplete");
			}, args);
		}

		protected override async Task<List<CloudFileInfo>> GetRawFileList()
		{
			ConnectionToServer client = new ConnectionToServer();
			// The list request passes -1 where GETFILE passes a file key.
			await client.RunClient(null, TypeOfMessage.GetFileList, -1, null);
			return ConnectionToServer.FilesList == null || ConnectionToServer.FilesList.Values == null ? null :
				ConnectionToServer.FilesList.Values.ToList();
		}

		protected override Task<bool> Delete(IFileInfo fileInfo)
		{
			// No server call is made, and success is always reported.
			return Task.FromResult(true);
		}

	}
}
