/*
 * Popup view model for a selectable list field. On appearing, it selects the field if the field is
 * not already selected and records that it did so. When the field raises PreviewGoNext, or when
 * the view model is disposed, that self-made selection is undone. PreviewGoNext is also consumed
 * so that it only hides the popup.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.ViewModel.TraitDataValues;
using Galsanex.ViewModel.TraitDataValues.Editors;

namespace Galsanex.ViewModel
{
    /// <summary> View model for the Select List Popup. </summary>
    public class SelectListPopupViewModel : ScreenViewModel<SelectListPopupMessage>
    {
        private ISelectableListTraitData _selectableFieldViewModel;
        /// <summary>
        /// This is true only when this popup itself selected the field.
        /// </summary>
        private bool _autoSelected;

        /// <summary> Gets the selected trait view model. </summary>
        public ISelectableListTraitData SelectableFieldViewModel
        {
            get => _selectableFieldViewModel;
            set => SetProperty(ref _selectableFieldViewModel, value);
        }

        public override async Task OnAppearing(SelectListPopupMessage message)
        {
            // The base OnAppearing is called from inside OnAppearing.
            await base.OnAppearing(message).ConfigureAwait(false);
            SelectableFieldViewModel = Message.SelectedField;
            // A popup opened through its route carries no field, so there is nothing to select.
            if (SelectableFieldViewModel is null) return;
            // The handler is detached again in Dispose.
            SelectableFieldViewModel.PreviewGoNext += OnGoNext;

            if (!SelectableFieldViewModel.IsSelected)
            {
                await SelectableFieldViewModel.SelectedCommand.ExecuteAsync();
                _autoSelected = true;
            }
        }
        
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            
            if (disposing)
            {
                if (SelectableFieldViewModel != null)
                {
                    SelectableFieldViewModel.PreviewGoNext -= OnGoNext;
                    DeselectIfAutoSelected();
                }

                // The flag is reset so a later deselect check does nothing.
                _autoSelected = false;
            }
        }

        private async void OnGoNext(object sender, HandledEventArgs e)
        {
            // Marking the event handled stops the field's own go-next; the popup deselects if
            // needed and then closes.
            e.Handled = true;
            DeselectIfAutoSelected();
            await Message.Hide();
        }

        private void DeselectIfAutoSelected()
        {
            if (_autoSelected && SelectableFieldViewModel.IsSelected)
            {
                var fieldTypeData = SelectableFieldViewModel.Parent;
                // The popup deselects only while the record editor's current selection is still
                // this field's parent, so a selection the user has since moved elsewhere is left
                // alone.
                if (fieldTypeData?.RecordEditor != null && fieldTypeData.RecordEditor.Selected == fieldTypeData)
                {
                    fieldTypeData.RecordEditor.Select(null);
                }
            }
        }
    }
}
