using SQLite;
using Galsanex.Shared;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Entity;

namespace Galsanex.Storage.Migration;

public partial class OldTraitData : OldModel
{
    [Column("form_data_id")]
    public string FormDataId
    {
        get;
        set;
    }

    [Column("form_trait_id")]
    public string FormTraitId
    {
        get;
        set;
    }

    [Column("number_value")]
    public double? NumberValue
    {
        get;
        set;
    }

    [Column("string_value")]
    public string StringValue
    {
        get;
        set;
    }

    [Column("long_string_value")]
    public string LongStringValue
    {
        get;
        set;
    }

    [Column("value_id")]
    public string ValueId
    {
        get;
        set;
    }

    /// <summary>
    /// String values win over long string values; when both are null the display value is null.
    /// </summary>
    public string DisplayValue => StringValue ?? LongStringValue;
}
