/*
 * Holds the state shared between migration phases: the destination storage, the read-only source
 * connection, and lookups that earlier phases fill and later phases read.
 */
using System;
using System.Collections.Generic;
using SQLite;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.MetaData;

namespace Galsanex.Storage.Migration;

public partial class StorageFormatMigration
{
    public record MigrationData(DataStorage Storage, SQLiteAsyncConnection Source)
    {
        public IReadOnlyDictionary<string, RecordTypeTrait> FormTraits { get; set; }
        /// <summary>
        /// Keyed by the RawId of the old blob value. Record conversion fills it and the attachment
        /// pass reads it.
        /// </summary>
        public Dictionary<string, (Record, OldBlobTraitData, AttachmentInfo)> AttachmentIds { get; set; }
        public Dictionary<string, Record> Records { get; set; }
        public Func<GalsanexData, TemplateData> GetCurrentTemplateData { get; set; }
        public List<TemplateData> TemplateData { get; set; }
        /// <summary>
        /// Link values whose target record was not migrated yet, each mapped to the record that
        /// holds the link.
        /// </summary>
        public Dictionary<OldFormDataTraitData, Record> MisOrderedForeignKeyRecords { get; set; }
        public Dictionary<string, RecordType> Subsections { get; set; }
        public IReadOnlyDictionary<string, RecordType> Forms { get; set; }
        public IReadOnlyDictionary<string, Trait> Traits { get; set; }
        public List<(Record Record, OldFormDataTraitData Trait)> SubsectionRecords { get; set; }
    }
}
