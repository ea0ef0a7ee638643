using System;
using SQLite;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Entity;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.TraitData;

namespace Galsanex.Storage.Migration;

partial record OldFormTrait : IDataGrouping
{
    public RecordTypeTrait ToRecordTypeTrait(Func<string, Trait> lookupTrait, Func<string, RecordType> lookup)
    {
        var form = lookup(FormId);
        var trait = lookupTrait(TraitId);
        // The old link id is kept as the layout id, and SortOrder keeps the field order. The
        // layout value 1 is passed as is.
        return new RecordTypeTrait(form, trait, layout: new DesignerLayout(Id, 1, SortOrder)) with
        {
            Entity = Entity with { CreatedAt = LocalCreate.ToUnixTimeMilliseconds(), UpdatedAt    = LocalUpdate.ToUnixTimeMilliseconds() }
        };
    }

    /// <summary>
    /// Groups form-trait links under their form.
    /// </summary>
    public string GroupParentId => FormId;
}
