/*
 * Lets an existing record importer import through field mappings by wrapping it and handing itself
 * back to that importer as the mapped record.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Mutable;

namespace Galsanex.Data.Import
{
    /// <summary>
    ///     A importable representation of a record to be imported through mapped fields
    /// </summary>
    internal sealed class MappedRecordImporter : MappedImportableRecord, IRecordImporter
    {
        public MappedRecordImporter(IRecordImporter sourceRecord, ImportableSourceDescriptor importableSourceDescriptor,
            Dictionary<string, MappedImportableField> mappedFields) : base(sourceRecord, importableSourceDescriptor,
            mappedFields)
        {
            SourceRecord = sourceRecord;
        }

        public IRecordImporter SourceRecord { get; }

        public Task<MutableRecord> Import(IEnumerable<ImportableField> fields, ImportedRecordTypeMap map,
            ImportMessageHelper messageHelper)
        {
            // The fields argument is not used. The wrapped importer reads values through this
            // wrapper, so mapped names resolve through MappedFields.
            return SourceRecord.Import(this, map, messageHelper);
        }

        public Task<MutableRecord> Import(MappedImportableRecord mappedRecord, ImportedRecordTypeMap map,
            ImportMessageHelper messageHelper)
        {
            // Reached when one mapped importer wraps another, because the outer one passes itself
            // to the inner one's mapped overload, so nesting is rejected.
            throw new InvalidOperationException("You shouldn't map a record importer to another mapped record importer");
        }
    }
}
