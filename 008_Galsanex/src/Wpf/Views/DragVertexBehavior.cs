/*
 * Drags one editable map vertex with the mouse. BeginDrag captures the mouse on the vertex's point
 * element and hooks move and up handlers. Each move shifts the element by a render translation and
 * pushes the matching coordinate to the active geometry. Completion writes the final coordinate
 * into the feature's captured points. Screen positions become map locations, then projector
 * coordinates when a projector exists. The drag stays live only while MapView.VertexDragBehavior
 * refers to this instance.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using GARRINIX.Geometry; using Galsanex.Data;
using MapControl;
using Microsoft.Extensions.Logging;
using Galsanex.ViewModel.Map;
using Galsanex.Wpf.Views.MapViews;
using Point = System.Windows.Point;

namespace Galsanex.Wpf.Views;

internal class DragVertexBehavior(
   ActiveEditableVertexViewModel viewModel,
   MapViews.PointScreenGeometry pointView,
   MapView mapView)
{
   /// <summary>
   /// Mouse position relative to MapView when capture succeeded; each move measures its offset from
   /// here.
   /// </summary>
   private Point _startDragPosition = new Point();

   /// <summary>
   /// Index fixed at construction, used when the view model's own Index has become negative.
   /// </summary>
   public int Index { get; } = viewModel.Index;

   public ActiveEditableVertexViewModel ViewModel { get; } = viewModel;

   public MapViews.PointScreenGeometry PointView { get; } = pointView;

   public MapView MapView { get; } = mapView;

   public bool BeginDrag()
   {
      (Mouse.Captured as MapControl.Map)?.ReleaseMouseCapture();

      // A disabled element cannot capture the mouse, so it is enabled first.
      if (!PointView.IsEnabled)
      {
         PointView.SetValue(UIElement.IsEnabledProperty, true);
      }

      var dragBegan = false;
      // Handlers are attached only when capture succeeds; on failure nothing is hooked and false
      // is returned.
      if (PointView.CaptureMouse())
      {
         dragBegan = true;
         _startDragPosition = Mouse.GetPosition(MapView);
         PointView.MouseMove += OnElementOnMouseMove;
         PointView.PreviewMouseUp += OnElementOnMouseUp;
         ViewModel.IsSelected = true;
      }

      return dragBegan;
   }

   private void OnElementOnMouseUp(object sender, MouseButtonEventArgs args)
   {
      args.Handled = true;
      CompleteDrag();
   }

   private void CompleteDrag()
   {
      if (PointView.RenderTransform is TranslateTransform translateTransform)
      {
         Location nextLocation = GetDragLocation(translateTransform);

         // Resetting the translation removes the drag offset from the element after the location
         // has been read.
         translateTransform.X = 0;
         translateTransform.Y = 0;

         Point2D wgs84Point = new Point2D(nextLocation.Longitude, nextLocation.Latitude);
         Point2D proj = MapView.Projector?.FromWgs84(wgs84Point) ?? wgs84Point;

         int useIndex = ViewModel.Index >= 0 ? ViewModel.Index : Index;

         // Missing or out-of-range captured points leave the feature unchanged and log an error.
         if (ViewModel.ActiveMapFeature.CapturedPoints?.Count > useIndex && useIndex >= 0)
         {
            ViewModel.ActiveMapFeature.ReplaceCapturedPoint(useIndex, proj);
         }
         else
         {
            App.Logger.LogError("Failed to move vertex to new point after drag");
         }
      }

      PointView.MouseMove -= OnElementOnMouseMove;
      PointView.PreviewMouseUp -= OnElementOnMouseUp;

      // The map's active drag is cleared only if it still points to this instance.
      if (ReferenceEquals(MapView.VertexDragBehavior, this))
      {
         MapView.VertexDragBehavior = null;
      }

      if (PointView.IsMouseCaptured)
      {
         PointView.ReleaseMouseCapture();
      }
   }

   private Location GetDragLocation(TranslateTransform translateTransform)
   {
      Location pointLocation = PointView.Point.ToLocation(MapView.Projector);
      Point? pointPosition = MapPanel.GetViewPosition(PointView) ?? MapView.Map.LocationToView(pointLocation);
      if (!pointPosition.HasValue)
      {
         return pointLocation;
      }

      // The element's view position plus its translation gives the dragged screen point.
      Point nextPosition = new Point(pointPosition.Value.X + translateTransform.X, pointPosition.Value.Y + translateTransform.Y);
      Location nextLocation = MapView.Map.ViewToLocation(nextPosition);

      return nextLocation;
   }

   private void OnElementOnMouseMove(object sender, MouseEventArgs args)
   {
      // Another drag replaced this one, so detach and ignore the event.
      if (!ReferenceEquals(MapView.VertexDragBehavior, this))
      {
         PointView.PreviewMouseUp -= OnElementOnMouseUp;
         PointView.MouseMove -= OnElementOnMouseMove;
         return;
      }

      // The button was released without a mouse-up reaching the element, so the drag finishes
      // here.
      if (args.LeftButton == MouseButtonState.Released)
      {
         CompleteDrag();
         return;
      }

      var position = args.GetPosition(MapView);
      // For example, start (100,50) and now (112,45) give offset (12,-5), applied as the
      // translation below.
      var offset = position - _startDragPosition;

      if (PointView.RenderTransform is not TranslateTransform translateTransform)
      {
         PointView.RenderTransformOrigin = new Point(0.5, 0.5);
         PointView.RenderTransform = translateTransform = new();
      }

      translateTransform.X = offset.X;
      translateTransform.Y = offset.Y;

      args.Handled = true;

      Location dragLocation = GetDragLocation(translateTransform);

      Point2D wgs84Point = new Point2D(dragLocation.Longitude, dragLocation.Latitude);
      Point2D proj = MapView.Projector?.FromWgs84(wgs84Point) ?? wgs84Point;

      // The preview target is the selected vertex, or else the last captured point geometry; with
      // neither, nothing is updated.
      ActiveEditableVertexViewModel geometry = ViewModel.ActiveMapFeature.SelectedVertex ?? ViewModel.ActiveMapFeature.CapturedPointGeometries.LastOrDefault(_ => true);

      if (geometry is null)
      {
         return;
      }

      ActiveEditableVertexViewModel.UpdateActiveGeometryToDragPoint(geometry, proj, Index);
   }
}
