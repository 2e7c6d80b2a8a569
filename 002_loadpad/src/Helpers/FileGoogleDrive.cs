/*
 * Plain field container describing one Google Drive item and where it sits.
 */
namespace loadpad.Helpers
{
    public class FileGoogleDrive
    {
        public string ID;
        public string FileName;
        public string DownloadLink;
        public string ParentID;
        public string MemType;
        public bool ISROOTFolder;
    }

}
