using System.Text.RegularExpressions;
using IxMilia.Dxf;
using IxMilia.Dxf.Blocks;
using IxMilia.Dxf.Entities;
using DorneBex.Gis.Geometry; using GARRINIX.Geometry; using Galsanex.Data;
using GARRINIX.Positioning;
using NetTopologySuite.Geometries;
using Galsanex.ViewModel.Map;

namespace Galsanex.Data.Export.Dxf;

public static partial class DxfGeometryToEntitiesConverter
{
	public const string AttributesLayerSuffix = "-Attributes";

	// Secondary (non-NAME) attribute text height as a fraction of the primary (NAME) text height.
	private const double SecondaryTextHeightRatio = 0.8;

	// DXF layer names are limited to 255 characters; block names should stay short and sensible.
	private const int MaxDxfNameLength = 255;

	// Characters that are invalid in DXF layer names or block names.
	// Reference: https://help.autodesk.com/view/ACD/2026/ENU/?guid=GUID-8B908D89-5DAE-4B99-9425-F8CDE64B6016
	// Valid names may contain alphanumeric chars, '$', '-' and '_', and are limited to 255 bytes.
	// Also cannot contain unicode spaces and will be replaced with underscore.
	private const string InvalidDxfNameCharsPattern = @"[<>/\\\""\:;\?\*\|='']+";

#if NETSTANDARD2_1
	// the Mono build (README): netstandard has no regex source generator
	private static Regex UnicodeSpaceRegex() => new(@"\p{Zs}");
#else
	[GeneratedRegex(@"\p{Zs}")]
	private static partial Regex UnicodeSpaceRegex();
#endif

	private static async Task<DxfModelPoint?> GeneratePoint(Point2D location, Func<Point2D, Task<Coordinate>> coordinateTransform)
	{
		// NaN in either axis makes the point unusable, so the feature yields no entity and
		// ConvertToBlock returns null.
		if (location.HasInvalidXOrY())
			return null;

		var coordinate = await coordinateTransform(location);
		return new DxfModelPoint(new DxfPoint(coordinate.X, coordinate.Y, coordinate.Z));
	}

	private static async Task<DxfPolyline?> GeneratePolyline(IEnumerable<Point2D> points, Func<Point2D, Task<Coordinate>> coordinateTransform, int color, string layer)
	{
		// One NaN vertex rejects the whole line rather than dropping that vertex, so the shape is
		// never silently altered.
		if (points.Any(x => x.HasInvalidXOrY()))
			return null;

		// Coordinates are transformed one at a time in input order, so the vertex order matches
		// the source points.
		var coords = await GetCoordinatesFromPoints(points, coordinateTransform);
		return new DxfPolyline([..
			coords.Select(x => new DxfVertex(new(x.X, x.Y, x.Z))
			{
				Layer = layer,
				Color24Bit = color
			})]);
	}

	/// <summary>
	/// Only the outer ring is passed in by the caller, so holes are not represented in the hatch.
	/// </summary>
	private static async Task<DxfHatch?> GeneratePolygon(IEnumerable<Point2D> points, Func<Point2D, Task<Coordinate>> coordinateTransform, int color, string layer)
	{
		// One NaN vertex rejects the whole polygon, as with lines.
		if (points.Any(x => x.HasInvalidXOrY()))
			return null;

		var coords = await GetCoordinatesFromPoints(points, coordinateTransform);
		var hatch = new DxfHatch
		{
			HatchStyle = DxfHatchStyle.OddParity,
			PatternType = DxfHatchPatternType.Predefined,
			FillMode = DxfHatchPatternFillMode.SolidFill,
			FillColor = DxfColor.FromIndex(2),
			Color = DxfColor.FromIndex(15)
		};

		// Closed boundary, so the last vertex joins back to the first without repeating it.
		var path = new DxfHatch.PolylineBoundaryPath { IsClosed = true };
		path.Vertices.AddRange(coords.Select(x => new DxfVertex(new(x.X, x.Y, x.Z))
		{
			Layer = layer,
			Color24Bit = color
		}));
		hatch.BoundaryPaths.Add(path);

		return hatch;
	}

	private static bool HasInvalidXOrY(this Point2D point) => double.IsNaN(point.X) || double.IsNaN(point.Y);

	/// <summary>
	/// The array keeps the input order, so vertex order is preserved.
	/// </summary>
	private static ValueTask<Coordinate[]> GetCoordinatesFromPoints(IEnumerable<Point2D> points, Func<Point2D, Task<Coordinate>> coordinateTransform) => points.ToAsyncEnumerable().Select(async (Point2D p, CancellationToken _) => await coordinateTransform(p)).ToArrayAsync();

	/// <summary>
	/// Converts a feature's geometry and properties into a DXF block definition and an insert that references it.
	/// The block definition and insert are intended to be added to separate lines in the DXF output.
	/// </summary>
	/// <param name="blockName"></param>
	/// <param name="labelText"></param>
	/// <param name="featureGeometry"></param>
	/// <param name="attributes"></param>
	/// <param name="coordinateTransform"></param>
	/// <param name="color"></param>
	/// <param name="layer"></param>
	/// <param name="textHeight"></param>
	/// <returns></returns>
	public static async Task<DxfBlockResult?> ConvertToBlock(string blockName, string labelText, IGeometry? featureGeometry, List<(string Tag, string Prompt)> attributes, Func<Point2D, Task<Coordinate>> coordinateTransform, int color, string layer, double textHeight)
	{
		// A missing geometry or one that cannot be converted produces no block at all, not an
		// empty block.
		if (featureGeometry is null)
			return null;

		var geometryEntity = await ConvertGeometryToEntity(featureGeometry, coordinateTransform, color, layer);
		if (geometryEntity is null)
			return null;

		// Use the shared LabelPositioningHelper to find a geometrically good label position,
		// then transform it to CRS coordinates for DXF embedding.
		var labelGeoPosition = await coordinateTransform(LabelPositioningHelper.GetLabelPositionForGeometry(featureGeometry));
		// Z is forced to 0, so the label lies in the XY plane even for 3D input.
		var labelPoint = new DxfPoint(labelGeoPosition.X, labelGeoPosition.Y, 0);

		// Block insert point must coincide with geometry position - unless in the case of Point features which use the label position as the insert point.
		// See: https://help.autodesk.com/view/ACD/2026/ENU/?guid=GUID-24D59AF2-E1B0-4EA9-A25D-5126A4E55C3A
		var basePoint = GetGeometryAnchor(geometryEntity, labelPoint);

		// Blank names fall back to GALSANEX_BLOCK; invalid characters become "_" and the result is
		// upper-cased, so "my/pt 1" becomes "MY_PT_1".
		var sanitizedName = SanitizeDxfName(blockName, "_", "GALSANEX_BLOCK");
		// NAME is excluded here because both the definition and the insert always add their own
		// NAME attribute from labelText.
		var sanitizedAttributes = FilterAndSanitizeAttributes(attributes);

		var blockDef = CreateBlockDefinition(sanitizedName, geometryEntity, labelText, sanitizedAttributes, labelPoint, basePoint, color, layer, textHeight);
		var blockInsert = CreateBlockInsert(sanitizedName, labelText, sanitizedAttributes, labelPoint, basePoint, color, layer, textHeight);

		return new DxfBlockResult(blockDef, blockInsert);
	}

	private static async Task<DxfEntity?> ConvertGeometryToEntity(IGeometry featureGeometry, Func<Point2D, Task<Coordinate>> coordinateTransform, int color, string layer)
	{
		// Only the first ring of a polygon is used; unsupported geometry types map to null.
		return featureGeometry switch
		{
			Line2D l2d => await GeneratePolyline(l2d.Points, coordinateTransform, color, layer),
			Line3D l3d => await GeneratePolyline(l3d.Points, coordinateTransform, color, layer),
			GnssPosition gnss => await GeneratePoint(gnss, coordinateTransform),
			Point3D p3d => await GeneratePoint(p3d, coordinateTransform),
			Point2D p2d => await GeneratePoint(p2d, coordinateTransform),
			Polygon2D p2d => await GeneratePolygon(p2d.Rings[0], coordinateTransform, color, layer),
			Polygon3D p3d => await GeneratePolygon(p3d.Rings[0], coordinateTransform, color, layer),
			Polyline2D l2d => await GeneratePolyline(l2d.Points, coordinateTransform, color, layer),
			Polyline3D l3d => await GeneratePolyline(l3d.Points, coordinateTransform, color, layer),
			_ => null,
		};
	}

	/// <summary>
	/// Filters the raw attribute list to remove Name (already handled by the label) and sanitizes names for DXF.
	/// </summary>
	private static List<(string Tag, string Prompt, string Value)> FilterAndSanitizeAttributes(List<(string Tag, string Prompt)> attributes)
	{
		var result = new List<(string, string, string)>();
		foreach (var (Tag, Prompt) in attributes)
		{
			// Any casing of "Name" is dropped, so NAME never appears twice in one block.
			if (Tag.EqualsIgnoreCase("Name"))
				continue;

			// Invalid characters are removed rather than replaced; a blank tag returns null and is
			// skipped below.
			var sanitizedTag = SanitizeDxfName(Tag, "", null!);
			if (string.IsNullOrEmpty(sanitizedTag))
				continue;

			var sanitizedPrompt = SanitizeDxfText(Prompt ?? string.Empty);
			// Tuple order is (sanitized tag, raw tag, sanitized second item), so the raw tag
			// becomes the prompt and the second item becomes the value.
			result.Add((sanitizedTag, Tag, sanitizedPrompt));
		}
		return result;
	}

	/// <summary>
	/// Extracts the geometric anchor point from the geometry entity; falls back to the label point if no anchor can be found.
	/// </summary>
	private static DxfPoint GetGeometryAnchor(DxfEntity geometryEntity, DxfPoint fallback) => geometryEntity switch
	{
		DxfModelPoint mp => new(mp.Location.X, mp.Location.Y, 0),
		DxfPolyline pl when pl.Vertices.Count > 0 => new(pl.Vertices[0].Location.X, pl.Vertices[0].Location.Y, 0),
		DxfHatch hatch => hatch.BoundaryPaths.OfType<DxfHatch.PolylineBoundaryPath>().FirstOrDefault(p => p.Vertices.Count > 0)?.Vertices is { Count: > 0 } v
			? new DxfPoint(v[0].Location.X, v[0].Location.Y, 0)
			: new(fallback.X, fallback.Y, 0),
		_ => new(fallback.X, fallback.Y, 0),
	};

	/// <summary>
	/// Creates a DXF block definition containing shared geometry entity and attribute definitions.
	/// </summary>
	private static DxfBlock CreateBlockDefinition(string blockName, DxfEntity geometryEntity, string labelText, List<(string Tag, string Prompt, string Value)> attributes, DxfPoint labelPoint, DxfPoint basePoint, int color, string layer, double textHeight)
	{
		var block = new DxfBlock(blockName, layer)
		{
			BasePoint = basePoint,
		};

		// Attribute text goes on "<layer>-Attributes", so labels can be toggled separately from
		// the geometry.
		var attributeDefinitionLayer = layer + AttributesLayerSuffix;

		// Add shared geometry definition to the block entities
		geometryEntity.Layer = layer; // Make sure geometry inside block is on correct layer.
		geometryEntity.Color24Bit = color; // ..and correct color.
		// The same entity object is placed in the block, so its layer and colour are set first.
		block.Entities.Add(geometryEntity);

		// Primary NAME attribute definition on the attributes layer.
		block.Entities.Add(new DxfAttributeDefinition
		{
			TextTag = "NAME",
			Prompt = "Feature Name",
			Value = SanitizeDxfText(labelText),
			Location = labelPoint, // Location for attribute definitions is relative to block base point, so this should just be the label text point transformed to block coordinates.
			TextHeight = textHeight,
			Color24Bit = color,
			Layer = attributeDefinitionLayer,
		});

		// Secondary attribute definitions - share the attributes layer.
		foreach (var (tag, prompt, value) in attributes)
		{
			block.Entities.Add(new DxfAttributeDefinition
			{
				TextTag = tag,
				Prompt = prompt,
				Value = value,
				Location = labelPoint, // Location for attribute definitions is relative to block base point, so this should just be the label text point transformed to block coordinates.
				TextHeight = textHeight * SecondaryTextHeightRatio,
				Color24Bit = color,
				Layer = attributeDefinitionLayer,
			});
		}

		// Set flag so insert will expect attributes
		block.HasAttributeDefinitions = true;

		return block;
	}

	/// <summary>
	/// Creates a DXF INSERT entity that references the block definition and carries per-instance attribute values.
	/// </summary>
	private static DxfInsert CreateBlockInsert(string blockName, string labelText, List<(string Tag, string Prompt, string Value)> attributes, DxfPoint labelPoint, DxfPoint basePoint, int color, string layer, double textHeight)
	{
		var attributeDefinitionLayer = layer + AttributesLayerSuffix;

		// Inserted at the geometry anchor, which matches the block's BasePoint, so the block is
		// placed at its own origin.
		var insert = new DxfInsert
		{
			Name = blockName,
			Location = basePoint,
			Layer = layer,
			Color24Bit = color,
			HasAttributes = true,
		};

		// NAME attribute value on attribute layer.
		insert.Attributes.Add(new DxfAttribute
		{
			AttributeTag = "NAME",
			Value = SanitizeDxfText(labelText),
			Location = labelPoint, // Location for attributes is relative to block base point, so this should just be the label text point transformed to block coordinates.
			TextHeight = textHeight,
			Color24Bit = color,
			Layer = attributeDefinitionLayer
		});

		// Secondary attribute values on attribute layer.
		foreach (var (tag, _, value) in attributes)
		{
			// Same order, tags and height ratio as the definitions; e.g. textHeight 2.5 gives 2.0
			// for secondary text.
			insert.Attributes.Add(new DxfAttribute
			{
				AttributeTag = tag,
				Value = value,
				Location = labelPoint, // Location for attributes is relative to block base point, so this should just be the label text point transformed to block coordinates.
				TextHeight = textHeight * SecondaryTextHeightRatio,
				Color24Bit = color,
				Layer = attributeDefinitionLayer
			});
		}

		return insert;
	}

	/// <summary>
	/// Sanitizes a string for use inside a DXF attribute/text value.
	/// Replaces newlines and Unicode space characters that DXF doesn't support with regular spaces.
	/// </summary>
	internal static string SanitizeDxfText(string text)
	{
		// Null or empty input is returned as is, so null passes through.
		if (string.IsNullOrEmpty(text))
			return text;

		// Replace newlines with spaces
		text = text.Replace("\r\n", " ").Replace("\r", " ").Replace("\n", " ");

		// Replace Unicode space characters with regular spaces (DXF doesn't support them)
		text = UnicodeSpaceRegex().Replace(text, " ");

		return text;
	}

	private static string SanitizeDxfName(string name, string invalidCharReplacement, string defaultValue)
	{
		// The default is returned as given, without sanitizing, so callers may pass null to signal
		// "skip".
		if (string.IsNullOrWhiteSpace(name))
			return defaultValue;

		// Replace any characters that are invalid in DXF names with the given replacement
		name = Regex.Replace(name, InvalidDxfNameCharsPattern, invalidCharReplacement);

		// Replace Unicode space characters like en quad (U+2000) and em space (U+2003)
		// with regular spaces, then with underscores.
		name = UnicodeSpaceRegex().Replace(name, " ").Replace(" ", "_");

		// Truncate to DXF's 255 character limit for layer and block names
		if (name.Length > MaxDxfNameLength)
			name = name[..MaxDxfNameLength];

		// Upper-casing makes names that differ only by case collide.
		return name.ToUpperInvariant();
	}
}

public record DxfBlockResult(DxfBlock Block, DxfInsert Insert);
