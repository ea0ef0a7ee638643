namespace Galsanex.Data.Import
{
    /// <summary>
    /// DeferToProvider leaves the nesting choice to the provider's options.
    /// </summary>
    public enum ImportNesting
    {
        /// <summary>
        /// Based on the import options, nesting should be determined based on the provider.
        /// </summary>
        DeferToProvider,
        None,
        TopLevelOnly,
        All
    }
}
