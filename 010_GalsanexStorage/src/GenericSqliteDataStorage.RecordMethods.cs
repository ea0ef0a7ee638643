/*
 * Saves a Record as one row in a SQLite table for its record type, and rebuilds trait data from
 * such a row. InsertRecord asks GetColumnValuesSql for the column list, placeholders and
 * parameters; each trait value passes through ConvertTraitDataValueToSqlParameter, which yields
 * WKB bytes, plain scalars, bare row ids or JSON arrays. It then sets the key from the sequence
 * table, inserts the row and reads last_insert_rowid to give the record its id, and calls
 * UpdateTraitDataAfterSave to rename trait data ids and refresh the cache. Extended record data
 * lives in a side table keyed by oid, joined to the main table by a view, and SqlTables and
 * SqlViews record which of these exist. ConvertRowToTraitDataDictionary goes the other way,
 * turning a row's columns back into trait data and matching them with cached objects.
 */
using Microsoft.Datasync.Client;
using Microsoft.Datasync.Client.Offline;
using Microsoft.Datasync.Client.SQLiteStore;
using Newtonsoft.Json.Linq;
using Galsanex.Model;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Entity;
using Galsanex.Storage.Model.Helpers;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.TraitData;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.IO.Compression;
using System.Threading.Tasks;
using Galsanex.Storage.Model.TraitValueTypes;

namespace Galsanex.Storage
{
    public partial class GenericSqliteDataStorage
    {
        private async Task InsertRecord(Record record)
        {
            // traitInfo, columns and parameters all come from the same walk over
            // record.TraitDataEntities, so index i in traitInfo matches index i in parameters.
            var (columns, values, parameterValues, traitInfo) = GetColumnValuesSql(record);
            // parameterValues is a lazy Select, so ToArray runs the conversions once; Any and the
            // index writes below then work on that same array.
            var parameters = parameterValues as object[] ?? parameterValues.ToArray();
            var length = 0L;

            // The new key is the stored seq plus one, for example seq 41 gives key 42. While
            // SqlTables does not list the sequence table, length stays 0 and the first key is 1.
            if (SqlTables?.ContainsKey(SequenceTable) == true)
                length = await Connections!.ExecuteScalarAsync<long>($"select seq from {SequenceTable} where name = ?", record.RecordTypeId);
            length++;

            // The key is the first primary-key column whose trait is a Number, or "oid" when no
            // such column exists.
            var keyColumn =
                RecordTables[record.RecordTypeId].Columns.FirstOrDefault(t =>
                    t.Column.PrimaryKey && t.Trait.DataType == DataType.Number)?.Column.Name ?? "oid";

            var hasTraitDatas = parameters.Any();
            // With no trait data, the row holds only the key column and its value.
            if (!hasTraitDatas)
            {
                columns = keyColumn;
                values = "?";
                parameters = new object[] { length };
            }
            else
            {
                // If the numeric primary-key trait is one of the record's trait data, its
                // parameter is overwritten with the computed key. Otherwise the key column is
                // added in front.
                var keyColumnIndex = traitInfo.IndexOf(RecordTables[record.RecordTypeId].Columns.FirstOrDefault(t =>
                    t.Column.PrimaryKey && t.Trait.DataType == DataType.Number));
                if (keyColumnIndex < 0)
                {
                    // columns is later wrapped in outer brackets, so this gives "[key],[c1],
                    // [c2]". Every placeholder is "?", so adding the extra one at the end of
                    // values only needs to keep the count equal to the parameters.
                    columns = $"{keyColumn}],[{columns}";
                    values += ",?";
                    var parametersList = new List<object> { length };
                    parametersList.AddRange(parameters);
                    parameters = parametersList.ToArray();
                }
                else
                    parameters[keyColumnIndex] = length;
            }
            

            await Connections!.StartOrContinueTransaction(async () =>
            {
                // The record type's table is created on the first insert, from the
                // RecordTypeTraits in RecordTables.
                if (SqlTables?.ContainsKey(record.RecordType.Id) != true)
                {
                    await InsertTable(record.RecordType, RecordTables[record.RecordType.Id].Columns.Select(c=>c.RecordTypeTrait).ToArray());
                }
                
                // Table and column names are quoted with brackets and all values are bound through
                // the ? placeholders.
                var sql = $"INSERT INTO [{record.RecordType.Id}] ([{columns}]) VALUES ({values})";
                Logger.Debug("INSERT RECORD");

                await Connections.ExecuteAsync(sql, parameters);
                // last_insert_rowid gives the rowid of the INSERT just executed on Connections.
                // IdConventions turns it into the record id.
                var id = await Connections.ExecuteScalarAsync<long>("select last_insert_rowid()");

                Logger.Debug("Inserted record: " + id);

                var recordId = IdConventions.GetRecordId(record.RecordType, id);

                // The id must be set before the steps below: UpdateTraitDataAfterSave builds the
                // new trait data ids from record.Id.
                record.SetId(recordId);

                await InsertExtendedRecordData(record);

                // The sequence table is marked as known once a row exists, so the next insert
                // reads its seq instead of starting again at 1.
                if (SqlTables?.ContainsKey(SequenceTable) != true)
                {
                    SqlTables ??= new Dictionary<string, IReadOnlyList<ColumnInfo>>();
                    SqlTables[SequenceTable] = Array.Empty<ColumnInfo>();
                }
            });
            // This runs only after the transaction callback has finished, so it sees the id set
            // inside it.
            UpdateTraitDataAfterSave(record);
        }

        /// <summary>
        /// Throws InvalidOperationException when SqlTables is null. Otherwise it creates the
        /// extended table only if SqlTables does not list it yet.
        /// </summary>
        private async Task EnsureExtendedRecordMetaDataTableCreated(Record record)
        {
            if (SqlTables == null)
                throw new InvalidOperationException();

            var extendedTableName = IdConventions.GetExtendedRecordTableName(record.RecordType);


            if (!SqlTables.ContainsKey(extendedTableName))
            {
                // create table.
                await CreateExtendedRecordDataTable(record.RecordType, extendedTableName);
            }
        }

        /// <summary>
        /// Creates both the extended table and its view, then adds them to SqlTables and SqlViews
        /// so EnsureExtendedRecordMetaDataTableCreated will not create them again.
        /// </summary>
        async Task CreateExtendedRecordDataTable(RecordType recordType, string extendedTableName)
        {
            if (Connections == null)
                throw new InvalidOperationException("DB Connection");

            // get the table definition
            // get the column id
            // generate the sql


            // create the extended table.
            var tableDefinition = DefineExtendedRecordTable(extendedTableName);

            var sql = new StringBuilder();
            // This is the same key column rule as in InsertRecord, so the extended oid references
            // the column that holds the generated key.
            var keyColumn =
                RecordTables[recordType.Id].Columns.FirstOrDefault(t =>
                    t.Column.PrimaryKey && t.Trait.DataType == DataType.Number)?.Column.Name ?? "oid";

            // Because of ON DELETE CASCADE, deleting a record row also removes its extended row.
            sql.Append(
                $"CREATE TABLE IF NOT EXISTS [{extendedTableName}] ([oid] INTEGER PRIMARY KEY REFERENCES [{recordType.Id}]({keyColumn}) ON DELETE CASCADE");

            // Every remaining property of the template becomes one column, whose SQL type comes
            // from the JSON token type through ToSqlDataType. oid is skipped because the table
            // already declares it.
            foreach (var (key, jToken) in ((IEnumerable<KeyValuePair<string, JToken?>>)tableDefinition).Where(c =>
                         c.Key != "version" && c.Key != "traitData" && c.Key != "oid"))
                sql.Append(
                    $",[{key}] {jToken?.Type.ToSqlDataType()}");
            sql.AppendLine(");");
            var createSql = sql.ToString();
            await Connections.ExecuteAsync(createSql);

            // now create the view for this table.
            var viewTableName = IdConventions.GetExtendedRecordViewTableName(recordType);
            // The LEFT JOIN keeps records that have no extended row; their extended columns read
            // as null in the view.
            createSql =
                $"CREATE VIEW [{viewTableName}] AS SELECT [{recordType.Id}].*, [{extendedTableName}].* FROM [{recordType.Id}] LEFT JOIN [{extendedTableName}] ON [{recordType.Id}].oid = [{extendedTableName}].oid;";
            await Connections.ExecuteAsync(createSql);

            // update model
            SqlTables![extendedTableName] = Array.Empty<ColumnInfo>();
            SqlViews!.Add(viewTableName);
        }
        /// <summary>
        /// Registers the table with Connections.DefineTable using only an oid column, and returns
        /// the cached template that the caller turns into SQL columns.
        /// </summary>
        private JObject DefineExtendedRecordTable(string extendedTableName)
        {
            var tableDefinition = GetExtendedRecordTableDefinition();
            Connections!.DefineTable(extendedTableName, new JObject
            {
                {"oid", 0}
            });

            return tableDefinition;
        }
        /// <summary>
        /// Built once and kept in the static _extendedRecordTableDefinition. A RecordEntity with
        /// placeholder values is serialized so that its JSON property names and token types decide
        /// the extended columns.
        /// </summary>
        private static JObject GetExtendedRecordTableDefinition()
        {
            if (_extendedRecordTableDefinition != null)
                return _extendedRecordTableDefinition;

            var recordEntity = new RecordEntity("", "", "{}", DateTimeOffset.Now, string.Empty)
            {
                Id = string.Empty,
                Archived = false,
                ReservedName = string.Empty,
                LocalCreated = DateTimeOffset.UtcNow,
                LocalUpdated = DateTimeOffset.UtcNow,
                RecordTypeId = string.Empty,
                Name = string.Empty,
                SubsectionParentId = string.Empty,
                OwnedById = string.Empty,
                UpdatedById = string.Empty,
                Style = StyleMetaData.Empty,
                RecordDate = DateTimeOffset.Now,
                MaxX = 0,
                MaxY = 0,
                MetaDataString = string.Empty,
                MinX = 0,
                MinY = 0,
                Version = string.Empty
            };

            var entityData = JObject.FromObject(recordEntity);
            var jToken = JToken.Parse("{}");
            // style and metaData are replaced with empty objects so they become Object tokens,
            // whatever their serialized form would be.
            entityData["style"] = jToken;
            entityData["metaData"] = jToken;
            entityData.Remove("traitData");
            entityData.Remove("version");
            entityData.Remove("Id");

            // oid is added as an integer token to stand for the key column of the extended table.
            entityData.Add("oid", 0);
            _extendedRecordTableDefinition = entityData;
            return entityData;
        }

        /// <summary>
        /// Trait data can carry ids built before the record had its final id. Each one is
        /// recomputed with GetTraitDataId(record.Id, traitId); any that changed are rewritten in
        /// the record's TraitDataJson and renamed in the cache.
        /// </summary>
        private void UpdateTraitDataAfterSave(Record record)
        {
            // The record is tracked before the loop, and the cached record entity is replaced at
            // the end with the corrected JSON.
            Cache.TrackDomainObject(record, this);
            var recordEntity = (RecordEntity)record.ToEntity();

            var traitJson = new StringBuilder(recordEntity.TraitDataJson);
            foreach (var (traitId, traitDataEntity) in record.TraitDataEntities)
            {
                var value = traitDataEntity;
                var oldTraitDataId = value.Id;

                var newTraitDataId = IdConventions.GetTraitDataId(record.Id, traitId);
                if (oldTraitDataId == newTraitDataId)
                {
                    // if the id's are correct, we shouldn't need to worry
                    // about being out of date, since persisting the record 
                    // will have updated the traitdata.  

                    UpdateValueOnRecordStyle(record, traitId, value);
                }
                else
                {
                    // This is a plain text Replace, so every occurrence of the old id in the JSON
                    // string is rewritten.
                    traitJson.Replace(oldTraitDataId, newTraitDataId);
                    // with makes a copy holding the new id. traitDataEntity keeps the old id,
                    // which is why ToKey below still finds the old cache entry.
                    value = value with { Id = newTraitDataId };

                    // This loop runs until the cache no longer holds the old id; if the object
                    // cannot be fetched while the id is still reported, it stops.
                    while (Cache.HasCachedId(GalsanexDataType.TraitData, oldTraitDataId))
                    {
                        // in theory, if a traitdata with the wrong id,
                        // exists out of the cache, it is because of the insert
                        // and now the traitdata is loaded with both ids.  
                        // basically, remove the wrongly id'd data.
                        if (Cache.TryGetCacheObject<TraitDataBase>(oldTraitDataId) is { } traitData)
                        {
                            // Drops the entry under the old key, moves the object to the new id,
                            // loads the renamed value and tracks it under the record. The loop
                            // repeats while the cache still reports the old id.
                            Cache.TryRemove(traitDataEntity.ToKey(), traitData, false);
                            traitData.SetId(value.Id);
                            traitData.Update(value, this);
                            Cache.TrackDomainObject(traitData, record);
                        }
                        else
                            break;
                    }

                    UpdateValueOnRecordStyle(record, traitId, value);
                }
            }

            // RecordEntity is updated with with, so the changed JSON only reaches the cache
            // through Cache.Update.
            var recordEntityNew = recordEntity with { TraitDataJson = traitJson.ToString() };
            recordEntity = recordEntityNew;
            Cache.Update(recordEntity, this); // this is to update the traitDataJson
        }

        /// <summary>
        /// Each property becomes one column and one "?". Arrays, objects and raw tokens are passed
        /// as JSON text. A DateTimeOffset becomes its "O" string with "0000-" replaced by "-", for
        /// example "…30.1230000-07:00" becomes "…30.123-07:00"; a positive offset is left
        /// unchanged.
        /// </summary>
        private (string, string, IEnumerable<object>) GetColumnValuesSql(JObject record)
        {
            var columns = string.Join("], [", record.Properties().Select(p => p.Name));
            var values = string.Join(", ", Enumerable.Range(1, record.Count).Select(_ => "?"));
            var parameters = record.Properties()
                .Select(p =>
                {
                    if (p.Value.Type is JTokenType.Array or JTokenType.Object or JTokenType.Raw)
                        return p.Value.ToString();

                    var val = p.Value.ToObject<object>();
                    if (val is DateTimeOffset d)
                        return d.ToString("O").Replace("0000-", "-");
                    return val;
                });
            // parameters is returned lazily and is evaluated each time it is enumerated.
            return (columns, values, parameters);
        }

        /// <summary>
        /// A trait without TraitInfo is logged and gives a null entry in the metadata list, and its
        /// column name is built by IdConventions.ToColumnName. A JObject parameter is sent as its
        /// JSON text.
        /// </summary>
        private (string, string, IEnumerable<object>, IList<TraitInfo>) GetColumnValuesSql(Record record)
        {
            var columnMetadata = record.TraitDataEntities
                .Select(t =>
                {
                    var info = LookupTraitInfoByRecordTypeTraitId(t.Key) ?? LookupTraitInfoByRecordTypeTraitId(t.Value.TraitId);
                    if (info == null)
                        Logger.Debug("Failed to find trait info for " + t.Key);
                    return info;
                })
                .ToList();

            var tableColumns = string.Join("], [", record.TraitDataEntities.Select(t =>
            {
                var info = LookupTraitInfoByRecordTypeTraitId(t.Key) ?? LookupTraitInfoByRecordTypeTraitId(t.Value.TraitId);
                if (info != null)
                    return info.Column.Name;
                return IdConventions.ToColumnName(t.Value.TraitId,
                    t.Value.DataType.ToSqliteDataType());
            }));
            var values = string.Join(", ", record.TraitDataEntities.Values.Select(t => "?"));

            var parameters = record.TraitDataEntities.Select(t => ConvertTraitDataValueToSqlParameter(record, t.Value))
                .Select(v=>v is JObject _jo ? _jo.ToString() : v);
            return (tableColumns, values, parameters, columnMetadata);
        }

        /// <summary>
        /// Checks run in this order: geospatial WKB, deleted values (null), a single non-list value
        /// returned as is, then multi-value JSON. An empty value list gives null.
        /// </summary>
        internal virtual object? ConvertTraitDataValueToSqlParameter(Record record, TraitDataEntity value)
        {
            if (value.DataType == DataType.GeoSpatial)
            {
                var geoSpatial = record.CachedTraitData?.Values.OfType<GeoSpatialTraitData>()
                    .FirstOrDefault(c => c.TraitId == value.TraitId);

                // A GeoSpatialTraitData is built from the cached Trait only when the record has no
                // CachedTraitData at all. When the cache exists but lacks this trait, geoSpatial
                // stays null.
                if (record.CachedTraitData == null && geoSpatial == null)
                {
                    if (Cache.TryGetCacheObject<Trait>(value.TraitId) is { } trait)
                        geoSpatial = new GeoSpatialTraitData(value, trait, this);
                    else
                    {
                        Logger.Warn("Failed to convert geospatial data to WKB");
                    }
                }

                // Without WKB the value falls through to the generic handling below.
                if (geoSpatial != null && TryConvertGeoSpatialValueToWkb(geoSpatial, out var wkb))
                    return wkb;
            }

            if (value.Deleted) return null;

            var values = value.GetValues();
            if (values.Length <= 1)
            {
                // Link traits whose TraitId contains "_JARRAY" skip the scalar path and are always
                // written as arrays.
                if (value.DataType != DataType.Link || !value.TraitId.Contains("_JARRAY"))
                {
                    // attempt to convert json object/array to stringvalue of text.
                    var traitData = record.CachedTraitData?.Values.FirstOrDefault(v => v.TraitId == value.TraitId);
                    // A single value is written as a bare scalar unless the cached trait is a list
                    // trait.
                    if (traitData == null || !traitData.Trait.IsListTrait())
                    {
                        var obj = values.FirstOrDefault();

                        // if it's a record id, strip the record type information... 
                        if (value.DataType == DataType.Link && obj is string s)
                            return GetLinkIdValueToExport(s, RecordTables.Values.SelectMany(t => t.Columns)
                                .FirstOrDefault(c => c.Trait.Id == value.TraitId &&
                                                     c.RecordTypeTrait.RecordTypeId == record.RecordTypeId));

                        return obj;
                    }
                }
            }

            // For multi-value links, each id is stripped using the first column of any record type
            // that has this trait.
            if (value.DataType == DataType.Link)
            {
                // strip the record type information... 
                var columnInfo = RecordTables.Values.SelectMany(t => t.Columns)
                    .FirstOrDefault(c => c.Trait.Id == value.TraitId);
                values = values.OfType<string>().Select(s =>
                    GetLinkIdValueToExport(s, columnInfo)).ToArray();
            }

            if (values.Length == 0)
                return null;

            // A multi-value field is stored as a JSON array string, which
            // ConvertRowToTraitDataDictionary reads back through JArray.Parse.
            return JsonConvert.SerializeObject(values, JsonSerializeHelper.MetaDataSerializerSettings);
        }

        /// <summary>
        /// Returns the bare row id only when the id's record type equals the column's related
        /// record type, taken from the RecordTypeTrait or else from the Trait. For a column related
        /// to type A, an A id is shortened and a B id is kept whole. With null columnInfo, the full
        /// id is returned unless the parsed type is null.
        /// </summary>
        static object GetLinkIdValueToExport(string s, TraitInfo? columnInfo)
        {
            var rowRecordTypeId = IdConventions.GetRecordTypeIdFromRecordId(s);
            if ((columnInfo?.RecordTypeTrait.RelatedRecordTypeId != null
                 && columnInfo.RecordTypeTrait.RelatedRecordTypeId != rowRecordTypeId) ||
                (columnInfo?.RecordTypeTrait.RelatedRecordTypeId == null &&
                 columnInfo?.Trait.RelatedRecordTypeId != rowRecordTypeId))
                return s;
            return IdConventions.GetRowIdFromRecordId(s)!;
        }

        /// <summary>
        /// Uses only the WKB already held in GeoValue. When it is missing, it returns false with an
        /// empty array.
        /// </summary>
        protected virtual bool TryConvertGeoSpatialValueToWkb(GeoSpatialTraitData traitData, out byte[] wkb)
        {
            if (traitData.GeoValue?.Wkb != null)
            {
                wkb = traitData.GeoValue.Wkb;
                return true;
            }

            wkb = Array.Empty<byte>();
            return false;
        }

        /// <summary>
        /// Each trait's column is read from the row, and missing or null values are skipped. Ids
        /// are built from objectId, and a failure on one trait is logged and skipped so the other
        /// traits still load.
        /// </summary>
        private async Task<Dictionary<RecordTypeTrait, TraitDataBase>> ConvertRowToTraitDataDictionary(
            JObject row,
            RecordType recordType,
            IReadOnlyCollection<RecordTypeTrait> recordTypeTraits, string objectId)
        {
            var traitData = new Dictionary<RecordTypeTrait, TraitDataBase>();
            foreach (var trait in recordTypeTraits)
            {
                var columnName = RecordTables[trait.RecordTypeId].Traits[trait]
                    .Name;
                if (row.TryGetValue(columnName, out var value))
                {
                    try
                    {
                        if (value is not JValue v || v.Value == null)
                            continue;

                        TraitDataBase? traitDataEntity = null;

                        if (trait.Trait.IsListTrait() && RecordTables.ContainsKey(recordType.Id))
                        {
                            // A list value is parsed as an array only if the string contains '['
                            // and either the column type contains "_JARRAY" or the string starts
                            // with '['. First throws when no column matches, and the catch logs
                            // it.
                            if (v.Value is string valueString && valueString.Contains('['))
                            {
                                if (RecordTables[recordType.Id].Columns
                                        .First(t => t.RecordTypeTrait == trait).Column.Type.Contains("_JARRAY") ||
                                    valueString.StartsWith('['))

                                {
                                    // is array stored
                                    var objects = JArray.Parse(valueString);
                                    traitDataEntity = await ConvertToMultiValueTraitData(trait, objects);
                                }
                            }
                        }

                        // Non-list values, and list values that are not arrays, use scalar
                        // conversion.
                        traitDataEntity ??= await ConvertToTraitData(trait, v);
                        if (traitDataEntity == null)
                            continue;

                        traitDataEntity.SetId(IdConventions.GetTraitDataId(objectId, trait));
                        traitDataEntity.Storage = this;

                        // When the cached values differ, the cache is updated and the new object
                        // is kept. When they match, the cached instance is used so there is only
                        // one object per id.
                        if (Cache.HasCachedId(traitDataEntity.EntityType, traitDataEntity.Id))
                        {
                            var cachedValue = Cache.TryGetCacheObject<TraitDataBase>(traitDataEntity.EntityType, traitDataEntity.Id);
                            if (traitDataEntity.Entity.ValuesArrayJson != cachedValue?.Entity.ValuesArrayJson)
                            {
                                Cache.Update(traitDataEntity.Entity, this);
                            }
                            else if (cachedValue != null)
                                traitDataEntity = cachedValue;
                        }

                        traitData[trait] = traitDataEntity;
                    }
                    catch (Exception e)
                    {
                        // value can be null here only through the continue paths, so the message
                        // uses value?.ToString.
                        Logger.Warn(
                            $"Failed to convert {recordType.Name} {trait.Trait.Name} to traitData. {value.GetType()} " + value?.ToString(), e);
                    }
                }
            }

            return traitData;
        }
    }
}
