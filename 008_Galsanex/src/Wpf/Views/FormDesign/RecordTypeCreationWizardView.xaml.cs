/*
 * Code-behind for the record type creation wizard. It only provides the view-model plumbing and
 * the IWinView surface. The typed view model comes from a bound field when one is set, and
 * otherwise from casting DataContext, with the cast done on the UI thread. The non-generic
 * interface members route to the typed ones, and each IWinView member forwards to the
 * UserControl's own property or event.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Wpf;
using Galsanex.Wpf.Properties;
using Galsanex.ViewModel;
using Galsanex.ViewModel.RecordTypeDesign;

namespace Galsanex.Wpf.Views.FormDesign;

/// <summary>
/// Interaction logic for RecordTypeCreationWizardView.xaml
/// </summary>
[AutoView(typeof(RecordTypeCreationWizardViewModel))]
public partial class RecordTypeCreationWizardView : UserControl,
    IView<RecordTypeCreationWizardViewModel>, IView,
    IWinView<RecordTypeCreationWizardViewModel>, IWinView
{
    /// <summary>
    /// Light Contsructor
    /// </summary>
    public RecordTypeCreationWizardView()
    {
        InitializeComponent();
    }

    /// <inheritdoc />
    public RecordTypeCreationWizardViewModel? ViewModel
    {
        // Public shortcut that goes through the explicit typed implementation, so both return the
        // same instance.
        get => ((IView<RecordTypeCreationWizardViewModel>)this).ViewModel;
    }

    #region IView Implementation

    private RecordTypeCreationWizardViewModel? _boundViewModel;
    /// <summary>
    /// Returns the bound view model if one is set, otherwise DataContext cast to this type, or
    /// null.
    /// </summary>
    RecordTypeCreationWizardViewModel? IView<RecordTypeCreationWizardViewModel>.ViewModel =>
        _boundViewModel ?? SafeCastDataContext();

    /// <summary>
    /// The untyped IView view model is the same instance as the typed one.
    /// </summary>
    DorneBex.Mvvm.ViewModel.IViewModel? Mvvm.Core.IView.ViewModel =>
        ((IView<RecordTypeCreationWizardViewModel>)this).ViewModel;
    
    /// <summary>
    /// DataContext must be read on the UI thread. From another thread, Dispatcher.Invoke performs
    /// the read there and blocks the caller until it finishes.
    /// </summary>
    private RecordTypeCreationWizardViewModel? SafeCastDataContext()
    {
        if (Dispatcher.CheckAccess())
        {
            return DataContext as RecordTypeCreationWizardViewModel;
        }

        return Dispatcher.Invoke(() => DataContext as RecordTypeCreationWizardViewModel);
    }

    /// <summary>
    /// Casts the untyped view model before binding, so a view model of another type throws
    /// InvalidCastException.
    /// </summary>
    void Mvvm.Core.IView.BindViewModel(DorneBex.Mvvm.ViewModel.IViewModel viewModel)
    {
        BindViewModel((RecordTypeCreationWizardViewModel)viewModel);
    }

    /// <summary>
    /// Returns early for senders of another type. For matching senders it takes no further action.
    /// </summary>
    private void WhenViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not RecordTypeCreationWizardViewModel viewModel)
        {
            return;
        }

    }

    #endregion
    
    #region IWinView

    /// <summary>
    /// Read-only layout state forwarded from the control.
    /// </summary>
    double IWinView.ActualHeight => ActualHeight;
    double IWinView.ActualWidth => ActualWidth;
    /// <summary>
    /// Settable size, alignment, margin and limits write straight through to the control's layout
    /// properties.
    /// </summary>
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

    object? IWinView.Tag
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

    /// <summary>
    /// Event accessors attach and detach handlers on the control's own events, so removal through
    /// the interface undoes an earlier add.
    /// </summary>
    event DependencyPropertyChangedEventHandler? IWinView.DataContextChanged
    {
        add => DataContextChanged += value;
        remove => DataContextChanged -= value;
    }

    event DependencyPropertyChangedEventHandler? IWinView.IsVisibleChanged
    {
        add => IsVisibleChanged += value;
        remove => IsVisibleChanged -= value;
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

    event RoutedEventHandler? IWinView.Loaded
    {
        add => Loaded += value;
        remove => Loaded -= value;
    }

    /// <summary>
    /// Reports whether the control has been loaded into the visual tree.
    /// </summary>
    bool IWinView.IsLoaded => IsLoaded;

    #endregion
}
