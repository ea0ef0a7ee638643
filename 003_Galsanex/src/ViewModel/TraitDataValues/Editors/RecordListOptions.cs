namespace Galsanex.ViewModel.TraitDataValues.Editors;

/// <summary>
/// What a list of linked records offers; Update is everything a list that changes its links
/// offers.
/// </summary>
[Flags]
public enum RecordListOptions
{
    None = 0,
    CanSearch = 1,
    CanEdit = 2,
    CanDeleteRecord = 4,
    Update = CanSearch | CanEdit | CanDeleteRecord
}
