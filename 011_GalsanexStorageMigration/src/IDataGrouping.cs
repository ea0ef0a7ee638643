namespace Galsanex.Storage.Migration
{
    /// <summary>
    /// An old row that belongs under a parent row (a form-trait link under its form).
    /// </summary>
    public interface IDataGrouping
    {
        string GroupParentId { get; }
    }
}
