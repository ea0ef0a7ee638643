/*
 * Loads a KML file into an import provider that offers one folder source plus one source for each
 * group of placemarks. Create checks that the file exists and loads it on a worker thread with
 * KmlFile.Load. When that load throws, or its root is not a Kml element, it falls back to a raw
 * Parser. It then walks the document four times to collect containers, schemas, record sets of
 * placemarks and shared styles. KmlStyleTree resolves style metadata for each record set and
 * placemark on demand and caches the results, and GetSource maps a source name back to the folder
 * source or to a placemark source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LorroMex; using GARRINIX.Android;
using LorroMex.IO; using DorneBex.Core.IO;
using LorroMex.Logging;
using SharpKml.Base;
using SharpKml.Dom;
using SharpKml.Dom.GX;
using SharpKml.Engine;
using Galsanex.Model;
using static Galsanex.Model.ReservedTraits;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.TraitValueTypes;
using Galsanex.ViewModel;

namespace Galsanex.Data.Import
{
  /// <summary>
  /// https://developers.google.com/kml/documentation/kmlreference
  /// https://developers.arcgis.com/kml-service/
  /// </summary>
  public class KmlImportableSourceProvider : IImportableSourceProvider
  {
    /// <summary>Initializes a new instance of the <see cref="KmlImportableSourceProvider"/> class.</summary>
    public static async Task<KmlImportableSourceProvider> Create(FilePath filePath, ILogger logger, FilePath kmzParent = null!)
    {
      // The checks run before Task.Run, so a null or missing path faults the returned task without
      // any stream being opened.
      if (filePath == null) throw new ArgumentNullException(nameof(filePath));
      if (!filePath.Exists) throw new FileNotFoundException("The kml file does not seem to exist", filePath.FullPath);
      return await Task.Run(() =>
      {
        using var fs = new FileStream(filePath.FullPath, FileMode.Open, FileAccess.Read);
        Kml kml;
        try
        {
          // If the load throws for any reason, the catch below parses the file again with
          // OpenFile.
          var file = KmlFile.Load(fs);
          // A root that is a bare Feature, such as a Document with no kml wrapper, is wrapped in a
          // new Kml so every later walk can start at kml.Feature.
          if (file.Root is Feature feature)
          {
            logger.Warn("KML file started with unexpected root feature: " + file.Root);
            kml = new Kml { Feature = feature };
          }
          else
            kml = (Kml)file.Root! ?? OpenFile();
        } catch
        {
          // An exception thrown by OpenFile here is not caught and faults the returned task.
          kml = OpenFile();
        }

        // OpenFile returns null when the parser produced no root.
        if (kml == null) throw new InvalidOperationException("The kml file could not be opened");

#pragma warning disable SKSP0011
        var containers = FindContainers(kml);
        var schemas = FindSchemas(kml);
        // Schemas must be collected first, because each placemark's schema URL is looked up in
        // that list.
        var recordSets = FindRecordSets(filePath, kmzParent, kml, logger, schemas);
        var styles = FindStyles(kml);
#pragma warning restore

        return new KmlImportableSourceProvider(filePath, containers, recordSets, schemas, styles, logger);
      });
      // Opens a second stream because the first one may already have been read, then wraps a
      // Feature root the same way as above.
      Kml OpenFile()
      {
        using var fs = new FileStream(filePath.FullPath, FileMode.Open, FileAccess.Read);
        var parser = new Parser();
        parser.Parse(fs, false);
        return parser.Root is Feature ? new Kml { Feature = (Feature)parser.Root } : (Kml)parser.Root;
      }
    }

    /// <summary>
    /// Depth-first walk that lists each container before its children. A top-level container gets a
    /// null Parent, and a root that is not a container yields an empty list.
    /// </summary>
    private static IReadOnlyList<KmlContainer> FindContainers(Kml kml)
    {
      void RecurseElement(Container parent, Element element, ICollection<KmlContainer> foundContainers)
      {
        if (element is not Container container) return;
        foundContainers.Add(new(container, parent));
        foreach (var c in container.Features.OfType<Container>()) RecurseElement(container, c, foundContainers);
      }
      if (kml == null) throw new ArgumentNullException(nameof(kml));

      var list = new List<KmlContainer>();

      RecurseElement(null!, kml.Feature, list);

      return list;
    }
    
    /// <summary>
    /// Puts every placemark in a record set, keyed by id. A merged set is stored under a second
    /// key, so the same set can appear more than once in the dictionary.
    /// </summary>
    private static IReadOnlyList<RecordSet> FindRecordSets(FilePath filePath, FilePath kmzParent, Kml kml, ILogger logger, IReadOnlyList<Schema> schemas)
    {
      void RecurseElement(Container parent, Element element, IDictionary<string, RecordSet> recordSets)
      {

        RecordSet BuildRecordSet(Placemark placemark, Container parent)
        {
          // Takes the id from the first SchemaData's URL without its '#', so "#parcels" becomes
          // "parcels".
          var schemaId = placemark.ExtendedData?.SchemaData?.FirstOrDefault()?.SchemaUrl?.OriginalString.Replace("#", string.Empty);
          (GeoSpatialValueTypes geoSpatialValueTypes, bool isMultiGeometry)? geometry = placemark.Geometry.GetGeometryDetails();
          // A placemark with no geometry is named "Placemark".
          var geomType = geometry != null ? GeometryName(geometry.Value) : "Placemark";
          var schema = string.IsNullOrEmpty(schemaId) ? null : schemas.FirstOrDefault(s => s.Id == schemaId);

          string id;
          string recordSetName;
          if (schema != null)
          {
            // For example, schema "parcels" with Point geometry gives id "parcels_Point". With no
            // geometry the name becomes "Parcels Placemark".
            id = schema.Id + "_" + geomType;
            recordSetName = geometry.HasValue ? schema.Name ?? "" : $"{schema.Name} {geomType}";
            recordSetName = recordSetName.StripHtml();
          }
          else
          {
            // Without a schema, the id is the reserved name of the default geometry trait, so
            // every schemaless placemark of one geometry type shares one set.
            var defaultTraits = DefaultTraits;
            (id, recordSetName) = geometry == null
              ? ("Placemark", "Placemark")
              : geometry.Value.geoSpatialValueTypes switch
              {
                GeoSpatialValueTypes.Point => (defaultTraits.PointGeometry.ReservedName, "Point"),
                GeoSpatialValueTypes.Line => (defaultTraits.LineGeometry.ReservedName, "Line"),
                GeoSpatialValueTypes.Polygon => (defaultTraits.PolygonGeometry.ReservedName, "Polygon"),
                // this is only hit when the Collection doesnt have a schema
                GeoSpatialValueTypes.MultiGeometry => ("MultiGeometry", "MultiGeometry"),
                _ => ("Placemark", "Placemark")
              };
          }

          // A later placemark with the same id joins the set that was made first, keeping that
          // set's name and Parent.
          if (recordSets.TryGetValue(id, out var recordSet)) return recordSet;

          // A further set of the same schema name takes its geometry type in its name, so each
          // set gets a name of its own, as its id does.
          if (schema != null && recordSets.Values.Any(r => r.Name.EqualsIgnoreCase(recordSetName)))
            recordSetName = $"{recordSetName} {geomType}".StripHtml();

          // merge matching layers if the have no schemas
          if (schema == null)
          {
            // The same name can already belong to a schema set, for example one named "Point". The
            // schemaless placemarks then join that set, and it is also stored under the reserved
            // id.
            var existingLayer = recordSets.Values.FirstOrDefault(r => r.Name.EqualsIgnoreCase(recordSetName));
            if (existingLayer != null)
            {
              // Storing one set under two keys is why the result is made distinct at the end.
              recordSets.Add(id, existingLayer);
              return existingLayer;
            }
          }

          // The multi-geometry flag overrides the base type, so a multi-point becomes
          // MultiGeometry.
          var gType = geometry?.isMultiGeometry == true ? GeoSpatialValueTypes.MultiGeometry : geometry?.geoSpatialValueTypes;
          //kmz don't keep their file names
          var source = kmzParent?.Name ?? filePath.Name;
          // Parent is the container where the first placemark of the set was found.
          recordSet = new(id, recordSetName, source, schemaId, parent, gType, new());
          recordSets.Add(id, recordSet);
          return recordSet;
        }

        if (element is Placemark placemark)
        {
          var recordSet = BuildRecordSet(placemark, parent);

          placemark.ExtendedData ??= new();
          // Count + 1 is read before the placemark is added. The third placemark of set "Point" is
          // therefore named "Point 3", and this entry is written into the placemark's own
          // ExtendedData.
          placemark.ExtendedData.AddData(new SharpKml.Dom.Data { Name = ImportableField.GeneratedName.Name, Value = $"{recordSet!.Name} {recordSet.Placemarks.Count + 1}" });

          recordSet.Placemarks.Add(placemark);
        }
        else if (element is Container container)
        {
          // Each child is visited with this container as its parent.
          foreach (var f in container.Features) RecurseElement(container, f, recordSets);
        }
        else
          logger.Warn($"{element} was ignored");
      }
      if (kml == null) throw new ArgumentNullException(nameof(kml));

      var list = new Dictionary<string, RecordSet>();

      RecurseElement(null!, kml.Feature, list);

      // Removes duplicates by id, ignoring case, so a merged set is listed once.
      return list.Values.Distinct(EqualityComparer.Create<RecordSet>((a, b) => a.Id.EqualsIgnoreCase(b.Id))).ToList();
    }

    /// <summary>
    /// Only Document elements carry schemas. Folders are still searched, so schemas from nested
    /// Documents are included in document order.
    /// </summary>
    private static IReadOnlyList<Schema> FindSchemas(Kml kml)
    {
      void RecurseElement(Element element, List<Schema> foundSchemas)
      {
        if (element is not Container container) return;
        if (element is Document document && document.Schemas != null)
          foundSchemas.AddRange(document.Schemas);
        foreach (var feature in container.Features) RecurseElement(feature, foundSchemas);
      }

      if (kml == null) throw new ArgumentNullException(nameof(kml));

      var list = new List<Schema>();

      RecurseElement(kml.Feature, list);
      return list;
    }

    /// <summary>
    /// Flattens the shared styles of all containers into one list. Keys are lowercase ids, and
    /// TryAdd keeps the first entry, so a style in an outer container wins over a deeper one with
    /// the same id.
    /// </summary>
    private static KmlStyleTree FindStyles(Kml kml)
    {
      // https://developers.google.com/kml/documentation/kmlreference#sharedstyles
      // Styles defined inside Placemarks are called inline styles. Inline styles take precedence over shared values
      void RecurseElement(Element element, Dictionary<string, SharpKml.Dom.Style> foundStyles)
      {
        // Inline styles of placemarks are not collected here. KmlStyleTree reads them from the
        // placemark itself.
        if (element is not Container container || container.Styles == null) return;

        container.Styles.OfType<Style>()
          .ForEach(s =>
          {
            var id = (!string.IsNullOrEmpty(s.Id) ? s.Id : GeneratedId(s))!;
            // A style that has no id and gets no generated id is not collected.
            if (id == null) return;
            foundStyles.TryAdd(id.ToLowerInvariant(), s);
          });


        // https://developers.google.com/kml/documentation/kmlreference#stylemap
        // process before adding sub styles to foundStyles
        // sub styles could potentially look like styleMaps
        container.Styles.OfType<StyleMapCollection>()
          .ForEach(map =>
          {
            if (map.Children == null || map.Id == null) return;
            // Only the pair in the Normal state is used. The other pairs of the map are ignored.
            foreach (var pair in map)
            {
              if (pair.StyleUrl == null) continue;
              if (pair.State == StyleState.Normal)
              {
                var key = pair.StyleUrl.OriginalString.Replace("#", string.Empty).ToLowerInvariant();
                // The referenced style must already be in the dictionary, which means it was
                // defined in this container or in one visited earlier.
                if (foundStyles.TryGetValue(key, out var style))
                {
                  // clone the styleMap
                  var clone = style.Clone();
                  // The clone takes the map's id, so placemarks that point at the map resolve to
                  // its normal style without the original style being renamed.
                  clone.Id = map.Id;
                  // TryAdd does not replace a style that already has the map's id.
                  foundStyles.TryAdd(map.Id.ToLowerInvariant(), clone);
                }
              }
            }
          });

        foreach (var feature in container.Features) RecurseElement(feature, foundStyles);
      }

      if (kml == null) throw new ArgumentNullException(nameof(kml));

      var dict = new Dictionary<string, SharpKml.Dom.Style>();

      RecurseElement(kml.Feature, dict);

      // Only the styles are passed on. KmlStyleTree matches them by their Id.
      return new(dict.Values.ToList());
    }

    private static string GeneratedId(Style style)
    {
      return null!;
    }

    /// <summary>
    /// Resolves the style metadata for a record set and for each placemark in it. One cache holds
    /// entries by style URI, by hash string and by lowercase record set id, so every lookup for one
    /// key returns the same metadata.
    /// </summary>
    internal class KmlStyleTree
    {
      public KmlStyleTree(IReadOnlyList<SharpKml.Dom.Style> styles)
      {
        _styles = styles ?? throw new ArgumentNullException(nameof(styles));
      }
      private readonly IReadOnlyList<SharpKml.Dom.Style> _styles;
      private readonly Dictionary<string, StyleMetaData> _styleCache = new();

      /// <summary>
      /// Gives a placemark that has no StyleUrl but does have an inline style a relative StyleUrl
      /// equal to the hash of that style's metadata. This lets inline styles be counted with shared
      /// ones when placemarks are grouped by StyleUrl.
      /// </summary>
      private void VerifyStyle(Placemark placemark, GeoSpatialValueTypes? geometryType = default)
      {
        // A placemark that has neither a URL nor an inline style is left without a URL.
        if (placemark.StyleUrl != null) return;

        // inline styles take precedence
        var inlineStyle = placemark.Styles.OfType<Style>().FirstOrDefault();
        if (inlineStyle == null) return;

        var inlineStyleMeta = inlineStyle.GetStyleMetaData(geometryType);

        // Track geometry has its icon set to 0x53 before hashing, so it is cached under a
        // different key.
        if (placemark.Geometry is Track) inlineStyleMeta = inlineStyleMeta with { Icon = 0x53 };

        var hash = inlineStyleMeta.GetHashCode().ToString();
        _styleCache[hash] = inlineStyleMeta;
        placemark.StyleUrl = new Uri(hash, UriKind.Relative);
      }

      /// <summary>
      /// Returns the placemark's style only when it differs from the record set's style. Null means
      /// the record set's style applies. The record set's style is computed first, and that step
      /// turns inline styles into hash URLs that the cache can find.
      /// </summary>
      public StyleMetaData? GetStyleMetaData(Placemark placemark, RecordSet recordSet, GeoSpatialValueTypes? geometryType = default)
      {
        var recordStyle = GetStyleMetaData(recordSet, geometryType);

        StyleMetaData CopyRecordStyle() => recordStyle with { Icon = 0x53 };

        var placemarkStyle = string.IsNullOrEmpty(placemark.StyleUrl?.OriginalString)
          ? placemark.Styles.OfType<Style>().FirstOrDefault()?.GetStyleMetaData(geometryType)
          : GetStyleByUri(placemark.StyleUrl?.OriginalString);

        // A track with no style of its own, or with the record set's style, gets a copy of that
        // style with icon 0x53, unless the record set's style already uses that icon.
        if (placemark.Geometry is Track && (placemarkStyle == null || recordStyle == placemarkStyle))
        {
          if (recordStyle.Icon != 0x53) placemarkStyle = CopyRecordStyle();
        }
        // Records compare by value, so an equal style from another source also returns null.
        return recordStyle == placemarkStyle ? null : placemarkStyle;
      }

      /// <summary>
      /// Looks in the cache first, then matches shared styles by id with a leading '#' ignored, so
      /// "#red" matches id "red". A URI that matches nothing gets a generated style, and caching it
      /// means later lookups of that URI return the same style.
      /// </summary>
      private StyleMetaData GetStyleByUri(string styleUri, GeoSpatialValueTypes? geometryType = default)
      {
        if (_styleCache.TryGetValue(styleUri, out var recordStyle)) return recordStyle;

        // shared styles are defined relative to the container, so we have to search to find it
        var matchingStyle = _styles.FirstOrDefault(s => s.Id?.TrimStart('#') == styleUri.TrimStart('#'));
        var styleMetaData = matchingStyle != null
          ? matchingStyle.GetStyleMetaData(geometryType)
          : // when the uri doesnt match, use an auto generated style
          GenerateStyle(geometryType);
        _styleCache.Add(styleUri, styleMetaData);
        return styleMetaData;
      }

      /// <summary>
      /// Uses one random color for both fill and stroke. The icon depends on the geometry type, and
      /// with no type, or MultiGeometry, the icon stays 0.
      /// </summary>
      private static StyleMetaData GenerateStyle(GeoSpatialValueTypes? geometryType = default)
      {
        var fillColor = SelectableIconsAndColors.GetRandomColor().HexColor;
        var styleMetaData = new StyleMetaData(0, fillColor)
        {
          Stroke = fillColor
        };

        if (geometryType.HasValue)
          styleMetaData = geometryType switch
          {
            default(GeoSpatialValueTypes) or GeoSpatialValueTypes.Point => styleMetaData with { Icon = 0x25 },
            GeoSpatialValueTypes.Line => styleMetaData with { Icon = 0x48 },
            GeoSpatialValueTypes.Polygon => styleMetaData with { Icon = 0x49 },
            _ => styleMetaData
          };

        return styleMetaData;
      }

      /// <summary>
      /// The first call for a record set fixes its style. Later calls return the cached value by
      /// lowercase id.
      /// </summary>
      public StyleMetaData? GetStyleMetaData(RecordSet recordSet, GeoSpatialValueTypes? geometryType = default)
      {
        if (_styleCache.TryGetValue(recordSet.Id.ToLowerInvariant(), out var styleUri)) return styleUri;

        // if not found, then get the first most popular style or use a default one
        void VerifyStyleLocal(Placemark p)
        {
          VerifyStyle(p, geometryType);
        }
        // Must run before the grouping so inline-styled placemarks carry hash URLs.
        recordSet.Placemarks.ForEach(VerifyStyleLocal);

        // Placemarks without a URL are grouped under this GUID key. If they form the largest
        // group, the key matches no style and a generated style is returned.
        var tempStyleId = Guid.NewGuid().ToString();
        // find the most popular style
        var bestMatch = recordSet.Placemarks.GroupBy(x => x.StyleUrl?.OriginalString ?? tempStyleId)
          .OrderByDescending(g => g.Count())
          .Where(g => !string.IsNullOrEmpty(g.Key))
          .FirstOrDefault()?.Key;

        StyleMetaData styleMetaData;
        if (bestMatch != null)
        {
          styleMetaData = GetStyleByUri(bestMatch, geometryType);
          _styleCache[recordSet.Id.ToLowerInvariant()] = styleMetaData;
        }
        else
        {
          // Reached when the record set has no placemarks or every URL is empty.
          styleMetaData = GenerateStyle(geometryType);
          _styleCache.Add(recordSet.Id.ToLowerInvariant(), styleMetaData);
        }

        return styleMetaData;
      }
    }

    /// <summary>
    /// The provider imports top-level items only.
    /// </summary>
    public ImportOptions Options { get; } = new() { Nesting = ImportNesting.TopLevelOnly };

    private KmlImportableSourceProvider(FilePath filePath, IReadOnlyList<KmlContainer> containers,
      IReadOnlyList<RecordSet> recordSets, IReadOnlyList<Schema> schemas, KmlStyleTree styles, ILogger logger)
    {
      _containers = containers;
      _recordSets = recordSets;
      _schemas = schemas;
      _styles = styles;
      _logger = logger;
      FilePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
      // The hidden folder entry comes first, followed by one name per record set, for example
      // [folder, "Parcels", "Point"].
      Sources = new[] { HiddenImportableSourceDescriptor.Folder.Name }.Concat(recordSets.Select(r => r.Name)).ToList();
      Name = filePath.Name;
      _defaultTraits = null!;
    }

    private readonly IReadOnlyList<KmlContainer> _containers;
    private readonly ILogger _logger;
    private readonly IReadOnlyList<RecordSet> _recordSets;
    private readonly IReadOnlyList<Schema> _schemas;
    private readonly KmlStyleTree _styles;
    private static DefaultGisTraits _defaultTraits;
    /// <summary>
    /// Created on first use and shared by every instance.
    /// </summary>
    private static DefaultGisTraits DefaultTraits => _defaultTraits ??= new();

    // https://developers.google.com/kml/documentation/kml_tut
    // schema is the custom naming convention
    internal record KmlContainer(Container Container, Container Parent);
    
    //https://developers.google.com/kml/documentation/extendeddata
    // schema is the custom naming convention
    // each base widget is made up of many records
    internal record RecordSet( string Id, string Name, string Source, string SchemaId, Container Parent, GeoSpatialValueTypes? GeometryType, List<Placemark> Placemarks);

    /// <summary>
    /// The multi-geometry flag does not affect the name.
    /// </summary>
    private static string GeometryName((GeoSpatialValueTypes geoSpatialValueTypes, bool isMultiGeometry) geometryDetails)
    {
      return geometryDetails.geoSpatialValueTypes.ToString();
    }

    public FilePath FilePath { get; }
    public string Name { get; }
    public IReadOnlyList<string> Sources { get; }

    /// <summary>
    /// Names are compared ignoring case. An unknown name throws synchronously, because the method
    /// is not async, and the first record set with a matching name wins.
    /// </summary>
    public Task<IImportableSource> GetSource(string name)
    {
      if (HiddenImportableSourceDescriptor.Folder.Name.EqualsIgnoreCase(name))
        return Task.FromResult<IImportableSource>(new KmlFoldersImportableSource(_containers, _logger));

      var matchingSource = _recordSets.FirstOrDefault(c => c.Name.EqualsIgnoreCase(name));
      if (matchingSource == null) throw new ArgumentException("The source was not found");
      // A record set without a SchemaId gets no schema, and an id that matches no schema also
      // gives null.
      var schema = string.IsNullOrEmpty(matchingSource.SchemaId)
        ? null
        : _schemas.FirstOrDefault(s => matchingSource.SchemaId.EqualsIgnoreCase(s.Id));
      return Task.FromResult<IImportableSource>(new KmlPlacemarksImportableSource(matchingSource, schema, _styles, _logger));
    }
  }
}
