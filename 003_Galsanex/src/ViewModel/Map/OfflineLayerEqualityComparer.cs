namespace Galsanex.ViewModel.Map;

/// <summary>
/// Allows OfflineLayer extraction based on Name
/// </summary>
public class OfflineLayerEqualityComparer : IEqualityComparer<OfflineLayer> {
    public bool Equals(OfflineLayer? x, OfflineLayer? y) {
        // ReSharper disable once ArrangeMethodOrOperatorBody
        if (x == null && y == null) return true;
        if (x == null || y == null) return false;
        // Only Name is compared, so two layers with the same name but different paths count as
        // equal.
        return x.Name == y.Name;
    }

    /// <summary>
    /// The hash uses Name alone so that it stays consistent with Equals.
    /// </summary>
    public int GetHashCode(OfflineLayer obj) => HashCode.Combine(obj.Name);
}
