namespace Galsanex.ViewModel;

/// <summary>
/// Enumeration that identifies additional information about why the user may not be able to 
/// select a Record Type to create, in the case of Template Corruption
/// </summary>
public enum TemplateCorruptionKind
{
    /// <summary>
    /// Details not specified
    /// </summary>
    NotSpecified = 0,

    /// <summary>
    /// Additional details: Node does not have a parent, missing a parent
    /// </summary>
    MissingParent,

    /// <summary>
    /// Additional details: Cannot create more sub records beyond the max tree depth node outlined in the template
    /// </summary>
    MaxTreeDepthExceeded
}
