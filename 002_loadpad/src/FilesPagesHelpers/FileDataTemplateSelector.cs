/*
 * Picks a tree row template by depth: root nodes (level 0) get GroupTemplate, deeper nodes get
 * LongTemplate, and items that are not TreeViewNode get no template.
 */
using Syncfusion.TreeView.Engine;
using Xamarin.Forms;

namespace loadpad.FilesPagesHelpers
{
    public class FileDataTemplateSelector : DataTemplateSelector
    {
        public DataTemplate GroupTemplate { get; set; }
        public DataTemplate LongTemplate { get; set; }
        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            if (!(item is TreeViewNode node))
                return null;

            if (node.Level == 0)
                return GroupTemplate;
            return LongTemplate;
        }
    }
}
