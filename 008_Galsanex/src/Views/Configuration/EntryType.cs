namespace Galsanex.Views.Configuration
{
    /// <summary>
    /// What an entry holds: free text, a number (numeric keyboard), or a value picked from a
    /// selector instead of typed.
    /// </summary>
    public enum EntryType
    {
        Text,
        Numeric,
        Selector
    }
}
