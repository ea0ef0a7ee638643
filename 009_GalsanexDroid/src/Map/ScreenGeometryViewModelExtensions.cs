/*
 * Converts screen geometry view models into Google Maps drawing options and point lists. The fill
 * methods pick the vertex sequence by geometry type and pass it through SimplifyInto. SimplifyInto
 * drops NaN coordinates, optionally simplifies, and writes LatLng values into the caller's list. A
 * geometry of any other type leaves the list untouched. The option builders take stroke colour,
 * stroke width and fill colour from the view model and make the shapes clickable.
 */
using System.Collections.Generic;
using System.Linq;
using Android.Gms.Maps.Model;
using GARRINIX.Geometry;
using Galsanex.Droid.Renderers;
using Galsanex.ViewModel.Map;
using Galsanex.Views;
using Galsanex.Views.Map;
using Xamarin.Forms.Platform.Android;

namespace Galsanex.Droid.Map
{
  internal static class ScreenGeometryViewModelExtensions
  {
    public static void FillPolygonPoints(this ScreenGeometryViewModel geometry,
      IList<LatLng> points, PolySimplifyOptions? options = null)
    {
      switch (geometry.Geometry)
      {
        case Polygon2D polygon2D:
          // Only the first ring is copied; further rings are not filled.
          SimplifyInto(polygon2D.Rings[0], points, options);
          break;
        case Polygon3D polygon3D:
          SimplifyInto(polygon3D.Rings[0], points, options);
          break;
      }
    }

    public static void FillPolylinePoints(this ScreenGeometryViewModel geometry,
      IList<LatLng> points, PolySimplifyOptions? options = null)
    {
      switch (geometry.Geometry)
      {
        case Line2D line2D:
          SimplifyInto(line2D.Points, points, options);
          break;
        case Line3D line3D:
          SimplifyInto(line3D.Points, points, options);
          break;
        case Polyline2D polyline2D:
          SimplifyInto(polyline2D.Points, points, options);
          break;
        case Polyline3D polyline3D:
          SimplifyInto(polyline3D.Points, points, options);
          break;
      }
    }

    public static MarkerOptions GetLabelMarkerOptions(this ScreenGeometryViewModel geometry)
    {
      return new MarkerOptions().SetPosition(geometry.GetLabelPoint().ToLatLng());
    }

    public static PolygonOptions GetPolygonOptions(this ScreenGeometryViewModel geometry)
    {
      return new PolygonOptions()
        .InvokeStrokeColor(geometry.GetStrokeColor().ToAndroid())
        .InvokeStrokeWidth((float)geometry.GetStrokeThickness())
        .InvokeFillColor(geometry.GetFillColor().ToAndroid())
        .Clickable(true);
    }

    public static PolylineOptions GetPolylineOptions(this ScreenGeometryViewModel geometry)
    {
      return new PolylineOptions()
        .InvokeColor(geometry.GetStrokeColor().ToAndroid())
        .InvokeWidth((float)geometry.GetStrokeThickness())
        .Clickable(true);
    }

    /// <summary>
    /// Reuses the caller's list: existing LatLng objects are disposed and removed before the new
    /// points are written.
    /// </summary>
    private static void SimplifyInto(IEnumerable<Point2D> points, IList<LatLng> destination,
      PolySimplifyOptions? options = null)
    {
      foreach (LatLng point in destination)
      {
        point.Dispose();
      }

      destination.Clear();

      // With no options, or with PolySimplifyOptions.None, every non-NaN point is copied
      // unchanged.
      if (options == null || options == PolySimplifyOptions.None)
      {
        // A point is dropped when either of its coordinates is NaN.
        foreach (Point2D point in points.Where(p => !double.IsNaN(p.X) && !double.IsNaN(p.Y)))
        {
          destination.Add(point.ToLatLng());
        }

        return;
      }

      (int _, List<Point2D> simplifiedPoints) =
        PolySimplify.Simplify(points.Where(p => !double.IsNaN(p.X) && !double.IsNaN(p.Y)), options);
      // Only the point list from Simplify is used; its first result is discarded.
      foreach (Point2D point in simplifiedPoints)
      {
        destination.Add(point.ToLatLng());
      }
    }
  }
}
