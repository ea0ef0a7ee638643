/*
 * Chooses a data template for map layer list items by their runtime type, checking the
 * labeled-layer interface before the concrete option classes.
 */
using Galsanex.ViewModel.Map;
using Xamarin.Forms;

namespace Galsanex.Views
{
    public class CascadingItemTemplateSelector : DataTemplateSelector
    {
        public DataTemplate DefaultTemplate { get; set; }

        public DataTemplate LabeledLayerTemplate { get; set; }
        public DataTemplate BaseMapLayerCategoryTemplate { get; set; }
        public DataTemplate OfflineLayerCategoryTemplate { get; set; }
        public DataTemplate OfflineLayerTemplate { get; set; }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // Cases are tried in order, so an item matching several types gets the first match;
            // any unset template falls back to DefaultTemplate, which may itself be null.
            return item switch
            {
                IMapLayerWithLabels => LabeledLayerTemplate,
                BaseMapLayerCategoryOption => BaseMapLayerCategoryTemplate,
                OfflineLayerCategoryOption => OfflineLayerCategoryTemplate,
                OfflineLayerOption => OfflineLayerTemplate ?? DefaultTemplate,
                _ => DefaultTemplate,
            } ?? DefaultTemplate;
        }
    }
}
