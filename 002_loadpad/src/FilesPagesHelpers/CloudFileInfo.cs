/*
 * Defines the shared file-name item that each page's GetRawFileList returns. GoogleDrivePage casts
 * these items to GoogleDriveFileInfo.
 */
using DecaTec.WebDav;
using DecaTec.WebDav.WebDavArguments;
using loadpad.Classes;
using loadpad.FilesPages;
using loadpad.Helpers;
using loadpad.Interfaces;
using System.Net.Http;
using System.Resources;
using Xamarin.Essentials;

namespace loadpad.FilesPagesHelpers
{
	public class CloudFileInfo
	{
		public string Name { get; set; }

		public CloudFileInfo(string name)
		{
			Name = name;
		}
	}


}
