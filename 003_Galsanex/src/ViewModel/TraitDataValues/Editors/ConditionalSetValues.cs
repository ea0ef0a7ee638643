namespace Galsanex.ViewModel.TraitDataValues.Editors;

/// <summary>
/// The values a condition executor's set-value actions still apply to a field: a value in Once is
/// applied a single time and then removed; Always holds the value applied on every change.
/// </summary>
public class ConditionalSetValues
{
    public List<object> Once { get; } = new();

    public List<object> Always { get; } = new();

    public bool IsSettingOnce => Once.Count > 0;

    public bool IsSettingAlways => !IsSettingOnce && Always.Count > 0;
}
