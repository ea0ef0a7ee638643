using DorneBex.DataSync.Georeferencing;

namespace Galsanex.ViewModel.Map;

/// <summary>
/// What the project keeps for an image reference layer: the shift applied when it is drawn (in
/// metres, x east and y south), the name of the original image kept beside a converted layer, and
/// the ground control points it was georeferenced with, so the georeference can be edited again;
/// Rotation is the clockwise turn in degrees the image is drawn with.
/// </summary>
public record ImageLayerMetaData(
    double? XOffsetMeters = null,
    double? YOffsetMeters = null,
    string? OriginalImageFileName = null,
    IReadOnlyList<GroundControlPoint>? GeoreferencingGcps = null,
    double? Rotation = null);
