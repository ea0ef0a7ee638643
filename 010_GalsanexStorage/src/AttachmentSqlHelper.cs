/*
 * Reads and writes attachment rows in the galsanex_attachment SQLite table for an
 * ICachedDataStorage. Single-row reads, deletes, batch inserts and listings open their own
 * SQLiteAsyncConnection on the active database path and close it in a finally block. Single
 * inserts, updates and deletes by record go through the storage's Store.ExecuteQueryAsync with
 * named parameters. Insert SQL comes from CreateInsertQueryAndParameters, and BatchInsert binds
 * the same parameters by position. Pending uploads are read in id-ordered pages, and how many
 * pages are read depends on a count taken once before the first page.
 */
using Microsoft.Datasync.Client.SQLiteStore;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using SQLite;
using SQLiteException = Microsoft.Datasync.Client.SQLiteStore.SQLiteException;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Entity;

namespace Galsanex.Storage;

internal static class AttachmentSqlHelper
{
    /// <summary>
    /// Row shape for sqlite-net: each property maps to one column, and the Id primary key is what
    /// GetAsync and DeleteAsync look rows up by.
    /// </summary>
    [TableAttribute("galsanex_attachment")]
    public class AttachmentPOCO
    {
        [ColumnAttribute("id")]
        [PrimaryKeyAttribute]
        public string Id { get; set; }

        [ColumnAttribute("recordId")]
        public string RecordId { get; set; }

        [ColumnAttribute("index")]
        public int Index { get; set; }

        [ColumnAttribute("name")]
        public string DisplayName { get; set; }

        [ColumnAttribute("mimeType")]
        public string MimeType { get; set; }

        [ColumnAttribute("isUploaded")]
        public bool? IsUploaded { get; set; }

        [ColumnAttribute("data")]
        public byte[] Data { get; set; }

        /// <summary>
        /// Converts the row to the entity type, passing DisplayName from the name column and
        /// IsUploaded unchanged, so a NULL column stays null.
        /// </summary>
        public AttachmentEntity ToEntity()
        {
            return new AttachmentEntity(Id, RecordId, Index, Data, DisplayName, MimeType, IsUploaded);
        }
    }

    /// <summary>
    /// Returns null when no row has this id; any other failure propagates after the connection is
    /// closed.
    /// </summary>
    public static async Task<Attachment> Lookup(ICachedDataStorage storage, string id)
    {
        SQLiteAsyncConnection connection = new SQLiteAsyncConnection(storage.ActiveDatabasePath);
        try
        {
            try
            {
                AttachmentPOCO item = await connection.GetAsync<AttachmentPOCO>(id);
                return new Attachment(item.ToEntity(), storage);
            }
            catch (InvalidOperationException ex) when (ex.Message == "Sequence contains no elements")
            {
                return null;
            }
        }
        finally
        {
            await connection.CloseAsync();
        }
    }

    public static async Task Insert(this ICachedDataStorage storage, AttachmentEntity attachment)
    {
        var (query, parameters) = CreateInsertQueryAndParameters(attachment);
        await storage.Store.ExecuteQueryAsync(storage.DefaultTableName, query, parameters);
    }

    /// <summary>
    /// Runs every insert inside one explicit transaction on a dedicated connection; if an insert
    /// throws, COMMIT is skipped and control goes straight to closing the connection.
    /// </summary>
    public static async Task BatchInsert(this ICachedDataStorage storage, IEnumerable<Attachment> attachments)
    {
        SQLiteAsyncConnection connection = new SQLiteAsyncConnection(storage.ActiveDatabasePath);
        try
        {
            await connection.ExecuteAsync("BEGIN TRANSACTION");
            foreach (var attachment in attachments)
            {
                var (query, parameters) = CreateInsertQueryAndParameters(attachment.Entity);
                // Values are bound by position here, not by name, so their order must match the
                // placeholder order in the SQL; both come from enumerating the same dictionary.
                int result = await connection.ExecuteAsync(query, parameters.Values.ToArray());
            }
            await connection.ExecuteAsync("COMMIT TRANSACTION");
        }
        finally
        {
            await connection.CloseAsync();
        }
    }

    /// <summary>
    /// Rewrites every column except id and recordId for the row matching the entity's id, so an
    /// attachment cannot be moved to another record this way.
    /// </summary>
    public static async Task Update(this ICachedDataStorage storage, AttachmentEntity attachment)
    {
        StringBuilder builder = new StringBuilder();
        builder.Append("update galsanex_attachment set ");
        builder.AppendLine("[index] = $index, ");
        builder.AppendLine("[name] = $name, ");
        builder.AppendLine("[mimeType] = $mime, ");
        builder.AppendLine("[isUploaded] = $uploaded, ");
        builder.AppendLine("[data] = $data");
        builder.AppendLine("where id = $id");

        Dictionary<string, object?> parameters = new Dictionary<string, object?>()
        {
            { "$id", attachment.Id },
            { "$index", attachment.Index },
            { "$name", attachment.DisplayName },
            { "$mime", attachment.MimeType },
            { "$uploaded", !attachment.IsUploaded.HasValue ? null : Convert.ToInt32(attachment.IsUploaded.Value) },
            { "$data", attachment.Data },
        };

        // Logs the statement text only; parameter values are not included.
        storage.Logger.Debug(builder.ToString());
        await storage.Store.ExecuteQueryAsync(storage.DefaultTableName, builder.ToString(), parameters);
    }

    /// <summary>
    /// Deletes the given attachment and removes it from the cache.
    /// </summary>
    public static async Task Delete(ICachedDataStorage storage, string id)
    {
        SQLiteAsyncConnection connection = new SQLiteAsyncConnection(storage.ActiveDatabasePath);
        try
        {
            // Deletes by primary key; rows is 0 when the id did not exist, and the cache entry is
            // still removed.
            var rows = await connection.DeleteAsync<AttachmentPOCO>(id);
            storage.Cache.TryRemove((GalsanexDataType.Attachment, id));
            storage.Logger.Debug($"Deleted {rows} attachment with ID {id}");
        }
        finally
        {
            await connection.CloseAsync();
        }
    }

    /// <summary>
    /// Deletes attachments for the given record ID.  Does not invalidate the cache.
    /// </summary>
    public static async Task DeleteAttachmentsForRecordId(string recordId, ICachedDataStorage storage)
    {
        try
        {
            await storage.Store.ExecuteQueryAsync(storage.DefaultTableName, "delete from galsanex_attachment where recordId = $r",
                new Dictionary<string, object?>()
                {
                    { "$r", recordId }
                });
        }
        catch (SQLiteException ex)
        {
            storage.Logger.Warn(ex.SqliteMessage, ex);
            // Error code 1 is SQLite's generic error, so the message text is checked too; only a
            // missing table is ignored and any other error is rethrown.
            if (ex.SqliteErrorCode == 1 && ex.SqliteMessage.Contains("no such table"))
            {
                // Deleting from a table that does not exist returns an error.  Because we don't care about
                // tables not existing, we eat this error.
                return;
            }

            throw;
        }
    }

    /// <summary>
    /// Enumerates all attachments in the database that have not been uploaded to the remote endpoint.
    /// </summary>
    /// <param name="storage">The storage to use to enumerate.</param>
    /// <returns>An enumerator you can use to enumerate the attachments.</returns>
    public static async IAsyncEnumerable<Attachment> GetPendingUploadAttachments(DataStorage storage)
    {
        // The count is taken once, so rows added or marked uploaded while enumerating do not
        // change how many pages are requested.
        long totalCount = await GetPendingUploadAttachmentCount(storage);
        int take = 50;
        int skip = 0;
        // skip counts pages, not rows; each page continues after the last id already returned, so
        // with 120 pending rows this runs three queries of up to 50 rows each.
        string lastId = string.Empty;
        while ((skip * take) < totalCount)
        {
            // Both NULL and false count as pending, matching the IsUploaded != true filter used
            // for the count.
            string query = string.Format("Select * From {0} where (isUploaded is NULL or isUploaded = false) and id > ? ORDER BY id LIMIT {1}", "galsanex_attachment", take);
            await foreach (var item in GetAttachments(storage, query, lastId))
            {
                // Recording the last id returned lets the next page start after it, so rows are
                // not repeated or skipped between pages.
                lastId = item.Entity.Id;
                yield return item;
            }
            skip++;
        }
    }

    /// <summary>
    /// Fetches a specific set of attachments.  This is typically used for paging attachments.  Note that this
    /// method is unbuffered.
    /// </summary>
    /// <param name="skip">The number of attachments to skip.</param>
    /// <param name="take">The number of attachments to take.</param>
    /// <returns>The attachments</returns>
    public static IAsyncEnumerable<Attachment> GetAttachments(this DataStorage storage, int skip, int take)
    {
        // The cast selects the internal overload; without it, overload resolution would pick this
        // method again, because its DataStorage parameter is more specific, and it would call
        // itself forever.
        return GetAttachments((ICachedDataStorage)storage, skip, take);
    }

    internal static IAsyncEnumerable<Attachment> GetAttachments(ICachedDataStorage storage, int skip, int take)
    {
        // take and skip are formatted straight into the SQL as LIMIT and OFFSET; for skip 100 and
        // take 50 it returns rows 101 to 150 of the query result.
        string query = string.Format("Select * From {0} LIMIT {1} OFFSET {2}", "galsanex_attachment", take, skip);
        return GetAttachments(storage, query);
    }

    /// <summary>
    /// The connection stays open while the caller enumerates, and the finally block closes it when
    /// enumeration ends or the caller stops early and disposes the enumerator.
    /// </summary>
    private static async IAsyncEnumerable<Attachment> GetAttachments(ICachedDataStorage storage, string query, params object[] args)
    {
        SQLiteAsyncConnection connection = new SQLiteAsyncConnection(storage.ActiveDatabasePath);
        try
        {
            var results = await connection.DeferredQueryAsync<AttachmentPOCO>(query, args);
            foreach (var item in results)
            {
                yield return new Attachment(item.ToEntity(), storage);
            }
        }
        finally
        {
            await connection.CloseAsync();
        }
    }

    public static async Task<long> GetPendingUploadAttachmentCount(DataStorage storage)
    {
        // Counts through the storage's AttachmentTable query rather than raw SQL; != true includes
        // both null and false.
        return await storage.AttachmentTable.Where(o => o.IsUploaded != true).LongCountAsync();
    }

    /// <summary>
    /// Builds the column list in a fixed order and then appends one placeholder per dictionary
    /// entry, giving VALUES ($id,$record,$index,$name,$mime,$uploaded,$data); the dictionary
    /// entries must stay in the same order as the columns.
    /// </summary>
    private static (string Query, Dictionary<string, object?> Parameters) CreateInsertQueryAndParameters(AttachmentEntity attachment)
    {
        StringBuilder builder = new StringBuilder();
        builder.Append("insert into galsanex_attachment ([id],");
        builder.Append("[recordId],");
        builder.Append("[index],");
        builder.Append("[name],");
        builder.Append("[mimeType],");
        builder.Append("[isUploaded],");
        builder.AppendLine("[data])");

        Dictionary<string, object?> parameters = new Dictionary<string, object?>()
        {
            { "$id", attachment.Id },
            { "$record", attachment.RecordId },
            { "$index", attachment.Index },
            { "$name", attachment.DisplayName },
            { "$mime", attachment.MimeType },
            { "$uploaded", !attachment.IsUploaded.HasValue ? null : Convert.ToInt32(attachment.IsUploaded.Value) },
            { "$data", attachment.Data },
        };

        builder.Append($"VALUES (");
        int i = 0;
        // Commas go before every placeholder except the first, so there is no trailing comma.
        foreach (var param in parameters)
        {
            if (i > 0)
            {
                builder.Append(",");
            }
            builder.Append(param.Key);
            i++;
        }
        builder.AppendLine(");");
        return (builder.ToString(), parameters);
    }
}
