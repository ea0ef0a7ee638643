/*
 * Moves keyboard focus to NewButton whenever the bound FormTraitViewModel reports a change of
 * IsSelected.
 */
using System.Windows;
using System.Windows.Controls;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views
{
    /// <summary>
    ///     Interaction logic for FormDataListInputItem.xaml
    /// </summary>
    public partial class FormDataListInputItem : UserControl
    {
        public FormDataListInputItem()
        {
            DataContextChanged += OnDataContextChanged;
            InitializeComponent();
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The old view model comes from the event args and is unhooked, so a replaced one
            // stops moving focus.
            if (e.OldValue is FormTraitViewModel oldVm)
            {
                oldVm.PropertyChanged -= OnViewModelPropertyChanged;
            }
            if (DataContext is FormTraitViewModel vm)
            {
                vm.PropertyChanged += OnViewModelPropertyChanged;
            }
        }

        private void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals(nameof(FormTraitViewModel.IsSelected)))
            {
                // Focus is queued with BeginInvokeOnUI, not set inline, and happens on selection
                // and deselection alike.
                Application.Current.BeginInvokeOnUI(()=> { NewButton.Focus(); });
            }
        }
    }
}
