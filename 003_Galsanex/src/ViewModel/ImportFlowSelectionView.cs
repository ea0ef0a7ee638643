namespace Galsanex.ViewModel;

/// <summary>
/// Which face of Import Data the user is looking at: the first fork (how they want to bring
/// data in), the quick select list, or, after picking Select File, the file chooser.
/// </summary>
public enum ImportFlowSelectionView
{
    /// <summary>
    /// Mode is the first fork; SelectFile is reached only after choosing Select File.
    /// </summary>
    Mode,
    QuickSelect,
    SelectFile
}
