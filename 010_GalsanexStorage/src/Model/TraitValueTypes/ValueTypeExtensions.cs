using System;
using JetBrains.Annotations;

namespace Galsanex.Storage.Model.TraitValueTypes;

/// <summary>
///     Value types that deal with values
/// </summary>
public static class ValueTypeExtensions
{
    /// <summary>
    ///     Whether a trait should have it's data stored as a list
    /// </summary>
    /// <param name="trait"></param>
    [Pure]
    public static bool IsListTrait(this Trait trait)
    {
        // A null trait is not a list.
        return trait != null && IsListTrait(trait.DataType, trait.ValueType);
    }

    /// <summary>
    /// A null valueType casts to a null enum and matches no pattern, so it yields false, except for
    /// Attachment, which is always a list. Data types without a case also yield false.
    /// </summary>
    [Pure]
    public static bool IsListTrait(this DataType dataType, int? valueType) => dataType switch
    {
        DataType.String => (StringValueTypes?)valueType is StringValueTypes.List or StringValueTypes.PickList or StringValueTypes.ImageAssetList or >= StringValueTypes.SelectList and <= StringValueTypes.NumericText,
        DataType.Number => (NumberValueTypes?)valueType == NumberValueTypes.List,
        DataType.Decimal=> (DecimalValueTypes?)valueType == DecimalValueTypes.List,
        DataType.Bool => (BoolValueTypes?)valueType == BoolValueTypes.List,
        DataType.DateTime => (DateTimeValueTypes?)valueType == DateTimeValueTypes.List,
        DataType.Blob => (BlobValueTypes?)valueType == BlobValueTypes.List,
        DataType.Attachment => true,
        DataType.GeoSpatial => (GeoSpatialValueTypes?)valueType == GeoSpatialValueTypes.MultiGeometry,
        DataType.Link => (LinkValueTypes?)valueType == LinkValueTypes.List,
        _ => false
    };

    /// <summary>
    ///     Returns the default value type to use when this data type is converted to a list. Omits the
    ///     basic value type which indicates a single type
    /// </summary>
    /// <param name="dataType"></param>
    [Pure]
    public static int GetListValueType(this DataType dataType) => dataType switch
    {
        DataType.String => (int)StringValueTypes.List,
        DataType.Number => (int)NumberValueTypes.List,
        DataType.Decimal => (int)DecimalValueTypes.List,
        DataType.Bool => (int)BoolValueTypes.List,
        DataType.DateTime => (int)DateTimeValueTypes.List,
        DataType.Logic => (int)LogicValueTypes.List,
        DataType.Link => (int)LinkValueTypes.List,
        DataType.Blob => (int)BlobValueTypes.List,
        DataType.GeoSpatial => (int)GeoSpatialValueTypes.MultiGeometry,
        DataType.Attachment => (int)AttachmentValueTypes.List,
        _ => throw new ArgumentOutOfRangeException(nameof(dataType), dataType, null)
    };
}
