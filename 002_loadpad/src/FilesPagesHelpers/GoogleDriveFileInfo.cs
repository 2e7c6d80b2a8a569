/*
 * Cloud file entry that adds a free-text comment and passes the name to the CloudFileInfo base.
 */
using loadpad.Interfaces;

namespace loadpad.FilesPagesHelpers
{
    public class GoogleDriveFileInfo : CloudFileInfo
    {
        public string Comment { get; set; }

        public GoogleDriveFileInfo(string name, string comment) : base(name)
        {
            Comment = comment;
        }
    }
}
