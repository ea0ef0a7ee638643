namespace Galsanex.Storage.Model.Mutable;

/// <summary>
/// The values of a collection (list) trait while a record is edited, in their order; an entry is
/// null until a value is entered in it.
/// </summary>
public class MutableDataCollection : List<object?>
{
    public MutableDataCollection()
    {
    }

    public MutableDataCollection(IEnumerable<object?> values) : base(values)
    {
    }
}
