using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Galsanex.Map;

/// <summary>
/// Represents information about a vector tile.
/// </summary>
/// <param name = "Tilestats">A collection of statistical information
/// about the tile, including details such as the number of layers and the attributes within each layer.</param>
/// <param name = "VectorLayers">A collection of layers contained
/// in the vector tile, where each layer includes a unique identifier, an optional description, and field definitions.</param>
public record VectorTileInformation(
	[property: JsonPropertyName("tilestats")] Tilestats Tilestats,
	[property: JsonPropertyName("vector_layers")] List<VectorLayer> VectorLayers
);

/// <summary>
/// Represents a collection of statistics associated with a vector tile layer.
/// </summary>
/// <remarks>The <see cref = "Tilestats" /> class provides information about the structure and attributes of a
/// vector tile, including the number of layers and detailed metadata for each layer. This data can be used for tasks
/// such as rendering, analysis, or debugging of vector tile datasets.</remarks>
/// <param name = "LayerCount">The total number of layers within the tile.
/// This provides a quick overview of the complexity of the vector tile.</param>
/// <param name = "Layers">A list containing information about each individual layer in the tile,
/// including metadata such as attributes, feature counts, and geometry types.</param>
public record Tilestats(
	[property: JsonPropertyName("layerCount")] long LayerCount,
	[property: JsonPropertyName("layers")] List<LayerInformation> Layers
);

/// <summary>
/// Represents information about a geographical data layer.
/// </summary>
/// <remarks>The <see cref = "LayerInformation" /> record encapsulates details about a layer, including its
/// name,
/// geometry type, the number of features it contains, and metadata about its attributes.</remarks>
/// <param name = "AttributeCount">The number of attributes associated with the layer.</param>
/// <param name = "Attributes">A list of attributes describing the data within the layer.</param>
/// <param name = "Count">The total number of features in the layer.</param>
/// <param name = "Geometry">The geometry type of the layer (e.g., "Point", "LineString", "Polygon").</param>
/// <param name = "Name">The name of the layer.</param>
public record LayerInformation(
	[property: JsonPropertyName("attributeCount")] long AttributeCount,
	[property: JsonPropertyName("attributes")] List<Attribute> Attributes,
	[property: JsonPropertyName("count")] long Count,
	[property: JsonPropertyName("geometry")] string Geometry,
	[property: JsonPropertyName("layer")] string Name
);

/// <summary>
/// Represents an attribute of a layer, including its metadata such as type, value range, and associated values.
/// </summary>
/// <remarks>The <see cref = "Attribute" /> type is used to define the metadata for an attribute in a layer,
/// such as a geographic feature. It includes information about the attribute's type, possible
/// values, and optional value constraints (e.g., minimum and maximum values for numeric attributes). This is
/// often used in mapping or geospatial data processing scenarios.</remarks>
/// <param name = "AttributeAttribute">The name or identifier of the attribute.</param>
/// <param name = "Count">The total number of occurrences or features associated with the attribute.</param>
/// <param name = "Type">The data type of the attribute (e.g., "string", "number", "boolean").</param>
/// <param name = "Values">A list of possible values for the attribute. This may include all unique values
/// if the attribute has a manageable number of distinct values.</param>
/// <param name = "Max">The maximum value of the attribute, if applicable. This is often used for numeric attributes.</param>
/// <param name = "Min">The minimum value of the attribute, if applicable. This is often used for numeric attributes.</param>
public record Attribute(
	[property: JsonPropertyName("attribute")] string AttributeAttribute,
	[property: JsonPropertyName("count")] long Count,
	[property: JsonPropertyName("type")] string Type,
	[property: JsonPropertyName("values")] List<object> Values,
	[property: JsonPropertyName("max")]
	[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	double? Max = null,
	[property: JsonPropertyName("min")]
	[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	double? Min = null
);

/// <summary>
/// Represents a vector layer in a map tileset, including metadata about its fields and zoom level constraints.
/// </summary>
/// <remarks>A vector layer is a fundamental component of vector tiles, used to organize and store geographic
/// features. Each layer can define its own fields, which are essentially metadata about the features in the layer, and
/// specify zoom level ranges where the layer is visible.</remarks>
/// <param name = "Description">A description of the layer, providing context for its purpose or contents.</param>
/// <param name = "Fields">The set of fields associated with the layer, defining the structure of the data.</param>
/// <param name = "Id">A unique identifier for the vector layer.</param>
/// <param name = "Maxzoom">The maximum zoom level at which the layer is visible. Defaults to 0.</param>
/// <param name = "Minzoom">The minimum zoom level at which the layer is visible. Defaults to 0.</param>
public record VectorLayer(
	[property: JsonPropertyName("description")] string Description,
	[property: JsonPropertyName("fields")] Fields Fields,
	[property: JsonPropertyName("id")] string Id,
	[property: JsonPropertyName("maxzoom")] long Maxzoom = 0,
	[property: JsonPropertyName("minzoom")] long Minzoom = 0
);
