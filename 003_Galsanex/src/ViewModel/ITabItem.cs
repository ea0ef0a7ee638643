/*
 * A tab with text, an icon and a beta feature flag.
 */
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;

namespace Galsanex.ViewModel;

public interface ITabItem
{
    string Text { get; }

    AppIcon Icon { get; }

    bool IsBetaFeature { get; }
}
