/*
 * Code-behind for a user control paired with RolesHelpViewModel. It exposes that view model
 * through the IView interfaces and reads it from DataContext on the UI thread when no view model
 * has been stored.
 */
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.Wpf;
using Galsanex.ViewModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Galsanex.Wpf.Views;

[AutoView(typeof(RolesHelpViewModel))]
public partial class RolesHelpView : UserControl, IView<RolesHelpViewModel>, IWinView<RolesHelpViewModel>, IWinView
{
    public RolesHelpView()
    {
        InitializeComponent();
    }

    private RolesHelpViewModel? _boundViewModel;

    public RolesHelpViewModel ViewModel => _boundViewModel ?? SafeCastDataContext()!;

    IViewModel IView.ViewModel => ViewModel;

    private RolesHelpViewModel? SafeCastDataContext()
    {
        // DataContext is a dependency property tied to the dispatcher's thread, so calls from
        // other threads block on Dispatcher.Invoke. A DataContext of another type yields null.
        if (Dispatcher.CheckAccess())
            return DataContext as RolesHelpViewModel;
        else
            return Dispatcher.Invoke(() => DataContext as RolesHelpViewModel);
    }

    void IView.BindViewModel(IViewModel viewModel)
    {
        // The cast throws InvalidCastException for any other view model type.
        BindViewModel((RolesHelpViewModel)viewModel);
    }

    private void WhenViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        RolesHelpViewModel? viewModel = sender as RolesHelpViewModel;
    }
}
