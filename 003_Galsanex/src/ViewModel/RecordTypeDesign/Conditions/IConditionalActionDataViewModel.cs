/*
 * Exposes conditional action data through a display string and an untyped value. The covariant
 * generic form re-declares Value with a typed result.
 */
namespace Galsanex.ViewModel.RecordTypeDesign.Conditions;

public interface IConditionalActionDataViewModel
{
    string DisplayValue { get; }
    object? Value { get; }

    object? GetConditionalActionData();
}

public interface IConditionalActionDataViewModel<out T> : IConditionalActionDataViewModel
{
    new T Value { get; } // The actual typed value (e.g., FalseActionTraitValueInfo)
}
