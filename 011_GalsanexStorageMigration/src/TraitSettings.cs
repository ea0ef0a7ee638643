namespace Galsanex.Shared
{
    /// <summary>
    /// Input settings of an old trait, read from its metadata (OldTrait.ToTraitSettings).
    /// </summary>
    public class TraitSettings
    {
        public string DefaultValue { get; set; }
        public string Options { get; set; }
        public string Prefix { get; set; }
        public string Suffix { get; set; }
        public bool? IsSecure { get; set; }
        public bool? IsFirst { get; set; }

        /// <summary>
        /// True when any setting was read.
        /// </summary>
        public bool HasPropertiesSet() =>
            DefaultValue != null || Options != null || Prefix != null || Suffix != null || IsSecure != null || IsFirst != null;
    }
}
