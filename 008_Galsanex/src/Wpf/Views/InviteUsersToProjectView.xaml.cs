/*
 * Code-behind for a WPF user control that lets the Enter key run the view model's
 * add-user-by-email command. It also has the shared view-model lookup and the IWinView
 * pass-through. Key presses arrive in OnKeyDown, which awaits HandleKey and then runs the base
 * handling. The view model comes from a bound field or, failing that, from DataContext read on the
 * UI thread. The IWinView members forward to the control's own properties and events.
 */
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.Wpf;
using System.Windows.Controls;
using System.Windows.Input;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views;

/// <summary>
/// Interaction logic for InviteUsersToProjectView.xaml
/// </summary>
[AutoView(typeof(InviteUsersToProjectViewModel))]
public partial class InviteUsersToProjectView : UserControl, IView<InviteUsersToProjectViewModel>, IWinView<InviteUsersToProjectViewModel>
{
    public InviteUsersToProjectView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Because this override is async void, it returns to WPF at the first incomplete await.
    /// base.OnKeyDown then runs only after the command finishes, resuming on the UI thread.
    /// </summary>
    protected override async void OnKeyDown(KeyEventArgs e)
    {
        await HandleKey(e);
        base.OnKeyDown(e);
    }

    /// <summary>
    /// This is public so a caller can route a key to the same logic directly. Any key other than
    /// Enter, or a DataContext that is not this view model type, ends without action. The key event
    /// is never marked handled here.
    /// </summary>
    public async Task HandleKey(KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // This reads DataContext directly rather than the ViewModel property, so a separately
            // bound view model is not consulted.
            if (DataContext is InviteUsersToProjectViewModel viewModel)
            {            
                await ((ICommand)viewModel.AddUserByEmailCommand).ExecuteAsync();
            }
        }        
    }

    private InviteUsersToProjectViewModel? _boundViewModel;

    /// <summary>
    /// Strongly typed ViewModel; falls back to DataContext when none is bound.
    /// </summary>
    public InviteUsersToProjectViewModel? ViewModel => _boundViewModel ?? SafeCastDataContext();

    IViewModel IView.ViewModel => ViewModel!;

    private InviteUsersToProjectViewModel? SafeCastDataContext()
    {
        // DataContext belongs to the control's thread. A read from any other thread is marshalled
        // with Dispatcher.Invoke and blocks until the UI thread completes it.
        if (Dispatcher.CheckAccess()) return DataContext as InviteUsersToProjectViewModel;
        return Dispatcher.Invoke(() => DataContext as InviteUsersToProjectViewModel);
    }

    /// <summary>
    /// A view model of the wrong type throws InvalidCastException.
    /// </summary>
    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((InviteUsersToProjectViewModel)viewModel);

    private void WhenViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        var vm = sender as InviteUsersToProjectViewModel;
    }

    #region IWinView Implementation

    /// <summary>
    /// Each IWinView member forwards to the UserControl member of the same name, so changes made
    /// through the interface act on the live control.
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
