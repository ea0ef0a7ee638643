namespace Galsanex.ViewModel.Map;

/// <summary>
/// Indicates update of an offline layer by reference found
/// </summary>
public class OfflineLayerUpdatedEventArgs(OfflineLayer layer) : EventArgs
{
    /// <summary>
    /// This is the layer passed to the constructor.
    /// </summary>
    public OfflineLayer Layer { get; set; } = layer;
}
