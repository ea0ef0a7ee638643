/*
 * Shows a record type selector as a WPF user control that the AutoView attribute ties to
 * RecordTypeSelectorViewModel. Callers get the view model through the typed ViewModel property or
 * the non-generic IView one. Either way, a stored reference is read first, and if it is null the
 * DataContext is cast instead. The IWinView members are explicit implementations that pass each
 * size, layout, visibility and tag property, and each event subscription, straight to the base
 * control, so code holding only the interface acts on the real element.
 */
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.Wpf;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using Galsanex.ViewModel;
namespace Galsanex.Wpf.Views;

[AutoView(typeof(RecordTypeSelectorViewModel))]
public partial class RecordTypeSelectorView
 : UserControl,
   IView<RecordTypeSelectorViewModel>,
   IWinView<RecordTypeSelectorViewModel> {

  private RecordTypeSelectorViewModel _boundViewModel;

  public RecordTypeSelectorView() {
    this.InitializeComponent();
  }

  /// <summary>
  /// Returns null when the stored reference is null and DataContext is unset or holds any other
  /// type.
  /// </summary>
  public RecordTypeSelectorViewModel ViewModel {
    get => this._boundViewModel ?? this.SafeCastDataContext();
  }

  IViewModel IView.ViewModel {
    get => this.ViewModel;
  }

  /// <summary>
  /// DataContext is a dependency property, so it can only be read on the dispatcher's thread. A
  /// call from another thread is run with Dispatcher.Invoke, which blocks until the UI thread
  /// returns the cast result.
  /// </summary>
  [return: MaybeNull]
  private RecordTypeSelectorViewModel SafeCastDataContext() {
    if (this.Dispatcher.CheckAccess()) {
      return this.DataContext as RecordTypeSelectorViewModel;
    }
    return this.Dispatcher.Invoke(() => this.DataContext as RecordTypeSelectorViewModel);
  }

  /// <summary>
  /// The cast throws InvalidCastException when a caller using only the interface passes a view
  /// model of another type.
  /// </summary>
  void IView.BindViewModel(IViewModel viewModel) {
    this.BindViewModel((RecordTypeSelectorViewModel)viewModel);
  }

  private void WhenViewModelPropertyChanged(
    object? sender,
    PropertyChangedEventArgs e
  ) {
    var viewModel = sender as RecordTypeSelectorViewModel;
  }

  #region IWinView properties 

  double IWinView.ActualHeight => base.ActualHeight;

  double IWinView.ActualWidth => base.ActualWidth;

  double IWinView.Height {
    get => base.Height;
    set => base.Height = value;
  }

  System.Windows.HorizontalAlignment IWinView.HorizontalAlignment {
    get => base.HorizontalAlignment;
    set => base.HorizontalAlignment = value;
  }

  bool IWinView.IsFocused => base.IsFocused;

  bool IWinView.IsVisible => base.IsVisible;

  Thickness IWinView.Margin {
    get => base.Margin;
    set => base.Margin = value;
  }

  double IWinView.MaxHeight {
    get => base.MaxHeight;
    set => base.MaxHeight = value;
  }

  double IWinView.MaxWidth {
    get => base.MaxWidth;
    set => base.MaxWidth = value;
  }

  double IWinView.MinHeight {
    get => base.MinHeight;
    set => base.MinHeight = value;
  }

  double IWinView.MinWidth {
    get => base.MinWidth;
    set => base.MinWidth = value;
  }

  object? IWinView.Tag {
    get => base.Tag;
    set => base.Tag = value;
  }

  System.Windows.VerticalAlignment IWinView.VerticalAlignment {
    get => base.VerticalAlignment;
    set => base.VerticalAlignment = value;
  }

  System.Windows.Visibility IWinView.Visibility {
    get => base.Visibility;
    set => base.Visibility = value;
  }

  double IWinView.Width {
    get => base.Width;
    set => base.Width = value;
  }

  #endregion

  #region IWinView Events

  event DependencyPropertyChangedEventHandler IWinView.DataContextChanged {
    add => base.DataContextChanged += value;
    remove => base.DataContextChanged -= value;
  }

  event DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged {
    add => base.IsVisibleChanged += value;
    remove => base.IsVisibleChanged -= value;
  }

  event System.Windows.Input.MouseButtonEventHandler IWinView.MouseDown {
    add => base.MouseDown += value;
    remove => base.MouseDown -= value;
  }

  event System.Windows.Input.MouseButtonEventHandler IWinView.MouseUp {
    add => base.MouseUp += value;
    remove => base.MouseUp -= value;
  }

  #endregion
  bool IWinView.IsLoaded => base.IsLoaded;

  event RoutedEventHandler IWinView.Loaded {
    add => base.Loaded += value;
    remove => this.Loaded -= value;
  }
}
