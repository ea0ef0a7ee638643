namespace Galsanex.ViewModel;

/// <summary>Which panel the import screen currently shows.</summary>
public enum ImportDisplay
{
    /// <summary>Nothing is active yet (initial state).</summary>
    Loading,
    /// <summary>
    /// Order follows the usual path from choosing a source to the summary and the issues list.
    /// </summary>
    QuickSelect,
    Sources,
    SourceConfig,
    Progress,
    Summary,
    Issues
}
