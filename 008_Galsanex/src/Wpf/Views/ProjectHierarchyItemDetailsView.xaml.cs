using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using DevExpress.Xpf.LayoutControl;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Wpf;
using Galsanex.ViewModel;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.Wpf.Views;

/// <summary>
/// <see cref="UserControl"/> to show the details of a <see cref="ProjectHierarchyItem"/> object at runtime.
/// </summary>
[AutoView(typeof(ProjectHierarchyItemDetailsViewModel))]
public partial class ProjectHierarchyItemDetailsView : UserControl, IWinView<ProjectHierarchyItemDetailsViewModel>
{
    /// <summary>
    /// Holds the view model passed to BindViewModel; while null, ViewModel falls back to reading
    /// DataContext.
    /// </summary>
    private ProjectHierarchyItemDetailsViewModel? _boundViewModel;
    /// <summary>
    /// Initializes a new instance of the <see cref="ProjectHierarchyItemDetailsView"/> class.
    /// </summary>
    public ProjectHierarchyItemDetailsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Gets the ViewModel that was bound to this view at construction.
    /// </summary>
    public ProjectHierarchyItemDetailsViewModel ViewModel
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
    IViewModel Mvvm.Core.IView.ViewModel => ViewModel;

    /// <summary>
    /// Reads DataContext on the dispatcher thread, because dependency properties cannot be read
    /// from other threads.
    /// </summary>
    private ProjectHierarchyItemDetailsViewModel? SafeCastDataContext()
    {
        if (Dispatcher.CheckAccess())
        {
            return DataContext as ProjectHierarchyItemDetailsViewModel;
        }
        else
        {
            return Dispatcher.Invoke<ProjectHierarchyItemDetailsViewModel?>(new Func<ProjectHierarchyItemDetailsViewModel?>(() =>
            {
                return DataContext as ProjectHierarchyItemDetailsViewModel;
            }));
        }
    }

    /// <summary>
    /// Implemented explicitly with the fully qualified interface name; the cast throws
    /// InvalidCastException for a view model of another type.
    /// </summary>
    void Mvvm.Core.IView.BindViewModel(IViewModel viewModel)
    {
        BindViewModel((ProjectHierarchyItemDetailsViewModel)viewModel);
    }

    private void WhenViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not ProjectHierarchyItemDetailsViewModel viewModel)
        {
            return;
        }

    }

}
