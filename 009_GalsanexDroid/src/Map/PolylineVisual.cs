/*
 * Keeps one Google Maps polyline in step with a screen geometry view model, and holds the stroke
 * patterns and minimum width that the polygon visual reuses. Enable binds a view model and a
 * polyline and asks the owning collection to queue a rebuild. RebuildPolyline then simplifies the
 * geometry for the given zoom and swaps the new points in on the main thread. Style property
 * changes restyle the line in place, a geometry change drops the cached simplification and queues
 * a rebuild, and Disable releases both bindings so the visual can be enabled again.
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
    internal sealed class PolylineVisual : ScreenGeometryVisual
    {
        /// <summary>
        /// Pattern lengths are given in dip and converted to pixels once, when the type is first
        /// used. Dashed is 5 on and 5 off, dash-dot is a 4 dash, a 2 gap, a dot and a 2 gap, dotted
        /// is a dot and a 4 gap, and selected is 6 on and 2 off. Each list is one shared instance
        /// assigned directly to every line and polygon that uses it, so changing its contents would
        /// affect all of them.
        /// </summary>
        internal static readonly List<PatternItem> DashedLineStyle = new() { new Dash((float) DipHelper.ToPixels(5)), new Gap((float) DipHelper.ToPixels(5)) };
        internal static readonly List<PatternItem> DotDashLineStyle = new() { new Dash((float) DipHelper.ToPixels(4)), new Gap((float) DipHelper.ToPixels(2)), new Dot(), new Gap((float) DipHelper.ToPixels(2)) };
        internal static readonly List<PatternItem> DottedLineStyle = new() { new Dot(), new Gap((float) DipHelper.ToPixels(4)) };
        /// <summary>
        /// Lower bound for both polyline width and polygon stroke width, so a thinner thickness
        /// from the view model still draws at 2 dip.
        /// </summary>
        internal static readonly float MinimumStrokeWidth = (float) DipHelper.ToPixels(2);
        internal static readonly List<PatternItem> SelectedStrokePattern = new() { new Dash((float) DipHelper.ToPixels(6)), new Gap((float) DipHelper.ToPixels(2)) };
        /// <summary>
        /// Options behind the points now on the line; a rebuild whose zoom yields equal options
        /// skips the point reload.
        /// </summary>
        private PolySimplifyOptions _simplifyOptions;
        public PolylineCollection Collection { get; set; }

        public Polyline Polyline { get; private set; }
        public string PolylineId => Polyline?.Id;

        public void Disable()
        {
            DetachPolyline();
            DetachGeometry();
        }

        public void Enable(Polyline polyline, ScreenGeometryViewModel geometry)
        {
            // Geometry comes first so that InvalidateVisual, run inside AttachPolyline, has a view
            // model to style from.
            AttachGeometry(geometry);
            AttachPolyline(polyline);
            Collection?.QueueRebuild(this);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // Only an explicit dispose detaches the polyline; when disposing is false it is left
            // alone.
            if (!disposing) 
                return;

            DetachPolyline();
        }

        protected override bool IsViewModelPropertyRelevantToVisual(string propertyName)
        {
            return base.IsViewModelPropertyRelevantToVisual(propertyName)
                ||  propertyName == nameof(ScreenGeometryViewModel.Color)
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
                    UpdatePolyline();
                    break;
                case nameof(ScreenGeometryViewModel.Geometry):
                    // Dropping the cached options lets a rebuild at the same zoom load the changed
                    // geometry.
                    _simplifyOptions = null;
                    Collection.QueueRebuild(this);
                    break;
            }

            return base.OnViewModelPropertyChange(propertyName);
        }

        protected override void InvalidateVisual()
        {
            if (Polyline == null)
                return;
            // Only this visual's own visibility is applied here; the view model's IsVisible is not
            // read, unlike the polygon visual.
            Polyline.Visible = IsVisible;
            UpdatePolyline();
        }

        internal async Task RebuildPolyline(double zoom)
        {
            var geom = GeometryViewModel;
            if (geom == null)
                return;

            var options = PolySimplify.GetSimplifyOptions(geom, zoom);
            // Equal options mean the points already match this zoom.
            if (options == _simplifyOptions)
                return;
            _simplifyOptions = options;
            await UpdatePoints().ConfigureAwait(false);
        }

        private void AttachPolyline(Polyline polyline)
        {
            // Attaching the line that is already held does nothing, so its points stay.
            if (polyline == Polyline)
                return;

            DetachPolyline();

            Polyline = polyline ?? throw new System.ArgumentNullException(nameof(polyline));
            InvalidateVisual();
        }

        private void DetachPolyline()
        {
            if (Polyline == null)
                return;
            // Disposes and clears the old points before dropping the reference, and resets the
            // options so a later attach rebuilds from scratch.
            Polyline.Points?.ForEach(p => p.Dispose());
            Polyline.Points?.Clear();
            Polyline = null;
            _simplifyOptions = null;
        }

        private async Task UpdatePoints()
        {
            if (Polyline == null)
                return;
            var geom = GeometryViewModel;
            if (geom == null)
                return;
            var points = new List<LatLng>();
            // The simplified point list is built on the calling thread; only the assignment is
            // marshalled to the main thread.
            geom.FillPolylinePoints(points, _simplifyOptions);
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // Re-read on the main thread because the line can be detached while points are
                // built; a missing line means the new points are discarded.
                var polyline = Polyline;
                if (polyline == null)
                {
                    points.Clear();
                    return;
                }
                var existingPoints = Polyline.Points;
                polyline.Points = points;
                existingPoints?.Clear();
            }).ConfigureAwait(false);
        }

        private void UpdatePolyline()
        {
            if (Polyline == null)
                return;
            // Width is the view model's stroke thickness, raised to at least the minimum stroke
            // width.
            Polyline.Width = Math.Max(MinimumStrokeWidth, (float) GeometryViewModel.GetStrokeThickness());
            var isSelected = GeometryViewModel.IsSelected;
            var color = GeometryViewModel.GetStrokeColor();

            // Unselected patterned lines get their pattern and a fully opaque color, then return.
            // Everything else falls through: a solid unselected line keeps the color's alpha and
            // has no pattern, while a selected line of any style is drawn opaque with the selected
            // dash pattern.
            switch (GeometryViewModel.LineStyle)
            {
                case StrokeStyle.Dashed:
                    if (!isSelected)
                    {
                        Polyline.Pattern = DashedLineStyle;
                        Polyline.Color = color.FullyOpaque().ToAndroid();
                        return;
                    }

                    break;

                case StrokeStyle.Dotted:
                    if (!isSelected)
                    {
                        Polyline.Pattern = DottedLineStyle;
                        Polyline.Color = color.FullyOpaque().ToAndroid();
                        return;
                    }

                    break;

                case StrokeStyle.DashedDot:
                    if (!isSelected)
                    {
                        Polyline.Pattern = DotDashLineStyle;
                        Polyline.Color = color.FullyOpaque().ToAndroid();
                        return;
                    }

                    break;
            }

            Polyline.Color = (isSelected ? color.FullyOpaque() : color)
                .ToAndroid();
            Polyline.Pattern = isSelected ? SelectedStrokePattern : null;
        }
    }
}
