// Stand-in for Syncfusion.XForms.TreeView: a view that builds nodes from its items, keeps them expanded or collapsed and raises its events, drawing nothing.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Linq;
using Syncfusion.TreeView.Engine;
using Xamarin.Forms;

namespace Syncfusion.XForms.TreeView
{
    public class ItemTappedEventArgs : EventArgs
    {
        public TreeViewNode Node { get; set; }
    }

    public class ItemHoldingEventArgs : EventArgs
    {
        public TreeViewNode Node { get; set; }

        public Point Position { get; set; }

        public bool Handled { get; set; }
    }

    public class QueryNodeSizeEventArgs : EventArgs
    {
        public TreeViewNode Node { get; set; }

        public double Height { get; set; }

        public bool Handled { get; set; }
    }

    public class SfTreeView : View
    {
        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(SfTreeView), null,
                propertyChanged: (b, o, n) => ((SfTreeView)b).BuildNodes());

        public event EventHandler<ItemTappedEventArgs> ItemTapped;
        public event EventHandler<ItemHoldingEventArgs> ItemHolding;
        public event EventHandler<QueryNodeSizeEventArgs> QueryNodeSize;

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        /// <summary>
        /// The template is only stored in this stub, and nothing is built or drawn from it, unlike
        /// Syncfusion, which creates each item's view from it.
        /// </summary>
        public DataTemplate ItemTemplate { get; set; }

        public HierarchyPropertyDescriptors HierarchyPropertyDescriptors { get; set; } = new HierarchyPropertyDescriptors();

        public ObservableCollection<TreeViewNode> Nodes { get; } = new ObservableCollection<TreeViewNode>();

        public void ExpandNode(TreeViewNode node)
        {
            node.IsExpanded = true;
            QuerySizes(node.ChildNodes);
        }

        public void CollapseNode(TreeViewNode node)
        {
            node.IsExpanded = false;
        }

        // A tap raises ItemTapped, then opens or closes a node that has children.
        public void Tap(TreeViewNode node)
        {
            ItemTapped?.Invoke(this, new ItemTappedEventArgs { Node = node });
            if (node.ChildNodes.Count == 0)
            {
                return;
            }
            if (node.IsExpanded)
            {
                CollapseNode(node);
            }
            else
            {
                ExpandNode(node);
            }
        }

        // A long press raises ItemHolding at the given point.
        public void Hold(TreeViewNode node, Point position)
        {
            ItemHolding?.Invoke(this, new ItemHoldingEventArgs { Node = node, Position = position });
        }

        private void BuildNodes()
        {
            Nodes.Clear();
            if (ItemsSource == null)
            {
                return;
            }
            foreach (object item in ItemsSource)
            {
                Nodes.Add(CreateNode(item, 0));
            }
            QuerySizes(Nodes);
        }

        private TreeViewNode CreateNode(object item, int level)
        {
            var node = new TreeViewNode { Content = item, Level = level };
            HierarchyPropertyDescriptor descriptor = HierarchyPropertyDescriptors?
                .FirstOrDefault(d => d.TargetType != null && d.TargetType.IsInstanceOfType(item));
            if (descriptor?.ChildPropertyName == null)
            {
                return node;
            }
            var children = item.GetType().GetProperty(descriptor.ChildPropertyName)?.GetValue(item) as IEnumerable;
            if (children != null)
            {
                foreach (object child in children)
                {
                    node.ChildNodes.Add(CreateNode(child, level + 1));
                }
            }
            return node;
        }

        // Nodes that come into view are asked for their height, as the layout would.
        private void QuerySizes(ObservableCollection<TreeViewNode> nodes)
        {
            foreach (TreeViewNode node in nodes)
            {
                // This stub never reads back the Height or Handled that a handler sets, whereas
                // Syncfusion sizes the node's row from them.
                QueryNodeSize?.Invoke(this, new QueryNodeSizeEventArgs { Node = node });
            }
        }
    }
}
