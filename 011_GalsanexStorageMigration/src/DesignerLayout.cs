namespace Galsanex.Storage.Migration
{
    /// <summary>
    /// Where a field sits in the form designer: the layout id, the layout value and the field's
    /// sort order (OldFormTrait.ToRecordTypeTrait).
    /// </summary>
    public record DesignerLayout(string Id, int Layout, int? SortOrder);
}
