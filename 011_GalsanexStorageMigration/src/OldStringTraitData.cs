/*
 * Declares the legacy string trait row mapped to the StringTraitData table, holding one nullable
 * text value in a plain backing field.
 */
namespace Galsanex.Storage.Migration
{
    using System.Diagnostics.Tracing;

    using SQLite;

    using Galsanex.Storage;
    using Galsanex.Storage.Model;

    [Table("StringTraitData")]
    #nullable enable
    public record OldStringTraitData : OldTraitData
    {
        string? _value;
        public string? Value
        {
            get
            {
                return _value;
            }
            set
            {
                _value = value;
            }
        }
    }
}
