using System.Windows;
using System.Windows.Controls;
using Galsanex.ViewModel.Configuration;

namespace Galsanex.Wpf.Views.Configuration
{
    /// <summary>
    /// Selects the correct template for ConfigurationPageView content items:
    /// - MultiConfigurationViewModel gets the multi-configuration template
    /// - ConfigurationViewModel gets the single-configuration template
    /// - NestedConfigurationPageItem gets the nested group template
    /// </summary>
    internal class ConfigurationViewTemplateSelector : DataTemplateSelector
    {
        public DataTemplate MultiConfigurationTemplate { get; set; } = null!;
        public DataTemplate SingleConfigurationTemplate { get; set; } = null!;
        public DataTemplate NestedGroupTemplate { get; set; } = null!;

        /// <summary>
        /// Unknown items fall back to the single-configuration template. The Multi case must come
        /// before ConfigurationViewModel in case it derives from it.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
            => item switch
            {
                MultiConfigurationViewModel => MultiConfigurationTemplate,
                ConfigurationViewModel => SingleConfigurationTemplate,
                NestedConfigurationPageItem => NestedGroupTemplate,
                _ => SingleConfigurationTemplate
            };
    }
}
