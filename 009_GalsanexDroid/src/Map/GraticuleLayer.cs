/*
 * Draws a latitude/longitude grid over the map, using straight polylines for the grid lines and
 * flat text markers that label each intersection with its latitude and longitude. Each update
 * builds a GraticuleCalculator from MapBoundsCalculator.FullBounds and MapScaleCalculator.Scale,
 * so both must hold the current camera's values when this layer's camera callbacks run. Polylines
 * and markers are pooled in _polylines and _labelMarkers and reused by index on each update.
 * Entries left over from a denser grid are hidden rather than removed. While the camera moves,
 * only the lines are redrawn and the labels stay hidden. Labels are rebuilt when the camera goes
 * idle or when visibility or theme changes.
 */
using System;
using System.Collections.Generic;

using Android.Content;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Gms.Maps.Utils.Collections;

using Galsanex.Views.Map;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace Galsanex.Droid.Map
{
    sealed class GraticuleLayer : IDisposable, IAppThemeAware, ICameraAware
    {
        /// <summary>
        /// Line width before DipHelper.ToPixels conversion. Padding, in the same units, is the gap
        /// between an intersection and the start of its labels.
        /// </summary>
        const float GraticuleLineThickness = 2;
        const double Padding = 2;

        /// <summary>
        /// Translucent black, used for every theme other than AppTheme.Light. The translucent white
        /// below is used only for AppTheme.Light.
        /// </summary>
        static readonly int DarkContrastGraticuleLineColor =
            (int)Color.FromHex("#99000000").ToAndroid();

        static readonly int LightContrastGraticuleLineColor =
            (int)Color.FromHex("#99FFFFFF").ToAndroid();

        readonly Context _context;
        readonly MarkerManager.Collection _labelCollection;
        /// <summary>
        /// Pool of label markers, two per intersection: the latitude text, then the longitude text.
        /// Index order is stable across updates, so markers can be reused in place.
        /// </summary>
        readonly List<Marker> _labelMarkers = new List<Marker>();
        readonly PolylineManager.Collection _lineCollection;
        readonly MapBoundsCalculator _mapBoundsCalculator;
        readonly MapScaleCalculator _mapScaleCalculator;
        /// <summary>
        /// Pool of grid-line polylines: latitude lines first, then longitude lines, reused in that
        /// index order.
        /// </summary>
        readonly List<Polyline> _polylines = new List<Polyline>();

        bool _isVisible;
        AppTheme _theme;

        public GraticuleLayer(
            Context context,
            PolylineManager polylineManager,
            MarkerManager markerManager,
            MapScaleCalculator mapScaleCalculator,
            MapBoundsCalculator mapBoundsCalculator)
        {
            _context = context;
            _mapScaleCalculator = mapScaleCalculator;
            _mapBoundsCalculator = mapBoundsCalculator;
            _lineCollection = polylineManager.NewCollection();
            _labelCollection = markerManager.NewCollection();

            // One shared handler receives taps on both labels and lines, so the grid does not
            // react to clicks.
            var clickHandler = new GraticuleClickHandler();
            _labelCollection.SetOnMarkerClickListener(clickHandler);
            _lineCollection.SetOnPolylineClickListener(clickHandler);
        }

        public bool IsVisible
        {
            get { return _isVisible; }
            // Redraws even when the value is unchanged, unlike Theme, which returns early on an
            // equal value.
            set
            {
                _isVisible = value;
                UpdateGraticuleLines();
                UpdateGraticuleLabels();
            }
        }

        public AppTheme Theme
        {
            get { return _theme; }
            set
            {
                if (_theme == value) return;

                _theme = value;
                UpdateGraticuleLabels();
                UpdateGraticuleLines();
            }
        }

        #region ICameraAware Members

        /// <summary>
        /// Labels stay hidden for the whole camera movement and are rebuilt only in OnCameraIdle.
        /// Lines are recomputed on every change so they keep following the map.
        /// </summary>
        public void OnCameraChange(CameraPosition cameraPosition)
        {
            _labelCollection.HideAll();
            UpdateGraticuleLines();
        }

        public void OnCameraIdle()
        {
            UpdateGraticuleLines();
            UpdateGraticuleLabels();
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Listeners are detached first. Then every line and label in this layer's two collections
        /// is removed.
        /// </summary>
        public void Dispose()
        {
            _lineCollection.SetOnPolylineClickListener(null);
            _labelCollection.SetOnMarkerClickListener(null);
            _lineCollection.Clear();
            _labelCollection.Clear();
        }

        #endregion

        /// <summary>
        /// Picks the finest unit the spacing needs. Spacing under one arcminute (1/60°) shows
        /// seconds, under one degree shows minutes, and anything else shows whole degrees. For
        /// example, 15/3600° gets the seconds form and 0.5° the minutes form. string.Format ignores
        /// the extra arguments that GetLabelText passes to the shorter forms.
        /// </summary>
        static string GetLabelFormat(double lineDistance)
        {
            if (lineDistance < (1.0 / 60.0))
            {
                return "{0} {1}°{2:00}'{3:00}\"";
            }

            if (lineDistance < 1.0)
            {
                return "{0} {1}°{2:00}'";
            }

            return "{0} {1}°";
        }

        /// <summary>
        /// hemispheres holds the letter for positive values, then the one for negative values.
        /// Values less than 1e-8 below zero count as zero, so the equator and prime meridian get
        /// the positive letter. Rounding to whole seconds before splitting also absorbs
        /// floating-point error in the stepped grid values. For example, 12.5083333 becomes 45030
        /// seconds, shown as N 12°30'30" with the seconds format.
        /// </summary>
        static string GetLabelText(double value, string format, string hemispheres)
        {
            char hemisphere = hemispheres[0];

            if (value < -0.00000001)
            {
                value = -value;
                hemisphere = hemispheres[1];
            }

            var seconds = (int)Math.Round(value * 3600);

            return string.Format(format, hemisphere, seconds / 3600, (seconds / 60) % 60, seconds % 60);
        }

        void UpdateGraticuleLabels()
        {
            // When the layer is hidden or no bounds exist yet, each pooled marker is hidden, its
            // pending Glide load is cancelled and its icon is reset to the empty bitmap. The
            // markers stay in the pool for reuse.
            if (!IsVisible || _mapBoundsCalculator.FullBounds == null)
            {
                foreach (Marker marker in _labelMarkers)
                {
                    marker.Visible = false;
                    marker.CancelGlide();
                    marker.SetIcon(BitmapDescriptorFactory.FromBitmap(MarkerBitmapGenerator.EmptyBitmap));
                }

                return;
            }

            Galsanex.ViewModel.Map.GeographicBoundingBox bounds = _mapBoundsCalculator.FullBounds;
            // The calculator needs a non-null Scale; its constructor throws ArgumentNullException
            // otherwise.
            var calculator = new GraticuleCalculator(bounds, _mapScaleCalculator.Scale);
            string labelFormat = GetLabelFormat(calculator.LineDistance);

            var markerIndex = 0;

            // Returns the pooled marker at index, creating and appending one when the pool is
            // shorter. Indexes are requested in increasing order from 0, so a new marker always
            // lands at exactly that index.
            Marker GetOrAddLabelMarker(int index, LatLng latLng)
            {
                if (_labelMarkers.Count <= index)
                {
                    // New label markers are flat and share z-index 300 with the grid lines.
                    var options = new MarkerOptions()
                        .InvokeZIndex(300)
                        .Flat(true)
                        .SetPosition(latLng);

                    var marker = _labelCollection.AddMarker(options);

                    _labelMarkers.Add(marker);

                    return marker;
                }
                else
                {
                    var marker = _labelMarkers[index];
                    marker.Position = latLng;
                    marker.Visible = true;
                    marker.SetIcon(BitmapDescriptorFactory.FromBitmap(MarkerBitmapGenerator.EmptyBitmap));

                    return marker;
                }
            }

            // Each intersection uses two consecutive markers: the latitude label above the point
            // and the longitude label below it.
            foreach (LatLng latLng in calculator.GetPositions())
            {
                Marker labelMarker = GetOrAddLabelMarker(markerIndex++, latLng);

                string latitudeText = GetLabelText(latLng.Latitude, labelFormat, "NS");
                var latitudeMarkerOptions = new GraticuleLabelMapMarkerOptions(
                    latitudeText,
                    AppThemeHelper.GetThemeTextColor(Theme),
                    MapMarkerState.Standard,
                    Theme);

                (int labelWidth, int _) = MarkerBitmapGenerator.GetDimensions(latitudeMarkerOptions);
                // A negative horizontal anchor shifts the image right of the point by that
                // fraction of its width. For example, if Padding converts to 4 pixels and the
                // label is 80 pixels wide, the anchor is -0.05 and the text starts 4 pixels right
                // of the intersection. A vertical anchor of 1 puts the label's bottom edge on the
                // point.
                var latitudeLabelHorizontalPadding = (float)-(DipHelper.ToPixels(Padding) / labelWidth);

                labelMarker.SetAnchor(latitudeLabelHorizontalPadding, 1);
                labelMarker.LoadWithGlide(latitudeMarkerOptions, _context);

                labelMarker = GetOrAddLabelMarker(markerIndex++, latLng);

                string longitudeText = GetLabelText(latLng.Longitude, labelFormat, "EW");
                var longitudeMarkerOptions = new GraticuleLabelMapMarkerOptions(
                    longitudeText,
                    AppThemeHelper.GetThemeTextColor(Theme),
                    MapMarkerState.Standard,
                    Theme);

                (int longitudeLabelWidth, int _) = MarkerBitmapGenerator.GetDimensions(longitudeMarkerOptions);
                var longitudeLabelHorizontalPadding = (float)-(DipHelper.ToPixels(Padding) / longitudeLabelWidth);

                // A vertical anchor of 0 puts this label's top edge on the point, so it sits just
                // below the latitude label.
                labelMarker.SetAnchor(longitudeLabelHorizontalPadding, 0);
                labelMarker.LoadWithGlide(longitudeMarkerOptions, _context);
            }

            // Markers beyond this update's count are hidden but kept in the pool for later
            // updates.
            while (markerIndex < _labelMarkers.Count)
            {
                _labelMarkers[markerIndex].Visible = false;
                markerIndex++;
            }
        }

        void UpdateGraticuleLines()
        {
            // If the layer is hidden or there are no bounds yet, every line in the collection is
            // hidden and the pool is left as it is.
            if (!IsVisible || _mapBoundsCalculator.FullBounds == null)
            {
                _lineCollection.HideAll();
                return;
            }

            Galsanex.ViewModel.Map.GeographicBoundingBox bounds = _mapBoundsCalculator.FullBounds;
            var calculator = new GraticuleCalculator(bounds, _mapScaleCalculator.Scale);

            var lineIndex = 0;

            Polyline GetOrAddPolyline(int index)
            {
                if (_polylines.Count <= index)
                {
                    // The colour follows the current theme; pooled polylines are recoloured when
                    // reused.
                    int lineColor = Theme == AppTheme.Light ?
                        LightContrastGraticuleLineColor :
                        DarkContrastGraticuleLineColor;

                    // Width goes through DipHelper.ToPixels. The lines use square end caps and
                    // z-index 300, the same z-index as the label markers.
                    var options = new PolylineOptions()
                        .InvokeColor(lineColor)
                        .InvokeWidth((float)DipHelper.ToPixels(GraticuleLineThickness))
                        .InvokeEndCap(new SquareCap())
                        .InvokeZIndex(300);

                    Polyline polyline = _lineCollection.AddPolyline(options);
                    _polylines.Add(polyline);

                    return polyline;
                }
                else
                {
                    Polyline polyline = _polylines[index];
                    polyline.Color = Theme == AppTheme.Light ?
                        LightContrastGraticuleLineColor :
                        DarkContrastGraticuleLineColor;
                    polyline.Visible = true;

                    return polyline;
                }
            }

            // Latitude lines run across the full bounds from West to East, and their indexes come
            // before those of the longitude lines.
            foreach (double latitude in calculator.GetLatitudes())
            {
                Polyline polyline = GetOrAddPolyline(lineIndex++);

                polyline.Points = new List<LatLng>
                {
                    new LatLng(latitude, bounds.West),
                    new LatLng(latitude, bounds.East)
                };

                polyline.Visible = true;
            }

            // Longitude lines run from South to North and continue the same index counter, so the
            // pool order is stable.
            foreach (double longitude in calculator.GetLongitudes())
            {
                Polyline polyline = GetOrAddPolyline(lineIndex++);

                polyline.Points = new List<LatLng>
                {
                    new LatLng(bounds.South, longitude),
                    new LatLng(bounds.North, longitude)
                };

                polyline.Visible = true;
            }

            // Pooled polylines beyond this update's line count are hidden, not removed.
            while (lineIndex < _polylines.Count)
            {
                _polylines[lineIndex].Visible = false;
                lineIndex++;
            }
        }

        /// <summary>
        /// Turns a bounding box and a map scale into evenly spaced grid values. It chooses a
        /// spacing from a fixed series, snaps the start down to that spacing and counts the steps
        /// across the box.
        /// </summary>
        sealed class GraticuleCalculator
        {
            /// <summary>
            /// Minimum gap between lines. GetLineDistance divides it by MapScale.DipsPerDegree to
            /// get a length in degrees.
            /// </summary>
            const double MinimumLineDistance = 200;

            readonly double _latitudeStart;
            readonly double _longitudeStart;
            readonly MapScale _mapScale;
            readonly int _totalLatitudes;
            readonly int _totalLongitudes;

            public GraticuleCalculator(ViewModel.Map.GeographicBoundingBox boundingBox, MapScale mapScale)
            {
                _mapScale = mapScale ?? throw new ArgumentNullException(nameof(mapScale));

                LineDistance = GetLineDistance();
                // Snaps the south edge down to a multiple of the spacing and clamps it to ±90. For
                // example, South 12.3 with spacing 5 gives 10. The west edge is snapped the same
                // way and clamped to ±180.
                _latitudeStart = Math.Min(Math.Max(Math.Floor(boundingBox.South / LineDistance) * LineDistance, -90), 90);
                _longitudeStart = Math.Min(Math.Max(Math.Floor(boundingBox.West / LineDistance) * LineDistance, -180), 180);

                _totalLongitudes = CalculateNumberOfLongitudes(boundingBox);
                _totalLatitudes = CalculateNumberOfLatitudes(boundingBox);
            }

            public double LineDistance { get; }

            /// <summary>
            /// Adds step and wraps once past 90 by subtracting 180. StepLongitude does the same
            /// past 180 by subtracting 360.
            /// </summary>
            static double StepLatitude(double latitude, double step)
            {
                var nextLatitude = latitude + step;

                if (nextLatitude > 90)
                {
                    return nextLatitude - 180;
                }

                return nextLatitude;
            }

            static double StepLongitude(double latitude, double step)
            {
                var nextLongitude = latitude + step;

                if (nextLongitude > 180)
                {
                    return nextLongitude - 360;
                }

                return nextLongitude;
            }

            /// <summary>
            /// Yields _totalLatitudes + 1 values from the snapped start. For example, South 12.3,
            /// North 27.1 and spacing 5 give 3 steps and lines at 10, 15, 20 and 25.
            /// </summary>
            public IEnumerable<double> GetLatitudes()
            {
                for (var latitudeCount = 0; latitudeCount <= _totalLatitudes; latitudeCount++)
                {
                    double latitude = StepLatitude(_latitudeStart, (latitudeCount * LineDistance));
                    yield return latitude;
                }
            }

            public IEnumerable<double> GetLongitudes()
            {
                for (var longitudeCount = 0; longitudeCount <= _totalLongitudes; longitudeCount++)
                {
                    double longitude = StepLongitude(_longitudeStart, (longitudeCount * LineDistance));
                    yield return longitude;
                }
            }

            /// <summary>
            /// Yields each intersection, latitude by latitude, and skips any value outside ±90 or
            /// ±180. That is up to (_totalLatitudes + 1) × (_totalLongitudes + 1) positions, and
            /// each one gets two label markers.
            /// </summary>
            public IEnumerable<LatLng> GetPositions()
            {
                for (var latitudeCount = 0; latitudeCount <= _totalLatitudes; latitudeCount++)
                {
                    double latitude = StepLatitude(_latitudeStart, (latitudeCount * LineDistance));
                    if (latitude < -90 || latitude > 90) continue;

                    for (var longitudeCount = 0; longitudeCount <= _totalLongitudes; longitudeCount++)
                    {
                        double longitude = StepLongitude(_longitudeStart, (longitudeCount * LineDistance));
                        if (longitude < -180 || longitude > 180) continue;

                        var latLng = new LatLng(latitude, longitude);
                        yield return latLng;
                    }
                }
            }

            /// <summary>
            /// A negative span, with North below South, is moved into range by adding 180. The
            /// count is the span divided by the spacing, rounded up.
            /// </summary>
            int CalculateNumberOfLatitudes(ViewModel.Map.GeographicBoundingBox boundingBox)
            {
                double numberOfDegrees = boundingBox.North - boundingBox.South;
                if (numberOfDegrees < 0) numberOfDegrees += 180;
                var numberOfLatitudes = (int)Math.Ceiling(Math.Abs(numberOfDegrees) / LineDistance);

                return numberOfLatitudes;
            }

            /// <summary>
            /// A negative span means the box crosses the 180° meridian. For example, West 170 and
            /// East -170 give -340 + 360 = 20 degrees, which is 4 steps at spacing 5.
            /// </summary>
            int CalculateNumberOfLongitudes(ViewModel.Map.GeographicBoundingBox boundingBox)
            {
                double numberOfDegrees = boundingBox.East - boundingBox.West;
                if (numberOfDegrees < 0) numberOfDegrees += 360;
                var numberOfLongitudes = (int)Math.Ceiling(Math.Abs(numberOfDegrees) / LineDistance);

                return numberOfLongitudes;
            }

            /// <summary>
            /// Computes the degree length matching MinimumLineDistance and rounds it up to the next
            /// of 1, 2, 5, 10, 15, 30 or 60 in the finest fitting unit. Below 1° it is scaled to
            /// minutes, and below 1/60° to seconds. For example, 0.3° becomes 18 minutes, rounded
            /// to 30, giving 0.5°, and 0.004° becomes 14.4 seconds, rounded to 15, giving 15/3600°.
            /// A length of 7 gives 10°, and anything above 60 in its unit is capped at 60.
            /// </summary>
            double GetLineDistance()
            {
                double minimumDegreeLength = (MinimumLineDistance / _mapScale.DipsPerDegree);
                double divisor = 1;

                if (minimumDegreeLength < 1)
                {
                    divisor = minimumDegreeLength < (1 / 60.0) ? 3600 : 60;
                    minimumDegreeLength *= divisor;
                }

                var equalDirectionDistances = new[] { 1.0, 2, 5, 10, 15, 30, 60 };
                var index = 0;

                while (index < equalDirectionDistances.Length - 1 && equalDirectionDistances[index] < minimumDegreeLength)
                {
                    index++;
                }

                double lineDistanceDegrees = equalDirectionDistances[index] / divisor;

                return lineDistanceDegrees;
            }
        }

        /// <summary>
        /// Java-backed listener object, so it can be passed to the map utility collections.
        /// </summary>
        sealed class GraticuleClickHandler : Java.Lang.Object,
                                             GoogleMap.IOnMarkerClickListener,
                                             GoogleMap.IOnPolylineClickListener
        {
            /// <summary>
            /// Returning true marks the tap as consumed, so the map skips its default marker
            /// behaviour such as showing an info window or centering on the marker.
            /// </summary>
            public bool OnMarkerClick(Marker marker)
            {
                return true;
            }

            /// <summary>
            /// Deliberately empty: line taps are received and ignored.
            /// </summary>
            public void OnPolylineClick(Polyline polyline)
            {
            }
        }
    }
}
