/*
 * An old link-value row; ValueId is the Id of the target old record.
 */
using SQLite;

namespace Galsanex.Storage.Migration;

[Table("trait_data_linked_object_value")]
public partial class OldFormDataTraitData : OldTraitData
{
    [Column("value_id")]
    public string ValueId
    {
        get;
        set;
    }
}
