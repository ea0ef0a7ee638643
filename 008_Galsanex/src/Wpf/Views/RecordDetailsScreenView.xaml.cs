/*
 * Code-behind for the screen bound to RecordDetailsScreenViewModel. It exposes that view model
 * through the IView contract, preferring a held bound instance and otherwise reading DataContext.
 * It implements IWinView by forwarding each member straight to the control's own WPF property or
 * event, so size, alignment, visibility and input events can be used through the interface alone.
 */
using System.ComponentModel;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.Wpf;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views;

/// <summary>
/// Interaction logic for RecordDetailsScreenView.xaml
/// </summary>
[AutoView(typeof(RecordDetailsScreenViewModel))]
public partial class RecordDetailsScreenView : IView<RecordDetailsScreenViewModel>, IWinView<RecordDetailsScreenViewModel>
{
    public RecordDetailsScreenView()
    {
        InitializeComponent();
    }

    #region IView implementation

    private RecordDetailsScreenViewModel _boundViewModel;

    /// <summary>
    /// Returns _boundViewModel when set; otherwise falls back to DataContext, which gives null when
    /// the DataContext holds some other type.
    /// </summary>
    public RecordDetailsScreenViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();

    /// <summary>Casts the view's DataContext to the expected ViewModel type. If not on the UI thread it will be marshaled to the UI thread.</summary>
    private RecordDetailsScreenViewModel SafeCastDataContext()
    {
        // DataContext is a dependency property, and WPF throws when it is read from a thread other
        // than the owner's. Off-thread callers therefore go through Dispatcher.Invoke, which
        // blocks until the UI thread has done the read.
        if(Dispatcher.CheckAccess())
        {
            return DataContext as RecordDetailsScreenViewModel;
        }

        return Dispatcher.Invoke(() => DataContext as RecordDetailsScreenViewModel);
    }

    IViewModel IView.ViewModel => ViewModel;

    /// <summary>
    /// The explicit cast throws InvalidCastException when given a view model of any other type.
    /// </summary>
    void IView.BindViewModel(IViewModel viewModel)
    {
        BindViewModel((RecordDetailsScreenViewModel)viewModel);
    }

    private void WhenViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        var viewModel = sender as RecordDetailsScreenViewModel;
    }

    #endregion

    #region IWinView implementation

    /// <summary>
    /// Each IWinView member maps one to one onto the inherited WPF member of the same name.
    /// </summary>
    double IWinView.ActualHeight => ActualHeight;

    double IWinView.ActualWidth => ActualWidth;

    double IWinView.Height { get => Height; set => Height = value; }

    System.Windows.HorizontalAlignment IWinView.HorizontalAlignment { get => HorizontalAlignment; set => HorizontalAlignment = value; }

    bool IWinView.IsFocused => IsFocused;

    bool IWinView.IsVisible => IsVisible;

    System.Windows.Thickness IWinView.Margin { get => Margin; set => Margin = value; }

    double IWinView.MaxHeight { get => MaxHeight; set => MaxHeight = value; }

    double IWinView.MaxWidth { get => MaxWidth; set => MaxWidth = value; }

    double IWinView.MinHeight { get => MinHeight; set => MinHeight = value; }

    double IWinView.MinWidth { get => MinWidth; set => MinWidth = value; }

    object IWinView.Tag { get => Tag; set => Tag = value; }

    System.Windows.VerticalAlignment IWinView.VerticalAlignment { get => VerticalAlignment; set => VerticalAlignment = value; }

    System.Windows.Visibility IWinView.Visibility { get => Visibility; set => Visibility = value; }

    double IWinView.Width { get => Width; set => Width = value; }

    bool IWinView.IsLoaded => IsLoaded;

    /// <summary>
    /// Handlers added through the interface are attached to the control's own event, so they can be
    /// removed through either path.
    /// </summary>
    event System.Windows.DependencyPropertyChangedEventHandler IWinView.DataContextChanged { add { DataContextChanged += value; } remove { DataContextChanged -= value; } }

    event System.Windows.DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged { add { IsVisibleChanged += value; } remove { IsVisibleChanged -= value; } }

    event System.Windows.Input.MouseButtonEventHandler IWinView.MouseDown { add { MouseDown += value; } remove { MouseDown -= value; } }

    event System.Windows.Input.MouseButtonEventHandler IWinView.MouseUp { add { MouseUp += value; } remove { MouseUp -= value; } }

    event System.Windows.RoutedEventHandler IWinView.Loaded { add => Loaded += value; remove => Loaded -= value; }

    #endregion
}
