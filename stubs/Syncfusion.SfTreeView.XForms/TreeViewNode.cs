// Stand-in for Syncfusion.TreeView.Engine: tree nodes and the descriptors that name each item type's child list.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Syncfusion.TreeView.Engine
{
    public class TreeViewNode
    {
        public object Content { get; internal set; }

        public int Level { get; internal set; }

        public bool IsExpanded { get; internal set; }

        public ObservableCollection<TreeViewNode> ChildNodes { get; } = new ObservableCollection<TreeViewNode>();
    }

    public class HierarchyPropertyDescriptor
    {
        public Type TargetType { get; set; }

        public string ChildPropertyName { get; set; }
    }

    public class HierarchyPropertyDescriptors : List<HierarchyPropertyDescriptor>
    {
    }
}
