namespace Galsanex.Views.Effects
{
    /// <summary>
    /// Icon a material entry shows at its start: none, or the search glass.
    /// </summary>
    public enum MaterialEntryIcon
    {
        None,
        Search
    }
}
