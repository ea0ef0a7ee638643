/*
 * Picks the data template for each project list entry by the item's runtime type: folders,
 * projects and footer menu items each get their own template. Any other item falls back to the
 * base selector.
 */
using System.Windows;
using System.Windows.Controls;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views
{
    public class ProjectFolderTemplateSelector : DataTemplateSelector
    {
        public DataTemplate FolderTemplate { get; set; }
        public DataTemplate ProjectTemplate { get; set; }
        public DataTemplate FooterTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // Arms are tested top to bottom, so an item that matches more than one type gets the
            // first match's template.
            return item switch
            {
                DatabaseMenuFolder => FolderTemplate,
                DatabaseMenuItem => ProjectTemplate,
                Galsanex.ViewModel.MenuItem => FooterTemplate,
                _ => base.SelectTemplate(item, container)
            };
        }
    }
}
