/*
 * Turns JSON payload values into typed trait data objects, picking the parse path from the trait's
 * declared data type and, where types vary, from the JSON token type. Arrays go through the
 * multi-value converter and single tokens through the single-value converter. Both converters
 * resolve link values to records with LookupRecord. The import methods then reconcile stored link
 * trait data with the cache and raise insert or update events for the resulting Link objects.
 * TableInfo pairs a record type with its column list and keeps a trait-to-column dictionary in
 * step with that list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Azure;
using Azure.Storage.Blobs;
using Microsoft.Datasync.Client.Offline;
using Microsoft.Datasync.Client.SQLiteStore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLite;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Entity;
using Galsanex.Storage.Model.Helpers;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitValueTypes;
using Galsanex.Storage.Template;
using static Azure.Core.HttpHeader;
using static SQLite.SQLite3;
using Trait = Galsanex.Storage.Model.Trait;

namespace Galsanex.Storage
{
    public partial class GenericSqliteDataStorage: ICachedDataStorage
    {
        /// <summary>
        /// Builds one trait data object holding every element of a JSON array, using Json.NET
        /// ToObject for the element type the trait declares. It returns null instead of an empty
        /// trait data object, and also when a link list resolves to no records or the data type has
        /// no case.
        /// </summary>
        private async Task<TraitDataBase?> ConvertToMultiValueTraitData(RecordTypeTrait trait, JArray v)
        {
            // This early return also guarantees that v.First is non-null in the DateTime, Blob and
            // GeoSpatial cases below.
            if (v.Count == 0)
            {
                return null;
            }
            switch (trait.Trait.DataType)
            {
                case DataType.String:
                    var strings = v.ToObject<string[]>();
                    return new StringTraitData(trait.Trait, null, strings);
                   
                case DataType.Number:
                    long[]? numbers = v.ToObject<long[]>();
                    return new NumberTraitData(trait.Trait, null, numbers);
                case DataType.Decimal:
                    var doubles = v.ToObject<double[]>();
                    return new DecimalTraitData(trait.Trait, null, doubles);
                case DataType.Bool:
                    var bools = v.ToObject<bool[]>();
                    return new BoolTraitData(trait.Trait, null, bools);
                case DataType.DateTime:
                {
                    // Only the first element's token type is inspected, and the chosen conversion
                    // is then applied to the whole array.
                    if (v.First.Type is JTokenType.Integer or JTokenType.Float)
                    {
                        var timestamps = v.ToObject<long[]>()
                            ?.Select(l =>
                            {
                                // Values above the threshold are read as milliseconds, the rest as
                                // seconds. For example, 1700000000 goes to FromUnixTimeSeconds and
                                // 1700000000000 goes to FromUnixTimeMilliseconds.
                                return l > 999999999999
                                    ? DateTimeOffset.FromUnixTimeMilliseconds(l)
                                    : DateTimeOffset.FromUnixTimeSeconds(l);
                            }).ToArray();
                        return new DateTimeTraitData(trait.Trait, null, timestamps);
                    }
                    if (v.First.Type == JTokenType.String)
                    {
                        // DateTimeOffset.Parse throws FormatException on an unparseable element,
                        // so one bad string fails the whole conversion.
                        var timestamps = v.ToObject<string[]>()?.Select( DateTimeOffset.Parse).ToArray();
                        return new DateTimeTraitData(trait.Trait, null, timestamps);
                    }
                    
                    // Remaining token types, such as Date tokens that Json.NET already produced,
                    // are deserialized straight into DateTimeOffset values.
                    var dateTimeOffsets = v.ToObject<DateTimeOffset[]>();
                    return new DateTimeTraitData(trait.Trait, null, dateTimeOffsets);
                    
                }
                case DataType.Blob:
                {
                    // String elements are treated as base64. A null element decodes from the empty
                    // string to a zero-length byte array rather than being dropped.
                    if (v.First.Type == JTokenType.String)
                    {
                        var stringed = v.ToObject<string[]>();
                        var blobs = stringed?.Select(b => Convert.FromBase64String(b ?? string.Empty));
                        return blobs == null ? null : new BlobTraitData(trait.Trait, null, blobs.ToArray());
                    }

                    // Non-string elements go to Json.NET's own byte[][] conversion. The ToArray
                    // call only copies the result.
                    var blob = v.ToObject<byte[][]> ()?.ToArray();
                    return blob == null ? null : new BlobTraitData(trait.Trait, null, blob);
                }
                case DataType.GeoSpatial:
                {
                    switch (v.First.Type)
                    {
                        case JTokenType.Object:
                        {
                            // Object elements already have the GeospatialValue shape and
                            // deserialize directly.
                            var geospatialValues = v.ToObject<GeospatialValue[]>();
                            return new GeoSpatialTraitData(trait.Trait, null, null, geospatialValues);
                        }
                        case JTokenType.String:
                        {
                            var stringed = v.ToObject<string[]>();
                            var geospatialValues = stringed
                                ?.Select(i => {
                                    //
                                    // NOTE: This is an interesting thing where Azure file storage will rehydrate
                                    //       strictly JSON values from string into the final object list
                                    //
                                    //       This accounts for new table loads... editing the code later or whatever
                                    //
                                    GeospatialValue? geoJsonValue = null;

                                    // A string counts as serialized GeospatialValue JSON only when
                                    // it contains "geoJson", "maxX" and an opening brace. Any
                                    // other text stays a literal.
                                    if (i?.Contains("geoJson") == true && i.Contains("maxX") && i.Contains('{'))
                                    {
                                        geoJsonValue = 
                                            JsonConvert.DeserializeObject<GeospatialValue>(i, JsonSerializeHelper.MetaDataSerializerSettings);
                                    }

                                    // If the string is not JSON-shaped, or deserialization yields
                                    // null, the raw string is passed as both GeospatialValue
                                    // constructor arguments. For example, "POINT(1 2)" becomes new
                                    // GeospatialValue("POINT(1 2)", "POINT(1 2)").
                                    return geoJsonValue ?? new GeospatialValue(i, i);
                                })
                                .ToArray();
                            return geospatialValues == null ? null : new GeoSpatialTraitData(trait.Trait, null, null, geospatialValues);
                        }
                        // Arrays whose first element is neither an object nor a string produce no
                        // geospatial data.
                        default:
                            return null;
                    }
                }

                case DataType.Attachment:
                {
                    var attachments = v.ToObject<AttachmentInfo[]>();
                    // Null entries are filtered out, so an array of only nulls yields an
                    // AttachmentTraitData with an empty array rather than null.
                    var resultValues = attachments ?.Where(a => a != null).ToArray();
                    return resultValues == null ? null : new AttachmentTraitData(trait.Trait, resultValues);
                }
                case DataType.Link:
                {
                    // Links were not required to have a related type, so a link id might just contain a row id,
                    // as opposed to the final unique Galsanex ID.
                    string[]? linkIds = null;

                    // Checking for an upload case where data points are integers representing records in a related table
                    // rather than full unique IDs.
                    if (v.All(t => t.Type == JTokenType.Integer))
                    {
                        // Integer row numbers are prefixed with the related record type id, taken
                        // from the record type trait first and the trait second. For example, type
                        // "T1" and rows [3, 7] become "T1_3" and "T1_7".
                        var rowNumbers = v.ToObject<long[]>();
                        var relatedRecordTypeId = trait.RelatedRecordTypeId ?? trait.Trait.RelatedRecordTypeId;
                        linkIds = rowNumbers?.Select(id => relatedRecordTypeId + "_" + id).ToArray();
                    }

                    // If any element is not an integer, the array is read as full record id
                    // strings instead.
                    linkIds ??= v.ToObject<string[]>();
                    var targetRecords = new List<Record>();
                    foreach(string? linkId in linkIds)
                    {
                        // A null id aborts the whole conversion with an exception. An id that
                        // simply has no matching record is only logged and skipped.
                        Record? targetRecord = await LookupRecord(linkId ?? throw new NullReferenceException("Link data missing value"));
                        if (targetRecord == null)
                        {
                            Logger?.Warn($"Failed to lookup target record {linkId} for relationship field {trait.Trait.Name} ({trait.Id})");
                        }
                        else
                        {
                            targetRecords.Add(targetRecord);
                        }
                    }

                    // When no id resolved, the result is null rather than a link with zero
                    // targets.
                    if (targetRecords.Count == 0)
                    {
                        Logger?.Warn("Failed to find target records from link IDs");
                        return null;
                    }

                    return new LinkTraitData(trait.Trait, targetRecords.ToArray());
                }
                default:
                    Logger?.Warn("TODO: Unsupported TraitData value type");
                    return null;
            }
        }

        /// <summary>
        /// Converts a single JSON scalar into trait data for the trait's declared type. Where a
        /// direct cast of v.Value fails, it falls back to Json.NET conversion. Unlike the array
        /// path, a link that cannot be resolved throws rather than being skipped.
        /// </summary>
        private async Task<TraitDataBase?> ConvertToTraitData(RecordTypeTrait trait, JValue v)
        {
            switch (trait.Trait.DataType)
            {
                case DataType.String:
                {
                    var value = v.Value;
                    // Byte values are decoded as UTF-8 text. Any other value type, such as a
                    // number or boolean, gives null and so no trait data.
                    var str = value switch
                    {
                        byte[] b => Encoding.UTF8.GetString(b),
                        string s => s,
                        _ => null
                    };
                    if (str == null)
                    {
                        return null;
                    }

                    return new StringTraitData(trait.Trait, null, str);
                }
                case DataType.Number:
                    // The boxed value is used when it is already a long. Otherwise Json.NET
                    // converts the token, for example a double or a numeric string.
                    long number = (v.Value as long?) ?? v.ToObject<long>();
                    return new NumberTraitData(trait.Trait, null, number);
                case DataType.Decimal:
                    double decimalValue = (v.Value as double?) ?? v.ToObject<double>();
                    return new DecimalTraitData(trait.Trait, null, decimalValue);
                case DataType.Bool:
                    bool boolean = (v.Value as bool?) ?? v.ToObject<bool>()!;
                    return new BoolTraitData(trait.Trait, null, boolean);
                case DataType.DateTime:
                    DateTimeOffset timestamp;
                    // The same seconds-versus-milliseconds threshold as the array path applies
                    // here. Float tokens are converted to long before the comparison.
                    switch (v.Type)
                    {
                        case JTokenType.Integer:
                        case JTokenType.Float:
                            long unixTime = (v.Value as long?) ?? v.ToObject<long>();
                            timestamp = unixTime > 999999999999
                                ? DateTimeOffset.FromUnixTimeMilliseconds(unixTime)
                                : DateTimeOffset.FromUnixTimeSeconds(unixTime);
                            break;
                        case JTokenType.String:
                        {
                            // A null string would throw inside DateTimeOffset.Parse, as would text
                            // that is not a recognizable date.
                            string timestampStr = (string) v.Value!;
                            timestamp = DateTimeOffset.Parse(timestampStr);
                            break;
                        }
                        default:
                            timestamp = v.ToObject<DateTimeOffset>();
                            break;
                    }
                    return new DateTimeTraitData(trait.Trait, null, timestamp);
                case DataType.Blob:
                {
                    // A string blob is base64 text. For example, "AQI=" decodes to the two bytes 1
                    // and 2.
                    if (v.Type == JTokenType.String)
                    {
                        var base64Text = (string)v.Value!;
                        byte[] decodedBytes = Convert.FromBase64String(base64Text ?? String.Empty);
                        return new BlobTraitData(trait.Trait, null, decodedBytes);
                    }
                    //BLOB, get bytes from value and create required type
                    var bytes = (v.Value as byte[]) ?? v.ToObject<byte[]>();
                    return new BlobTraitData(trait.Trait, null, bytes!);
                }
                case DataType.GeoSpatial:
                {
                    switch (v.Type)
                    {
                        case JTokenType.String:
                        {
                            string? str = (string?) v.Value;
                            GeospatialValue? geoJsonCandidate = null;

                            // The JSON detection rules match the array path: "geoJson", "maxX" and
                            // a brace must all appear.
                            if (str?.Contains("geoJson") == true && str.Contains("maxX") && str.Contains('{'))
                            {
                                geoJsonCandidate = 
                                    JsonConvert.DeserializeObject<GeospatialValue>(str, JsonSerializeHelper.MetaDataSerializerSettings);
                            }
                            // The null check runs after detection because the detection condition
                            // already tolerates null.
                            if (str == null)
                            {
                                Logger?.Warn($"Failed to deserialize Geospatial value: {v.Value}");
                                return null;
                            }
                            if (geoJsonCandidate == null)
                            {
                                //
                                // This means it was a literal string data value
                                //
                                geoJsonCandidate = new GeospatialValue(str, str);
                            }
                            return new GeoSpatialTraitData(trait.Trait, geoJsonCandidate, null, null);
                        }
                        default:
                        {
                            // Non-string geospatial values are expected as raw bytes, which the
                            // GeospatialConverter decodes according to the trait's ValueType.
                            // Empty or missing bytes are logged and yield null.
                            var bytes = (v.Value as byte[]) ?? v.ToObject<byte[]>();
                            if (bytes == null || bytes.Length == 0) { 
                                Logger?.Warn("Failed to deserialize geospatial data bytes");
                                return null;
                            }
                            //GEOSPATIAL, get bytes from value and create required type
                            GeospatialValue[] results = await GeospatialConverter!.Convert(bytes, (GeoSpatialValueTypes?)trait.Trait.ValueType);
                            // The converter may return several values. They are all kept in the
                            // array slot, and an empty result gives null.
                            return results.Length == 0 ? null : new GeoSpatialTraitData(trait.Trait, null, null, results);
                        }   
                            
                    }
                }
                    
                case DataType.Attachment:
                {
                    string? attachmentInfo = v.Value as string;
                    // A missing string is passed to the deserializer as the empty string. Whatever
                    // it returns is wrapped without a null check.
                    var val = JsonConvert.DeserializeObject<AttachmentInfo>(attachmentInfo ?? string.Empty);
                    return new AttachmentTraitData(trait.Trait, val);
                }
                case DataType.Link:
                {
                    string? linkId;
                    // Integer link values are row numbers in the related table. They are turned
                    // into full record ids through IdConventions, and the conversion fails soft
                    // with null when no related type is known.
                    if (v.Type == JTokenType.Integer)
                    {
                        var rowNumber = v.ToObject<long>();
                        string? targetRecordTypeId = trait.RelatedRecordTypeId ?? trait.Trait.RelatedRecordTypeId;
                        if (targetRecordTypeId == null)
                        {
                            Logger?.Warn($"Cannot import {trait.Trait.Name} ({trait.Id}) link to {rowNumber} because related type is not specified");
                            return null;
                        }
                        linkId = IdConventions.GetRecordId(targetRecordTypeId, rowNumber);
                    }
                    else
                    {
                        linkId = v.Value as string;
                    }

                    // A missing id and a record that cannot be found both throw here, unlike the
                    // array path, which logs and drops unresolved ids.
                    Record? linkedTarget = await LookupRecord(linkId ?? throw new NullReferenceException("Link data missing value"));

                    return new LinkTraitData(trait.Trait, linkedTarget ?? throw new InvalidOperationException("Failed to lookup target record: " + linkId), (string?)null);

                }
                default:
                    Logger?.Warn("TODO: Unsupported TraitData value type");
                    return null;
            }
        }

        /// <summary>
        /// Reconciles one stored trait data entity with the owning record's in-memory trait data
        /// and the cache. It creates Link objects for link data that is found, and always writes
        /// the entity to the cache at the end.
        /// </summary>
        private void ImportLinkTraitData(Record owningRecord, string recordTypeTraitId, TraitDataEntity traitData)
        {
            // When the record already holds data for this trait, the id from the stored entity
            // wins. Live data is re-tracked under the owning record, and deleted data is evicted.
            if (owningRecord.TraitData.TryGetValue(recordTypeTraitId, out var td) && td is TraitDataBase tdb)
            {
                if (traitData.Deleted)
                {
                    // Deleted data is only evicted from the cache. No link event is raised for it.
                    Cache.TryRemove(traitData.ToKey(), null);
                }
                else
                {
                    // The id is overwritten only when it differs, so the record's trait data
                    // object ends up with the id of the stored entity.
                    if (tdb!.Id != traitData.Id) {
                        tdb.SetId(traitData.Id);
                    }

                    Cache.TrackDomainObject(tdb, owningRecord);
                    if (tdb is LinkTraitData linkDataExisting)
                    {
                        ImportLinkTraitData(linkDataExisting, owningRecord, recordTypeTraitId);
                    }
                }
            }
            else
            {
                // Without trait data on the record, only Link traits are handled, and only by
                // finding an already cached LinkTraitData with the entity's id.
                var trait = GetTrait(traitData.TraitId);
                if (trait?.DataType == DataType.Link)
                {
                    if (traitData.Deleted)
                    {
                        Cache.TryRemove(traitData.ToKey(), null);
                    }
                    else
                    {
                        var value = Cache.TryGetCacheObject<LinkTraitData>(GalsanexDataType.TraitData, traitData.Id);
                        if (value != null)
                        {
                            ImportLinkTraitData(value, owningRecord, recordTypeTraitId);
                        }
                    }
                }
            }

            // This runs on every path, including deleted entities and non-link traits, after the
            // eviction or tracking above.
            Cache.Update(traitData, this);
        }
        
        /// <summary>
        /// Creates the Link between the owning record and the link's target record. It raises an
        /// update event if a link with that id is already cached, and otherwise starts tracking it
        /// and raises an insert event.
        /// </summary>
        private void ImportLinkTraitData(LinkTraitData linkData, Record owningRecord, string recordTypeTraitId)
        {
            RecordTypeTrait? rtt = LookupRecordTypeTrait(recordTypeTraitId);
            if (rtt == null || linkData.TargetRecord == null)
            {
                Logger?.Warn("Cannot create a link for record " + owningRecord.Id);
                return;
            }
            
            // No need to add this to the Record Type Trait because it should be already there.
            var link = new Link(rtt, owningRecord, linkData.TargetRecord);
            // Cache membership is checked by entity type and id, so a rebuilt Link with the same
            // id counts as existing.
            if (Cache.HasCachedId(link.EntityType, link.Id))
            {
                // retrieve the new value if we had one, that we were tracking
                Link? retrievedValue = Cache.TryGetCacheObject<Link>(link.Id);
                // The cached instance is preferred for the event. The freshly built link is only a
                // fallback when retrieval returns null.
                RaiseDataUpdated(new DataObjectChangedEventArgs(retrievedValue ?? link, ChangeType.Update));
            }
            else
            {
                // New links are tracked with this storage as their owner, whereas trait data above
                // is tracked with the owning record.
                Cache.TrackDomainObject(link, this);
                RaiseDataInserted(new DataObjectChangedEventArgs(link, ChangeType.Insert));
            }
        }

        /// <summary>
        /// Describes how one record type maps onto a table. Traits is derived from Columns and is
        /// rebuilt whenever Columns is set, so the two stay consistent.
        /// </summary>
        public record TableInfo
        {
            public TableInfo(RecordType recordType, IReadOnlyList<TraitInfo> columns, string idBeforeInsert)
            {
                RecordType = recordType;
                _columns = columns;
                IdBeforeInsert = idBeforeInsert;
                // ToDictionary throws ArgumentException if two columns share the same
                // RecordTypeTrait, so each trait may appear in the column list at most once.
                Traits = Columns
                    .ToDictionary(k => k.RecordTypeTrait, k => k.Column);
            }

            public IReadOnlyList<TraitInfo> Columns
            {
                get => _columns;
                // Setting Columns in an initializer or with-expression rebuilds Traits. A
                // with-expression that changes only other properties copies the Traits reference,
                // so both records share one dictionary.
                init
                {
                    _columns = value;
                    Traits = Columns
                        .ToDictionary(k => k.RecordTypeTrait, k => k.Column);
                }
            }

            public string IdBeforeInsert { get; init; }

            public RecordType RecordType { get; init; }

            /// <summary>
            /// The private init means only the constructor and the Columns init accessor assign
            /// this. The dictionary itself stays mutable to callers.
            /// </summary>
            public Dictionary<RecordTypeTrait, ColumnInfo> Traits { get; private init; }

            private readonly IReadOnlyList<TraitInfo> _columns;
        }

    }
}
