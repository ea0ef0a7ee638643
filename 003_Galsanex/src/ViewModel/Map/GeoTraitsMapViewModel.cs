/*
 * Shows a set of geospatial trait records on a map, with auto-tracking turned off. Load builds one
 * screen geometry per record. It reuses the record's own geometry or creates a labelled one
 * coloured from the record's style or type, then replaces the map's geometry source and requests a
 * zoom to the combined extent. Position updates invalidate every screen geometry and re-pick the
 * record with the smallest reported distance as NearestGeometry. NavigateCommand always delegates
 * to the first record's navigate command.
 */
using System;
using System.Collections.Generic;
using DynamicData;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.Input;
using Galsanex.Storage.Model.MetaData;
using GARRINIX.Devices;
using GARRINIX.Geometry; using Galsanex.Data;
using GARRINIX.Positioning;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Galsanex.Model;

namespace Galsanex.ViewModel.Map
{
    /// <summary>
    /// Map that shows many geospatial details.
    /// </summary>
    public class GeoTraitsMapViewModel : MapViewModel
    {
        /// <summary>
        /// Backing field for NavigateCommand, created on first access.
        /// </summary>
        private AsyncRelayCommand? _navigateCommand;
        private GeoSpatialDetailsViewModel? _nearestGeometry;

        /// <summary>
        /// Initializes a new instance of the <see cref="GeoTraitsMapViewModel"/> class.
        /// </summary>
        /// <param name="layers">The map layers.</param>
        /// <param name="geoLocator">The geo locator.</param>
        /// <param name="geometryMeasurements">The geometry measurements.</param>
        /// <param name="app">The application.</param>
        /// <param name="appSettings">The application settings.</param>
        /// <param name="loggerFactory">The logger factory.</param>
        /// <exception cref="ArgumentNullException">If any of the arguments are null.</exception>
        public GeoTraitsMapViewModel(IMapLayerService layers, IGeoLocator geoLocator, IGeometryMeasurements geometryMeasurements, IAppSettings appSettings, IApplication app, ILoggerFactory loggerFactory) :
            base(layers, geoLocator, geometryMeasurements, appSettings, app, loggerFactory, autoTrack: false)
        {
        }

        /// <summary>
        /// Loads the specified trait data.
        /// </summary>
        /// <param name="traitData">The trait data.</param>
        public void Load(IList<GeoSpatialDetailsViewModel> traitData)
        {
            // A null argument becomes an empty list, so TraitData is never null.
            TraitData = traitData ?? new List<GeoSpatialDetailsViewModel>();

            // Empty input returns before touching the map, so geometries, IsLoaded, the position
            // subscription and the zoom from an earlier Load stay as they were.
            if (traitData == null || traitData.Count == 0)
            {
                return;
            }

            // The first record is the initial nearest until a position change reruns
            // InvalidateNearestGeometry.
            NearestGeometry = traitData[0];

            var screenGeometries = new List<ScreenGeometryViewModel>();
            foreach (var currentData in TraitData)
            {
                if (currentData.GeospatialTraitData.ScreenGeometry != null)
                {
                    screenGeometries.Add(currentData.GeospatialTraitData.ScreenGeometry);
                }
                else
                {
                    Logger.LogWarning( "ScreenGeometry did not exist for " + currentData.GeospatialTraitData.TraitName);
                    StyleMetaData? style = currentData.GeospatialTraitData.Record?.Style;
                    Galsanex.Storage.Model.RecordType? type = currentData.GeospatialTraitData.Record?.RecordType;
                    // The style colour wins, the record type colour is the fallback, and the
                    // colour is null if both are missing.
                    var label = new ScreenGeometryViewModel(this, currentData.GeospatialTraitData.Geometry)
                    {
                        Color = style?.Color ?? type?.Color,
                        Label = currentData.GeospatialTraitData.TraitName
                    };
                    // This geometry is only added to the map list and not stored on the trait
                    // data, so InvalidateNearestGeometry sees no distance for this record.
                    screenGeometries.Add(label);
                }
            }
            // A single geometry hides its label; with two or more, every label keeps its own
            // visibility.
            if (screenGeometries.Count == 1)
            {
                screenGeometries[0].IsLabelVisible = false;
            }
            if (ScreenGeometrySource.Count > 0)
            {
                // Clearing before AddRange makes a repeated Load replace the shown geometries
                // instead of appending.
                ScreenGeometrySource.Clear();
            }
            ScreenGeometrySource.AddRange(screenGeometries);
            IsLoaded = true;
            IsLoading = false;
            AutoTrack = false;

            if (GeoLocator != null)
            {
                // Unsubscribing first keeps repeated Load calls from attaching the handler more
                // than once.
                GeoLocator.PositionChanged -= OnPositionChanged;
                GeoLocator.PositionChanged += OnPositionChanged;
            }

            // The extent is recomputed from the new geometries before the zoom request, so the
            // zoom fits them.
            InvalidateExtent();
            RaiseZoomToExtentRequest();
        }

        /// <inheritdoc/>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                if (GeoLocator != null)
                {
                    // Detached so the locator no longer calls into a disposed view model.
                    GeoLocator.PositionChanged -= OnPositionChanged;
                }
            }
        }

        private void OnPositionChanged(object? sender, GnssPositionReceivedEventArgs e)
        {
            try
            {
                // Invalidating each geometry makes it refresh after the device moves. Exceptions
                // are logged, not rethrown, since this runs in an event handler.
                foreach (var geom in ScreenGeometrySource.Items)
                {
                    geom.Invalidate();
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to invalidate screen geometry");
            }
        }

        /// <inheritdoc/>
        protected override bool CanAutoTrack()
        {
            // Always false, in line with autoTrack: false in the constructor and AutoTrack = false
            // in Load.
            return false;
        }

        /// <summary>
        /// Gets the trait data.
        /// </summary>
        public IList<GeoSpatialDetailsViewModel> TraitData { get; private set; } = [];

        /// <summary>
        /// Gets or sets the nearest geometry.
        /// </summary>
        public GeoSpatialDetailsViewModel? NearestGeometry
        {
            get => _nearestGeometry;
            set
            {
                SetProperty(ref _nearestGeometry, value);
            }
        }

        /// <summary>
        /// Gets the Navigate command.
        /// </summary>
        /// <remarks>Move the device to the closest feature.</remarks>
        public AsyncRelayCommand NavigateCommand => _navigateCommand ??= new AsyncRelayCommand(Navigate);

        /// <inheritdoc/>
        protected override void WhenPositionChanges(object? sender, GnssPositionReceivedEventArgs e)
        {
            base.WhenPositionChanges(sender, e);

            // Runs after the base handling, then re-picks the nearest record for the new position.
            InvalidateNearestGeometry();
        }

        /// <summary>
        /// Linear scan seeded with the first record. A later record wins only when both distances
        /// are known and strictly smaller, and ties keep the earlier one. With distances [8, 5, 3]
        /// the third wins; with [null, 5, 3] the first stays, because every comparison against its
        /// null distance fails. An empty list sets NearestGeometry to null.
        /// </summary>
        private void InvalidateNearestGeometry()
        {
            if (TraitData is null)
                return;

            GeoSpatialDetailsViewModel? nearestGeometryInner = null;
            foreach (var data in TraitData)
            {
                if (nearestGeometryInner is not null)
                {
                    var distanceA = data.GeospatialTraitData.ScreenGeometry?.GetDistanceAway();
                    var distanceB = nearestGeometryInner.GeospatialTraitData.ScreenGeometry?.GetDistanceAway();
                    if (distanceA is not null && distanceB is not null && distanceA < distanceB)
                    {
                        nearestGeometryInner = data;
                    }
                    continue;
                }
                nearestGeometryInner = data;
            }
            NearestGeometry = nearestGeometryInner;
        }

        private async Task Navigate()
        {
            // An empty list does nothing.
            if (TraitData is not null && TraitData.Count > 0)
            {
                if (TraitData.Count == 1)
                {
                    await TraitData[0].NavigateCommand.ExecuteAsync(default).ConfigureAwait(false);
                }
                else
                {
                    // With several records the error is logged and navigation still goes to the
                    // first record, not to NearestGeometry.
                    Logger.LogError("Multi-geometry navigation not supported");
                    await TraitData[0].NavigateCommand.ExecuteAsync(default).ConfigureAwait(false);
                }
            }
        }
    }
}
