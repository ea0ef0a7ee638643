/*
 * Rubber-band selection on the map. A press starts a dashed rectangle and captures the mouse. Each
 * move redraws the rectangle's corners between the press point and the pointer. The release
 * converts both screen corners into a map-space rectangle, and the view model selects or deselects
 * within it. Calls are expected in the order OnDown, OnMove, OnUp, and the polygon is created once
 * and reused across drags. The right button draws the box in pink and other buttons in gray. On
 * release, the left button selects and any other button deselects.
 */
using GARRINIX.Geometry; using Galsanex.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Galsanex.ViewModel.Map;
using Galsanex.ViewModel.Map.GeometrySelectionTools;

namespace Galsanex.Wpf.Views;

internal class MultiSelectDragBehavior
{
    private Polygon _selectBox = default;
    private bool _dragStarted = false;

    public MultiSelectDragBehavior(MapView mapView)
    {
        this.MapView = mapView;
    }

    public MapView MapView { get; }
    public Point DownPoint { get; private set; }
    public MouseButton Button { get; private set; }
    public SmartMap Map => this.MapView.Map;

    public void OnDown(Point downPoint, MouseButton button)
    {
        this.Button = button;

        this.DownPoint = downPoint;
        this.Map.CaptureMouse();
        this._dragStarted = true;

        this.Map.Cursor = Cursors.Cross;

        // The polygon is created on the first press only; later drags reuse it and just restyle
        // it. Z-index 1400 keeps it above map children with lower indexes.
        this._selectBox ??= new Polygon { StrokeThickness = 2, StrokeDashArray = new DoubleCollection(new[] { 4d, 4d }) };
        Panel.SetZIndex(_selectBox, 1400);

        if (button == MouseButton.Right)
        {
            if (this.MapView.ViewModel?.BaseMapLayerSource?.IsDarkBackground == true)
            {
                _selectBox.Stroke = Brushes.LightPink;
                _selectBox.Fill = new SolidColorBrush(Color.FromArgb(90, 255, 182, 193));
            }
            else
            {
                _selectBox.Stroke = Brushes.HotPink;
                _selectBox.Fill = new SolidColorBrush(Color.FromArgb(90, 255, 182, 193));
            }
        }
        else
        {
            if (this.MapView.ViewModel?.BaseMapLayerSource?.IsDarkBackground == true)
            {
                _selectBox.Stroke = Brushes.Azure;
                _selectBox.Fill = new SolidColorBrush(Color.FromArgb(90, 166, 166, 166));
            }
            else
            {
                _selectBox.Stroke = Brushes.SlateGray;
                _selectBox.Fill = new SolidColorBrush(Color.FromArgb(90, 166, 166, 166));
            }

            // Holding Shift or Ctrl at press time gives a finer 1-1 dash. Other presses reset it
            // to 4-4, because the polygon is reused.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) || Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                _selectBox.StrokeDashArray = new DoubleCollection(new[] { 1d, 1d });
            }
            else
            {
                _selectBox.StrokeDashArray = new DoubleCollection(new[] { 4d, 4d });
            }
        }

        // The parent check avoids adding the reused polygon twice if an earlier release never
        // removed it.
        if (_selectBox.Parent == null)
        {
            this.Map.Children.Add(_selectBox);
        }
        Canvas.SetLeft(_selectBox, downPoint.X);
        Canvas.SetTop(_selectBox, downPoint.Y);

        // The shape stays a zero-size two-point shape at the press point until the first move.
        _selectBox.Points = new PointCollection([this.DownPoint, this.DownPoint]);
    }

    public bool OnMove(Point movePoint)
    {
        // Moves that come before any press are ignored and report false.
        if (_selectBox == null)
        {
            return false;
        }

        var delta = this.DownPoint - movePoint;
        // The corners run from the press point, to pointer X at press Y, to the pointer, to press
        // X at pointer Y. This keeps the box axis-aligned whichever way the drag goes.
        _selectBox.Points = new PointCollection(
            [
                this.DownPoint,
                new Point(movePoint.X, this.DownPoint.Y),
                new Point(movePoint.X, movePoint.Y),
                new Point(this.DownPoint.X, movePoint.Y)
            ]);

        return true;
    }

    public bool OnUp(Point upPoint, ModifierKeys modifierKeys, MouseButton mouseButton)
    {
        // A release counts only while the cross cursor set by the press is still in place.
        // Otherwise false tells the caller the release was not handled here.
        if (!_dragStarted || !ReferenceEquals(this.Map.Cursor, Cursors.Cross))
        {
            return false;
        }

        this.Map.ReleaseMouseCapture();
        this.Map.Cursor = null;
        this.Map.Children.Remove(_selectBox);

        if (this.MapView?.ViewModel != null)
        {
            var mouseDown = this.Map.ViewToLocation(this.DownPoint);
            var mouseUp = this.Map.ViewToLocation(upPoint);

            // Min and max normalise the corners. For example, a press at lon 10, lat 50 and a
            // release at lon 8, lat 52 give min (8, 50) and max (10, 52).
            var xMin = Math.Min(mouseDown.Longitude, mouseUp.Longitude);
            var yMin = Math.Min(mouseDown.Latitude, mouseUp.Latitude);
            var xMax = Math.Max(mouseDown.Longitude, mouseUp.Longitude);
            var yMax = Math.Max(mouseDown.Latitude, mouseUp.Latitude);

            var wgs84MapMin = new Point2D(xMin, yMin);
            var wgs84MapMax = new Point2D(xMax, yMax);

            // Without a projector, the WGS84 corners are used directly as map coordinates.
            var mapMin = this.MapView.Projector?.FromWgs84(wgs84MapMin) ?? wgs84MapMin;
            var mapMax = this.MapView.Projector?.FromWgs84(wgs84MapMax) ?? wgs84MapMax;

            var multiSelectionTool = new MapRectangleGeometrySelection(mapMin, mapMax);

            // The release button decides the action: left selects within the rectangle, and
            // anything else deselects within it.
            if (mouseButton != MouseButton.Left)
            {
                this.MapView.ViewModel.DeselectWithin(multiSelectionTool);
            }
            else
            {
                this.MapView.ViewModel.SelectWithin(multiSelectionTool, true);
            }
        }

        // Returns true even when there is no view model, since the drag itself was handled.
        return true;
    }
}
