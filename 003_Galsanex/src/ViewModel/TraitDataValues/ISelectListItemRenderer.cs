using CommunityToolkit.Mvvm.Input;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;

namespace Galsanex.ViewModel.TraitDataValues;

public interface ISelectListItemRenderer : ITraitDataRenderer<StringTraitData>
{
    /// <summary>
    /// The color to display if the item has a preferred display color
    /// </summary>
    string? Color { get; }

    /// <summary>
    /// Nullable display text for the item.
    /// </summary>
    string? DisplayText { get; }

    bool IsColored { get; }
    bool IsChecked { get; }
}
