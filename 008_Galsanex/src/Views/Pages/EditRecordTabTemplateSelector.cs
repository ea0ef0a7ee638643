/*
 * Chooses a data template per item by its runtime type: record view models get the field template,
 * related-table editors get the related-table template.
 */
using Galsanex.ViewModel;
using Galsanex.ViewModel.TraitDataValues.Editors;
using Xamarin.Forms;

namespace Galsanex.Views.Pages
{
    public class EditRecordTabTemplateSelector : DataTemplateSelector
    {
        public DataTemplate FieldDataTemplate { get; set; }
        public DataTemplate RelatedTableTemplate { get; set; }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            switch (item)
            {
                case EditRecordViewModel _:
                    return FieldDataTemplate;
                case RelatedTableEditor _:
                    return RelatedTableTemplate;
                default:
                    // Any other item uses the field template; if that property was never set, a
                    // fresh template for EditRecordFieldsView is built.
                    return FieldDataTemplate ?? new DataTemplate(typeof(EditRecordFieldsView));
            }
        }
    }
}
