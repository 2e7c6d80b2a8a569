/*
 * Plain holder pairing a collection of Title groups with a flat list of IFileInfo entries.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using loadpad.Interfaces;

namespace loadpad.FilesPagesHelpers
{
    public class FilesViewModel
    {
        public ObservableCollection<Title> Titles { get; set; }
        public List<IFileInfo> FilesList { get; set; }
    }
}
