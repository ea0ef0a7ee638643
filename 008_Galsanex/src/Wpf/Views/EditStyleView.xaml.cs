/*
 * Code-behind for the view tied to EditStyleViewModel, exposing that view model through IView. The
 * bound field wins over DataContext, which is read on the dispatcher thread.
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
    /// Interaction logic for EditStyleView.xaml
    /// </summary>
    [AutoView(typeof(EditStyleViewModel))]
    public partial class EditStyleView : UserControl, IView<EditStyleViewModel>
    {
        private EditStyleViewModel? _boundViewModel;

        public EditStyleView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Null when nothing is bound and DataContext is not an EditStyleViewModel.
        /// </summary>
        public EditStyleViewModel? ViewModel => _boundViewModel ?? SafeCastDataContext();

        IViewModel? IView.ViewModel => ViewModel;

        private EditStyleViewModel? SafeCastDataContext()
        {
            // DataContext must be read on the UI thread, so off-thread calls go through
            // Dispatcher.Invoke.
            if (Dispatcher.CheckAccess())
                return DataContext as EditStyleViewModel;

            return Dispatcher.Invoke(() => DataContext as EditStyleViewModel);
        }

        /// <summary>
        /// The cast throws InvalidCastException for any other view model type.
        /// </summary>
        void IView.BindViewModel(IViewModel viewModel)
        {
            BindViewModel((EditStyleViewModel)viewModel);
        }

        private void WhenViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender is not EditStyleViewModel viewModel)
                return;
        }
    }
}
