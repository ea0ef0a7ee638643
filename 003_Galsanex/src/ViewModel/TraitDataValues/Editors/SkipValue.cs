namespace Galsanex.ViewModel.TraitDataValues.Editors;

/// <summary>
/// Marks a conditional set-value action that skips the field instead of writing a value; there is
/// one instance, so it can be found and removed in the pending value lists.
/// </summary>
public sealed class SkipValue
{
    public static SkipValue Instance { get; } = new();

    private SkipValue()
    {
    }
}
