namespace Galsanex.Storage.Migration
{
    /// <summary>
    /// Keys of the input settings in an old trait's metadata.
    /// </summary>
    public static class OldInputTraitProperties
    {
        public const string DefaultValue = @"DefaultValue";
        public const string Options = @"Options";
        public const string Prefix = @"Prefix";
        public const string Suffix = @"Suffix";
        public const string IsSecure = @"IsSecure";
        public const string IsFirst = @"IsFirst";
    }
}
