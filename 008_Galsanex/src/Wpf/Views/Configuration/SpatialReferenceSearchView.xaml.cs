/*
 * Code-behind for a user control that shows a SpatialReferenceSearchViewModel. It exposes that
 * view model through IView and forwards the IWinView members to the control's own layout,
 * visibility and event members. ViewModel prefers the bound field and otherwise reads DataContext
 * on the UI thread.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.Wpf;
using Galsanex.ViewModel.Configuration;

namespace Galsanex.Wpf.Views.Configuration;

[AutoView(typeof(SpatialReferenceSearchViewModel))]
public partial class SpatialReferenceSearchView : UserControl, IView<SpatialReferenceSearchViewModel>, IWinView<SpatialReferenceSearchViewModel>
{
    /// <summary>
    /// When non-null, takes precedence over DataContext in ViewModel.
    /// </summary>
    private SpatialReferenceSearchViewModel? _boundViewModel;

    public SpatialReferenceSearchView()
    {
        // Builds the content declared in the paired XAML; named elements exist only after this
        // call.
        this.InitializeComponent();
    }

    /// <summary>
    /// Returns null when nothing is bound and DataContext holds no SpatialReferenceSearchViewModel.
    /// </summary>
    public SpatialReferenceSearchViewModel? ViewModel => _boundViewModel ?? SafeCastDataContext();

    IViewModel? IView.ViewModel => this.ViewModel;

    /// <summary>
    /// This and the explicit IWinView members below forward to the same-named UserControl members.
    /// Code holding only the interface can size, align, show and observe the view through them.
    /// </summary>
    double IWinView.ActualHeight => ActualHeight;

    double IWinView.ActualWidth => ActualWidth;

    double IWinView.Height
    {
        get => Height;
        set => Height = value;
    }

    HorizontalAlignment IWinView.HorizontalAlignment
    {
        get => HorizontalAlignment;
        set => HorizontalAlignment = value;
    }

    bool IWinView.IsFocused => IsFocused;

    bool IWinView.IsVisible => IsVisible;

    Thickness IWinView.Margin
    {
        get => Margin;
        set => Margin = value;
    }

    double IWinView.MaxHeight
    {
        get => MaxHeight;
        set => MaxHeight = value;
    }

    double IWinView.MaxWidth
    {
        get => MaxWidth;
        set => MaxWidth = value;
    }

    double IWinView.MinHeight
    {
        get => MinHeight;
        set => MinHeight = value;
    }

    double IWinView.MinWidth
    {
        get => MinWidth;
        set => MinWidth = value;
    }

    object IWinView.Tag
    {
        get => Tag;
        set => Tag = value;
    }

    VerticalAlignment IWinView.VerticalAlignment
    {
        get => VerticalAlignment;
        set => VerticalAlignment = value;
    }

    Visibility IWinView.Visibility
    {
        get => Visibility;
        set => Visibility = value;
    }

    double IWinView.Width
    {
        get => Width;
        set => Width = value;
    }

    bool IWinView.IsLoaded => IsLoaded;

    /// <summary>
    /// Subscribing through IWinView attaches the handler directly to the control's own event, so
    /// removal must go through the same path or the control.
    /// </summary>
    event DependencyPropertyChangedEventHandler IWinView.DataContextChanged
    {
        add => DataContextChanged += value;
        remove => DataContextChanged -= value;
    }

    event DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged
    {
        add => IsVisibleChanged += value;
        remove => IsVisibleChanged -= value;
    }

    event MouseButtonEventHandler IWinView.MouseDown
    {
        add => MouseDown += value;
        remove => MouseDown -= value;
    }

    event MouseButtonEventHandler IWinView.MouseUp
    {
        add => MouseUp += value;
        remove => MouseUp -= value;
    }

    event RoutedEventHandler IWinView.Loaded
    {
        add => Loaded += value;
        remove => Loaded -= value;
    }

    /// <summary>
    /// DataContext is a dependency property and is read on the dispatcher's thread. Callers on
    /// other threads block in Invoke until the UI thread has read it.
    /// </summary>
    private SpatialReferenceSearchViewModel? SafeCastDataContext()
    {
        if (this.Dispatcher.CheckAccess())
        {
            return DataContext as SpatialReferenceSearchViewModel;
        }

        return this.Dispatcher.Invoke(() => DataContext as SpatialReferenceSearchViewModel);
    }

    /// <summary>
    /// The cast throws InvalidCastException when given any other view model type.
    /// </summary>
    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((SpatialReferenceSearchViewModel)viewModel);

    private void WhenViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (sender is not SpatialReferenceSearchViewModel viewModel)
        {
            return;
        }
    }
}
