using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.IO;
using Galsanex.ViewModel.Map; using Galsanex; using Galsanex.Services;
using DorneBex.Gis.Geometry; using GARRINIX.Geometry;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mapbox.Vector.Tile;
using Microsoft.Extensions.Logging;
using Nito.AsyncEx.Synchronous;
using SkiaSharp;
using System.Collections.Concurrent;
using System.Text.Json;
using Galsanex.Services;
using Galsanex.ViewModel.Map;

namespace Galsanex.Map
{

    /// <summary>
    /// This class supports handling Vector Tiles
    /// </summary>
    public class VectorTileHandler : IVectorTileHandler
    {
        #region Private Members and Constructors
        /// <summary>
        /// The Parent MBTile Object containing the vector tile
        /// </summary>
        private IMBTileData _parentMBTile;

        /// <summary>
        /// This is the minimum value that the tolerance should be checked against.
        /// Empirically this is the lowest value that allows for an easy tap to setup
        /// the TileClickInformation. With the size of the screen somewhat known this
        /// could be calculated. 80.0 is just working without any weird conditions. 
        /// Potentially screen scale may need to be taken into account.
        /// </summary>
        private const double MinimumTolerance = 80.0;

        /// <summary>
        /// The point size used for Point geometry types if the point size is not
        /// defined correctly.
        /// </summary>
        private const float PointSize = 10;

        /// <summary>
        /// This is all the layers that should be considered when rendering and
        /// obtaining click information for this tile source. Each layer in the
        /// vector tile's json data should be listed here.
        /// </summary>
        private List<string> _layers;

        /// <summary>
        /// This will hold onto the information that was provided
        /// in the json metadata section of the vector tile.
        /// </summary>
        private VectorTileInformation? _tileInformation;

        /// <summary>
        /// This controls how the identity of a feature is generated
        /// since vector tiles vary and may need to use attributes
        /// as a stand in for an id.
        /// </summary>
        private VectorTileIdConfiguration _idConfiguration;

        /// <summary>
        /// This holds onto the offline layer so that the feature styles can be
        /// persisted if they are updated. This is needed to seed the styles for
        /// newly created reference layers.
        /// </summary>
        private readonly OfflineLayer _layer;

        /// <summary>
        /// This holds onto the information that was generated to control how
        /// the vector tile layer should be stimulated and rendered.
        /// </summary>
        private List<ReferenceLayerFeatureStyle>? _featureStyles;

        private string _selectedFeatureId;

        private string _layerSpecificFilterValue = "";

        private string _globalSearchFilterValue = "";

        private float _defaultPointStrokeWidth = 13f;

        private float _defaultLineStrokeWidth = 3f;

        private float _defaultPolygonStrokeWidth = 2f;

        private ConcurrentDictionary<string, (SKPaint fills, SKPaint? strokes)> _layerPaints = new ConcurrentDictionary<string, (SKPaint fills, SKPaint? strokes)>();

        private ConcurrentDictionary<string, string> _layerIdProperty = new ConcurrentDictionary<string, string>();

        private object _layerPaintLock = new object();

        /// <summary>
        /// Creates an instance of the VectorTileHandler.
        /// </summary>
        /// <param name="referenceLayerManager">The reference layer manager to use for styles</param>
        /// <param name="layer">The offline layer this handler serves</param>
        /// <param name="parentMBTile">The Parent MBTile Object containing the vector tile</param>
        /// <param name="logger">The logger for this instance of the VectorTileHandler to use</param>
        /// <exception cref="InvalidOperationException"></exception>
        public VectorTileHandler(IReferenceLayerManager referenceLayerManager, OfflineLayer layer, IMBTileData parentMBTile, ILogger logger)
        {
            _parentMBTile = parentMBTile;
            _layer = layer;
            Logger = logger;
            var tileInfoJson = _parentMBTile.GetMetadataValue("json");
            var tileInfo = string.IsNullOrWhiteSpace(tileInfoJson) ?
                null : JsonSerializer.Deserialize<VectorTileInformation>(tileInfoJson, (JsonSerializerOptions?)null);
            _tileInformation = tileInfo ?? throw new InvalidOperationException("Failed to parse vector tile information");

            _layers = _tileInformation.VectorLayers.Select(x=>x.Id).ToList();
            ReferenceLayerManager = referenceLayerManager;
        }
        protected IReferenceLayerManager ReferenceLayerManager { get; }

        protected ILogger Logger { get; }
        #endregion

        #region Public Methods
        /// <summary>
        /// This method will convert the binary vector tile to an image. This method
        /// takes the binary representation of the vector tile data and outputs
        /// the binary representation of the a compressed image.
        /// </summary>
        /// <returns></returns>
        public virtual Task<byte[]> ConvertVectorDataToImage(byte[] rawData)
        {
            var layers = VectorTileReader.ReadTileData(rawData);
            using var bitmap = GenerateBitmap(512, 512, layers);
            return Task.FromResult(BitmapToImageByteArray(bitmap));
        }

        /// <summary>
        /// This method will evaluate the user tapped geometry to
        /// confirm if any features were clicked
        /// </summary>
        /// <param name="tileClickInformation"></param>
        /// <returns></returns>
        public async Task<List<ReferenceRecord>> WasGeometryClicked(TileClickInformation tileClickInformation)
        {
            var matches = new List<ReferenceRecord> { };

            var tileData = await _parentMBTile.ReadRawTileData(tileClickInformation.Coordinates.X, tileClickInformation.Coordinates.Y, tileClickInformation.Coordinates.Z, false);
            if (tileData == null)
            {
                return matches;
            }

            // Per-tile decode cache for overzoom fallback lookups: several features in the
            // same parent tile share one decode instead of re-reading and re-decoding it.
            var tileCache = new Dictionary<(int X, int Y, int Z), List<VectorTileLayer>?>();

            // Keys made here depend on _idConfiguration, which is only settled in DrawFeatures. If
            // no render has happened yet, every key is "IdNotSet".
            var layers = VectorTileReader.ReadTileData(tileData);
            foreach (var layer in layers)
            {
                var featureStyle = _featureStyles?.Where(x => x.Name == layer.Name).FirstOrDefault();
                double tolerance = GetToleranceForFeatureStyle(featureStyle);
                // ScaledClickPosition is a 0..1 fraction of the tile, so multiplying by the extent
                // gives tile space. Example: 0.25 with extent 4096 is X 1024.
                var tappedX = layer.Extent * tileClickInformation.ScaledClickPosition.X;
                var tappedY = layer.Extent * tileClickInformation.ScaledClickPosition.Y;
                var tappedCoordinate = new Coordinate
                {
                    X = (long)tappedX,
                    Y = (long)tappedY,
                };

                foreach (var feature in layer.VectorTileFeatures)
                {
                    if (IsFeatureFilteredOut(feature))
                    {
                        continue;
                    }

                    // The key is built before the hit test because the fallback lookup needs it to
                    // find the same feature in ancestor tiles.
                    var featureId = GenerateKey(layer.Name, feature.Id, feature.Attributes);

                    // Tolerance is in tile units at the layer's extent, not in screen pixels, so
                    // the same value covers a different ground distance at each zoom.
                    if (VectorTileGeoUtilities.CoordinateInFeature(tappedCoordinate, feature, tolerance))
                    {
                        // Passing true also stores a "-SELECTED" paint in _layerPaints as a side
                        // effect, and builds the base layer paint first when none exists.
                        var paint = GetPaintForLayer(layer.Name, feature.GeometryType, true);

                        // Points use the nominal decode of this tile.
                        IGeometry? geometry;
                        // A point has no extent to cut, so the tile's own decode is already
                        // complete and no unclipped lookup is needed.
                        if (feature.GeometryType == Mapbox.Vector.Tile.Tile.GeomType.Point)
                        {
                            geometry = VectorTileGeoUtilities.TileFeatureToGeography(tileClickInformation.Coordinates, feature.Geometry, feature.GeometryType, layer.Extent);
                        }
                        else
                        {
                            // Lines/polygons: prefer the unclipped (pre-clip) geometry so querying across
                            // this tile edge returns a complete Line2D/Polygon2D rather than the open
                            // fragment of the part that lies inside the tile. Fall back to a
                            // cross-zoom ancestor lookup when this tile's rendering was overzoomed past
                            // its own maxzoom, then to the nominal decode.
                            var geom = IsFeatureUnclipped(feature, layer.Extent) ? UnclippedToGeography(tileClickInformation.Coordinates, feature, layer.Extent) : await TryGetUnclippedGeometryAtLowerZoom(tileClickInformation, layer.Name, featureId, feature.GeometryType, tileCache);
                            // The nominal decode is the last resort: for a line or polygon it may
                            // be only the part inside this tile.
                            geometry = geom ?? VectorTileGeoUtilities.TileFeatureToGeography(tileClickInformation.Coordinates, feature.Geometry, feature.GeometryType, layer.Extent);
                        }

                        // The swatch color prefers the stroke paint, which is the unfaded border
                        // for polygons, over the fill, whose default color has added transparency.
                        matches.Add(new ReferenceRecord(featureId,
                                                        (paint.Item2 ?? paint.Item1).Color.ToString(),
                                                        GetIconForGeometryType(feature.GeometryType),
                                                        feature.Attributes,
                                                        Path.GetFileNameWithoutExtension(_parentMBTile.Filepath),
                                                        geometry));
                    }
                }
            }

            return matches;
        }

        /// <summary>
        /// True when all of the feature's tile-space coordinates lie strictly inside the tile
        /// (no point on/outside the 0..extent border), i.e. the generator did not clip it.
        /// </summary>
        private static bool IsFeatureUnclipped(VectorTileFeature feature, float extent)
        {
            var e = (long)extent;
            foreach (var segment in feature.Geometry)
            {
                foreach (var coord in segment)
                {
                    // A coordinate exactly on 0 or extent counts as clipped, since a generator
                    // cuts shapes along the tile border. Example with extent 4096: X = 4096
                    // returns false, X = 4095 passes.
                    if (coord.X <= 0 || coord.X >= e || coord.Y <= 0 || coord.Y >= e)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Walks upward through cached ancestor tiles (the parents of the tapped tile, where the
        /// same feature typically renders unclipped because rendering overzoomed past this tile's
        /// source maxzoom) looking for the same feature and returns its unclipped geometry in
        /// geographic space.
        /// </summary>
        private async Task<IGeometry?> TryGetUnclippedGeometryAtLowerZoom(TileClickInformation clickInfo, string layerName, string featureId, Mapbox.Vector.Tile.Tile.GeomType expectedType, Dictionary<(int X, int Y, int Z), List<VectorTileLayer>?> tileCache)
        {
            // _tileInformation is guaranteed non-null by the constructor.
            var layerMinZoom = (int)(_tileInformation!.VectorLayers.FirstOrDefault(l => l.Id == layerName)?.Minzoom ?? 0);
            var clickZoom = clickInfo.Coordinates.Z;

            // Each parent level is decoded at most once and shared across every feature tapped in this tile.
            for (var ancestorZ = clickZoom - 1; ancestorZ >= layerMinZoom; ancestorZ--)
            {
                // Each zoom level up halves the tile grid, so integer division by 2^(levels up)
                // gives the ancestor. Example: tile (13, 7) at z5 has ancestor (3, 1) at z3, since
                // the divisor is 4.
                var divisor = 1 << (clickZoom - ancestorZ);
                var ancestorX = clickInfo.Coordinates.X / divisor;
                var ancestorY = clickInfo.Coordinates.Y / divisor;
                var ancestorTile = new TileCoordinates(ancestorX, ancestorY, ancestorZ);

                var ancestorLayers = await GetLayersCached(ancestorTile, tileCache);
                if (ancestorLayers == null)
                {
                    continue;
                }

                var ancestorLayer = ancestorLayers.FirstOrDefault(l => l.Name == layerName);
                if (ancestorLayer == null)
                {
                    continue;
                }

                // Keys come from GenerateKey, so this lookup only works when _idConfiguration
                // yields distinct ids. Under NotSet or NoIdFound every feature shares one key, and
                // the first feature in the layer would match.
                var ancestorFeature = ancestorLayer.VectorTileFeatures
                    .FirstOrDefault(f => GenerateKey(ancestorLayer.Name, f.Id, f.Attributes) == featureId);
                // A match must have the same key, the same geometry type and no border
                // coordinates. A clipped ancestor copy is no better than the tapped fragment, so
                // the walk keeps going up.
                if (ancestorFeature == null || ancestorFeature.GeometryType != expectedType || !IsFeatureUnclipped(ancestorFeature, ancestorLayer.Extent))
                {
                    continue;
                }

                return UnclippedToGeography(ancestorTile, ancestorFeature, ancestorLayer.Extent);
            }

            return null;
        }

        /// <summary>
        /// Converts an unclipped vector-tile feature to geographic space. Polygon rings are
        /// normalized to counter-clockwise orientation using the shoelace sum.
        /// </summary>
        private static IGeometry? UnclippedToGeography(TileCoordinates tile, VectorTileFeature feature, float extent)
        {
            if (feature.GeometryType != Mapbox.Vector.Tile.Tile.GeomType.Polygon)
            {
                return VectorTileGeoUtilities.TileFeatureToGeography(tile, feature.Geometry, feature.GeometryType, extent);
            }

            // Only the first ring is converted, so any inner rings (holes) or extra parts of a
            // multipolygon are not part of the returned polygon.
            var ring = VectorTileGeoUtilities.ConvertTileRingToGeographic(tile, feature.Geometry[0], extent);
            // A closing point that repeats the first is dropped so the shoelace loop below does
            // not count a zero-length edge and the ring holds only distinct vertices.
            if (ring.Count > 1 && ring[0].X == ring[^1].X && ring[0].Y == ring[^1].Y)
            {
                ring.RemoveAt(ring.Count - 1);
            }

            // After the closing point is removed, fewer than three vertices cannot form an area,
            // so the caller falls back to the nominal decode.
            if (ring.Count < 3)
            {
                return null;
            }

            double area = 0.0;
            for (int i = 0; i < ring.Count; i++)
            {
                var p1 = ring[i];
                var p2 = ring[(i + 1) % ring.Count];
                // This sums (x2 - x1) * (y2 + y1) over each edge, which is twice the signed area
                // with the sign flipped. Example: the square (0,0),(1,0),(1,1),(0,1) sums to -2,
                // so it is counter-clockwise and is kept. The reverse order sums to +2 and is
                // reversed.
                area += (p2.X - p1.X) * (p2.Y + p1.Y);
            }

            if (area > 0.0) // shoelace clockwise -> counter-clockwise orientation
            {
                ring.Reverse();
            }

            return new Polygon2D(ring);
        }

        /// <summary>
        /// Decodes a vector tile's layers once per coordinate per click, so features sharing
        /// an ancestor tile reuse one decode instead of re-reading and re-decoding it.
        /// </summary>
        private async Task<List<VectorTileLayer>?> GetLayersCached(TileCoordinates tile, Dictionary<(int X, int Y, int Z), List<VectorTileLayer>?> tileCache)
        {
            var key = (tile.X, tile.Y, tile.Z);
            // A null decode is cached too, so a missing ancestor tile is read only once per click
            // even when many features need it.
            if (!tileCache.TryGetValue(key, out var layers))
            {
                var raw = await _parentMBTile.ReadRawTileData(tile.X, tile.Y, tile.Z, false);
                layers = raw == null ? null : VectorTileReader.ReadTileData(raw);
                tileCache[key] = layers;
            }

            return layers;
        }


        /// <summary>
        /// This method will retrieve all the ReferenceLayerFeatureStyle objects
        /// associated with this reference layer.
        /// </summary>
        /// <returns></returns>
        public async Task<List<ReferenceLayerFeatureStyle>> GetStyles()
        {
            if (_featureStyles == null)
            {
                // If we don't have any feature styles then we will
                // attempt to retrieve them from the ReferenceLayerManager
                var metaData = await GetReferenceLayerMetaData();
                // Saved styles win. Derived styles are only built when the metadata has none at
                // all, and an empty saved list is kept as it is.
                _featureStyles = metaData?.StyleMetaData?.ToList();
                if (_featureStyles == null)
                {
                    // if this is null then we don't have any styles and will need to create them
                    _featureStyles = new List<ReferenceLayerFeatureStyle>();

                    // If the vector tile gave us tilestats metadata, derive one feature style
                    // per source layer from its geometry type. If that metadata is missing we
                    // simply skip creating per-layer styles.
                    var layers = _tileInformation!.Tilestats?.Layers;
                    if (layers == null)
                    {
                        Logger?.LogInformation("Vector tile layer {LayerName} has no tilestats metadata, so no per-layer styles were derived", _layer?.Name);
                    }
                    else
                    {
                        foreach (var vectorLayer in layers)
                        {
                            // Enum.Parse throws on a geometry name that does not match a GeomType
                            // member, which stops style creation for the whole layer.
                            var geomType = (Mapbox.Vector.Tile.Tile.GeomType)Enum.Parse(typeof(Mapbox.Vector.Tile.Tile.GeomType), vectorLayer.Geometry, true);
                            var paint = GetPaintForLayer(vectorLayer.Name, geomType, false);
                            var style = GenerateFeatureStyleFromFeature(geomType, vectorLayer.Name, paint.Item1);
                            if (style != null)
                            {
                                _featureStyles.Add(style);
                            }
                        }
                    }
                    // then we will save the information to the ReferenceLayerManager
                    await UpdateFeatureStyles(_featureStyles);
                }
                else
                {
                    // if this is not null it means we read it from storage
                    // so we need to regenerate the paints objects to reflect
                    // what we read from the files on disk.
                    UpdatePaintsFromStyles(_featureStyles);
                }
            }
            return _featureStyles!;
        }

        /// <summary>
        /// Retrieves the metadata for saved styles from the layer,
        /// loading it when it has not been loaded yet.
        /// </summary>
        /// <returns></returns>
        private async Task<OfflineReferenceLayerMetaData?> GetReferenceLayerMetaData()
        {

            if (_layer.MetaData != null)
            {
                return _layer.MetaData;
            }

            return await _layer.LoadMetaData(ReferenceLayerManager);

        }

        /// <summary>
        /// This method will update the ReferenceLayerFeatureStyle objects
        /// associated with this reference layer.
        /// </summary>
        /// <param name="featureStyles">The new ReferenceLayerFeatureStyles</param>
        /// <returns></returns>
        public async Task UpdateFeatureStyles(List<ReferenceLayerFeatureStyle> featureStyles)
        {
            UpdatePaintsFromStyles(featureStyles);
            _featureStyles = featureStyles;
            var metaData = await GetReferenceLayerMetaData();
            ProjectReferenceLayerMetaData? mdActual = metaData;
            if (mdActual == null)
            {
                // When no metadata exists a new record is created and marked as a vector tile, so
                // the first style save also creates the layer's settings.
                mdActual = new ProjectReferenceLayerMetaData(null, _layer.Name, 0, string.Empty, false);
                mdActual.IsVectorTile = true;
            }
            var oldMd = mdActual;
            // Records compare by value, but StyleMetaData holds a new collection, so the check
            // below only skips the save if that type's equality compares contents.
            var newMd = mdActual with { StyleMetaData = [.. featureStyles] };
            // stops saving when not needed
            if (oldMd != newMd)
            {
                await ReferenceLayerManager.SaveReferenceLayerSetting(newMd);
            }
        }

        public string GetLayerFilter()
        {
            return _layerSpecificFilterValue;
        }

        public bool UpdateLayerFilter(string filterValue)
        {
            // The comparison ignores case, so a change only in letter case is not treated as an
            // update.
            if (string.Equals(_layerSpecificFilterValue, filterValue, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            _layerSpecificFilterValue = filterValue ?? string.Empty;
            return true;
        }

        public bool UpdateGlobalFilter(string filterValue)
        {
            filterValue ??= "";
            if (_globalSearchFilterValue.Equals(filterValue, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            _globalSearchFilterValue = filterValue;
            return true;
        }

        public string GetSelectedFeatureId()
        {
            return _selectedFeatureId;
        }

        public void UpdateSelectedFeatureId(string value)
        {
            _selectedFeatureId = value;
        }
        #endregion

        #region Protected Methods

        protected void DrawFeatures(SKCanvas canvas, int width, int height, List<VectorTileLayer> tiles)
        {
            // determine the identifier format before any keys are generated
            if (_idConfiguration == VectorTileIdConfiguration.NotSet)
            {
                lock (_layerPaintLock)
                {
                    if (_idConfiguration == VectorTileIdConfiguration.NotSet)
                    {
                        // This blocks the rendering thread on the async scan of every max-zoom
                        // tile, so the first render after load can be slow.
                        FigureOutId().WaitAndUnwrapException();
                    }
                }
            }
            Dictionary<string, (SKPath path, Mapbox.Vector.Tile.Tile.GeomType geomType)> layerPaths = [];

            SKPath GetPathForLayerAndState(string layer, Mapbox.Vector.Tile.Tile.GeomType geomType, bool isSelected)
            {
                var key = isSelected ? GetSelectedLayerKey(layer) : layer;
                if (layerPaths.TryGetValue(key, out var value))
                {
                    return value.path;
                }

                // Only a missing paint is built here. An existing one, including a "-SELECTED"
                // paint from an earlier tap, is reused, so selection colors stay the same between
                // renders.
                if (!_layerPaints.ContainsKey(key))
                {
                    GetPaintForLayer(layer, geomType, isSelected);
                }

                var path = new SKPath() { };

                // There is one path per layer and state, so all features of a layer are drawn in
                // two DrawPath calls instead of one per feature.
                layerPaths[key] = (path, geomType);

                return path;
            }

            foreach (var tile in tiles)
            {
                var tileStyle = _featureStyles?.Where(x => x.Name == tile.Name).FirstOrDefault();
                foreach (var feature in tile.VectorTileFeatures)
                {
                    if (feature == null || IsFeatureFilteredOut(feature))
                    {
                        continue;
                    }

                    var featureId = GenerateKey(tile.Name, feature.Id, feature.Attributes);
                    var isSelected = GetSelectedFeatureId() == featureId;
                    SKPath path = GetPathForLayerAndState(tile.Name, feature.GeometryType, isSelected);
                    AddFeatureGeometriesToPath(feature.GeometryType, feature.Geometry, path, width, height, tile.Extent, tileStyle);
                }
            }

            // sort the paths based on geometry to allow points to be on top
            var inOrder = layerPaths.OrderByDescending(x => x.Value.geomType);
            foreach (var layerPath in inOrder)
            {
                // This indexer throws if the key is missing, so a matching paint must already
                // exist for every path. GetPathForLayerAndState makes sure it does.
                var layerPaints = _layerPaints[layerPath.Key];
                canvas.DrawPath(layerPath.Value.path, layerPaints.fills);
                if (layerPaints.strokes != null)
                {
                    canvas.DrawPath(layerPath.Value.path, layerPaints.strokes);
                }
            }
        }

        /// <summary>
        /// This method will determine if the feature should be filtered out for
        /// display purposes by checking if the layer filter and the global search
        /// filter are present within any feature.
        /// </summary>
        /// <param name="feature"></param>
        /// <returns></returns>
        private bool IsFeatureFilteredOut(VectorTileFeature feature)
        {
            // With both filters blank nothing is hidden. This also avoids the attribute cast
            // below.
            if (string.IsNullOrWhiteSpace(_layerSpecificFilterValue) &&
                string.IsNullOrWhiteSpace(_globalSearchFilterValue))
            {
                return false;
            }
            // A blank filter counts as already met, so only the filters that are set must be
            // found.
            var hasLayerFilter = string.IsNullOrWhiteSpace(_layerSpecificFilterValue);
            var hasGlobalFilter = string.IsNullOrWhiteSpace(_globalSearchFilterValue);
            // The cast assumes the attribute list is a List. Any other IEnumerable type throws
            // InvalidCastException here.
            var attributes = (List<KeyValuePair<string, object>>)feature.Attributes;
            // Each KeyValuePair prints as "[key, value]", so filter text can match an attribute
            // name as well as its value.
            var attributeAsString = attributes.Select(x => x.ToString());
            foreach (var attribute in attributeAsString)
            {
                if (!hasLayerFilter && attribute.ContainsIgnoreCase(_layerSpecificFilterValue))
                {
                    hasLayerFilter = true;
                }
                if (!hasGlobalFilter && attribute.ContainsIgnoreCase(_globalSearchFilterValue))
                {
                    hasGlobalFilter = true;
                }
                // Both filters may be met by different attributes of the same feature. There is an
                // early exit as soon as both are found.
                if (hasLayerFilter && hasGlobalFilter)
                {
                    return false;
                }
            }
            // at least one filter was not found within any attribute
            if (!hasLayerFilter)
            {
                // the layer filter was not found
                return true;
            }

            // the layer filter was found
            // check if the global search was not found
            //   if it wasn't found this should be filtered out
            return !hasGlobalFilter;
        }

        /// <summary>
        /// Adds a list of geometries to the skia path based on the geometry type.
        /// This works for Polygons, Lines, and Points
        /// </summary>
        /// <param name="geometryType">the geometry type</param>
        /// <param name="featureGeometries">the feature's geometry collection</param>
        /// <param name="path">the path to add the geometry information to</param>
        /// <param name="width">width of the canvas</param>
        /// <param name="height">height of the canvas</param>
        private void AddFeatureGeometriesToPath(Mapbox.Vector.Tile.Tile.GeomType geometryType, List<ArraySegment<Coordinate>> featureGeometries, SKPath path, int width, int height, float extent, ReferenceLayerFeatureStyle? style)
        {
            switch (geometryType)
            {
                case Mapbox.Vector.Tile.Tile.GeomType.Point:
                    AddPointsToPath(featureGeometries, path, width, height, extent, style);
                    break;
                case Mapbox.Vector.Tile.Tile.GeomType.Linestring:
                case Mapbox.Vector.Tile.Tile.GeomType.Polygon:
                    AddCoordinatesToPath(featureGeometries, path, width, height, extent);
                    break;
            }
        }

        /// <summary>
        /// This will take the list of coordinates which represent the geometry
        /// of a line or polygon and add the standardized geometry to the skia
        /// path. By translating the geometry to the path all of the drawn lines
        /// will appear consistent.
        /// </summary>
        /// <param name="featureGeometries"></param>
        /// <param name="path"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        private void AddCoordinatesToPath(List<ArraySegment<Coordinate>> featureGeometries, SKPath path, int width, int height, float extent)
        {
            foreach (var coordinates in featureGeometries)
            {
                // Every part starts with MoveTo so separate rings or line parts stay unconnected.
                // A part with no coordinates would throw on coordinates[0].
                path.MoveTo(AdjustCoordinateToCanvas(coordinates[0], width, height, extent));
                for (int i = 1; i < coordinates.Count; i++)
                {
                    path.LineTo(AdjustCoordinateToCanvas(coordinates[i], width, height, extent));
                }
            }
        }

        private void AddPointsToPath(List<ArraySegment<Coordinate>> featureGeometries, SKPath path, int width, int height, float extent, ReferenceLayerFeatureStyle? style)
        {
            // The radius is scaled from a 4096-unit tile to the canvas. Example: a size of 10 on a
            // 512-pixel canvas gives a radius of 1.25 pixels.
            var pointSize = (float)(style?.PointSize ?? 10);
            foreach (var geometry in featureGeometries)
            {
                var point = AdjustCoordinateToCanvas(geometry[0], width, height, extent);
                path.AddCircle(point.X, point.Y, pointSize * width / 4096f);
            }
        }

        private double GetToleranceForFeatureStyle(ReferenceLayerFeatureStyle? featureStyle)
        {
            // Point size takes priority over stroke width, and both are multiplied by 5. The
            // result is never below MinimumTolerance. Example: a stroke width of 20 gives 100, and
            // 3 gives 80.
            if (featureStyle?.PointSize == null)
            {
                if (featureStyle?.StrokeWidth == null)
                {
                    return MinimumTolerance;
                }
                else
                {
                    return Math.Max(featureStyle.StrokeWidth.Value * 5, MinimumTolerance);
                }
            }
            else
            {
                return Math.Max(featureStyle.PointSize.Value * 5, MinimumTolerance);
            }
        }

        private AppIcon GetIconForGeometryType(Mapbox.Vector.Tile.Tile.GeomType geomType)
        {
            return geomType switch
            {
                Mapbox.Vector.Tile.Tile.GeomType.Polygon => AppIcon.pKArea,
                Mapbox.Vector.Tile.Tile.GeomType.Linestring => AppIcon.pKLine,
                Mapbox.Vector.Tile.Tile.GeomType.Point => AppIcon.other_location_non_marker,
                _ => AppIcon.question_circle,
            };
        }

        private static ReferenceLayerFeatureStyle? GenerateFeatureStyleFromFeature(Mapbox.Vector.Tile.Tile.GeomType geomType, string layerName, SKPaint paint)
        {
            // A polygon color is split into an opaque color plus FillOpacity, so the saved style
            // keeps the transparency that its fill paint carried.
            var colorString = paint.Color.ToString();
            return geomType switch
            {
                Mapbox.Vector.Tile.Tile.GeomType.Point => new ReferenceLayerFeatureStyle(layerName, colorString, ReferenceLayerFeatureStyle.Geometry.Point)
                {
                    PointSize = PointSize
                },
                Mapbox.Vector.Tile.Tile.GeomType.Linestring => new ReferenceLayerFeatureStyle(layerName, paint.Color.ToString(), ReferenceLayerFeatureStyle.Geometry.Line)
                {
                    StrokeWidth = paint.StrokeWidth,
                    StrokeStyle = StrokeStyle.Solid
                },
                Mapbox.Vector.Tile.Tile.GeomType.Polygon => new ReferenceLayerFeatureStyle(layerName, VectorTileColorUtilities.GetColorWithoutTransparency(colorString), ReferenceLayerFeatureStyle.Geometry.Polygon)
                {
                    FillOpacity = VectorTileColorUtilities.GetColorTransparency(colorString),
                },
                _ => null,
            };
        }

        protected byte[] BitmapToImageByteArray(SKBitmap bitmap)
        {
            using (var image = SKImage.FromBitmap(bitmap))
            {
                using (var data = image.Encode(SKEncodedImageFormat.Png, 100))
                {
                    return data.ToArray();
                }
            }
        }

        protected SKBitmap GenerateBitmap(int width, int height, List<VectorTileLayer> tiles)
        {
            // The bitmap is returned to the caller, who owns it. Only the canvas is disposed here.
            var bitmap = new SKBitmap(width, height, false);

            using (SKCanvas canvas = new SKCanvas(bitmap))
            {
                DrawFeatures(canvas, width, height, tiles);
                return bitmap;
            }
        }

        /// <summary>
        /// This method is used to determine the behavior used when generating
        /// the default identifier of each feature. This determination is made
        /// by following this procedure:
        ///   if the vector tile was generated by Galsanex
        ///     then the configuration is UseDefaultId
        ///   if there are more than three features in the layer and
        ///   the ids are all unique then use the default id
        ///   otherwise check to see if any attributes exist that are unique
        ///     if an attribute was found to be unique, use it as an id
        /// </summary>
        /// <returns></returns>
        private async Task FigureOutId()
        {
            // The property is a nullable bool, so only an explicit true skips the scan.
            if (_parentMBTile.IsGalsanexGeneratedVectorTile == true)
            {
                _idConfiguration = VectorTileIdConfiguration.UseDefaultId;
                return;
            }

            var maxZoomLevel = _parentMBTile.MaxZoom;
            if (maxZoomLevel == null)
            {
                // With no max zoom the configuration stays NotSet. DrawFeatures will then call
                // this again on every render, and GenerateKey returns "IdNotSet" for every
                // feature.
                return;
            }
            var maxZoomTiles = await _parentMBTile.GetAvailableTilesAtZoomLevel((int)maxZoomLevel);
            var layerNames = new List<string>(_layers);
            foreach (var tile in maxZoomTiles)
            {
                // The last argument is true here but false when tiles are read for a tap or an
                // ancestor lookup.
                var binData = await _parentMBTile.ReadRawTileData(tile.Column, tile.Row, (int)maxZoomLevel, true);
                if (binData == null)
                {
                    continue;
                }
                var layers = VectorTileReader.ReadTileData(binData);
                foreach (var layer in layers)
                {
                    // only layers which require layer specific id processing are considered
                    if (!layerNames.Contains(layer.Name))
                    {
                        continue;
                    }
                    // This is a filter for compatibility with mapbox. This works around
                    // the assumptions that Galsanex would create properly formed vector tiles
                    // with unique id's for each feature. Instead this workaround detects if
                    // this vector tile has tilestats, if so we will eventually adopt the optimistic
                    // id's set in this format.
                    var layerInfo = _tileInformation?.Tilestats?.Layers?.FirstOrDefault(x => x.Name == layer.Name);
                    if (layerInfo != null)
                    {
                        // When the tilestats count is 1, default ids are chosen but the scan goes
                        // on. A later layer can still override that choice.
                        if (layerInfo.Count == 1)
                        {
                            _idConfiguration = VectorTileIdConfiguration.UseDefaultId;
                        }

                        var featureCount = layer.VectorTileFeatures.Count;
                        // Layers with three features or fewer are never judged, since a small
                        // sample says little about uniqueness.
                        if (featureCount > 3)
                        {
                            var uniqueIds = layer.VectorTileFeatures.Select(x => x.Id).Distinct();
                            if (uniqueIds.Count() == featureCount)
                            {
                                _idConfiguration = VectorTileIdConfiguration.UseDefaultId;
                                return;
                            }
                            else
                            {
                                // find an attribute that seems unique to use as a stand in for id
                                var featureAttributes = layer.VectorTileFeatures[0].Attributes;
                                foreach (var attribute in featureAttributes)
                                {
                                    // skip attributes which are not unique across all the features
                                    var uniqueValues = layer.VectorTileFeatures.SelectMany(x => x.Attributes).Where(y => y.Key == attribute.Key).Select(z => z.Value.ToString()).Distinct().Count();
                                    // An attribute counts as unique only if its distinct string
                                    // values equal the feature count. Features that lack the key
                                    // lower the count, so such an attribute is rejected.
                                    if (uniqueValues == featureCount)
                                    {
                                        // This setting applies to the whole handler. Layers with
                                        // no _layerIdProperty entry then get "IdPropertyNotFound"
                                        // keys.
                                        _idConfiguration = VectorTileIdConfiguration.UseAttributeAsId;
                                        _layerIdProperty[layer.Name] = attribute.Key;
                                        layerNames.Remove(layer.Name);
                                        if (!layerNames.Any())
                                        {
                                            return;
                                        }
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Reaching this point after the scan keeps any UseDefaultId or UseAttributeAsId
            // set above without an early return.
            if (_idConfiguration == VectorTileIdConfiguration.NotSet)
            {
                _idConfiguration = VectorTileIdConfiguration.NoIdFound;
            }
            return;
        }

        #endregion

        #region Styles

        private (SKPaint fills, SKPaint? strokes) GeneratePaints(string color, Mapbox.Vector.Tile.Tile.GeomType geomType, float strokeWidth)
        {
            if (geomType == Mapbox.Vector.Tile.Tile.GeomType.Polygon)
            {
                var fillPaint = new SKPaint
                {
                    IsAntialias = true,
                    StrokeWidth = strokeWidth, // normally 2
                    Style = SKPaintStyle.Fill,
                    Color = SKColor.Parse(VectorTileColorUtilities.GetColorWithDefaultTransparency(color))
                };

                var strokePaint = new SKPaint
                {
                    IsAntialias = true,
                    StrokeWidth = strokeWidth, // normally 2
                    Style = SKPaintStyle.Stroke,
                    Color = SKColor.Parse(color)
                };

                return (fillPaint, strokePaint);
            }
            else
            {
                var fillPaint = new SKPaint
                {
                    IsAntialias = true,
                    StrokeWidth = strokeWidth,
                    Style = SKPaintStyle.Stroke,
                    Color = SKColor.Parse(color)
                };

                return (fillPaint, null);
            }
        }

        private (SKPaint fills, SKPaint? strokes) GeneratePaints(ReferenceLayerFeatureStyle featureStyle)
        {
            switch (featureStyle.TargetGeometry)
            {
                case ReferenceLayerFeatureStyle.Geometry.Point:
                    var pointFillPaint = new SKPaint
                    {
                        IsAntialias = true,
                        StrokeWidth = (float?)(featureStyle.PointSize + 3) ?? _defaultPointStrokeWidth,
                        Style = SKPaintStyle.Stroke,
                        Color = SKColor.Parse(featureStyle.Color)
                    };

                    return (pointFillPaint, null);
                case ReferenceLayerFeatureStyle.Geometry.Line:
                    var lineFillPaint = new SKPaint
                    {
                        IsAntialias = true,
                        StrokeWidth = (float)(featureStyle.StrokeWidth ?? _defaultLineStrokeWidth),
                        Style = SKPaintStyle.Stroke,
                        Color = SKColor.Parse(featureStyle.Color)
                    };
                    var pathEffect = GetPathEffectForStrokeStyle(featureStyle.StrokeStyle.GetValueOrDefault());
                    if (pathEffect != null)
                    {
                        lineFillPaint.PathEffect = pathEffect;
                    }
                    return (lineFillPaint, null);
                case ReferenceLayerFeatureStyle.Geometry.Polygon:
                    var polygonFillPaint = new SKPaint
                    {
                        IsAntialias = true,
                        StrokeWidth = _defaultPolygonStrokeWidth,
                        Style = SKPaintStyle.Fill,
                        Color = SKColor.Parse(VectorTileColorUtilities.GetColorWithTransparency(featureStyle.Color, featureStyle.FillOpacity ?? .5))
                    };
                    var borderPaint = new SKPaint
                    {
                        IsAntialias = true,
                        StrokeWidth = _defaultPolygonStrokeWidth,
                        Style = SKPaintStyle.Stroke,
                        Color = SKColor.Parse(featureStyle.Color)
                    };
                    return (polygonFillPaint, borderPaint);
                default:
                    return (new SKPaint(), null);
            }
        }

        /// <summary>
        /// Obtains or Generates paint styles for a specific layer
        /// </summary>
        /// <param name="layer"></param>
        /// <param name="geomType"></param>
        /// <param name="isSelected"></param>
        /// <returns></returns>
        private (SKPaint fills, SKPaint? strokes) GetPaintForLayer(string layer, Mapbox.Vector.Tile.Tile.GeomType geomType, bool isSelected)
        {
            if (!_layerPaints.TryGetValue(layer, out var layerPaint))
            {
                // A layer without a saved style gets a random color. The color is not kept unless
                // GetStyles saves it as a style.
                var color = Galsanex.ViewModel.SelectableIconsAndColors.GetRandomColor(true).HexColor;
                var strokeWidth = geomType switch
                {
                    Mapbox.Vector.Tile.Tile.GeomType.Linestring => _defaultLineStrokeWidth,
                    Mapbox.Vector.Tile.Tile.GeomType.Polygon => _defaultPolygonStrokeWidth,
                    _ => _defaultPointStrokeWidth
                };
                layerPaint = GeneratePaints(color, geomType, strokeWidth);
                _layerPaints[layer] = layerPaint;
            }

            if (isSelected)
            {
                var color = VectorTileColorUtilities.GetHighlightColor(layerPaint.fills.Color.ToString());
                // The selected paint keeps the base stroke width but uses a highlight color, so
                // only the color and dash mark the selection.
                layerPaint = GeneratePaints(color, geomType, layerPaint.fills.StrokeWidth);

                if (geomType == Mapbox.Vector.Tile.Tile.GeomType.Linestring)
                {
                    // The dash is 30 units on and PointSize (10) off, with the phase shifted by
                    // 10.
                    layerPaint.fills.PathEffect = SKPathEffect.CreateDash([30, PointSize], PointSize);
                }

                if (geomType == Mapbox.Vector.Tile.Tile.GeomType.Polygon)
                {
                    if (layerPaint.strokes != null)
                    {
                        layerPaint.strokes.PathEffect = SKPathEffect.CreateDash([30, PointSize], PointSize);
                    }
                }
                _layerPaints[GetSelectedLayerKey(layer)] = layerPaint;
            }

            return layerPaint;
        }

        public static SKPathEffect? GetPathEffectForStrokeStyle(StrokeStyle strokeStyle)
        {
            switch (strokeStyle)
            {
                case StrokeStyle.Dashed:
                    return SKPathEffect.CreateDash([24, 8], 0);
                case StrokeStyle.Dotted:
                    return SKPathEffect.CreateDash([6, 12], 14.5f);
                case StrokeStyle.DashDotted:
                    return SKPathEffect.CreateDash([24, 12, 6, 12], 49);
            }
            return null;
        }

        /// <summary>
        /// This method will update member data based on the any ReferenceLayerFeatureStyle
        /// objects that was passed to the table. The paints objects that are used to style the map resource
        /// are updated based on the featureStyles objects.
        /// </summary>
        /// <param name="featureStyles">
        /// A list of ReferenceLayerFeatureStyle representing the style updates
        /// that should occur.
        /// </param>
        private void UpdatePaintsFromStyles(List<ReferenceLayerFeatureStyle> featureStyles)
        {
            // Selected paints are built from the old base color, so they are dropped to be rebuilt
            // from the new styles on the next tap.
            var selectedLayerStyles = _layerPaints.Where(x => x.Key.EndsWith("-SELECTED", StringComparison.Ordinal)).ToList();
            foreach (var layerStyle in selectedLayerStyles)
            {
                _layerPaints.TryRemove(layerStyle.Key, out var _);
            }
            foreach (var style in featureStyles)
            {
                try
                {
                    // A style whose color fails to parse is logged and skipped, and the layer
                    // keeps its old paint.
                    _layerPaints[style.Name] = GeneratePaints(style);
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Failed to generate a paint for the feature style");
                }
            }
        }

        private static string GetSelectedLayerKey(string layer)
        {
            return layer + "-SELECTED";
        }

        #endregion

        #region Private Members and Helpers

        private string GenerateKey(string layerName, string featureId, IEnumerable<KeyValuePair<string, object>> attributes)
        {
            return _idConfiguration switch
            {
                VectorTileIdConfiguration.NotSet => "IdNotSet",
                VectorTileIdConfiguration.NoIdFound => "IdNotFound",
                VectorTileIdConfiguration.UseDefaultId => layerName + "." + featureId,
                VectorTileIdConfiguration.UseAttributeAsId => layerName + "." + GenerateKeyFromAttribute(layerName, attributes),
                _ => "",
            };
        }

        private string GenerateKeyFromAttribute(string layerName, IEnumerable<KeyValuePair<string, object>> attributes)
        {
            if (_layerIdProperty.TryGetValue(layerName, out var idProperty))
            {
                // A feature without the id attribute gets the fixed value
                // "IdPropertyValueNotFound", so all such features in a layer share one key.
                return attributes.FirstOrDefault(x => x.Key == idProperty).Value?.ToString() ?? "IdPropertyValueNotFound";
            }
            return "IdPropertyNotFound";
        }

        private static SKPoint AdjustCoordinateToCanvas(Coordinate coordinate, int width, int height, float extent)
        {
            // This maps tile units to pixels. Example: X 2048 at extent 4096 on a 512-wide canvas
            // becomes 256.
            return new SKPoint(coordinate.X * width / extent, coordinate.Y * height / extent);
        }
        #endregion
    }
}
