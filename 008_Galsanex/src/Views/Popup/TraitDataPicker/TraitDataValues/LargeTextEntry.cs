/*
 * List cell whose write-only ViewModel property simply becomes its binding context.
 */
using Mvvm;
using Xamarin.Forms;

namespace Galsanex.Views.Popup.TraitDataPicker.TraitDataValues
{
    public partial class LargeTextEntry : ViewCell, IView<LargeTextEntryViewModel>
    {
        public LargeTextEntryViewModel ViewModel
        {
            set => BindingContext = value;
        }
    }
}
