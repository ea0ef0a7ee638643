using System.Collections.Generic;
using System.Runtime.CompilerServices;
using SQLite;
using Galsanex.Shared;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Entity;

namespace Galsanex.Storage.Migration;

[Table("form_data")]
public partial class OldFormData : OldModel
{
    [Column("form_id")] public string FormId
    {
        get;
        set;
    }

    [Column("sort_date")] public double? SortDate
    {
        get;
        set;
    }

    [Column("has_errors")] public bool HasErrors
    {
        get;
        set;
    }

    [Column("metadata")] public string MetaData
    {
        get;
        set;
    }

    /// <summary>
    /// When forms is given, a FormId missing from it throws KeyNotFoundException. The record
    /// migration treats that as "skip this record".
    /// </summary>
    public Record ToRecord(IReadOnlyDictionary<string, RecordType> forms = null)
    {
        var rec = new Record(Id)
        {
            RecordTypeId = FormId,
        };
        if (forms != null)
        {
            rec.RecordType = forms[FormId];
        }
        // Records with no metadata keep the defaults for these fields and only get their
        // timestamps.
        var meta = MetaData == null ? null : MetaData.ToMetaData();
        if (meta != null)
        {
            if (meta.TryGetValue(GalsanexMetaDataCategories.Additional, out var additionalMetaData))
            {
                rec.AdditionalData = additionalMetaData as IEntityData ?? new OldAdditionalData(additionalMetaData);
            }

            if (meta.TryGetValue(GalsanexMetaDataCategories.Source, out var metaSource))
            {
                rec.SourceSystem = metaSource?.ToString();
            }

            if (meta.TryGetValue(GalsanexMetaDataCategories.TemplateVersion, out var metaVersion))
            {
                rec.TemplateVersion = metaVersion?.ToString();
            }

            if (meta.TryGetValue(GalsanexMetaDataCategories.Deactivated, out var metaDeactivated))
            {
                // Only a boxed true deactivates the record; a string "true" or a missing value
                // leaves it active.
                rec.Deactivated = metaDeactivated as bool? == true;
            }
        }

        // Timestamps are carried over from the old row as Unix milliseconds instead of using the
        // migration time.
        return rec with { Entity = rec.Entity with { CreatedAt = LocalCreate.ToUnixTimeMilliseconds(), UpdatedAt = LocalUpdate.ToUnixTimeMilliseconds() } };
    }
}
