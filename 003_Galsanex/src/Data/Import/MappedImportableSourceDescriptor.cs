namespace Galsanex.Data.Import
{
    /// <summary>
    /// A record descibing a mapped type of <see cref="ImportableSource"/>.
    /// </summary>
    /// <param name="Id">The unique identifier for the <see cref="ImportableSource"/> requesting export API.</param>
    /// <param name="Name">The display name of the <see cref="ImportableSourceDescriptor"/>.</param>
    /// <param name="Description">A display description of what the <see cref="ImportableSource"/> provides.</param>
    /// <param name="SourceId">The identifier of the input sourse to which this <see cref="ImportableSourceDescriptor"/> is mapped.</param>
    /// <param name="SourceName">The display name for this <see cref="ImportableSourceDescriptor"/>.</param>
    public record MappedImportableSourceDescriptor(
        string Id,
        string Name,
        string Description,
        string SourceId,
        string SourceName)
        : ImportableSourceDescriptor(Id, Name, Description);
}
