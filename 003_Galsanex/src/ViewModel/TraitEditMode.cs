namespace Galsanex.ViewModel;

/// <summary>
/// Enum defining the mode that trait might be saved in
/// </summary>
public enum TraitEditMode
{
    /// <summary>
    /// Unedited trait, mode not explicitly defined
    /// </summary>
    Undefined,

    /// <summary>
    /// Make changes only to current form
    /// </summary>
    CurrentFormOnly,

    /// <summary>
    /// Make changes to all forms where this trait is present
    /// </summary>
    ApplyToAllForms
};
