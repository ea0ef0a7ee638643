namespace Galsanex.ViewModel;

/// <summary>
/// The user's answer to the import preview, which shows what the data will become.
/// </summary>
public enum ImportPreviewChoice
{
    /// <summary>The preview summary is what they expected: run the import.</summary>
    Confirmed,

    /// <summary>Close this preview and pick another sheet, sheet type, part, or layer, which
    /// produces a new preview.</summary>
    ChooseDifferent,

    /// <summary>Back out to where this preview was requested from.</summary>
    Cancel
}
