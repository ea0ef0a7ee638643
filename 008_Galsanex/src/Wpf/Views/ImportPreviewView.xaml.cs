/*
 * Code-behind for a WPF user control that exposes its view model through the IView interfaces and
 * presents the control itself through IWinView. The view model comes from a bound field when one
 * is set, and otherwise from DataContext, which is read on the UI thread. IView.BindViewModel
 * casts the untyped argument and hands it to the typed BindViewModel. The IWinView members pass
 * each property and event straight through to the control's own members.
 */
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.Wpf;
using System.Windows.Controls;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views;

[AutoView(typeof(ImportPreviewViewModel))]
public partial class ImportPreviewView : UserControl, IView<ImportPreviewViewModel>, IWinView<ImportPreviewViewModel>
{
    private ImportPreviewViewModel? _boundViewModel;

    public ImportPreviewView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Strongly typed ViewModel; falls back to DataContext when none is bound.
    /// </summary>
    public ImportPreviewViewModel? ViewModel => _boundViewModel ?? SafeCastDataContext();

    /// <summary>
    /// This can still yield null despite the null-forgiving operator, when no view model is bound
    /// and DataContext is empty or holds another type.
    /// </summary>
    IViewModel IView.ViewModel => ViewModel!;

    /// <summary>
    /// DataContext is a dependency property and may only be read on the thread that owns the
    /// control. A call from any other thread is therefore marshalled through Dispatcher.Invoke,
    /// which blocks the caller until the UI thread has done the read.
    /// </summary>
    private ImportPreviewViewModel? SafeCastDataContext()
    {
        if (Dispatcher.CheckAccess()) return DataContext as ImportPreviewViewModel;
        return Dispatcher.Invoke(() => DataContext as ImportPreviewViewModel);
    }

    /// <summary>
    /// A view model of any other type throws InvalidCastException here instead of being ignored.
    /// </summary>
    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((ImportPreviewViewModel)viewModel);

    private void WhenViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The as cast leaves vm null when the sender is not this view model type.
        var vm = sender as ImportPreviewViewModel;
    }

    #region IWinView Implementation

    /// <summary>
    /// These are explicit implementations, so they are reached only through an IWinView reference.
    /// Each one reads or writes the same WPF property the control itself uses, so values set here
    /// take effect in layout directly.
    /// </summary>
    double IWinView.ActualHeight => ActualHeight;
    double IWinView.ActualWidth => ActualWidth;

    double IWinView.Height
    {
        get => Height;
        set => Height = value;
    }

    System.Windows.HorizontalAlignment IWinView.HorizontalAlignment
    {
        get => HorizontalAlignment;
        set => HorizontalAlignment = value;
    }

    bool IWinView.IsFocused => IsFocused;
    bool IWinView.IsVisible => IsVisible;

    System.Windows.Thickness IWinView.Margin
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

    object? IWinView.Tag
    {
        get => Tag;
        set => Tag = value;
    }

    System.Windows.VerticalAlignment IWinView.VerticalAlignment
    {
        get => VerticalAlignment;
        set => VerticalAlignment = value;
    }

    System.Windows.Visibility IWinView.Visibility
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

    event System.Windows.DependencyPropertyChangedEventHandler? IWinView.DataContextChanged
    {
        // Subscribing through the interface registers the handler on the control's own event. It
        // can be removed through either path with the same delegate.
        add => DataContextChanged += value;
        remove => DataContextChanged -= value;
    }

    event System.Windows.DependencyPropertyChangedEventHandler? IWinView.IsVisibleChanged
    {
        add => this.IsVisibleChanged += value;
        remove => this.IsVisibleChanged -= value;
    }

    event System.Windows.Input.MouseButtonEventHandler? IWinView.MouseDown
    {
        add => MouseDown += value;
        remove => MouseDown -= value;
    }

    event System.Windows.Input.MouseButtonEventHandler? IWinView.MouseUp
    {
        add => MouseUp += value;
        remove => MouseUp -= value;
    }

    event System.Windows.RoutedEventHandler IWinView.Loaded
    {
        add => this.Loaded += value;
        remove => this.Loaded -= value;
    }

    #endregion
}
