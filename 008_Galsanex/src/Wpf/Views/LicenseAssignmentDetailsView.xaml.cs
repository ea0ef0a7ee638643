/*
 * Code-behind for a WPF user control that opens e-mail links in the system's default mail handler.
 * It also has the shared view-model lookup and the IWinView pass-through. OnNavigateEmail takes a
 * hyperlink's navigate request, builds a mailto URI and launches it through the Windows launcher.
 * The view model comes from a bound field or else from DataContext read on the UI thread. The
 * IWinView members forward to the control's own properties and events.
 */
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.Wpf;
using System.Windows.Controls;
using Galsanex.ViewModel;
using Windows.System;

namespace Galsanex.Wpf.Views;

[AutoView(typeof(LicenseAssignmentDetailsViewModel))]
public partial class LicenseAssignmentDetailsView : UserControl, IView<LicenseAssignmentDetailsViewModel>, IWinView<LicenseAssignmentDetailsViewModel>
{
    private LicenseAssignmentDetailsViewModel? _boundViewModel;

    public LicenseAssignmentDetailsView()
    {
        InitializeComponent();
    }

    private async void OnNavigateEmail(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // This is set before any await, so routing code further up sees the event as handled once
        // the handler returns at its first await.
        e.Handled = true;
        try

        {
            // Text containing "mailto" anywhere, not only as a prefix, is passed on unchanged.
            // Other text gets "mailto:" prepended, so a bare address becomes a mail link. The new
            // Uri call sits inside the try, so malformed text is swallowed along with launch
            // failures.
            await Launcher.LaunchUriAsync(e.Uri.OriginalString.Contains("mailto") ?
                e.Uri :
                new Uri("mailto:" + e.Uri.OriginalString));
        }
        catch
        {
            // Failures to launch the mail client are ignored.
        }
    }

    /// <summary>
    /// Strongly typed ViewModel; falls back to DataContext when none is bound.
    /// </summary>
    public LicenseAssignmentDetailsViewModel? ViewModel => _boundViewModel ?? SafeCastDataContext();

    IViewModel IView.ViewModel => ViewModel!;

    private LicenseAssignmentDetailsViewModel? SafeCastDataContext()
    {
        // DataContext can only be read on the control's thread. Other threads go through
        // Dispatcher.Invoke, which blocks until the read is done.
        if (Dispatcher.CheckAccess()) return DataContext as LicenseAssignmentDetailsViewModel;
        return Dispatcher.Invoke(() => DataContext as LicenseAssignmentDetailsViewModel);
    }

    /// <summary>
    /// Casts the untyped view model and forwards it to the typed BindViewModel. Any other type
    /// throws InvalidCastException.
    /// </summary>
    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((LicenseAssignmentDetailsViewModel)viewModel);

    private void WhenViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        var vm = sender as LicenseAssignmentDetailsViewModel;
    }

    #region IWinView Implementation

    /// <summary>
    /// These are explicit IWinView implementations, and each forwards to the UserControl member of
    /// the same name. Callers holding an IWinView therefore act on the live control's layout,
    /// visibility and events.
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
