/*
 * A WPF map view that keeps the map zoomed and turned to follow navigation while the view model's
 * IsNavigating flag is set. Each DataContext change moves the subscriptions to the new view
 * model's property changes and to its locator's position events. Both kinds of event queue
 * InvalidateNavigation on the UI thread. That method zooms to the extent again when the distance
 * away changes and turns the map to the heading unless north-up is on. Any manipulation of the map
 * by the user stops navigating, and StartNavigating resumes it; the IWinView members pass through
 * to the control's own members.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using GARRINIX.Geometry; using Galsanex.Data;
using GARRINIX.Positioning;
using DorneBex.Gis.Units;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.Wpf;
using MapControl;
using MapControl.Caching;
using Microsoft.Extensions.Logging;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Map;

namespace Galsanex.Wpf.Views;

[AutoView(typeof(NavigateViewModel))]
public partial class NavigateView : UserControl, IView<NavigateViewModel>, IWinView<NavigateViewModel>
{
    private readonly HorizontalErrorView _targetErrorView;
    private Nullable<GeoDistance> _lastDistanceZoom;
    private FrameworkElement _overlayBorder;
    private NavigateViewModel _viewModel;
    private Button _northUpButton;
    private NavigateViewModel _boundViewModel;

    public NavigateView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        // The zoom ceiling is raised to 26 both here and through MaxZoomLevelProperty below.
        MapView.Map.ForcedMaxZoomLevel = 26d;
        MapView.UserManipulatedMap += OnUserMapManipulation;
        MapView.PaddingRatio = new Size(0.25, 0.55);
        MapView.DisableTargetZoomLevels = true;
        // Target and current zoom both start at 16, so the first frame is drawn at the final zoom.
        MapView.Map.TargetZoomLevel = MapView.Map.ZoomLevel = 16;

        MapView.Map.SetValue(MapBase.MaxZoomLevelProperty, 26d);

        // Green-outlined, translucent ellipse bound later to the target location; inserting it at
        // index 1 draws it above the first map child and below the later ones.
        _targetErrorView = new HorizontalErrorView
        {
            EllipsePath =
            {
                Stroke = new SolidColorBrush(Color.FromRgb(139, 195, 74)),
                Fill = new SolidColorBrush(Color.FromArgb(100, 241, 248, 233)),
                StrokeThickness = 4
            }
        };
        MapView.HorizontalAccuracyEllipse.EllipsePath.StrokeThickness = 4;
        MapView.Map.Children.Insert(1, _targetErrorView);
        // The north arrow stays in the tree but is invisible and ignores hits.
        MapView.NorthArrow.Opacity = 0;
        MapView.NorthArrow.IsHitTestVisible = false;
        MapView.MeasureRulerButton.Visibility = Visibility.Collapsed;
        MapView.MeasureToolDropDown.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// With no view model the getter reports true; the setter needs a view model to be present.
    /// </summary>
    private bool Navigating
    {
        get => _viewModel?.IsNavigating ?? true;
        set => _viewModel.IsNavigating = value;
    }

    private bool IsNorthUp
    {
        get => _viewModel?.IsNorthUp ?? false;
        set => _viewModel.IsNorthUp = value;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        InvalidateViewModel();
    }

    /// <summary>
    /// Handlers come off the old view model first so it stops calling into this view; if the new
    /// DataContext is not a NavigateViewModel, _viewModel becomes null and nothing is attached.
    /// </summary>
    private void InvalidateViewModel()
    {
        if (_viewModel != null)
        {
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _viewModel.Map.GeoLocator.PositionChanged -= OnPositionChanged;
        }

        if ((_viewModel = DataContext as NavigateViewModel) == null)
        {
            return;
        }

        if (_overlayBorder != null)
        {
            _overlayBorder.DataContext = _viewModel;
        }
        else if (MapView.OverlayContent is FrameworkElement element)
        {
            element.DataContext = _viewModel;
        }

        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        _targetErrorView.DataContext = _viewModel.TargetLocation;
        _viewModel.Map.GeoLocator.PositionChanged += OnPositionChanged;
        // With a known location, navigation starts at once instead of waiting for the next
        // position event.
        if (_viewModel.Map.CurrentLocation != null)
        {
            StartNavigating();
        }
    }

    private void OnPositionChanged(object sender, GnssPositionReceivedEventArgs e)
    {
        if (!Navigating)
        {
            return;
        }

        // Position events may arrive off the UI thread, so the map work is queued onto it.
        System.Mvvm.Current.BeginInvokeOnUI(InvalidateNavigation);
    }

    private void InvalidateNavigation()
    {
        // A view that has been loaded (north-up button captured) but is now hidden and detached
        // drops its handlers and stops; a later DataContext change attaches them again.
        if (!IsVisible && _northUpButton != null && Parent == null && _viewModel != null)
        {
            App.Logger.LogDebug("Navigation view is no longer visible for {Title}", _viewModel.Title);
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _viewModel.Map.GeoLocator.PositionChanged -= OnPositionChanged;
            return;
        }

        if (!Navigating)
        {
            return;
        }

        if (_viewModel?.NavigateGeometry == null)
        {
            return;
        }

        var distance = _viewModel.NavigateGeometry.GetDistanceAway();
        // Zoom only follows changes above half a metre, and a null distance counts as 0: a last
        // zoom at 120.0 m and a distance of 120.3 m gives 0.3, so no zoom, while 120.6 m zooms.
        if (Math.Abs((distance?.Meters ?? 0) - (_lastDistanceZoom?.Meters ?? 0)) > 0.5)
        {
            _lastDistanceZoom = distance;
            MapView.ZoomToExtent(IsNorthUp);
        }

        if (!IsNorthUp)
        {
            var normalizedInverseHeading = GetNormalizedInverseHeading();
            // The 0.001 tolerance skips tiny changes; the north-up button turns by the same angle
            // as the map.
            if (Math.Abs(normalizedInverseHeading - MapView.Map.TargetHeading) > 0.001)
            {
                MapView.Map.TargetHeading = normalizedInverseHeading;
                if (_northUpButton?.RenderTransform is RotateTransform rotateTransform)
                {
                    rotateTransform.Angle = normalizedInverseHeading;
                }
            }
        }
    }

    /// <summary>
    /// Negates the heading so the map turns against the direction of travel, then wraps it into
    /// 0–360: heading 90 gives -90, then (-90 % 360 + 360) % 360 = 270; heading 400 gives -400,
    /// then (-40 + 360) % 360 = 320; heading -30 gives 30 directly.
    /// </summary>
    private double GetNormalizedInverseHeading()
    {
        // Heading sent is a 360 degree unit of measurement
        var currentHeading = -_viewModel.CurrentHeading;
        if (currentHeading is >= 0 and <= 360)
        {
            return currentHeading;
        }

        currentHeading = (currentHeading % 360 + 360) % 360;

        return currentHeading;
    }

    private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Plays a system sound only when ShowArrived turns true.
        if (e.PropertyName == "ShowArrived" && _viewModel.ShowArrived)
        {
            SystemSounds.Exclamation.Play();
        }

        // Only these three properties change the zoom or rotation, so only they queue a recompute.
        if (e.PropertyName == "NavigateGeometry" ||
            e.PropertyName == "CurrentHeading" ||
            e.PropertyName == "IsNavigating")
        {
            System.Mvvm.Current.BeginInvokeOnUI(InvalidateNavigation);
        }
    }

    private void StartNavigating()
    {
        // The analytics event is sent only when resuming from a stopped state; its values are null
        // strings when there is no view model.
        if (!Navigating)
        {
            AnalyticsWrapper.TrackEvent("Resume Navigate", new Dictionary<string, string>()
            {
                {"GPS Connected", _viewModel?.Map.GeoLocator.IsListening.ToString()},
                {"North Up", IsNorthUp.ToString()},
                {"Arrived", _viewModel?.ShowArrived.ToString()},
                {"HasArrived", _viewModel?.HasArrived.ToString()}
            });
            Navigating = true;
        }

        if (_viewModel?.Map?.CurrentLocation != null)
        {
            // Recomputes at once rather than waiting for the next position or property event.
            InvalidateNavigation();
        }

        // Sets back what StopNavigating cleared.
        MapView.DisableTargetZoomLevels = true;
    }

    private void OnUserMapManipulation(object sender, EventArgs e)
    {
        // Clearing the last zoom distance makes the first update after resuming zoom again
        // whenever the distance away is above 0.5 m.
        _lastDistanceZoom = null;
        StopNavigating();
    }

    private void StopNavigating()
    {
        Navigating = false;
        MapView.DisableTargetZoomLevels = false;
    }

    private void OnNorthUpButtonLoad(object sender, RoutedEventArgs e)
    {
        // The captured button serves both as the rotation target and as a sign, in
        // InvalidateNavigation, that the view has loaded.
        _northUpButton = (Button)sender;
    }

    private void OnOverlayBorderLoaded(object sender, RoutedEventArgs e)
    {
        _overlayBorder = sender as FrameworkElement;
        if (_overlayBorder != null)
        {
            // The overlay may load after the view model is known; later DataContext changes update
            // it in InvalidateViewModel.
            _overlayBorder.DataContext = _viewModel;
        }
    }

    /// <summary>
    /// Prefers the bound view model and otherwise reads DataContext.
    /// </summary>
    public NavigateViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();

    IViewModel IView.ViewModel => ViewModel;

    private NavigateViewModel SafeCastDataContext()
    {
        if (Dispatcher.CheckAccess())
        {
            return DataContext as NavigateViewModel;
        }

        // DataContext is read on the dispatcher thread, and Invoke blocks the caller until that
        // read completes.
        return Dispatcher.Invoke(() => DataContext as NavigateViewModel);
    }

    void IView.BindViewModel(IViewModel viewModel)
    {
        // The explicit cast throws InvalidCastException for any other view model type.
        BindViewModel((NavigateViewModel)viewModel);
    }

    private void WhenViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        var model = sender as NavigateViewModel;
    }

    /// <summary>
    /// The IWinView members from here on pass straight through to the UserControl's own properties
    /// and events.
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

    event System.Windows.Input.MouseButtonEventHandler IWinView.MouseDown
    {
        add => MouseDown += value;
        remove => MouseDown -= value;
    }

    event System.Windows.Input.MouseButtonEventHandler IWinView.MouseUp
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
