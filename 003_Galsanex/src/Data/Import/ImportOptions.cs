namespace Galsanex.Data.Import
{
    /// <summary>
    /// Specifies common options applicable to both import and export operations.
    /// </summary>
    public record ImportOptions
    {
        /// <summary>
        /// Gets a default set of <see cref="ImportOptions"/>.
        /// </summary>
        public static readonly ImportOptions Default = new ImportOptions()
        {
            Nesting = ImportNesting.DeferToProvider
        };

        /// <summary>
        /// Gets the parent-child nesting mode for the data item being imported.
        /// </summary>
        public ImportNesting Nesting { get; set; }
    }
}
