/*
 * Keeps one Google Maps polygon in step with a screen geometry view model: its outline points, its
 * stroke and fill styling, and its visibility. Enable binds a view model and a polygon and asks
 * the owning collection to queue a rebuild. RebuildPolygon, given the current zoom, then
 * simplifies the geometry for that zoom and pushes the points onto the polygon on the main thread.
 * Style property changes restyle in place, while a geometry change clears the cached
 * simplification and queues another rebuild. Disable releases both bindings so Enable can be
 * called again with another pair.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.Gms.Maps.Model;
using LorroMex;
using GARRINIX.Geometry;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Views;
using Galsanex.Views.Map;
using Galsanex.ViewModel.Map;
using Xamarin.Essentials;
using Xamarin.Forms.Platform.Android;
using Math = System.Math;

namespace Galsanex.Droid.Map
{
    internal sealed class PolygonVisual : ScreenGeometryVisual
    {
        /// <summary>
        /// Simplification last applied to the points; RebuildPolygon compares against it to skip
        /// work, and it is cleared whenever the points must be reloaded.
        /// </summary>
        private PolySimplifyOptions _simplifyOptions;
        public PolygonCollection Collection { get; set; }

        public Polygon Polygon { get; private set; }
        public string PolygonId => Polygon?.Id;

        public void Disable()
        {
            DetachPolygon();
            DetachGeometry();
        }

        public void Enable(Polygon polygon, ScreenGeometryViewModel geometry)
        {
            // The geometry is attached first because AttachPolygon calls InvalidateVisual, which
            // needs the view model; in the other order the polygon would be set hidden and left
            // unstyled.
            AttachGeometry(geometry);
            AttachPolygon(polygon);

            Collection?.QueueRebuild(this);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // The polygon is only detached on the explicit-dispose path, not when disposing is
            // false.
            if (!disposing) 
                return;

            DetachPolygon();
        }

        protected override bool IsViewModelPropertyRelevantToVisual(string propertyName)
        {
            return base.IsViewModelPropertyRelevantToVisual(propertyName)
                   || propertyName == nameof(ScreenGeometryViewModel.Color)
                   || propertyName == nameof(ScreenGeometryViewModel.LineStyle)
                   || propertyName == nameof(ScreenGeometryViewModel.IsSelected)
                   || propertyName == nameof(ScreenGeometryViewModel.StrokeThickness)
                   || propertyName == nameof(ScreenGeometryViewModel.StyleData)
                   || propertyName == nameof(ScreenGeometryViewModel.Geometry);
        }

        protected override Task OnViewModelPropertyChange(string propertyName)
        {
            switch (propertyName)
            {
                case nameof(ScreenGeometryViewModel.Color):
                case nameof(ScreenGeometryViewModel.LineStyle):
                case nameof(ScreenGeometryViewModel.StyleData):
                case nameof(ScreenGeometryViewModel.IsSelected):
                case nameof(ScreenGeometryViewModel.StrokeThickness):
                    UpdatePolygon();
                    break;
                case nameof(ScreenGeometryViewModel.Geometry):
                    // Clearing the cache means a rebuild at an unchanged zoom no longer matches a
                    // non-null result and reloads the new points.
                    _simplifyOptions = null;
                    Collection.QueueRebuild(this);
                    break;
            }

            return base.OnViewModelPropertyChange(propertyName);
        }

        protected override void InvalidateVisual()
        {
            if (Polygon == null)
                return;
            // Shown only when both this visual and the view model report visible.
            Polygon.Visible = IsVisible && GeometryViewModel?.IsVisible == true;
            UpdatePolygon();
        }

        internal async Task RebuildPolygon(double zoom)
        {
            var geom = GeometryViewModel;
            if (geom == null)
                return;

            var options = PolySimplify.GetSimplifyOptions(geom, zoom);
            // Unchanged options mean the current points already fit this zoom, so nothing is
            // recomputed.
            if (options == _simplifyOptions)
                return;
            _simplifyOptions = options;
            await UpdatePoints().ConfigureAwait(false);
        }

        private void AttachPolygon(Polygon polygon)
        {
            // Reattaching the same polygon does nothing, keeping its points and cached options.
            if (polygon == Polygon)
                return;

            DetachPolygon();

            Polygon = polygon ?? throw new System.ArgumentNullException(nameof(polygon));
            InvalidateVisual();
        }

        private void DetachPolygon()
        {
            if (Polygon == null)
                return;
            // Point objects are disposed and the list emptied before the reference is dropped;
            // clearing the options makes the next attached polygon get its points rebuilt.
            Polygon.Points?.ForEach(p => p.Dispose());
            Polygon.Points?.Clear();
            Polygon = null;
            _simplifyOptions = null;
        }

        private async Task UpdatePoints()
        {
            if (Polygon == null)
                return;
            var geom = GeometryViewModel;
            if (geom == null)
                return;
            var points = new List<LatLng>();
            // Points are computed on the calling thread; only the swap below runs on the main
            // thread.
            geom.FillPolygonPoints(points, _simplifyOptions);
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // The polygon is read again on the main thread because it may have been detached
                // while the points were built; in that case the new points are discarded.
                var polygon = Polygon;
                if (polygon == null)
                {
                    points.Clear();
                    return;
                }

                var existingPoints = Polygon.Points;
                polygon.Points = points;
                existingPoints?.Clear();
            }).ConfigureAwait(false);
        }

        private void UpdatePolygon()
        {
            if (Polygon == null)
                return;
            var geom = GeometryViewModel;
            if (geom == null)
                return;

            // Stroke width never drops below the shared minimum of 2 dip.
            Polygon.StrokeWidth = Math.Max(PolylineVisual.MinimumStrokeWidth, (float) geom.GetStrokeThickness());
            var isSelected = geom.IsSelected;
            var strokeColor = geom.GetStrokeColor();
            var fillColor = geom.GetFillColor();
            // The outline is always drawn fully opaque, whatever alpha the stroke color has.
            Polygon.StrokeColor = ColorExtensions.FullyOpaque(strokeColor).ToAndroid();

            // An unselected dashed, dotted or dash-dot outline gets its pattern and the plain fill
            // color, then returns. A solid style or any selected polygon falls through; a selected
            // dashed polygon, for example, gets the selected dash pattern and a fully opaque fill
            // instead of its dash style.
            switch (geom.LineStyle)
            {
                case StrokeStyle.Dashed:
                    if (!isSelected)
                    {
                        Polygon.StrokePattern = PolylineVisual.DashedLineStyle;
                        Polygon.FillColor = fillColor.ToAndroid();
                        return;
                    }
                    break;

                case StrokeStyle.Dotted:
                    if (!isSelected)
                    {
                        Polygon.StrokePattern = PolylineVisual.DottedLineStyle;
                        Polygon.FillColor = fillColor.ToAndroid();
                        return;
                    }
                    break;

                case StrokeStyle.DashedDot:
                    if (!isSelected)
                    {
                        Polygon.StrokePattern = PolylineVisual.DotDashLineStyle;
                        Polygon.FillColor = fillColor.ToAndroid();
                        return;
                    }
                    break;
            }
           
            Polygon.FillColor = (isSelected ? ColorExtensions.FullyOpaque(fillColor) : fillColor).ToAndroid();
            Polygon.StrokePattern = isSelected ? PolylineVisual.SelectedStrokePattern : null;
        }
    }
}
