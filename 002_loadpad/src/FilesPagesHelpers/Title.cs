/*
 * Named group of files for display. Each setter stores its value, then calls RaisePropertyChanged
 * with the property's name. The constructor assigns both properties through these setters, so the
 * calls also happen at construction.
 */
using System.Collections.Generic;
using loadpad.Classes;
using loadpad.Interfaces;

namespace loadpad.FilesPagesHelpers
{
    public class Title : BaseModelClass
    {
        private string name;
        private List<IFileInfo> filesList;

        public string Name
        {
            get { return name; }
            set
            {
                name = value;
                RaisePropertyChanged("Name");
            }
        }

        public List<IFileInfo> FilesList
        {
            get { return filesList; }
            set
            {
                filesList = value;
                RaisePropertyChanged("FilesList");
            }
        }

        public Title(string name, List<IFileInfo> files)
        {
            Name = name;
            FilesList = files;
        }

    }
}
