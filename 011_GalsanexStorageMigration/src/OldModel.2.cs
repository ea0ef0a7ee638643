using SQLite;
using Galsanex.Shared;
using Galsanex.Storage.Model.Entity;

namespace Galsanex.Storage.Migration;

public partial class OldModel
{
    /// <summary>
    /// Id is ignored by SQLite-net and stored through RawId, so every id read from the database
    /// passes through NormalizeId.
    /// </summary>
    [PrimaryKey]
    [Ignore]
    public string Id
    {
        get;
        set;
    }

    [Column(IdPropertyName)]
    public virtual string RawId
    {
        get => Id;
        // Null stays null; any other value is normalized before it is stored, so lookups by Id
        // must use the normalized form.
        set => Id = value?.NormalizeId();
    }

    public override string ToString()
    {
        return $"{GetType().Name} ({Id ?? "NULL"})";
    }
}
