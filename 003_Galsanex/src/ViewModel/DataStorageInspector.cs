using SQLite;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;
using Galsanex.Storage;
using Galsanex.Storage.GeoPackage;
using Galsanex.Storage.Migration;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Helpers;
using Galsanex.Storage.Template;
using Newtonsoft.Json;

namespace Galsanex.ViewModel
{
    internal static class DataStorageInspector
    {
        public static async Task<ProjectDatabaseInfo> GetProjectDatabaseInfo(FileInfo file)
        {
            // The third argument asks SQLite-net to store DateTime values as ticks, and the
            // connection is opened read-only so inspection never writes to the file.
            var connection = new SQLiteAsyncConnection(file.FullName, SQLiteOpenFlags.ReadOnly, true);
            try
            {
                // An empty result means no __operations table, so the file is not a synced project
                // store and falls through to the generic check.
                var result = await connection.GetTableInfoAsync("__operations");
                StorageType databaseType;
                if (result?.Count > 0)
                {
                    // Only the older layout has a tableKind or createdAt column on the queue; any
                    // other queue layout counts as V2.
                    databaseType = result.Any(c => c.Name == "tableKind" || c.Name == "createdAt") ? StorageType.V1 : StorageType.V2;
                }
                else
                {
                    databaseType = await DetermineGenericType(connection);
                }

                var dbInfo = new ProjectDatabaseInfo{DatabaseType = databaseType};
                // Geopackage, Unknown and Error results carry only the type, with no further
                // reads.
                switch (databaseType)
                {
                    case StorageType.V2:
                        await InspectV2Database(connection, dbInfo);
                        break;
                    case StorageType.V1:
                        await InspectV1Database(connection, dbInfo);
                        break;
                }
                return dbInfo;
            }
            catch (Exception e)
            {
                // On any failure during inspection the type is probed again, so the caller still
                // learns the kind of file alongside the exception.
                var typeFound = await DetermineGenericType(connection);
                return new ProjectDatabaseInfo{DatabaseType = typeFound, Exception = e};
            }
            finally
            {
                // Runs on success and on failure, including after the fallback probe above, so the
                // file handle is never left open.
                await connection.CloseAsync();
            }
        }

        /// <summary>
        /// Classifies a file without an operations queue by reading gpkg_contents; a row there
        /// means geopackage, an empty table means unknown.
        /// </summary>
        private static async Task<StorageType> DetermineGenericType(SQLiteAsyncConnection connection)
        {
            try
            {
                var geopackageTable = await connection.Table<GeoPackageTable>().FirstOrDefaultAsync();
                return geopackageTable != null ? StorageType.Geopackage : StorageType.Unknown;
            }
            catch (SQLiteException sqLiteException)
            {
                //Result 1 means that requested table does not exist. ("no such table: gpkg_contents")
                if (sqLiteException.Result == SQLite3.Result.Error || sqLiteException.Message.Contains("table"))
                {
                    return StorageType.Unknown;
                }
                return StorageType.Error;
            }
            catch (Exception)
            {
                return StorageType.Error;
            }
        }

        /// <summary>
        /// Fills the project id, database info, template info and pending count from the older
        /// settings and queue tables; each step keeps what earlier steps found.
        /// </summary>
        private static async Task InspectV1Database(SQLiteAsyncConnection connection, ProjectDatabaseInfo dbInfo)
        {
            var query = $"select * from TenantSetting where PrimaryKey = 'DbInfo'";
            { 
                var results = await connection.QueryAsync<OldSetting>(query);
                if (results?.Count > 0 && results[0] is {} setting)
                {
                    dbInfo.DetectedProjectId = setting.TenantId;
                    if (setting.StringValue is {} settingValue)
                        dbInfo.OldDatabaseInfo = 
                            JsonConvert.DeserializeObject<OldDatabaseInfo>(settingValue);
                }
            }
            query = $"select * from TenantSetting where PrimaryKey = 'SeedData' limit 1";
            {
                var results = await connection.QueryAsync<OldSetting>(query);
                if (results?.Count > 0 && results[0] is {} setting)
                {
                    try
                    {
                        // Overwrites the id from DbInfo with the SeedData row's tenant, when that
                        // row exists.
                        dbInfo.DetectedProjectId = setting.TenantId;
                        if(setting.StringValue is {} settingValue)
                        {
                            //older exports lowercased their data
                            dbInfo.TemplateInfo =
                                JsonConvert.DeserializeObject<TemplateInfo>(settingValue.ToLower());
                        }
                    }
                    catch (Exception)
                    {
                        //continue trying to read other data
                    }
                }
            }
            // Falls back to any tenant id only when neither the DbInfo nor the SeedData row
            // supplied one.
            if (string.IsNullOrEmpty(dbInfo.DetectedProjectId))
            {
                //do our best to find a project id
                query = "select * from TenantSetting where TenantId not null limit 1";
                var results = await connection.QueryAsync<OldSetting>(query);
                if (results?.Count > 0 && results[0] is {} setting)
                {
                    dbInfo.DetectedProjectId = setting.TenantId;
                }
            }
            {
                // SQLite returns the row holding the maximum sequence for a bare MAX aggregate, so
                // this reads the newest operation; on an empty table the single row is all nulls.
                query = "select __operations.*, MAX(sequence) from __operations";
                var results = await connection.QueryAsync<PendingOperation>(query);
                if (results?.Count > 0)
                {
                    // In V1 the pending count is taken as the highest sequence number, not a row
                    // count.
                    dbInfo.PendingOperations = results[0].Sequence;
                    dbInfo.LastPending = results[0];
                }
            }
        }

        private static async Task InspectV2Database(SQLiteAsyncConnection connection, ProjectDatabaseInfo databaseInfo)
        {
            var query = $"select * from galsanex_setting where key = 'template_info'";
            {
                var results = await connection.QueryAsync<ProjectSetting>(query);
                if (results?.Count > 0 && results[0] is {} setting)
                {
                    if(setting.StringValue is {} settingValue)
                        databaseInfo.TemplateInfo = JsonConvert.DeserializeObject<TemplateInfo>(settingValue);
                }
            }
            // Stays false unless the completeness check at the end succeeds.
            databaseInfo.OperationsTableIsComplete = false;
            query = $"select * from galsanex_setting where key = 'project_id'";
            {
                var results = await connection.QueryAsync<ProjectSetting>(query);
                if (results?.Count > 0 && results[0] is {} setting)
                {
                    //v2.1 stored project_id with a json string wrapper for some ungodly reason.
                    var value = setting.StringValue;
                    // A quoted value such as "\"abc\"" is unwrapped to abc; an unquoted value is
                    // used as it is.
                    if (value?.Contains('"') == true)
                    {
                        value = JsonConvert.DeserializeObject<string>(value);
                    }

                    databaseInfo.DetectedProjectId = value;
                }
            } 
            {
                query = "select __operations.*, MAX(sequence) from __operations";
                var results = await connection.QueryAsync<PendingOperation>(query);
                if (results?.Count > 0)
                {
                    databaseInfo.LastPending = results[0];
                }
            }
            {
                // In V2 the pending count is the actual number of queued rows, unlike V1.
                query = "select Count(*) from __operations";
                var results = await connection.QueryScalarsAsync<long?>(query);
                databaseInfo.PendingOperations = results.SingleOrDefault();
            }
            {
                // Reads the oldest operation, by the same bare-aggregate behaviour as the MAX
                // query.
                query = "select __operations.*, MIN(sequence) from __operations";
                var results = await connection.QueryAsync<PendingOperation>(query);
                if (results?.Count > 0)
                {
                    var lastResult = results[0];
                    //created tables before inserting rows. SO we need to check if the first operation was a single create for user table
                    if (lastResult.Sequence == 1 && lastResult.TableName.Equals("galsanex_user"))
                    {
                        var listResults = await connection.QueryScalarsAsync<long?>(GetAllRowsCountQuery());
                        if (listResults?.Count == 1)
                        {
                            databaseInfo.OperationsTableIsComplete = listResults.Single() == databaseInfo.PendingOperations;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds one query summing row counts over every project table, e.g. 5 + 2 + 0 ... from
        /// each UNION ALL branch, giving a single scalar.
        /// </summary>
        private static string GetAllRowsCountQuery()
        {
            var queryBuilder = new StringBuilder();
            queryBuilder.AppendLine("SELECT SUM(row_count) From (");
            var listAllTables = new List<string> {
                "galsanex_link",
                "galsanex_record",
                "galsanex_record_type",
                "galsanex_record_type_trait",
                "galsanex_setting",
                "galsanex_trait",
                "galsanex_user",
                "galsanex_template_data"
            };

            queryBuilder.AppendLine(string.Join(" UNION ALL\n",
                listAllTables.Select(x => $"Select Count(*) as row_count from {x}")));
            queryBuilder.AppendLine(")");

            return queryBuilder.ToString();
        }

        /// <summary>
        /// Result of an inspection; fields stay null where the file had no matching data or the
        /// read failed.
        /// </summary>
        internal class ProjectDatabaseInfo
        {
            public string DetectedProjectId { get; set; }
            public long? PendingOperations { get; set; }
            
            public PendingOperation LastPending { get; set; }
            public StorageType DatabaseType { get; set; }
            public TemplateInfo TemplateInfo { get; set; }
            public Exception Exception { get; set; }
            public OldDatabaseInfo OldDatabaseInfo { get; set; }
            public bool? OperationsTableIsComplete { get; set; }
        }

        internal class OldDatabaseInfo
        {
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public int? Icon { get; set; }
            
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string Color { get; set; }
            
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string ServerUrl { get; set; }
            
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public bool? OfflineOnly { get; set; }
            
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public DateTime? TimestampUtc { get; set; }
        }

        internal class ProjectSetting
        {
            /// <summary>
            /// The logical key for the setting. This is a composite key with <see cref="SecondaryKey"/>. This
            /// field must be present in all tables.
            /// </summary>
            [JsonProperty("key")]
            public string Key { get; set; }

            /// <summary>
            /// The secondary key for the setting. This is a composite key with <see cref="Key"/>. This
            /// field must be present in all tables.
            /// </summary>
            [JsonProperty("secondaryKey")]
            public string SecondaryKey { get; set; }

            /// <summary>
            /// The value of the setting. This field must be present in all tables.
            /// </summary>
            [JsonProperty("value"), JsonConverter(typeof(JsonStringConverter)), Column("value")]
            public string StringValue { get; set; }

            [JsonProperty("type")]
            public SettingType Type { get; set; }
        }

        /// <summary>
        /// The database table for the pending operations queue. This is internal to the database,
        /// and is not visible to the user. It is only accessible from the SQLite store.
        /// </summary>
        [Table("__operations")]
        internal class PendingOperation
        {
            /// <summary>
            /// Gets or sets the ID of the operation.  This is not a GUID, although it definitely
            /// could be.  It's just a sequential number for identification.  This value is used
            /// to update pending operations with their "real" ID.
            /// </summary>
            [PrimaryKey, Column("id")]
            public string Id { get; set; }

            /// <summary>
            /// Gets or sets the name of the table that triggered this operation
            /// </summary>
            [Column("tableName")]
            public string TableName { get; set; }

            /// <summary>
            /// Gets or sets the item associated with this operation
            /// </summary>
            [Column("itemId")]
            public string ItemId { get; set; }

            /// <summary>
            /// Gets or sets the JSON encoded version of the item as it was when the
            /// operation was triggered.
            /// </summary>
            [Column("item")]
            public string Item { get; set; }

            /// <summary>
            /// Gets or sets the sequence associated with the operation when it was
            /// stored in offline storage.  This value is set to null when the
            /// operation is not stored offline.
            /// </summary>
            [Column("sequence")]
            public long? Sequence { get; set; }
        }
    }
}
