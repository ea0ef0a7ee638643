/*
 * Picks the Xamarin.Forms data template for a configuration item by the item's runtime type, from
 * the three templates set on its properties.
 */
using Galsanex.ViewModel.Configuration;
using Xamarin.Forms;

namespace Galsanex.Views.Pages
{
    class ConfigurationViewTemplateSelector : DataTemplateSelector
    {
        public DataTemplate MultiConfigurationTemplate { get; set; }
        public DataTemplate SingleConfigurationTemplate { get; set; }
        public DataTemplate NestedConfigurationItemTemplate { get; set; }

        /// <summary>
        /// Arms are tried in order, so an item matching several types gets the first match; null
        /// and unrecognised items fall back to the single template.
        /// </summary>
        protected override DataTemplate OnSelectTemplate(object item, BindableObject container) =>
            item switch
            {
                MultiConfigurationViewModel _ => MultiConfigurationTemplate,
                ConfigurationViewModel _ => SingleConfigurationTemplate,
                NestedConfigurationPageItem _ => NestedConfigurationItemTemplate,
                _ => SingleConfigurationTemplate
            };
    }
}
