/*
 * Renders a trait as a read-only list of child renderers.
 */
namespace Galsanex.ViewModel.TraitDataValues;

public interface ITraitDataListRenderer : ITraitDataRenderer
{
    IReadOnlyList<ITraitDataRenderer> Values { get; }
}
