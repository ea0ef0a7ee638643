namespace Galsanex.Data.Import
{
    /// <summary>
    /// A record describing a single <see cref="IImportableRecord"/> of an <see cref="ImportableSource"/>.
    /// </summary>
    /// <param name="Id">The unique identifier of the record within its source.</param>
    /// <param name="Name">The display name of the record.</param>
    /// <param name="TimeStamp">The time the record carries, if any.</param>
    /// <param name="Source">The descriptor of the source the record belongs to.</param>
    public record ImportableRecordDescriptor(string Id, string Name, System.DateTime? TimeStamp, ImportableSourceDescriptor Source);
}
