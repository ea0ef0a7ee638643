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
        // The old link id is kept as the record-type trait id, and SortOrder keeps the field order.
        return new RecordTypeTrait(form, trait, null, Id) with
        {
            SortOrder = SortOrder, LocalCreated = LocalCreate, LocalUpdated = LocalUpdate
        };
    }

    /// <summary>
    /// Groups form-trait links under their form.
    /// </summary>
    public string GroupParentId => FormId;
}
