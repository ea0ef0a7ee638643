namespace Galsanex.ViewModel;

/// <summary>
/// Categories used to group the selectable icons
/// </summary>
public enum IconCategory
{
    /// <summary>
    /// All is a catch-all filter over every category and is not a group of its own.
    /// </summary>
    All,
    General,
    Utilities,
    Irrigation,
    Agriculture,
    NaturalResources,
    AlphaNumeric
}
