/*
 * Extension helpers over the storage layer for opening files, listing trait tables, clearing
 * cached attachments, upserting objects and preparing a database for export. The two Upsert
 * overloads choose differently. The mutable one picks Update or Upsert from its Original's active
 * flag, while the immutable one asks storage whether the entity exists. Clearing the attachment
 * cache keeps unsent attachments whenever any are pending, then runs VACUUM to shrink the file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DynamicData;
using Newtonsoft.Json.Linq;
using Galsanex.Storage;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Mutable;

namespace Galsanex.Model;

public static class DataStorageExtensions
{
    public static Task OpenReadonly(this DataStorage storage, string filepath, string projectId)
    {
        // The helper supplies both the storage info and the user for the open call.
        var (info, user) = LocalStorageInfo.GetLocalReadonlyInfo(filepath, projectId);
        return storage.Open(info, user);
    }
    
    public static ICollection<Type> GetTraitDataTableTypes()
    {
        var tables = new List<Type>();
        var dataTypes = Enum.GetValues(typeof(DataType)).OfType<DataType>().ToList();
        foreach (var dt in dataTypes)
        {
            // Mixed gets no table, so the list has one entry per other DataType value, in enum
            // order.
            if (dt == DataType.Mixed)
                continue;
            tables.Add(ReservedTraitData.GetTableType(dt));
        }
        return tables;
    }
    
    public static async Task<bool> ClearAttachmentCache(this ISynchronizableDataStorage storage)
    {
        storage.Logger.Warn("User requested to clear attachment cache");

        var pendingUploads = false;

        try
        {
            // Offline-only storage skips the count and leaves pendingUploads false, so every
            // attachment is deleted below.
            if (!storage.IsOfflineOnly)
            {
                var results = await storage.ExecuteQueryAsync(nameof(Attachment), "select count(*) from Attachment where IsUploaded = 0");
                // The single row holds the column "count(*)". An empty result makes First throw,
                // which the catch turns into false.
                pendingUploads = results.First().Value<long>("count(*)") > 0;
            }
        }
        catch (Exception e)
        {
            storage.Logger.Error("Failed to determine pending attachment upload count", e);
            // Only the count query is guarded. Failures in the deletes or in VACUUM below
            // propagate to the caller.
            return false;
        }

        // With uploads pending, only rows already uploaded are removed, so attachments not yet
        // sent survive.
        if (pendingUploads)
        {
            storage.Logger.Warn("Deleting all locally cached uploaded attachments");
            await storage.ExecuteQueryAsync(nameof(Attachment), "delete from Attachment where IsUploaded = 1");
        }
        else
        {
            storage.Logger.Warn("Deleting all attachments");
            await storage.ExecuteQueryAsync(nameof(Attachment), "DELETE FROM Attachment;");
        }

        // VACUUM runs after deletion to give the freed pages back to the file system.
        await storage.ExecuteQueryAsync(nameof(Attachment), "VACUUM 'main';");
        return true;
    }

    public static async Task Upsert<T>(this IProjectStorage storage, T data) where T : IMutableGalsanexObject
    {
        // Update is chosen only when an Original exists and is active. A new object, or one whose
        // original is inactive, goes through the storage's own Upsert.
        if (data.Original?.IsActive == true)
        {
            var result = data.ToImmutableObject();
            await storage.Update(result);
        }
        else
        {
            await storage.Upsert(data.ToImmutableObject());
        }
    }

    public static async Task Upsert<T>(this IDataStorage storage, T data) where T : GalsanexObject
    {
        // The existence check and the write are separate calls. An entity present at check time is
        // updated, otherwise inserted.
        var exists = await storage.Exists(data.EntityType, data.Id);
        if (exists)
        {
            await storage.Update(data).ConfigureAwait(false);
        }
        else
        {
            await storage.Insert(data).ConfigureAwait(false);
        }
    }
    
    /// <summary>
    /// Opens the file only if it is not already the active database, using a SuperAdmin user. It
    /// then removes the project_id setting and marks every attachment as not uploaded.
    /// </summary>
    public static async Task CleanForExport(this DataStorage storage, string filepath)
    {
        if (storage.ActiveDatabasePath != filepath)
        {
            var filename = System.IO.Path.GetFileName(filepath);
            // The file is opened in "rw" mode, with the file name used as its name and empty
            // values for the other text fields.
            var storageInfo = new LocalStorageInfo(filename, string.Empty, string.Empty, true, filepath, string.Empty, string.Empty, 0, null, Mode: "rw");
            await storage.Open(storageInfo, new ProjectUser(string.Empty, string.Empty, string.Empty, Role.SuperAdmin));
        }

        // This runs against whichever database is active, so the open above must finish first when
        // the paths differ.
        await storage.DeleteSetting("project_id");
        storage.ExecuteNonQuery("Update galsanex_attachment Set isUploaded = 0");
    }
}
