/*
 * Code-behind for the view tied to EditReferenceLayerViewModel, loading its XAML and exposing the
 * view model through IView. ViewModel prefers the bound field and otherwise reads DataContext on
 * the dispatcher thread.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.Wpf;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views
{
    /// <summary>
    /// Interaction logic for EditReferenceLayerView.xaml
    /// </summary>
    [AutoView(typeof(EditReferenceLayerViewModel))]
    public partial class EditReferenceLayerView : UserControl, IView<EditReferenceLayerViewModel>
    {
        private EditReferenceLayerViewModel? _boundViewModel;

        public EditReferenceLayerView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Null when nothing is bound and DataContext holds no EditReferenceLayerViewModel.
        /// </summary>
        public EditReferenceLayerViewModel? ViewModel => _boundViewModel ?? SafeCastDataContext();

        IViewModel? IView.ViewModel => ViewModel;

        private EditReferenceLayerViewModel? SafeCastDataContext()
        {
            // Reading a dependency property off the UI thread throws, so other callers wait on
            // Dispatcher.Invoke for the result.
            if (Dispatcher.CheckAccess())
                return DataContext as EditReferenceLayerViewModel;

            return Dispatcher.Invoke(() => DataContext as EditReferenceLayerViewModel);
        }

        /// <summary>
        /// The cast rejects any other view model type with InvalidCastException.
        /// </summary>
        void IView.BindViewModel(IViewModel viewModel)
        {
            BindViewModel((EditReferenceLayerViewModel) viewModel);
        }

        private void WhenViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender is not EditReferenceLayerViewModel viewModel)
                return;
        }
    }
}
