/*
 * Code-behind for a user control that shows a TestNtripScreenViewModel. It exposes that view model
 * through IView and forwards the IWinView members to the control's own layout, visibility and
 * event members. ViewModel falls back to DataContext, read on the UI thread, when no view model is
 * held in the field.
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

[AutoView(typeof(TestNtripScreenViewModel))]
public partial class TestNtripScreenView : UserControl, IView<TestNtripScreenViewModel>, IWinView<TestNtripScreenViewModel>
{
    /// <summary>
    /// When non-null, ViewModel returns it instead of casting DataContext.
    /// </summary>
    private TestNtripScreenViewModel? _boundViewModel;

    public TestNtripScreenView()
    {
        // Builds the content declared in the paired XAML; named elements exist only after this
        // call.
        this.InitializeComponent();
    }

    /// <summary>
    /// Returns null when nothing is bound and DataContext holds no TestNtripScreenViewModel.
    /// </summary>
    public TestNtripScreenViewModel? ViewModel => _boundViewModel ?? SafeCastDataContext();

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
    /// Handlers added here land on the control's own event, so removing them through the control
    /// works too.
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
    /// DataContext is a dependency property and is read on the dispatcher's thread. A call from
    /// another thread blocks in Invoke until the UI thread answers.
    /// </summary>
    private TestNtripScreenViewModel? SafeCastDataContext()
    {
        if (this.Dispatcher.CheckAccess())
        {
            return DataContext as TestNtripScreenViewModel;
        }

        // Yields null when DataContext is unset or holds another type.
        return this.Dispatcher.Invoke(() => DataContext as TestNtripScreenViewModel);
    }

    /// <summary>
    /// The cast throws InvalidCastException for any other view model type.
    /// </summary>
    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((TestNtripScreenViewModel)viewModel);

    private void WhenViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (sender is not TestNtripScreenViewModel viewModel)
        {
            return;
        }
    }
}
