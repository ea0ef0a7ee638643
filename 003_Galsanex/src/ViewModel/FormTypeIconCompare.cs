using System.Collections.Generic;

namespace Galsanex.ViewModel;

/// Defines a comparer for form type list items.
public class FormTypeIconCompare : IEqualityComparer<RecordTypeItem>
{
    /// <inheritdoc />
    public bool Equals(RecordTypeItem x, RecordTypeItem y) => x?.Color == y?.Color && x?.Icon == y?.Icon;

    /// <inheritdoc />
    public int GetHashCode(RecordTypeItem obj) => obj.Icon.GetHashCode();
}
