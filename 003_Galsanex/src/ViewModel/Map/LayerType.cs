namespace Galsanex.ViewModel.Map;

/// <summary>
/// The kind of reference layer a file holds, as told by its extension.
/// </summary>
public enum LayerType
{
    VectorTiles,
    ImageOverlay
}
