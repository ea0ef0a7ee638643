using SQLite;
using Galsanex.Storage.Model.MetaData;

namespace Galsanex.Storage.Migration
{
    ///<summary>Represents a numeric value trait</summary>
    [Table("NumberTraitData")]
    public record OldNumberTraitData : OldTraitData
    {
        ///<summary>The value of the NumericTrait</summary>
        public long? Value { get; set; }
    }
}
