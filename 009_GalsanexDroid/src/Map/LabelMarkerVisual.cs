using System;
using System.Threading.Tasks;
using Android.Content;
using Android.Gms.Maps.Model;
using GARRINIX.Geometry;
using Galsanex.Views;
using Galsanex.Views.Map;
using Galsanex.ViewModel.Map;
using Galsanex.Droid.Renderers;
using Xamarin.Forms;
using Galsanex.Storage.Model.MetaData;

namespace Galsanex.Droid.Map
{
    /// <summary>
    /// Draws a geometry's text label as a separate marker and positions it by anchor, so the label
    /// sits beside the geometry's own marker and not on top of it.
    /// </summary>
    internal sealed class LabelMarkerVisual : MarkerVisual
    {
        private const int LabelPadding = 4;
        private readonly Context _context;
        private MapMarkerOptions _currentLabelOptions;

        public LabelMarkerVisual(Context context, MarkerOptions markerOptions) : base(markerOptions)
        {
            _context = context;
        }

        private MapMarkerState MarkerState => GeometryViewModel.GetMarkerState();

        public static void ConfigureMarker(MarkerOptions markerOptions, ScreenGeometryViewModel geometry)
        {
            // The marker starts hidden with an empty icon; the real label bitmap is loaded later
            // through Glide once it is visible.
            markerOptions.SetIcon(BitmapDescriptorFactory.FromBitmap(MarkerBitmapGenerator.EmptyBitmap));
            markerOptions.SetPosition(geometry.GetPosition().ToLatLng());
            markerOptions.Visible(false);
            // A z-index of 900 keeps labels above the tile overlays, which start at 200.
            markerOptions.InvokeZIndex(900);
            var offsets = GetOffsets(geometry, geometry.GetMarkerState());
            markerOptions.SetRotation(offsets.rotation);
            markerOptions.Anchor(offsets.anchorX, offsets.anchorY);
        }

        internal static (float anchorX, float anchorY, float rotation) GetOffsets(ScreenGeometryViewModel geometry, MapMarkerState markerState)
        {
            // assume no normalization needed, meaning the labelMarkerOptions are the same
            // as the markerOptions and that what we're actually drawing will match
            // So going right to GetLabelMapMarkerOptions works because the label (if geometry)
            // will be the same as the actual marker when updated.
            var labelMarkerOptions = geometry.GetLabelMapMarkerOptions(markerState, AppTheme.Unspecified);
            var labelDimensions = MarkerBitmapGenerator.GetDimensions(labelMarkerOptions);
            float anchorX, anchorY = 0;
            float rotation = 0;

            // A label drawn along its own geometry is anchored at its left edge and vertical
            // middle.
            if (geometry.HasLabelGeometry)
            {
                anchorX = 0;
                anchorY = 0.5f;
            }
            else
            {
                // This is how much smaller the custom-drawn label (if geometry) is than the actual marker.
                // as a percentage. It will be the same aspect ratio.
                var markerOptions = geometry.GetMapMarkerOptions(markerState, AppTheme.Unspecified);
                // Only point geometries that are not themselves label view models have a marker
                // icon to step around; otherwise its size and anchor count as zero.
                var typicalMarker = geometry.GeometryType.IsPoint() && !geometry.IsLabelViewModel;
                var typicalDimensions = typicalMarker
                    ? MarkerBitmapGenerator.GetDimensions(markerOptions)
                    : (0, 0);
                var typicalAnchor = typicalMarker
                    ? MarkerBitmapGenerator.GetAnchor(markerOptions)
                    : (0, 0);

                // Figure out how much margin we want in px in the image.
                // this is the precentage of the contentDimensions we'll take up with padding.
                // to add/subtract from the calculated anchor in unit-space (0,0 - 1,1)
                anchorY = 0.5f;
                // The fixed 4 px padding as a share of the label size; for a label 100 px wide it
                // is 0.04.
                var paddingXAsRatioOfContent = LabelPadding / (float) labelDimensions.width;
                var paddingYAsRatioOfContent = LabelPadding / (float) labelDimensions.height;

                // Calculate the default percentage, which will be how much smaller the custom-drawn label (if geometry) is
                // than the actual marker, plus the margin defined above. It is in unit-space (0,0 - 1,1)
                // we will push the label from its default position to the anchor of the marker if we have no label offset.
                var xSpaceBetweenLabelAndMarkerAsRatio =
                    (typicalDimensions.width - typicalDimensions.width * typicalAnchor.anchorX) /
                    labelDimensions.width + paddingXAsRatioOfContent;
                var ySpaceBetweenLabelAndMarkerAsRatio =
                    (typicalDimensions.height - typicalDimensions.height * typicalAnchor.anchorY) /
                    labelDimensions.height + paddingYAsRatioOfContent;

                // attempt to align the label edge with the marker edge. In-otherwords,
                // if the height of the label is half the height of the marker it will
                // naturally be centered. If it's larger, it will match the alignment.

                // get the pixel offset (but as a percentage of the content width) to help figure out
                // where we want the anchor to be (when no label offset is present)
                var defaultOffsetPixelOffsetX = geometry.LabelOffset?.OffsetX ?? 0;
                var defaultOffsetPixelOffsetY = geometry.LabelOffset?.OffsetY ?? 0;
                var defaultOffsetPixelOffsetXAsPercentage = defaultOffsetPixelOffsetX / (float) labelDimensions.width;
                var defaultOffsetPixelOffsetYAsPercentage = defaultOffsetPixelOffsetY / (float) labelDimensions.height;

                // Any non-zero horizontal offset is used in place of the default push.
                if (defaultOffsetPixelOffsetXAsPercentage > 0 || defaultOffsetPixelOffsetXAsPercentage < 0)
                {
                    var defaultOffsetPixelOffsetXValue = geometry.LabelOffset?.OffsetX ?? 0;
                    // normally the anchor would be the ratio subtracted from 1 (100%)
                    // flowing left-to-right in positive space. We're going right-to-left
                    // so use -1 to indidicate negative space and pass the ratio in as
                    // negative.
                    var defaultOffsetPixelOffsetXAsPercentageInverted =
                        -(float) (defaultOffsetPixelOffsetXValue / (float) labelDimensions.width);
                    // Figure out if the percentage falls past where the default offset-push would have
                    var maxMarkerSpaceOccupiedX =
                        defaultOffsetPixelOffsetXAsPercentageInverted < 0 ? xSpaceBetweenLabelAndMarkerAsRatio : xSpaceBetweenLabelAndMarkerAsRatio + 1;
                    // intentionally compare absolute values (signs normally different)
                    var outOfMarker = Math.Abs(defaultOffsetPixelOffsetX) > Math.Abs(defaultOffsetPixelOffsetY);
                    if (outOfMarker && Math.Abs(defaultOffsetPixelOffsetXAsPercentageInverted) < maxMarkerSpaceOccupiedX)
                    {
                        defaultOffsetPixelOffsetXAsPercentageInverted = defaultOffsetPixelOffsetXAsPercentageInverted < 0
                            ? -maxMarkerSpaceOccupiedX
                            : maxMarkerSpaceOccupiedX;
                    }
                    
                    anchorX = defaultOffsetPixelOffsetXAsPercentageInverted;
                }
                else
                {
                    // if there is no manual offset we will do a default offset to help push it away
                    // from the marker icon
                    anchorX = -xSpaceBetweenLabelAndMarkerAsRatio;
                }
                // follow similar pattern as the X axis above
                if (defaultOffsetPixelOffsetYAsPercentage > 0 || defaultOffsetPixelOffsetYAsPercentage < 0)
                {
                    var defaultOffsetPixelOffsetYValue = geometry.LabelOffset?.OffsetY ?? 0;
                    // The vertical offset is measured from the middle anchor of 0.5, so an offset
                    // of half the label height moves the anchor to 0 or 1.
                    var defaultOffsetPixelOffsetYAsPercentageInverted = anchorY -
                        (float) (defaultOffsetPixelOffsetYValue / (float) labelDimensions.height);

                    var maxMarkerSpaceOccupiedY =
                        defaultOffsetPixelOffsetYAsPercentageInverted < 0 ? ySpaceBetweenLabelAndMarkerAsRatio : ySpaceBetweenLabelAndMarkerAsRatio + 1;
                    var outOfMarker = Math.Abs(defaultOffsetPixelOffsetY) > Math.Abs(defaultOffsetPixelOffsetX);
                    if (outOfMarker && Math.Abs(defaultOffsetPixelOffsetYAsPercentageInverted) < maxMarkerSpaceOccupiedY)
                    {
                        defaultOffsetPixelOffsetYAsPercentageInverted = defaultOffsetPixelOffsetYAsPercentageInverted < 0
                            ? -maxMarkerSpaceOccupiedY
                            : maxMarkerSpaceOccupiedY;
                    }
                    anchorY = defaultOffsetPixelOffsetYAsPercentageInverted;
                }
                else
                {
                    // With no vertical offset the label's middle follows the marker's centre; a 40
                    // px marker anchored at the bottom beside a 20 px label adds 40 × 0.5 / 20 =
                    // 1.
                    var typicalAnchorYAsRatio = typicalDimensions.height * (typicalAnchor.anchorY - 0.5f)
                                                / labelDimensions.height;
                    anchorY += typicalAnchorYAsRatio;
                }
            }

            var labelOffsetRotation = geometry.LabelOffset?.Rotation;
            if (labelOffsetRotation != null)
                rotation = (float) geometry.LabelOffset.Rotation.Value;

            return (anchorX, anchorY, rotation);
        }

        protected override bool IsViewModelPropertyRelevantToVisual(string propertyName)
        {
            return base.IsViewModelPropertyRelevantToVisual(propertyName)
                   || propertyName == nameof(GeometryViewModel.IsLabelVisible)
                   || propertyName == nameof(GeometryViewModel.LabelOffset)
                   || propertyName == nameof(GeometryViewModel.Label);
        }

        protected override void OnGeometryViewModelChanged(ScreenGeometryViewModel geometry)
        {
            _currentLabelOptions = null;
            base.OnGeometryViewModelChanged(geometry);
            UpdateLabelOffsets();
            UpdateLabelIcon();
        }

        protected override async Task OnViewModelPropertyChange(string propertyName)
        {
            switch (propertyName)
            {
                case nameof(GeometryViewModel.IsLabelVisible):
                case nameof(GeometryViewModel.IsVisible):
                    UpdateVisibility();
                    // A label that was hidden when the view model changed has no icon yet, so it
                    // is loaded when it first becomes visible.
                    if (IsVisible && _currentLabelOptions == null)
                        UpdateLabelIcon();
                    return;

                case nameof(GeometryViewModel.LabelOffset):
                case nameof(GeometryViewModel.HasLabelGeometry):
                case nameof(GeometryViewModel.Position):
                    UpdateLabelOffsets();
                    // These change only where the label sits, not its bitmap, so the icon is left
                    // as is.
                    InvalidateMarkerPosition(GeometryViewModel);
                    break;
                //These properties all potentially affect the label's dimensions/content
                case nameof(ScreenGeometryViewModel.StyleData):
                case nameof(ScreenGeometryViewModel.Label):
                case nameof(ScreenGeometryViewModel.IsSelected):
                    UpdateLabelOffsets();
                    UpdateLabelIcon();
                    break;
            }

            await base.OnViewModelPropertyChange(propertyName);
        }

        protected override void OnMarkerChanged(Marker marker)
        {
            // A new marker has none of the loaded icon, so the cached options are reset to force
            // the next load.
            _currentLabelOptions = null;

            base.OnMarkerChanged(marker);

            UpdateLabelOffsets();
        }

        internal override bool IsVisible => base.IsVisible && GeometryViewModel?.IsLabelVisible == true;

        protected override void UpdateMarker()
        {
            UpdateLabelOffsets();
            UpdateLabelIcon();
        }

        protected override void InvalidateVisual()
        {
            base.InvalidateVisual();

            UpdateLabelIcon();
            UpdateVisibility();
        }

        private void UpdateLabelIcon()
        {
            if (Marker == null || GeometryViewModel == null)
                return;
            if (!IsVisible)
                return;

            var builtOptions = GeometryViewModel.GetLabelMapMarkerOptions(MarkerState, Theme);
            // The bitmap is loaded through Glide only when the built options differ from the ones
            // last loaded, so unrelated updates do not reload it.
            if (_currentLabelOptions == builtOptions)
                return;
            _currentLabelOptions = builtOptions;

            Marker.LoadWithGlide(builtOptions, _context);
        }

        private void UpdateLabelOffsets()
        {
            if (Marker == null || GeometryViewModel == null)
                return;

            var offsets = GetOffsets(GeometryViewModel, MarkerState);
            Marker.SetAnchor(offsets.anchorX, offsets.anchorY);
            Marker.Rotation = offsets.rotation;
        }
    }
}
