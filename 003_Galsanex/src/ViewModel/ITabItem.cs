using DorneBex.Mvvm;

namespace Galsanex.ViewModel;

/// <summary>
/// Minimal tab description: label, icon and a beta marker.
/// </summary>
public interface ITabItem
{
    string Text { get; }

    AppIcon Icon { get; }

    bool IsBetaFeature { get; }
}
