namespace Galsanex.ViewModel;

/// <summary>
/// Enum determining a Subsection's Display Type
/// </summary>
public enum SubsectionType
{
    /// <summary>
    /// Subsection should display as a new tab on the current form
    /// </summary>
    NewSubsectionTab,

    /// <summary>
    /// Subsection should display an existing subsection from a form
    /// </summary>
    Existing,

    /// <summary>
    /// Subsection is a linked in from another project to display on current form
    /// </summary>
    LinkedTable
}
