namespace Galsanex
{
    /// <summary>
    /// Heights the platform reports for its top bars, which pages are offset by.
    /// </summary>
    public interface IPlatformOffsets
    {
        double TopNavigationBar { get; }

        double TopStatusBar { get; }
    }
}
