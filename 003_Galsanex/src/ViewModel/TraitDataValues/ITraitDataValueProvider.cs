/*
 * Adds access to the raw value behind the trait's display string.
 */
namespace Galsanex.ViewModel.TraitDataValues
{
    public interface ITraitDataValueProvider : ITraitDataDisplayValue
    {
        object GetRawValue();
    }
}
