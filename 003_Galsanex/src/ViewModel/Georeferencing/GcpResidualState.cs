namespace Galsanex.ViewModel.Georeferencing;

/// <summary>
/// Per-GCP fit-quality flag for the residual-table UI: good enough to keep, iffy but not
/// blocking, or bad enough to call out before the user finalizes. <see cref="Unknown"/> is the
/// case for GCPs that haven't been seen by any residual pass yet (e.g. brand-new GCPs the
/// user is in the middle of placing).
/// </summary>
public enum GcpResidualState
{
    /// <summary>
    /// Unknown until the GCP has gone through a residual pass.
    /// </summary>
    Unknown,
    Good,
    Warning,
    Bad
}
