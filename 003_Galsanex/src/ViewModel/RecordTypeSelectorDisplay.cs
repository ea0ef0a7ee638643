namespace Galsanex.ViewModel;

/// <summary>
/// Inner enum to hold the New Record or New Activity User Toggle in RecordForCollectionViewModel
/// </summary>
public enum RecordTypeSelectorDisplay
{
    /// <summary>
    /// Chooses whether record types are laid out as tiles or rows.
    /// </summary>
    Grid,
    List
}
