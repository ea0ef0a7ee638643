/*
 * Maps the SQLite columns of OldTraitData that hold the form trait id and the value. The value may
 * be held as a number, a string, a long string or a value id.
 */
using SQLite;
using Galsanex.Shared;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Entity;

namespace Galsanex.Storage.Migration;

public partial record OldTraitData
{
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
}
