using Galsanex.Storage.Model.TraitValueTypes;

namespace Galsanex.ViewModel.TraitDataValues.PreRendering;

/// <summary>
/// Trait value types that the form treats alike whatever the data type.
/// </summary>
public static class DataValueType
{
    /// <summary>
    /// A trait that holds a collection of values: the List value type, which is 1 for every data
    /// type that has one.
    /// </summary>
    public const int Collection = (int)StringValueTypes.List;

    /// <summary>
    /// A link trait that holds an array of subsection records.
    /// </summary>
    public const int Array = (int)LinkValueTypes.Subsection;
}
