using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.Wpf;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views;

[AutoView(typeof(ProjectFolderPickerViewModel))]
public partial class ProjectFolderPickerView : UserControl, IWinView<ProjectFolderPickerViewModel>
{
    /// <summary>
    /// Holds the view model passed to BindViewModel; while null, ViewModel falls back to reading
    /// DataContext.
    /// </summary>
    private ProjectFolderPickerViewModel? _boundViewModel;

    public ProjectFolderPickerView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Gets the ViewModel that was bound to this view at construction.
    /// </summary>
    public ProjectFolderPickerViewModel ViewModel
    {
        get
        {
            // Prefers the explicitly bound view model; otherwise reads DataContext, which may
            // still be null despite the null-forgiving operator.
            return _boundViewModel ?? SafeCastDataContext()!;
        }
    }

    /// <summary>
    /// The <see cref="IViewModel"/> that is bound to this view.
    /// It's recommended to use <see cref="ViewModel"/> for a strongly typed value if this instance is
    /// a <see cref="IWinView{TViewModel}"/> of TViewModel.
    /// </summary>
    IViewModel IView.ViewModel => ViewModel;

    /// <summary>
    /// Reads DataContext on the dispatcher thread, because dependency properties cannot be read
    /// from other threads.
    /// </summary>
    private ProjectFolderPickerViewModel? SafeCastDataContext()
    {
        if (Dispatcher.CheckAccess())
        {
            return DataContext as ProjectFolderPickerViewModel;
        }
        else
        {
            return Dispatcher.Invoke<ProjectFolderPickerViewModel?>(new Func<ProjectFolderPickerViewModel?>(() =>
            {
                return DataContext as ProjectFolderPickerViewModel;
            }));
        }
    }


    void IView.BindViewModel(IViewModel viewModel)
    {
        // The cast throws InvalidCastException when a view model of another type is passed; null
        // passes through.
        BindViewModel((ProjectFolderPickerViewModel)viewModel);
    }

    private void WhenViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not ProjectFolderPickerViewModel viewModel)
        {
            return;
        }

    }

}
