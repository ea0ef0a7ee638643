/*
 * Hosts the georeferencing image screen as a WPF user control. Once loaded it takes keyboard
 * focus, sends the Escape and M keys to the view model and the image panel, and shows or hides an
 * info overlay with short fade and scale animations. The view model comes from a bound field or,
 * failing that, from the DataContext, read on the dispatcher thread when needed. The remaining
 * members expose the control's own layout properties and events through IWinView without changing
 * them.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.Wpf;
using Galsanex.ViewModel.Georeferencing;

namespace Galsanex.Wpf.Views.Georeferencing;

[AutoView(typeof(GeoreferenceImageViewModel))]
public partial class GeoreferenceImageView : UserControl, IWinView<GeoreferenceImageViewModel>
{
  private GeoreferenceImageViewModel? _boundViewModel;

  public GeoreferenceImageView()
  {
    InitializeComponent();
    // Focus is requested on Loaded rather than in the constructor, once the control is in the
    // visual tree, so that key presses reach the preview handler below.
    Loaded += OnLoaded;
    PreviewKeyDown += OnPreviewKeyDown;
  }

  private void OnLoaded(object sender, RoutedEventArgs e)
  {
    Focus();
  }

  private void OnPreviewKeyDown(object sender, KeyEventArgs e)
  {
    var vm = ViewModel;
    // Without a view model no keys are handled, so they pass on to other elements.
    if (vm is null) return;

    // Don't intercept key events when the user is typing in a text box
    if (e.OriginalSource is TextBox && e.Key != Key.Escape) return;

    switch (e.Key)
    {
      // Each Escape press does one thing: it closes the info overlay if it is open, and only
      // otherwise cancels the current pick. For example, with the overlay open and a pick pending,
      // the first press closes the overlay and the second cancels the pick.
      case Key.Escape:
        if (RmseInfoOverlay.Visibility == Visibility.Visible)
          CloseRmseInfo();
        else
          vm.CancelCurrentPick();
        // Marking the event handled stops it from tunnelling further, so the focused element does
        // not also act on the key.
        e.Handled = true;
        break;
      case Key.M:
        ImagePanel.ToggleMagnifier();
        e.Handled = true;
        break;
    }
  }

  private void OnRmseInfoOpen(object sender, RoutedEventArgs e)
  {
    RmseInfoOverlay.Visibility = Visibility.Visible;
    RmseInfoOverlay.BeginAnimation(OpacityProperty,
      new DoubleAnimation(0, 1, new Duration(TimeSpan.FromSeconds(0.15))));

    // Each open creates a fresh ScaleTransform. It starts the card at 96% size, centred by the
    // 0.5,0.5 origin, and grows it to full size with a slight BackEase overshoot. Both axes share
    // one animation, so the card scales evenly.
    var scale = new ScaleTransform(0.96, 0.96);
    RmseInfoCard.RenderTransformOrigin = new Point(0.5, 0.5);
    RmseInfoCard.RenderTransform = scale;
    var anim = new DoubleAnimation(0.96, 1, new Duration(TimeSpan.FromSeconds(0.18))) { EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.3 } };
    scale.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
    scale.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
  }

  private void OnRmseInfoClose(object sender, RoutedEventArgs e)
  {
    CloseRmseInfo();
  }

  private void OnRmseInfoBackdropClick(object sender, MouseButtonEventArgs e)
  {
    CloseRmseInfo();
  }

  private void CloseRmseInfo()
  {
    var fade = new DoubleAnimation(1, 0, new Duration(TimeSpan.FromSeconds(0.12)));
    // The overlay is collapsed only after the fade finishes, so it stays visible while fading out.
    // Its opacity ends at 0, and the next open animates it from 0 back to 1.
    fade.Completed += (_, _) => RmseInfoOverlay.Visibility = Visibility.Collapsed;
    RmseInfoOverlay.BeginAnimation(OpacityProperty, fade);
  }

  /// <summary>
  /// A bound view model takes precedence. Otherwise the DataContext is used, which gives null if it
  /// holds some other type.
  /// </summary>
  public GeoreferenceImageViewModel? ViewModel => _boundViewModel ?? SafeCastDataContext();

  IViewModel IView.ViewModel => ViewModel;

  private GeoreferenceImageViewModel? SafeCastDataContext()
  {
    // DataContext is a dependency property that must be read on the dispatcher thread, so calls
    // from other threads are marshalled synchronously with Invoke.
    if (Dispatcher.CheckAccess())
      return DataContext as GeoreferenceImageViewModel;
    return Dispatcher.Invoke(() => DataContext as GeoreferenceImageViewModel);
  }

  void IView.BindViewModel(IViewModel viewModel)
  {
    // The explicit cast throws InvalidCastException if it is given any other view model type.
    BindViewModel((GeoreferenceImageViewModel)viewModel);
  }

  private void WhenViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
  {
    if (sender is not GeoreferenceImageViewModel viewModel)
      return;
  }

  /// <summary>
  /// These IWinView members forward directly to the inherited FrameworkElement and UIElement
  /// properties and events, so using them through the interface is the same as using them on the
  /// control.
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
}
