/*
 * Exposes this auto-registered view's view model. A view model bound through the view interface
 * wins; otherwise the DataContext is cast, reading it on the dispatcher thread when the caller is
 * on another thread.
 */
using System.ComponentModel;
using System.Windows.Controls;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Wpf;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views.FormDesign;

/// <summary>
/// Interaction logic for NewSubsectionTabView.xaml
/// </summary>
[AutoView(typeof(NewSubsectionTabViewModel))]
public partial class NewSubsectionTabView : UserControl, IWinView<NewSubsectionTabViewModel>
{
    public NewSubsectionTabView()
    {
        InitializeComponent();
    }

    public NewSubsectionTabViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();

    IViewModel Mvvm.Core.IView.ViewModel => ViewModel;

    private NewSubsectionTabViewModel _boundViewModel;

    /// <summary>
    /// DataContext is a dependency property that can only be read on the owning UI thread, so
    /// callers on other threads are marshalled through Invoke. A DataContext of another type yields
    /// null.
    /// </summary>
    private NewSubsectionTabViewModel SafeCastDataContext() =>
        Dispatcher.CheckAccess()
            ? DataContext as NewSubsectionTabViewModel
            : Dispatcher.Invoke(() => DataContext as NewSubsectionTabViewModel);

    /// <summary>
    /// A view model of any other type throws InvalidCastException here.
    /// </summary>
    void Mvvm.Core.IView.BindViewModel(IViewModel viewModel) =>
        BindViewModel((NewSubsectionTabViewModel)viewModel);

    private void WhenViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
    }
}
