/*
 * Binds a map element that implements IScreenGeometryView to the ScreenGeometryViewModel held in
 * its DataContext. It forwards the view model's property and geometry changes back to the element.
 * It opens a context menu when the view model asks for one and starts a click when a press and a
 * release both land on the element. Each DataContext change swaps the view model, moving the event
 * subscriptions from the old one to the new one. The measuring members compare the element's
 * position with the map. They cache the element's viewport bounds until the map centre, map size,
 * zoom or element size changes.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using MapControl;
using Galsanex.ViewModel.Map;

namespace Galsanex.Wpf.Views.MapViews
{
    /// <summary>
    /// Use the <see cref="IScreenGeometryView"/> interface on your user control.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class ScreenGeometryViewHelper<T>
        where T : FrameworkElement, IScreenGeometryView
    {
        public ScreenGeometryViewHelper(T parent)
        {
            // The element is stored before any handler is attached, because every handler reaches
            // the element through This.
            This = parent;
            This.DataContextChanged += OnDataContextChanged;

            // event handled even if this is left mouse down and already set to handle
            This.PreviewMouseDown += OnPreviewMouseDown;
            This.PreviewTouchDown += OnPreviewTouchDown;
            This.PreviewMouseUp += OnPreviewMouseUp;
            This.PreviewTouchUp += OnPreviewTouchUp;
        }

        public SmartMap Map => This.MapView.Map;
        public T This { get; }


        public ScreenGeometryViewModel ViewModel
        {
            get => _viewModel;
            private set
            {
                // Comparing references stops the same view model from being subscribed twice when
                // the DataContext is set to it again.
                if (value == _viewModel) return;

                // The old view model is unhooked first, so it stops calling into this element once
                // it is replaced.
                if (_viewModel != null)
                {
                    _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
                    _viewModel.ShowMenuRequested -= OnShowContextMenuRequest;
                }

                _viewModel = value;

                if (value != null)
                {
                    value.PropertyChanged += OnViewModelPropertyChanged;
                    value.ShowMenuRequested += OnShowContextMenuRequest;
                }

                // The element is told about the new view model after the subscriptions are made.
                // Any existing geometry is then pushed at once, so the element draws without
                // waiting for a Geometry change.
                This.OnViewModelChanged();

                if (ViewModel?.Geometry != null)
                {
                    This.OnGeometryChanged(ViewModel.Geometry);
                }
            }
        }

        internal ViewportPosition LastEvaluatedViewportPosition { get; private set; }

        protected virtual void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A DataContext of any other type gives null, which detaches the current view model.
            ViewModel = This.DataContext as ScreenGeometryViewModel;
        }

        #region Context menu requests
        private void OnShowContextMenuRequest(object sender, HandledEventArgs e)
        {
            System.Mvvm.Current.BeginInvokeOnUI(() =>
            {
                // The menu is built once and kept on the element's ContextMenu, so later requests
                // reuse it. If the factory returns null, nothing opens and the next request tries
                // to build it again.
                var menu = This.ContextMenu ??= ScreenGeometryViewHelper.CreateContextMenu(ViewModel);

                if (menu != null)
                {
                    menu.IsOpen = true;
                    // Closed is subscribed on every open and removed again in OnContextMenuClosed,
                    // so handlers do not pile up.
                    menu.Closed += OnContextMenuClosed;

                    // touching the map should hide the menu
                    This.MapView.PreviewTouchDown += OnMapTouchDown;
                }
            });
        }
        private void OnMapTouchDown(object sender, TouchEventArgs e)
        {
            // Closing the menu here raises Closed, which removes both temporary handlers.
            if (This.ContextMenu != null) This.ContextMenu.IsOpen = false;
        }
        private void OnContextMenuClosed(object sender, RoutedEventArgs e)
        {
            if (This.ContextMenu != null) This.ContextMenu.Closed -= OnContextMenuClosed;
            This.MapView.PreviewTouchDown -= OnMapTouchDown;
        }
        #endregion
        #region Event handlers

        protected virtual void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            This.OnViewModelPropertyChanged(sender, e);

            if (e.PropertyName == nameof(ScreenGeometryViewModel.Geometry))
            {
                OnGeometryChanged(ViewModel.Geometry);
            }

            if (e.PropertyName == nameof(ScreenGeometryViewModel.IsDisposed))
            {
                // The view model is dropped only when IsDisposed has become true, which also
                // unhooks its events.
                if (ViewModel?.IsDisposed ?? false)
                {
                    ViewModel = null;
                }
            }
        }

        private void OnGeometryChanged(GARRINIX.Geometry.IGeometry viewModelGeometry)
        {
            This.OnGeometryChanged(viewModelGeometry);
        }


        private void OnPreviewTouchDown(object sender, TouchEventArgs e)
        {
            _isMouseDown = true;
        }
        private void OnPreviewTouchUp(object sender, TouchEventArgs e)
        {
            _isMouseDown = false;
        }
        private void OnPreviewMouseDown(object sender, MouseEventArgs e)
        {
            _isMouseDown = true;
        }

        private async void OnPreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // The flag is read and then cleared, so one press can start at most one click.
            var wasMouseDown = _isMouseDown;
            _isMouseDown = false;

            // Position is relative to the element. With ActualWidth 40, X from just above -1 up to
            // just below 45 passes: the check allows 5 px of slack on the right and bottom edges.
            var point = e.GetPosition(This);

            // exclude mouse up while scrolling away outside app, and verify mouse down pressed in this object
            if (point.X > -1 && point.Y > -1 &&
                point.X < This.ActualWidth + 5 && point.Y < This.ActualHeight + 5 &&
                wasMouseDown)
            {
                // The click is awaited with ConfigureAwait(false), so nothing after it needs the
                // UI thread.
                await ScreenGeometryViewHelper.PerformClick(This, e).ConfigureAwait(false);
            }
        }
        #endregion
        #region Calculation / measuring

        /// <summary>
        /// Cached result of GetCurrentBounds. It is valid only while the current position equals
        /// LastEvaluatedViewportPosition.
        /// </summary>
        private Rect? _currentBounds;
        private bool _isMouseDown;
        private ScreenGeometryViewModel _viewModel;

        public bool IsOnScreen(Size arrangeBounds)
        {
            return IsOnScreen(GetViewBounds(arrangeBounds));
        }

        public bool IsOnScreen(Rect viewRect)
        {
            var mapBounds = new Rect(new Point(), Map.RenderSize);
            // The element counts as on screen if its top-left or its bottom-right corner lies
            // inside the map's render area.
            return mapBounds.Contains(viewRect.TopLeft) || mapBounds.Contains(viewRect.BottomRight);
        }

        public Rect GetViewBounds(Size arrangeBounds)
        {
            // If the panel has no view position for the element, the bounds come from the map
            // instead of the arrange size.
            var location = MapPanel.GetViewPosition(This);
            var rect = location == null
                ? Map.CalculateViewportBounds(This)
                : new Rect(location.Value, arrangeBounds);

            return rect;
        }

        internal Rect GetCurrentBounds()
        {
            ViewportPosition position = GetCurrentViewportPosition();

            // The cache is reused only when centre, map size, zoom and element size all match the
            // last evaluation.
            if (_currentBounds != null && position == LastEvaluatedViewportPosition)
            {
                return _currentBounds.Value;
            }

            _currentBounds = Map.CalculateViewportBounds(This);
            LastEvaluatedViewportPosition = position;

            return _currentBounds.Value;
        }

        public ViewportPosition GetCurrentViewportPosition()
        {
            return new ViewportPosition(Map.Center, Map.RenderSize, Map.ZoomLevel, This.RenderSize);
        }


        #endregion
    }
}
