/*
 * Copies a local SQLite storage into a fresh file at a new path, table by table, through two
 * DataStorage instances opened side by side. The public entry opens the source, deletes and
 * recreates the target, then migrates each entity table and finally the attachments. Each
 * migration hands its own fetch and insert delegates to one shared batching loop, which pages
 * through the source, rewrites project user roles, flushes full batches and reports per-table
 * progress through the optional callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Entity;
using Galsanex.Storage.Model.Helpers;
using Galsanex.Storage.Template;

namespace Galsanex.Storage
{
    /// <summary>
    /// A record for copying information from one local storage to another
    /// </summary>
    public record DatabaseCopyInformation(string SourcePath, string TargetPath, TemplateInfo TemplateInfo, IProjectUser User);

    /// <summary>
    /// A record for updating the progress of a copy operation
    /// </summary>
    public record DatabaseCopyProgressInformation(string TableName, int Completed, int Total);

    public static class DbCopyService
    {
        /// <summary>
        /// Copies an existing SQLite database to a new location and recreates the operations queue
        /// </summary>
        public static async Task CopyDBAndRecreateTheOperationsQueue(
            DatabaseCopyInformation copyInformation, 
            int batchSize, 
            IDebugLogger logger, 
            CancellationToken token,
            Action<DatabaseCopyProgressInformation>? progressUpdate = null)
        {
            // 1. Open the database copy from
            var source = new DataStorage(logger); 
            // The source is opened with the template's name, colour and icon and the copying
            // user's id; the target below gets the same shape of info, differing only in the path.
            await source.Open(new LocalStorageInfo(copyInformation.TemplateInfo.Name, "", "", true, copyInformation.SourcePath, copyInformation.User.Id, copyInformation.TemplateInfo.Color, copyInformation.TemplateInfo.Icon, null, null), copyInformation.User);
            // 2. Open the database copy to
            var destination = new DataStorage(logger);
            // Removing any file already at the target path means Create below starts from an empty
            // database rather than merging into old data.
            File.Delete(copyInformation.TargetPath);
            await destination.Create(new LocalStorageInfo(copyInformation.TemplateInfo.Name, "", "", true, copyInformation.TargetPath, copyInformation.User.Id, copyInformation.TemplateInfo.Color, copyInformation.TemplateInfo.Icon, null, null), copyInformation.User);
            try
            {
                // 3. Copy the data
                await MigrateTable<ProjectUserEntity>(source, destination, batchSize, token, progressUpdate);
                // Tables are copied one after another in this fixed sequence, with foreign key
                // checks off on the destination while each is written.
                await MigrateTable<RecordTypeEntity>(source, destination, batchSize, token, progressUpdate);
                await MigrateTable<TraitEntity>(source, destination, batchSize, token, progressUpdate);
                await MigrateTable<RecordTypeTraitEntity>(source, destination, batchSize, token, progressUpdate);
                await MigrateTable<TemplateDataEntity>(source, destination, batchSize, token, progressUpdate);
                await MigrateTable<SettingEntity>(source, destination, batchSize, token, progressUpdate);
                await MigrateTable<RecordEntity>(source, destination, batchSize, token, progressUpdate);
                await MigrateTable<LinkEntity>(source, destination, batchSize, token, progressUpdate);
                await MigrateAttachments(source, destination, token, progressUpdate);
                // Runs after the attachment rows are in, clearing the uploaded flag on every
                // attachment in the copy.
                destination.ExecuteNonQuery("Update galsanex_attachment Set isUploaded = false;", null);
            }
            finally
            {
                source.Close();
                destination.Close();
            }
        }

        /// <summary>
        /// Copies a table from one database to another
        /// </summary>
        private static async Task MigrateTable<T>(
            DataStorage source, 
            DataStorage destination, 
            int batchSize,
            CancellationToken token,
            Action<DatabaseCopyProgressInformation>? progressUpdate = null) where T: GalsanexEntityBase
        {
            // The table name comes from the entity's data type and is used to count source rows
            // and label progress.
            await GenericMigration<T>(
                source, 
                destination,
                GalsanexDataTypeExtensions.GetDataType<T>().ToTableName(),
                batchSize,
                (skip, take) => source.FetchEntities<T>(skip, take),
                x => destination.BatchUpsertEntities(x),
                token,
                progressUpdate);
        }

        /// <summary>
        /// Copies all the images & attachments from one database to another
        /// </summary>
        private static async Task MigrateAttachments(DataStorage source, DataStorage destination, CancellationToken token, Action<DatabaseCopyProgressInformation>? progressUpdate = null)
        {
            // A batch size of 1 pages attachments one at a time and writes each as soon as it is
            // read, so at most one attachment waits in the batch list.
            await GenericMigration(
                source, 
                destination,
                GalsanexDataTypeExtensions.GetDataType<Attachment>().ToTableName(),
                1,
                (skip, take) => AttachmentSqlHelper.GetAttachments(source, skip, take),
                (attachments) => AttachmentSqlHelper.BatchInsert(destination, attachments),
                token,
                progressUpdate);
        }

        /// <summary>
        /// A generic table migration function, does the bulk of the work.
        /// Copied data is batched 
        /// </summary>
        private static async Task GenericMigration<T>(
            DataStorage source,
            DataStorage destination,
            string tableName,
            int batchSize,
            Func<int, int, IAsyncEnumerable<T>> fetchFunction,
            Func<IEnumerable<T>, Task> batchInsertFunction,
            CancellationToken token,
            Action<DatabaseCopyProgressInformation>? progressUpdate = null) where T: class
        {
            var tableNameHumanized = SqlConstants.TableNameToHumanReadableName(tableName);
            // Foreign key enforcement on the destination stays off until the leftover batch of
            // this table has been written.
            destination.SwitchForeignKeys(false);
            var batchedItems = new List<T>();
            // The source row count is clamped to Int32.MaxValue so the cast cannot overflow; it
            // fixes how many items the loop expects.
            var totalCount = (int)Math.Min(await source.GetLocalCount(tableName), Int32.MaxValue);
            var itemCount = 0;
            var currentBatchNumber = 0;
            progressUpdate?.Invoke(new DatabaseCopyProgressInformation(tableNameHumanized, itemCount, totalCount));
            // Each pass fetches one page: with 250 rows and batchSize 100, pages start at 0, 100
            // and 200, the first two flush full batches and the third leaves 50 items for the
            // insert after the loop.
            while (itemCount < totalCount)
            {
                // Stops a source that yields fewer rows than it counted: with 250 rows and
                // batchSize 100, a fourth page would start at 300, past the total, so an exception
                // is thrown instead of looping on.
                if (currentBatchNumber*batchSize > totalCount)
                {
                    throw new InvalidOperationException("Failed to fetch all items in table");
                }

                await foreach (var item in fetchFunction(batchSize*currentBatchNumber, batchSize))
                {
                    // Roles are decided by email against the destination's current user; if
                    // CurrentUser is null, any user with a non-null email becomes Unassigned.
                    if (item is ProjectUserEntity user)
                    {
                        if (user.Email != destination.CurrentUser?.Email)
                            user = new ProjectUserEntity(user.Id, user.Name, user.Email, Role.Unassigned.ToString()); //matching roles don't carry over
                        else
                            user = new ProjectUserEntity(user.Id, user.Name, user.Email, Role.Admin.ToString()); //make sure we're still admin 

                        if (user is T t)
                        {
                            batchedItems.Add(t);
                        }
                    }
                    else
                    {
                        batchedItems.Add(item);
                    }
                    
                    //batch our items to cut down on the amount we have to wait for I/O
                    if (batchedItems.Count % batchSize == 0)
                    {
                        // Cancellation is checked only at flush points and before the leftover
                        // insert, so a page keeps being read until the next full batch.
                        token.ThrowIfCancellationRequested();
                        // Progress is sent before itemCount counts the current item, so at the
                        // 100th item of a batch it reports 99.
                        progressUpdate?.Invoke(new DatabaseCopyProgressInformation(tableNameHumanized, itemCount, totalCount));
                        await batchInsertFunction(batchedItems);
                        batchedItems.Clear();
                    }
                    
                    itemCount++;
                    
                }
                currentBatchNumber++;
            }
            //make sure any leftover items are inserted
            if (batchedItems.Count > 0)
            {
                // Leftover items fewer than batchSize are written here, and no progress update is
                // sent for them.
                token.ThrowIfCancellationRequested();
                await batchInsertFunction(batchedItems);
            }
            destination.SwitchForeignKeys(true);
        }
    }
    
}
