namespace Galsanex.Data.Import
{
    /// <summary>
    /// A record descibing a certain type of <see cref="ImportableSource"/>.
    /// </summary>
    /// <param name="Id">The unique identifier for the <see cref="ImportableSource"/>.</param>
    /// <param name="Name">The display name of the <see cref="ImportableSourceDescriptor"/>.</param>
    /// <param name="Description">A display description of what the <see cref="ImportableSource"/> provides.</param>
    public record ImportableSourceDescriptor(string Id, string Name, string Description);

    /// <summary>
    /// This class represents a hidden importable source that a user should not be able to select.
    /// It probably doesn't belong in core, but for now it's a part of how we want to determine whether an
    /// importable source is hidden from the user or not.
    /// </summary>
    /// <param name="Id">The unique identifier for the <see cref="ImportableSource"/>.</param>
    /// <param name="Name">The display name of the <see cref="ImportableSourceDescriptor"/>.</param>
    public record HiddenImportableSourceDescriptor(string Id, string Name) : ImportableSourceDescriptor(Id, Name, null)
    {
        /// <summary>
        /// A static instance of a folder hidden importable descriptor.
        /// </summary>
        public static readonly HiddenImportableSourceDescriptor Folder = new("@Folder", "Folder");
    };
}
