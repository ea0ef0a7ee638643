/*
 * Exposes a list of KML containers as an importable source in which each container becomes one
 * record. The source declares a fixed field set of id, name, description and folder relationship,
 * and every record answers reads for those fields. Each record also answers the timestamp field.
 * Records are built lazily from the stored container list each time GetRecords is enumerated, and
 * each receives this source's descriptor. The record count is the list length, and metadata, style
 * and validation results are fixed values that do not depend on the containers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LorroMex.Logging;
using SharpKml.Dom;
using Galsanex.Storage.Model.MetaData;

namespace Galsanex.Data.Import
{
    public class KmlFoldersImportableSource : ImportableSource
    {
        /// <summary>
        /// Each entry pairs a container with its parent, and each entry yields exactly one record.
        /// </summary>
        private readonly IReadOnlyList<KmlImportableSourceProvider.KmlContainer> _containers;
        private readonly ILogger _logger;

        internal KmlFoldersImportableSource(IReadOnlyList<KmlImportableSourceProvider.KmlContainer> containers, ILogger logger) : base(logger)
        {
            _containers = containers;
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // Set once here and passed to every record as its source descriptor.
            Descriptor = HiddenImportableSourceDescriptor.Folder;
        }

        public override ImportableSourceDescriptor Descriptor { get; }

        public override SpatialReferenceConfigurability SpatialReferenceConfigurability => SpatialReferenceConfigurability.Fixed;

        public override Task<IReadOnlyList<ImportableField>> GetFields()
        {
            // The `with` expression copies the shared id field and changes only ReservedName, so
            // the shared instance keeps its value; a reserved name "X" becomes "KML_X". Name is
            // unchanged, so GetString still matches it by IdField.Name.
            var fields = new List<ImportableField>
            {
                ImportableField.IdField with
                {
                    ReservedName = $"KML_{ImportableField.IdField.ReservedName}"
                },
                ImportableField.NameField,
                ImportableField.DescriptionField,
                ImportableRelationshipField.FolderRelationshipField
            };

            return Task.FromResult<IReadOnlyList<ImportableField>>(fields);
        }

        public override Task<IReadOnlyDictionary<string, object>> GetMetadata()
        {
            return Task.FromResult<IReadOnlyDictionary<string, object>>(new Dictionary<string, object>());
        }

        public override IAsyncEnumerable<IImportableRecord> GetRecords()
        {
            // Select is deferred, so each enumeration builds new record objects from the current
            // list.
            return _containers.Select(c => new KmlContainerImportableRecord(c, _logger, Descriptor)).ToAsyncEnumerable().Cast<IImportableRecord>();
        }

        public override Task<int> GetRecordCount()
        {
            // Read from the list length without enumerating GetRecords, so it matches the number
            // of records produced.
            return Task.FromResult(_containers.Count);
        }

        public override Task<StyleMetaData> GetStyle()
        {
            // Returns the same style for every call, independent of the containers.
            return Task.FromResult(new StyleMetaData(51, "#1565C0"));
        }

        public override Task<ImportableSourceValidationError> ValidateSource()
        {
            // A null result reports no validation error, so this source always passes validation.
            return Task.FromResult((ImportableSourceValidationError)null);
        }

        private sealed class KmlContainerImportableRecord : ParsedFieldImportableRecord
        {
            private readonly Container _container;
            private readonly ILogger _logger;
            /// <summary>
            /// May be null; the folder relationship field then yields one value whose text is null.
            /// </summary>
            private readonly Container _parent;

            public KmlContainerImportableRecord(KmlImportableSourceProvider.KmlContainer container, ILogger logger, ImportableSourceDescriptor source)
            {
                _logger = logger ?? throw new ArgumentNullException(nameof(logger));
                _parent = container.Parent;
                _container = container.Container;

                // Built once from the container; the name and timestamp reads later return these
                // stored values.
                Descriptor = new ImportableRecordDescriptor(_container.GetId(), _container.GetName(), _container.GetTimestamp(), source);
            }

            public override ImportableRecordDescriptor Descriptor { get; }

            public override IAsyncEnumerable<ParsedFieldValue<string>> GetString(string name)
            {
                // Field names match regardless of case, so "name" and "NAME" both select this
                // branch.
                if (name.Equals(ImportableField.NameField.Name, StringComparison.OrdinalIgnoreCase))
                {
                    return new[]
                    {
                        new ParsedFieldValue<string>(Descriptor.Name, Descriptor.Name)
                    }.ToAsyncEnumerable();
                }

                if (name.Equals(ImportableField.IdField.Name, StringComparison.OrdinalIgnoreCase))
                {
                    // Reads the container's own Id property rather than the descriptor's id, and a
                    // null or empty id yields an empty sequence instead of an empty value.
                    var id = _container.Id;
                    if (string.IsNullOrEmpty(id))
                    {
                        return Array.Empty<ParsedFieldValue<string>>().ToAsyncEnumerable();
                    }

                    return new[]
                    {
                        new ParsedFieldValue<string>(id, id)
                    }.ToAsyncEnumerable();
                }

                if (name.Equals(ImportableField.DescriptionField.Name, StringComparison.OrdinalIgnoreCase))
                {
                    // A missing description becomes an empty string, which is still emitted as one
                    // value.
                    var value = _container.Description?.Text ?? string.Empty;
                    // string.Contains here is ordinal and case-sensitive, so a description holding
                    // only "<HTML" is left as it is.
                    if (value.Contains("<html") || value.Contains("<body"))
                    {
                        _logger.Debug($"{_container.GetName()} appears to contain an HTML description");
                        value = value.StripHtml();
                    }

                    return new[]
                    {
                        new ParsedFieldValue<string>(value, value)
                    }.ToAsyncEnumerable();
                }

                if (name.Equals(ImportableRelationshipField.FolderRelationshipField.Name, StringComparison.OrdinalIgnoreCase))
                {
                    // Unlike the id branch, a missing parent still produces one value, with null
                    // as both parsed and raw text.
                    var parent = _parent?.GetId();
                    return new[]
                    {
                        new ParsedFieldValue<string>(parent, parent)
                    }.ToAsyncEnumerable();
                }

                throw new ArgumentOutOfRangeException("The specified field is not supported for kml folder types");
            }

            /// <summary>
            /// Folder records have no numeric, decimal or boolean fields, so these reads always
            /// throw.
            /// </summary>
            public override IAsyncEnumerable<ParsedFieldValue<long>> GetNumber(string name)
            {
                throw new NotSupportedException("The specified field is not supported for kml folder types");
            }

            public override IAsyncEnumerable<ParsedFieldValue<double>> GetDecimal(string name)
            {
                throw new NotSupportedException("The specified field is not supported for kml folder types");
            }

            public override Task<ParsedFieldValue<bool>> GetBoolean(string name)
            {
                throw new NotSupportedException("The specified field is not supported for kml folder types");
            }

            public override IAsyncEnumerable<ParsedFieldValue<DateTime>> GetDateTime(string name)
            {
                // Timestamp is the only date field; its value comes from the descriptor and the
                // raw text is empty.
                if (name.Equals(ImportableField.TimestampField.Name, StringComparison.OrdinalIgnoreCase))
                {
                    if (Descriptor.TimeStamp.HasValue)
                    {
                        return new[]
                        {
                            new ParsedFieldValue<DateTime>(Descriptor.TimeStamp.Value, string.Empty)
                        }.ToAsyncEnumerable();
                    }

                    // No timestamp yields an empty sequence rather than a default date.
                    return Array.Empty<ParsedFieldValue<DateTime>>().ToAsyncEnumerable();
                }

                throw new NotSupportedException("The specified field is not supported for kml folder types");
            }

            public override IAsyncEnumerable<ImportableGeometry> GetGeometry(string name)
            {
                // Folder records carry no geometry, whatever the field name.
                return Array.Empty<ImportableGeometry>().ToAsyncEnumerable();
            }

            public override Task<StyleMetaData> GetStyle()
            {
                // Returns null instead of a style object.
                return Task.FromResult<StyleMetaData>(null);
            }
        }
    }
}
