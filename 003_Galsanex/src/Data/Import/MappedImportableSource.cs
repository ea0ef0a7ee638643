/*
 * Wraps another importable source and presents it through a set of field mappings. Mappings are
 * registered with MapField into a table keyed by target field name, and GetFields reports only
 * those target fields. GetRecords streams the inner source's records and wraps each one with this
 * source's descriptor and the mapping table. Record count, style, validation and spatial
 * configurability come straight from the inner source. Mappings should be in place before fields
 * or records are read, because both consult the table at the time of the call.
 */
using LorroMex.Logging;
using SimpleInjector;
using System.Runtime.CompilerServices;
using Galsanex.Storage;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.MetaData;

namespace Galsanex.Data.Import
{
    public sealed class MappedImportableSource : ImportableSource
    {
        private readonly IImportableSource _importableSource;
        /// <summary>
        /// One mapping per target field name, compared case-sensitively by the default string
        /// comparer; a later MapField for the same name replaces the entry unless the passthrough
        /// rule in MapField keeps the old one.
        /// </summary>
        private readonly Dictionary<string, MappedImportableField> _mappedFields = new Dictionary<string, MappedImportableField>();

        public MappedImportableSource(IImportableSource importableSource, ILogger logger, RecordType? recordType = null, IDataStorage? storage = null) : base(logger)
        {
            _importableSource = importableSource;
            // With a record type, the descriptor takes the record type's id, name and description
            // and keeps the inner descriptor's id and name alongside; without one, the inner
            // descriptor is reused unchanged.
            this.Descriptor = recordType is null ?
                importableSource.Descriptor :
                new MappedImportableSourceDescriptor(recordType.Id, recordType.Name, recordType.Description, importableSource.Descriptor.Id, importableSource.Descriptor.Name);
            this.RecordType = recordType;
            this.Storage = storage;
        }

        public override ImportableSourceDescriptor Descriptor { get; }

        public override SpatialReferenceConfigurability SpatialReferenceConfigurability => _importableSource.SpatialReferenceConfigurability;

        public RecordType? RecordType { get; }

        public IDataStorage? Storage { get; }

        public void ClearMappings()
        {
            _mappedFields.Clear();
        }

        public override Task<IReadOnlyList<ImportableField>> GetFields()
        {
            // Lists the target side of each mapping, not the inner source's columns (see
            // GetSourceFields); with no mappings the list is empty.
            return Task.FromResult<IReadOnlyList<ImportableField>>(_mappedFields.Values.Select(v => v.TargetField).ToList());
        }

        public MappedImportableField? GetMappedField(string name)
        {
            // Returns null when no mapping targets that name.
            return _mappedFields.TryGetValue(name, out var field) ? field : null;
        }

        public override Task<IReadOnlyDictionary<string, object>> GetMetadata()
        {
            // Metadata is always empty; the inner source's metadata is not forwarded.
            return Task.FromResult<IReadOnlyDictionary<string, object>>(System.Collections.Immutable.ImmutableDictionary<string, object>.Empty);
        }

        public override async IAsyncEnumerable<IImportableRecord> GetRecords()
        {
            var mappedFields = _mappedFields ?? new Dictionary<string, MappedImportableField>();

            // Records are wrapped lazily one at a time as the inner stream yields them, so no
            // record is read until the caller enumerates.
            await foreach (var record in _importableSource.GetRecords())
            {
                yield return MappedImportableRecord.Create(record, this.Descriptor, mappedFields!);
            }
        }

        public override Task<int> GetRecordCount()
        {
            // Mapping never filters records, so the inner count still applies.
            return _importableSource.GetRecordCount();
        }

        public Task<IReadOnlyList<ImportableField>> GetSourceFields()
        {
            return _importableSource.GetFields();
        }

        public override Task<StyleMetaData> GetStyle()
        {
            return _importableSource.GetStyle();
        }

        public void MapField(MappedImportableField mappedImportableField)
        {
            _ = mappedImportableField ?? throw new ArgumentNullException(nameof(mappedImportableField));
            // Routes the field's warnings to this source's Warn; this happens even if the mapping
            // is then rejected below.
            mappedImportableField.EnableWarnings(Warn);
            var targetFieldName = mappedImportableField.TargetField.Name;

            if (_mappedFields.TryGetValue(targetFieldName, out var mf))
            {
                // A passthrough mapping never displaces a non-passthrough one. For example, if
                // "Name" is already mapped to a trait, a later passthrough for "Name" is dropped
                // with a warning, while any other combination replaces the entry.
                if (mappedImportableField is PassThroughMappedImportableField && mf is not PassThroughMappedImportableField)
                {
                    Logger.Warn($"Mapping already existed for {targetFieldName}. Will not override with passthrough mapping");
                    return;
                }
                Logger.Warn($"Replacing existing mapped field {targetFieldName}");
            }
            _mappedFields[targetFieldName] = mappedImportableField!;
        }


        public override Task<ImportableSourceValidationError?> ValidateSource()
        {
            return _importableSource.ValidateSource();
        }
    }
}
