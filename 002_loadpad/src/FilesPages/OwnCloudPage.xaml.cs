/*
 * Lists, downloads and deletes files by name through the static OwnCloudServer methods. It sends
 * "DownloadComplete" once a selected file has been fetched.
 */
using loadpad.Classes;
using loadpad.FilesPagesHelpers;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace loadpad.FilesPages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class OwnCloudPage : CloudFilePage
	{
		public OwnCloudPage(FilesPage page) : base(page)
		{
			InitializeComponent();
		}

		protected override async void FileSelected(object sender, SelectedItemChangedEventArgs args)
		{
			await DoFileSelected(async () =>
			{
				await OwnCloudServer.DownloadFileAsync(SelectedFile.FileName);
				MessagingCenter.Send<Page>(this, "DownloadComplete");
			}, args);
		}


		protected override async Task<List<CloudFileInfo>> GetRawFileList()
		{
			return await OwnCloudServer.GetListAsync();
		}

		protected override async Task<bool> Delete(Interfaces.IFileInfo fileInfo)
		{
			// Unlike the other pages, the success value here comes straight from the server call.
			return await OwnCloudServer.DeleteFileAsync(fileInfo.FileName);
		}
	}
}
