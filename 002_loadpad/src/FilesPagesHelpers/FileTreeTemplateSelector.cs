/*
 * Picks the tree row template: file items get FileTemplate, and any other item, such as a title
 * group, gets TitleTemplate.
 */
using loadpad.Interfaces;
using Xamarin.Forms;

namespace loadpad.FilesPagesHelpers
{
    public class FileTreeTemplateSelector : DataTemplateSelector
    {
        public DataTemplate TitleTemplate { get; set; }

        public DataTemplate FileTemplate { get; set; }

        protected override DataTemplate OnSelectTemplate( object item, BindableObject container )
        {
            return item is IFileInfo ? FileTemplate : TitleTemplate;
        }
    }
}
