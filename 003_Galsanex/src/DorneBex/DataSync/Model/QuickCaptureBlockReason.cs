namespace DorneBex.DataSync.Model;

/// <summary>Indicates why quick capture is blocked for the selected route collection type.</summary>
public enum QuickCaptureBlockReason
{
    /// <summary>No block — quick capture is allowed.</summary>
    None,
    /// <summary>Route type requires a Point geometry but none was detected.</summary>
    NoPointGeometry,
    /// <summary>Route type requires a single point but multiple points were detected.</summary>
    MultiPointGeometry,
    /// <summary>One or more required fields or system attributes have no default value.</summary>
    RequiredFields
}
