/*
 * Backs the control shown for EditNtripProfileScreenViewModel and exposes that view model through
 * the IView contract. ViewModel prefers an explicitly bound instance and otherwise reads
 * DataContext as that type. The read moves to the control's dispatcher thread when ViewModel is
 * called from another thread.
 */
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.Wpf;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Galsanex.ViewModel.Configuration;

namespace Galsanex.Wpf.Views.Configuration
{
    /// <summary>
    /// Interaction logic for EditNtripProfileScreenView.xaml
    /// </summary>
    [AutoView(typeof(EditNtripProfileScreenViewModel))]
    public partial class EditNtripProfileScreenView : UserControl, IView<EditNtripProfileScreenViewModel>
    {
        /// <summary>
        /// Until a view model is bound this stays null, and ViewModel falls back to the
        /// DataContext.
        /// </summary>
        EditNtripProfileScreenViewModel? _boundViewModel = null;

        public EditNtripProfileScreenView()
        {
            InitializeComponent();
        }

        public EditNtripProfileScreenViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();
        IViewModel IView.ViewModel => this.ViewModel;

        EditNtripProfileScreenViewModel? SafeCastDataContext()
        {
            // DataContext is a dependency property readable only on the control's own thread, so
            // other threads block in Invoke until the UI thread returns the value.
            if (this.Dispatcher.CheckAccess())
                return this.DataContext as EditNtripProfileScreenViewModel;
            else
            {
                return this.Dispatcher.Invoke(() =>
                {
                    return this.DataContext as EditNtripProfileScreenViewModel;
                });
            }
        }
        /// <summary>
        /// The non-generic entry casts to the concrete type, so any other view model type throws
        /// InvalidCastException.
        /// </summary>
        void IView.BindViewModel(IViewModel viewModel) => this.BindViewModel((EditNtripProfileScreenViewModel)viewModel);

        void WhenViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender is not EditNtripProfileScreenViewModel _vm)
                return;
        }
    }
}
