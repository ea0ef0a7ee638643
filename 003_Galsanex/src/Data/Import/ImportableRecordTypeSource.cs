/*
 * Turns one record type held in a source data storage into an importable source. It lists the
 * type's traits as importable fields, streams its records, counts them with a count-only query,
 * and for GeoPackage storage checks that the coordinate system is supported. Each ImportableRecord
 * copies one source record into a mutable target record from the imported data map, either field
 * by field or by following field mappings. Along the way it converts data types, imports linked
 * records, queues attachment copies and adds select-list template data. The shared identifier map
 * supplies descriptors and sync-compliant ids, and it stores source-to-target id mappings so that
 * later records and links resolve to the same targets.
 */
using GARRINIX.CoordinateSystems;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.Storage;
using Galsanex.Storage.GeoPackage;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitValueTypes;
using Galsanex.Storage.Template;
using Galsanex.ViewModel;

namespace Galsanex.Data.Import
{
    /// <summary>
    /// Holds no record data itself: every call goes to SourceStorage, except the field list, which
    /// is built once and cached.
    /// </summary>
    internal class ImportableRecordTypeSource : IImportableSource
    {
        /// <summary>
        /// This id map is shared with the nested ImportableRecord instances, which reach its
        /// descriptor, id and mapping methods through this field.
        /// </summary>
        private readonly ImportableDataStorageIdentifierMap _idMap;
        /// <summary>
        /// Stays null until the first GetFields call fills it; later calls return the same list.
        /// </summary>
        private IReadOnlyList<ImportableField> _fields;

        public ImportableRecordTypeSource(
            IDataStorage sourceStorage,
            RecordType recordType,
            ImportableDataStorageIdentifierMap idMap,
            string sourceName
        )
        {
            _idMap = idMap;
            SourceStorage = sourceStorage;
            RecordType = recordType;

            // The descriptor is fetched or created through the id map once, at construction, and
            // every ImportableRecord built from this source points at this same instance.
            Descriptor = idMap.GetOrCreateDescriptor(recordType, sourceName);
        }

        public RecordType RecordType { get; }
        public IDataStorage SourceStorage { get; }

        public ImportableSourceDescriptor Descriptor { get; }

        public SpatialReferenceConfigurability SpatialReferenceConfigurability => SpatialReferenceConfigurability.None;
        public ISpatialReferenceServices SpatialServices { get; set; }

        /// <summary>
        /// The traits are collected in a HashSet, so two traits that map to equal fields give one
        /// entry. The list order then follows the set's enumeration, not the order of the source
        /// traits.
        /// </summary>
        public async Task<IReadOnlyList<ImportableField>> GetFields()
        {
            if (_fields != null)
                return _fields;

            var fields = await SourceStorage.GetRecordTypeTraits(RecordType);

            var items = new HashSet<ImportableField>();
            foreach (RecordTypeTrait f in fields)
            {
                var item = _idMap.GetImportableField(f);
                items.Add(item);
            }

            _fields = items.ToList();
            return _fields;
        }

        public Task<IReadOnlyDictionary<string, object>> GetMetadata()
        {
            // Gives a completed task holding null when the record type has no metadata.
            return Task.FromResult<IReadOnlyDictionary<string, object>>(RecordType.MetaData?.CustomMetaData);
        }

        public async  IAsyncEnumerable<IImportableRecord> GetRecords()
        {
            // Records are wrapped one at a time as they are enumerated. Each wrapper keeps this
            // source so its import can reach the id map and the source storage.
            await foreach(var row in SourceStorage.GetRecords(RecordType))
            {
                yield return new ImportableRecord(row, this);
            }
        }

        public async Task<int> GetRecordCount()
        {
            // The search only counts records filtered by this record type's id. The result is read
            // back from the query's own metadata after SearchRecords, and a missing count becomes
            // 0.
            var query = new RecordQuery
            {
                QueryMetaData = new QueryMetaData { CountOnly = true },
                RecordTypeFilters = new[] { RecordType.Id }
            };

            await SourceStorage.SearchRecords(query);
            return (int)query.QueryMetaData.Count.GetValueOrDefault();
        }

        public Task<StyleMetaData> GetStyle()
        {
            return Task.FromResult(RecordType.Style);
        }

        public event EventHandler<ImportWarningEventArgs> Warning;

        protected virtual void RaiseWarning(ImportWarningEventArgs e)
        {
            // The null-conditional call means raising a warning with no subscribers does nothing.
            Warning?.Invoke(this, e);
        }

        private string GetDataSyncCompliantId(string sourceId, bool ensureUnique)
        {
            // When ensureUnique is true the id map is asked for a unique id. When it is false the
            // same source id can resolve to the same result on each call.
            return _idMap.GetDataSyncCompliantId(sourceId, ensureUnique);
        }

        public async Task<ImportableSourceValidationError> ValidateSource()
        {
            // Only GeoPackage storage is checked; any other storage passes. A null result means no
            // validation error.
            if (SourceStorage is GeoPackageDataStorage geoPackage)
            {
                var spatialConvert = geoPackage.GeospatialConverter;
                var srid = RecordType.MetaData?.Srid;
                // If the converter or the SRID is missing, the check is skipped and only a warning
                // is logged, so the source is still treated as valid.
                if (spatialConvert != null && srid != null)
                {
                    var results = await spatialConvert.IsCoordinateSystemSupported(srid.Value);
                    if (!results)
                    {
                        return new ImportableSourceValidationError($"Coordinate system with id {srid} is not supported.");
                    }
                }
                else
                {
                    SourceStorage.Logger.Warn($"Failed to validate record type {RecordType.Name} has valid coordinate system in geopackage.");
                }
            }

            return null;
        }

        /// <summary>
        /// Wraps one source record. Both Import overloads first get the target record from
        /// GetRecordToImportInto, then copy trait data onto it.
        /// </summary>
        internal class ImportableRecord : IRecordImporter, IImportableRecord
        {
            private readonly ImportableRecordTypeSource _source;

            public ImportableRecord(Record record, ImportableRecordTypeSource source)
            {
                SourceRecord = record;
                // The descriptor stores the record's date converted to UTC and links back to the
                // owning source's descriptor.
                Descriptor = new ImportableRecordDescriptor(record.Id, record.Name, record.Date.UtcDateTime, source.Descriptor);
                _source = source;
            }

            public Record SourceRecord { get; }

            public ImportableRecordDescriptor Descriptor { get; }

            public Task<StyleMetaData> GetStyle()
            {
                return Task.FromResult(SourceRecord.Style);
            }

            public async Task<MutableRecord> Import(IEnumerable<ImportableField> fields, ImportedRecordTypeMap map, ImportMessageHelper messageHelper)
            {
                // The imported record type always gets a new unique sync-compliant id here, and
                // every listed field is imported onto its own trait.
                map.RecordType.Id = _source.GetDataSyncCompliantId(SourceRecord.RecordTypeId, true);
                var targetRecord = await GetRecordToImportInto(map.ImportedData, Descriptor, true, SourceRecord, _source._idMap);

                foreach (var sourceField in fields)
                {
                    // When we import, we import as new data
                    await ImportTraitData(
                        map,
                        messageHelper,
                        sourceField,
                        sourceField.Trait,
                        targetRecord,
                        true
                    );
                }

                return targetRecord;
            }

            public async Task<MutableRecord> Import(MappedImportableRecord recordMappings, ImportedRecordTypeMap map, ImportMessageHelper messageHelper)
            {
                // All returns true on an empty collection, so a mapping with no mapped fields also
                // counts as createNew. A single field of any other mapping type makes this false,
                // and the import then updates existing data.
                var createNew = recordMappings.MappedFields.Values.All(f => f is PassThroughMappedImportableField || f is MappedOriginField);

                // The record type is re-identified only if its source id has no mapping yet. The
                // old map id is then mapped to the new id so that lookups by the old id still
                // resolve.
                if (createNew && !_source._idMap.TryGetMappedId(SourceRecord.RecordTypeId, out _))
                {
                    var @new = _source.GetDataSyncCompliantId(SourceRecord.RecordTypeId, true);

                    if (map.RecordType.Id != @new)
                    {
                        _source._idMap.MapId(map.RecordType.Id, @new);
                        map.RecordType.Id = @new;
                    }
                }

                var targetRecord = await GetRecordToImportInto(map.ImportedData, recordMappings.Descriptor, createNew, SourceRecord, _source._idMap);

                foreach (var m in recordMappings.MappedFields.Values)
                {
                    var targetTrait = m.TargetTrait;

                    // Origin fields copy no source values. They store a link to the origin record
                    // under a form trait, which is added to the map first if it isn't there yet.
                    if (m is MappedOriginField originField)
                    {
                        var linkTraitData = new MutableLinkTraitData(originField.TargetTrait, null, originField.OriginRecord);
                        var formTrait = map.GetFormTrait(originField.TargetTrait) ?? await map.AddFormTrait(originField.TargetTrait);

                        targetRecord.Data[formTrait] = linkTraitData;
                    }
                    else
                    {
                        // Several source fields can map to one target trait. The second and later
                        // fields reach the merge path in ImportTraitData.
                        foreach (var sourceField in m.SourceFields)
                        {
                            // When we have a mapping, we want to use the same Ids. This allows us to update data each time an import runs
                            await ImportTraitData(
                                map,
                                messageHelper,
                                sourceField,
                                targetTrait,
                                targetRecord,
                                createNew
                            );
                        }
                    }
                }

                return targetRecord;
            }

            /// <summary>
            /// Imports one source field onto the target record. The private overload returns the
            /// form trait and the converted value, and a null form trait means the field was
            /// skipped. A new value is stored on the record; a value for a form trait the record
            /// already holds is merged instead.
            /// </summary>
            private async Task ImportTraitData(
                ImportedRecordTypeMap map,
                ImportMessageHelper messageHelper,
                ImportableField sourceField,
                Trait targetTrait,
                MutableRecord targetRecord,
                bool createNewIds
            )
            {
                IReadOnlyDictionary<RecordTypeTrait, TraitDataBase> data;

                // The source record's trait data is fetched again on each call, that is, once per
                // imported field.
                data = await SourceRecord.FetchTraitData();

                var result = await ImportTraitData(map, data, sourceField, targetTrait, targetRecord, messageHelper, createNewIds);
                if (result.Item1 != null)
                {
                    if (targetRecord.Data.TryGetValue(result.Item1, out var existing))
                    {
                        // A failed merge keeps the existing value and drops the new one; the
                        // warning is logged here, and the merge method adds its own message as
                        // well.
                        if (!TryMergeSourceFieldsToSingleTarget(
                            map,
                            messageHelper,
                            targetTrait,
                            result.Item1,
                            existing,
                            result.Item2)
                        )
                        {
                            map.Storage.Logger.Warn($"Target record {targetRecord.Name} already had data for {result.Item1.GetTraitName()} and cannot include {result.Item2.Values}");
                        }
                    }
                    else
                    {
                        targetRecord.Data[result.Item1] = result.Item2;

                        // GetMap resolves the related type's map from the trait's stored id. If
                        // that map's record type now carries another id, because it was
                        // re-identified during this import, the trait must point at the new type.
                        if (targetTrait.RelatedRecordTypeId != null)
                        {
                            var map_ = await map.ImportedData.GetMap(targetTrait.RelatedRecordTypeId);
                            if (targetTrait.RelatedRecordTypeId != map_.RecordType.Id)
                            {
                                // This field has data for a different record type than the target. Update it.
                                if (!createNewIds && targetTrait.IsActive)
                                {
                                    // Don't change a shared trait if we are import the data and not creating new ids (i.e. updating existing records)
                                    map.Storage.Logger.Error($"Cannot update relationship target type on a mapped import");
                                    // By this point the value is already stored on the target
                                    // record; returning here only skips updating the trait.
                                    return;
                                }

                                // Copy the trait and update it to point at the new record type
                                var updatedTrait = targetTrait with { RelatedRecordType = map_.RecordType.ToImmutableObject() };
                                // The with-expression gives a changed copy, so the trait passed in
                                // is left as it was and only targetTrait refers to the new one.
                                targetTrait = updatedTrait;
                            }
                        }

                        // Only imports that create new ids write the trait back to the map. Mapped
                        // updates leave the map's traits as they are.
                        if (createNewIds)
                            map.UpdateTrait(targetTrait);
                    }
                }
            }

            /// <summary>
            /// Merges a second value into a target that already has data. For list traits the
            /// values are concatenated, for example existing ["a"] plus new ["b","c"] gives
            /// ["a","b","c"]. For multiline text the two strings are joined with a newline. Every
            /// other case adds a warning and returns false.
            /// </summary>
            private static bool TryMergeSourceFieldsToSingleTarget(
                ImportedRecordTypeMap map,
                ImportMessageHelper messageHelper,
                Trait targetTrait,
                RecordTypeTrait trait,
                IMutableTraitData existing,
                IMutableTraitData value
            )
            {
                if (trait.Trait.IsListTrait())
                {
                    map.Storage.Logger.Debug($"Combining multiple source fields into a single list of values");

                    // Each case keeps only the new values of its element type; values of another
                    // type are dropped without notice. Decimal data takes doubles, number data
                    // takes longs, and generic data takes every value.
                    switch (existing)
                    {
                        case MutableAttachmentTraitData a:
                            a.Values = a.Values.Concat(value.Values.OfType<AttachmentInfo>()).ToArray();
                            break;
                        case MutableBlobTraitData b:
                            b.Values = b.Values.Concat(value.Values.OfType<byte[]>()).ToArray();
                            break;
                        case MutableBoolTraitData b:
                            b.Values = b.Values.Concat(value.Values.OfType<bool>()).ToArray();
                            break;
                        case MutableDateTimeTraitData d:
                            d.Values = d.Values.Concat(value.Values.OfType<DateTimeOffset>()).ToArray();
                            break;
                        case MutableDecimalTraitData d:
                            d.Values = d.Values.Concat(value.Values.OfType<double>()).ToArray();
                            break;
                        case MutableGenericTraitData g:
                            g.Values = g.Values.Concat(value.Values).ToArray();
                            break;
                        case MutableGeospatialTraitData g:
                            g.Values = g.Values.Concat(value.Values.OfType<GeospatialValue>()).ToArray();
                            break;
                        case MutableLinkTraitData l:
                            l.Values = l.Values.Concat(value.Values.OfType<string>()).ToArray();
                            break;
                        case MutableNumberTraitData n:
                            n.Values = n.Values.Concat(value.Values.OfType<long>()).ToArray();
                            break;
                        case MutableStringTraitData s:
                            s.Values = s.Values.Concat(value.Values.OfType<string>()).ToArray();
                            break;
                    }

                    // True is returned even when existing matches none of the cases and is left
                    // unchanged.
                    return true;
                }

                else if (trait.Trait.DataType == DataType.String && trait.Trait.ValueType == (int)StringValueTypes.MultilineText)
                {
                    // Text is joined only when both sides are string data. Any other pairing falls
                    // through to the warning.
                    if (existing is MutableStringTraitData e)
                    {
                        if(value is MutableStringTraitData n)
                        {
                            e.Value = e.Value + Environment.NewLine + n.Value;
                            return true;
                        }
                    }
                }

                messageHelper.AddWarning($"Found multiple values for {targetTrait.Name}. Skipping {value.Trait.Name} '{value.DisplayText ?? value.Values.ToString()}'");
                return false;
            }

            /// <summary>
            /// Finds the source value for sourceField and turns it into a value for targetTrait on
            /// this record's form trait. A result of (null, null) means skip: no matching data, a
            /// subsection, a failed conversion, an empty link, or an unresolvable link target.
            /// </summary>
            private async Task<(RecordTypeTrait, IMutableTraitData)> ImportTraitData(
                ImportedRecordTypeMap map,
                IReadOnlyDictionary<RecordTypeTrait, TraitDataBase> data,
                ImportableField sourceField,
                Trait targetTrait,
                MutableRecord targetRecord,
                ImportMessageHelper importMessage,
                bool createNewIds
            )
            {
                // Each source trait id goes through the id map without forcing uniqueness so it
                // can be compared with the field's trait id; the first match wins.
                var traitData = data.Values.FirstOrDefault(d => _source.GetDataSyncCompliantId(d.TraitId, false) == sourceField.Trait.Id);
                if (traitData == null)
                    return (null, null);

                if (targetTrait.IsSubsection())
                {
                    map.Storage.Logger.Error($"Importing subsection data is not yet supported");
                    importMessage.AddError("Subsection importing is not supported", null);
                    return (null, null);
                }

                // A missing form trait is added with an id built from the record type and trait
                // ids. For example, record type "Site" and trait "depth" give "Site.depth", passed
                // through the id map.
                var trait = map.GetFormTrait(targetTrait)
                            ?? await map.AddFormTrait(targetTrait, _source.GetDataSyncCompliantId($"{map.RecordType.Id}.{targetTrait.Id}", false));

                var existing = traitData.Copy(true);
                var value = existing.ToEditableObject();

                // When the data types differ, the original source data is converted, and the value
                // is rebuilt from the result. A failed conversion records an error that quotes the
                // first value.
                if (((ITraitData)value).DataType != targetTrait.DataType)
                {
                    bool convert;
                    TraitDataBase dataValue;
                    if (!(convert = ReservedTraitData.TryConvertDataType(traitData, trait.Trait.DataType, out dataValue)))
                    {
                        importMessage.AddError($"Cannot convert {trait.GetTraitName()} value '{value.Values.FirstOrDefault()}' to {trait.Trait.DataType}");
                        return (null, null);
                    }

                    value = dataValue.ToEditableObject();
                }

                // From here on the value belongs to the target trait, whatever source trait it
                // came from.
                value.Trait = targetTrait;

                if (value is MutableLinkTraitData linkTraitData)
                {
                    // An empty link is skipped entirely rather than stored with no values.
                    if (linkTraitData.ValuesCount == 0)
                        return (null, null);

                    map.Storage.Logger.Debug($"Importing link from {targetRecord.Name} ({targetRecord.Id}) to {trait.GetTraitName()} {linkTraitData.DisplayText} ({linkTraitData.TargetRecordId})");

                    // With new ids, each linked record is imported too, and the link values are
                    // then replaced with the new record ids. Without new ids the link values stay
                    // as they were in the source.
                    if (createNewIds)
                    {
                        // We need to map all of the links on this trait.
                        var newRecords = new List<MutableRecord>();
                        foreach (var targetRecordId in linkTraitData.Values)
                        {
                            Record linkTargetRecord;
                            // The link's loaded target record is reused when its id matches. Other
                            // ids are looked up in the source storage.
                            if (targetRecordId == linkTraitData.TargetRecord?.Id)
                            {
                                linkTargetRecord = linkTraitData.TargetRecord;
                            }
                            else
                            {
                                linkTargetRecord = await _source.SourceStorage.LookupAsync<Record>(targetRecordId);
                            }

                            var linkTargetImportSource = await FindLinkedTargetImportSource(linkTargetRecord, _source.SourceStorage, _source._idMap, sourceField);
                            // One unresolvable link target drops the whole field, including links
                            // that were already handled.
                            if (linkTargetImportSource == null)
                            {
                                // Skip the import
                                importMessage.AddError($"Failed to find a record type to import the link from {targetRecord.Name} to {(linkTraitData.DisplayText ?? linkTraitData.TargetRecord?.Name)}");
                                map.Storage.Logger.Error($"Failed to find the target record type needed to import a link. It may not be included in the import data");
                                return (null, null);
                            }

                            // A lookup that found no record adds nothing to newRecords, so that id
                            // vanishes from the link. For example, values [r1, r2] where r2 isn't
                            // found become [new id of r1].
                            if (linkTargetRecord != null)
                            {
                                map.Storage.Logger.Debug($"Found related target to link {targetRecord.Name} ({targetRecord.Id}) to {trait.GetTraitName()} {linkTargetRecord.Name} ({linkTargetRecord.Id})");

                                var linkRecordDescriptor = new ImportableRecordDescriptor(targetRecordId, linkTargetRecord.Name, linkTargetRecord.Date.DateTime, linkTargetImportSource);
                                if (!map.ImportedData.TryGetMap(targetTrait.RelatedRecordTypeId, out var linkMap))
                                {
                                    // A missing related map is only logged, and the linked record
                                    // is still created.
                                    map.Storage.Logger.Warn($"Failed to find related record type {targetTrait.RelatedRecordTypeId} to import");
                                }
                                var linkedRecord = await ImportableRecord.GetRecordToImportInto(map.ImportedData, linkRecordDescriptor, true, linkTargetRecord, _source._idMap);
                                newRecords.Add(linkedRecord);

                                // These mappings let later imports of the linked record, or other
                                // links to it, resolve to the same target record and type.
                                _source._idMap.MapId(linkTargetImportSource.Id, linkedRecord.RecordTypeId);
                                _source._idMap.MapId(targetRecordId, linkedRecord.Id);
                            }
                        }

                        // TargetRecord is cleared so that the link rests only on the rewritten
                        // Values.
                        linkTraitData.TargetRecord = null;
                        linkTraitData.Values = newRecords.Select(r => r.Id).ToArray();
                    }
                }
                else if (value is MutableAttachmentTraitData attachmentTraitData)
                {
                    map.Storage.Logger.Debug($"Import source contained attachments for {targetRecord.Name} ({targetRecord.Id})");

                    // Only attachments present in the source storage are queued. Their copy runs
                    // after the import, when the target storage is passed to the action; missing
                    // ones are skipped without a message.
                    foreach (var attachment in attachmentTraitData.Values)
                    {
                        if (await (_source.SourceStorage.HasAttachment(attachment.Id)))
                        {
                            map.ImportedData.AddPostImportAction(storage => ImportAttachment(attachment, storage, targetRecord));
                        }
                    }
                }
                else if (traitData is StringTraitData metaTrait)
                {
                    // this is a special case where a select list needs to contain it's data for the import to work.
                    if (metaTrait.ValueType == StringValueTypes.SelectList)
                    {
                        // we need to import everything that resides in the select list record.
                        for (var i = 0; i < metaTrait.ValuesCount; i++)
                        {
                            var list = await SelectListOptions.LookupListData(_source.SourceStorage, metaTrait.Values[i], metaTrait.TraitId);
                            if (list != null)
                            {
                                var newList = list.Data with { TraitId = trait.TraitId, OwnedById = trait.OwnedById, UpdatedById = trait.UpdatedById };
                                map.ImportedData.AddTemplateData(newList);
                            }
                            else
                            {
                                map.Storage.Logger.Warn("Failed to import template data for select list item");
                            }
                        }
                    }
                }

                return (trait, value);
            }

            /// <summary>
            /// Works out which importable source a link target belongs to. It uses the linked
            /// record's type, or else looks up the field trait's related type id. It returns this
            /// source's descriptor when the ids match, otherwise a descriptor from the id map, or
            /// null when no type is found.
            /// </summary>
            private async Task<ImportableSourceDescriptor> FindLinkedTargetImportSource(
                Record linkTargetRecord,
                IDataStorage importSource,
                ImportableDataStorageIdentifierMap idMap,
                ImportableField sourceField
            )
            {
                var relatedType = linkTargetRecord?.RecordType ?? (sourceField.Trait.RelatedRecordTypeId != null ? await importSource.LookupAsync<RecordType>(sourceField.Trait.RelatedRecordTypeId) : null);
                if (_source.Descriptor.Id == relatedType?.Id)
                    // This is targeting current record
                    return _source.Descriptor;

                if (relatedType != null)
                    return idMap.GetOrCreateDescriptor(relatedType, relatedType.Name);
                return null;
            }

            /// <summary>
            /// Runs as a post-import action. targetRecord.Id is read only at that point, so the
            /// attachment gets the record's final id. Its data is dropped and it is marked as
            /// needing upload before insertion; a lookup that is not an Attachment inserts nothing.
            /// </summary>
            private async Task ImportAttachment(AttachmentInfo attachment, IDataStorage targetStorage, MutableRecord targetRecord)
            {
                var attachment_ = await _source.SourceStorage.LookupAsync<Attachment>(attachment.Id);

                if (attachment_ is Attachment att)
                {
                    attachment_ = att.UpdateWith(data: null, recordId: targetRecord.Id).UpdateWith(uploadRequired: true);
                    await targetStorage.Insert(attachment_);
                }
            }

            /// <summary>
            /// Gets or creates the mutable record for the descriptor and overwrites its style,
            /// date, metadata and ids from the source record on every call. ReservedName keeps the
            /// raw source id. With createNew the id is made unique; without it, repeated imports
            /// resolve to the same id.
            /// </summary>
            private static async Task<MutableRecord> GetRecordToImportInto(ImportedDataMap map, ImportableRecordDescriptor targetDescriptor, bool createNew, Record sourceRecord, ImportableDataStorageIdentifierMap idMap)
            {
                var targetRecord = await map.GetOrCreateRecord(targetDescriptor);

                targetRecord.Style = sourceRecord.Style;
                targetRecord.Date = sourceRecord.Date;
                targetRecord.MetaData = sourceRecord.MetaData;
                targetRecord.Id = idMap.GetDataSyncCompliantId(sourceRecord.Id, createNew);
                targetRecord.ReservedName = sourceRecord.Id;
                
                // A subsection parent id is translated by the same rule as the record id, so
                // parent and child stay consistent.
                if(sourceRecord.SubsectionParentId != null)
                {
                    targetRecord.SubsectionParentId = idMap.GetDataSyncCompliantId(sourceRecord.SubsectionParentId, createNew);
                }

                return targetRecord;
            }
        }
    }
}
