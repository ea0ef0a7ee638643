/*
 * Wraps a parsed-field record so that reads go through field mappings. Each getter looks the
 * requested name up in MappedFields, and on a hit lets the mapped field compute the value from the
 * unwrapped SourceRecord. An unmapped name is read from SourceRecord directly. Because mapped
 * fields receive SourceRecord rather than this wrapper, their own reads see unmapped columns, so
 * one mapping cannot feed another.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Galsanex.Storage.Model;

namespace Galsanex.Data.Import
{
    /// <summary>
    ///     A record of importable parseable fields that have been mapped to target fields.
    /// </summary>
    public sealed class MappedParsedFieldImportableRecord : MappedImportableRecord, IParsedFieldImportableRecord
    {
        public MappedParsedFieldImportableRecord(IParsedFieldImportableRecord record,
            ImportableSourceDescriptor importableSourceDescriptor, Dictionary<string, MappedImportableField> mappedFields) :
            base(record, importableSourceDescriptor, mappedFields)
        {
            SourceRecord = record;
        }

        public IParsedFieldImportableRecord SourceRecord { get; }

        /// <summary>
        /// Boolean reads resolve to a single value, while the other getters return async streams
        /// that may hold several values.
        /// </summary>
        public Task<ParsedFieldValue<bool>?> GetBoolean(string name)
        {
            return MappedFields.TryGetValue(name, out var map)
                ? map.GetBoolean(SourceRecord)
                : SourceRecord.GetBoolean(name);
        }

        public IAsyncEnumerable<ParsedFieldValue<DateTime>?> GetDateTime(string name)
        {
            return MappedFields.TryGetValue(name, out var map)
                ? map.GetDateTime(SourceRecord)
                : SourceRecord.GetDateTime(name);
        }

        public IAsyncEnumerable<ParsedFieldValue<double>?> GetDecimal(string name)
        {
            return MappedFields.TryGetValue(name, out var map)
                ? map.GetDecimal(SourceRecord)
                : SourceRecord.GetDecimal(name);
        }

        public IAsyncEnumerable<ImportableGeometry?> GetGeometry(string name)
        {
            // A mapped point field builds its geometry here from the source record's coordinate
            // columns.
            return MappedFields.TryGetValue(name, out var map)
                ? map.GetGeometry(SourceRecord)
                : SourceRecord.GetGeometry(name);
        }

        public IAsyncEnumerable<ParsedFieldValue<long>?> GetNumber(string name)
        {
            return MappedFields.TryGetValue(name, out var map)
                ? map.GetNumber(SourceRecord)
                : SourceRecord.GetNumber(name);
        }

        public IAsyncEnumerable<ParsedFieldValue<string>?> GetString(string name)
        {
            return MappedFields.TryGetValue(name, out var map)
                ? map.GetString(SourceRecord)
                : SourceRecord.GetString(name);
        }
    }
}
