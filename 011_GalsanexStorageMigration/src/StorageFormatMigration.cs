/*
 * Copies an old Galsanex SQLite project into a new DataStorage, one table at a time in a fixed
 * order: users, forms as record types, traits, form-trait links, settings, then records with their
 * attachments and links. Every table goes through the MigrateTable pager, which converts rows with
 * a per-type callback, keys the results by old id and batch inserts them. A shared MigrationData
 * carries the results of earlier phases to later ones, so forms and traits must exist before form
 * traits and records. Attachments, subsection parents and links to records not yet migrated are
 * queued during record conversion and resolved at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Datasync.Client.Offline;
using Microsoft.Datasync.Client.SQLiteStore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Galsanex.Storage.Model.Helpers;
using SQLite;
using Galsanex.Shared;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Entity;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Template;
using SQLiteException = Microsoft.Datasync.Client.SQLiteStore.SQLiteException;

namespace Galsanex.Storage.Migration;

public partial class StorageFormatMigration
{
    private readonly IDebugLogger _logger;

    public StorageFormatMigration(IDebugLogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Raised through the callback that Migrate hands to MigrationPhaseEventArguments.
    /// </summary>
    public event EventHandler<MigrationPhaseEventArguments> MigrationPhaseChanged;

    /// <summary>
    /// Migrates the project database to the new storage format
    /// </summary>
    /// <param name="sourcePath">The path to the original database</param>
    /// <param name="user">The user that will own the project</param>
    /// <param name="cancellationToken">The token to cancel the migration</param>
    /// <param name="destinationPath">The optional destination of the new database</param>
    /// <returns>The new storage location</returns>
    /// <exception cref="IOException">The database did not exist to migrate</exception>
    public async Task<DataStorage> Migrate(string sourcePath, IProjectUser user, CancellationToken cancellationToken, string destinationPath = null)
    {
        // This one object carries both the cancellation token and the event callback, and it is
        // passed to every phase so each can report progress and check cancellation.
        var args = new MigrationPhaseEventArguments(arg => MigrationPhaseChanged?.Invoke(this, arg), cancellationToken);
        args.RaisePhaseChanged(MigrationPhase.Initiating);
        // The check runs before the new storage is created, so a missing source creates nothing.
        if (!File.Exists(sourcePath))
        {
            throw new IOException("Source database does not exist to migrate");
        }

        var newStorage = new DataStorage(_logger);
        _logger.Info("Opening " + destinationPath);
        // With no destination, the new file sits next to the source; for example, data/proj.db
        // becomes data/proj - new.db.
        destinationPath ??= CreateDestinationPath(sourcePath);
        var (storage, _) = StorageHelper.CreateGenericMigrationStorageInfo(destinationPath, user);
        await newStorage.Create(storage, user, null, isEmpty: true);
        // The source is opened read-only; the third sqlite-net argument stores DateTime values as
        // ticks.
        var sourceConnection = new SQLiteAsyncConnection(sourcePath, SQLiteOpenFlags.ReadOnly, true);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A project database is recognized by a Form table that has at least one column. A
            // missing table gives zero columns and fails with FormatException.
            var tableInfo =  await sourceConnection.GetTableInfoAsync("Form");
            if (!(tableInfo?.Count > 0))
            {
                throw new FormatException("Does not appear to be a valid Galsanex project database to migrate");
            }

            cancellationToken.ThrowIfCancellationRequested();
            args.RaisePhaseChanged(MigrationPhase.MigratingUsers);
            await MigrateUsers(sourceConnection, newStorage, args);
            args.RaisePhaseChanged(MigrationPhase.MigratingForms);
            // Forms are needed by form traits and records, traits by form traits and trait data,
            // and form traits by trait data, so these phases must keep this order.
            var migrationData = new MigrationData(newStorage, sourceConnection);
            migrationData.Forms = await MigrateForms(sourceConnection, newStorage, args, migrationData);
            args.RaisePhaseChanged(MigrationPhase.MigratingTraits);
            migrationData.Traits = await MigrateTraits(sourceConnection, newStorage, args);
            args.RaisePhaseChanged(MigrationPhase.MigratingFormTraits);
            migrationData.FormTraits = await MigrateFormTraits(sourceConnection, newStorage, args, migrationData);

            args.RaisePhaseChanged(MigrationPhase.MigratingSettings);
            await MigrateSettings(sourceConnection, newStorage, args, migrationData);
            args.RaisePhaseChanged(MigrationPhase.MigratingRecords);
            await MigrateRecords(sourceConnection, newStorage, args, migrationData);
        }
        catch (OperationCanceledException)
        {
            // On cancellation the half-built storage is closed before rethrowing. Other exceptions
            // pass straight through, and the finally block closes the source connection in every
            // case.
            newStorage.Close();
            throw;
        }
        finally
        {
            await sourceConnection.CloseAsync();
        }

        return newStorage;
    }

    private static Task<ProjectUser> MigrateUser(OldUser arg)
    {
        // Each old user becomes a ProjectUser with its old id and username, an empty string in the
        // third slot and the Admin role name.
        var user = new ProjectUser(new ProjectUserEntity(arg.Id, arg.Username, string.Empty, nameof(Role.Admin)));
        return Task.FromResult(user);
    }

    private static Task<RecordType> MigrateForm(OldForm arg, MigrationData data)
    {
        return Task.FromResult(arg.ToRecordType(data));
    }

    private static Task<RecordTypeTrait> MigrateFormTrait(OldFormTrait arg,
        MigrationData                                                   data)
    {
        // ToFormTrait already returns a task, so it is passed back directly.
        return arg.ToFormTrait(data);
    }

    /// <summary>
    /// Keeps the source directory and base name, drops the extension and appends " - new.db". A
    /// bare file name has an empty directory, so the result is relative to the current directory.
    /// </summary>
    public static string CreateDestinationPath(string sourceFilepath)
    {
        var directory = Path.GetDirectoryName(sourceFilepath);
        var fileName = Path.GetFileNameWithoutExtension(sourceFilepath);
        return Path.Combine(directory ?? string.Empty, fileName + " - new.db");
    }

    private static Task<Dictionary<string, TOut>> MigrateTable<TIn, TOut>(SQLiteAsyncConnection sourceConnection,
        DataStorage                                                                             newStorage, MigrationPhaseEventArguments progressArgs, Func<TIn, Task<TOut>> onNext)
        where TIn : OldModel, new()
        where TOut : GalsanexObject
    {
        // Overload for converters that need no extra argument: it wraps the callback and uses
        // object as the unused argument type.
        return MigrateTable<TIn, TOut, object>(sourceConnection, newStorage, progressArgs, (original, _) => onNext(original));
    }

    /// <summary>
    /// Counts the source table, reads it in pages of pageSize rows and converts each row with
    /// onNext. It returns the results keyed by old id, or by the new id when the old id is null. If
    /// a conversion throws, onConvertFail may supply a replacement or return null to skip the row.
    /// Without onConvertFail the exception is logged and rethrown, unless it is a duplicate queue
    /// insert. Attachments are inserted at once; every other result is collected per page and
    /// passed to DeferredBatchInsert.
    /// </summary>
    private static async Task<Dictionary<string, TOut>> MigrateTable<TIn, TOut, TArg>(
        SQLiteAsyncConnection                                                 sourceConnection,
        DataStorage                                                           newStorage,
        MigrationPhaseEventArguments                                          progressArgs,
        Func<TIn, TArg, Task<TOut>> onNext,
        TArg                                                                  arg = default,
        Func<TIn, Exception, Task<TOut>>                                      onConvertFail = null,
        int                                                                   pageSize      = 1000
    )
        where TIn : OldModel, new()
        where TOut : GalsanexObject
    {
        var           logger  = newStorage.Logger;
        var           table   = sourceConnection.Table<TIn>();
        var           total   = await table.CountAsync();
        var           dict    = new Dictionary<string, TOut>();
        // An empty table returns an empty dictionary and writes nothing.
        if (total <= 0)
        {
            logger.Warn("No " + typeof(TIn).Name + " found to migrate");
            return dict;
        }

        logger.Info($"Migrating {total} {typeof(TIn).Name} records");
        // limit never exceeds total, so 250 rows with the default 1000 are read as one page of
        // 250. 2500 rows make Ceiling(2500/1000) = 3 pages.
        var      limit  = Math.Min(pageSize, total);
        var      skip   = 0;
        var      migrated  = 0;
        for (var i = 0; i < Math.Ceiling((double)total / limit); i++)
        {
            // Cancellation is checked once per page, so a page already started runs to its end.
            progressArgs.CancelToken.ThrowIfCancellationRequested();
            var batch = new List<TOut>();
            List<TIn> items;
            // Old records are read in SortDate order; other tables are read without an explicit
            // order. The cast through object is needed because TIn is only known to be OldFormData
            // at run time.
            if (table is AsyncTableQuery<OldFormData> orderedTable)
            {
                items = await ((AsyncTableQuery<TIn>)(object)orderedTable.OrderBy(r => r.SortDate).Skip(skip).Take(limit)).ToListAsync();
            }
            else
            {
                items = await table.Skip(skip).Take(limit).ToListAsync();
            }
            foreach (var item in items)
            {
                // Progress is computed before the increment, so 4 rows report 0, 25, 50 and 75.
                var progress = Convert.ToInt32(((double)migrated / total) * 100);
                progressArgs.RaiseProgressChanged(new PhaseProgressChangedEventArgs(progress));
                // migrated counts every row read, including skipped ones, so the final check flags
                // only rows that were never read.
                migrated++;
                TOut converted;
                try
                {
                    converted = await onNext(item, arg);
                }
                catch (Exception e)
                {
                    if (onConvertFail == null)
                    {
                        logger.Error("Failed to convert to " + typeof(TOut).Name + " ID: " + item.Id, e);
                        // The match is on message text, so any exception whose message holds both
                        // phrases is skipped rather than rethrown.
                        if (e.Message.Contains("insert") && e.Message.Contains("already exists in the operations queue"))
                        {
                            // Ignore this operational error as we are being a little too aggressive on our batch inserting right now
                            logger.Warn($"Ignoring duplicate insert of {typeof(TOut).Name} {item.Id}");
                            continue;
                        }
                        throw;
                    }
                    // A null replacement skips the row; a non-null one is kept as if onNext had
                    // returned it.
                    var onConvertedFail = await onConvertFail(item, e);
                    if (onConvertedFail == null)
                    {
                        continue;
                    }
                    converted = onConvertedFail;
                }

                // Converters return null for rows that are not to be migrated, such as the
                // sync-flag settings or the seed setting.
                if (converted == null)
                {
                    logger.Debug("Skipping migration of " + item);
                    continue;
                }
                // The old id is preferred as the key so later phases can find new objects by old
                // ids. The first object for an id wins, and later duplicates are not stored or
                // inserted.
                var id = item.Id ?? converted.Id;
                if (dict.ContainsKey(id))
                {
                    logger.Warn("Already migrated " + id);
                    continue;
                }
                dict.Add(id, converted);
                // Attachments skip the batch and are inserted one at a time as they are converted.
                if (converted is Attachment attachment)
                {
                    await newStorage.Insert(attachment);
                }
                else
                {
                    batch.Add(converted);
                }
            }
            if (batch.Count > 0)
            {
                logger.Debug($"Batch inserting {batch.Count} {typeof(TOut).Name}");
                progressArgs.RaiseProgressChanged(new PhaseProgressChangedEventArgs(-1));
                await DeferredBatchInsert<TIn, TOut>(sourceConnection, newStorage, batch, logger);
            }
            // skip advances by source rows read, not by objects stored, so skipped rows do not
            // shift the next page.
            skip += limit;
        }

        if (migrated != total)
        {
            logger.Warn($"Migrated {migrated} of {total} {typeof(TIn)}");
        }
        else
        {
            logger.Debug($"Migrated {total} {typeof(TIn).Name}");
        }
        return dict;
    }

    /// <summary>
    /// Stores one converted page: its rows go into the store in one batch and are queued for
    /// upload, then BatchUpsert writes the links of the records. If a page of traits fails (a
    /// related record type that is not there yet), they are inserted one by one and the ones that
    /// still fail are retried by TryInsertTraitsWithForeignKeyFailures.
    /// </summary>
    private static async Task DeferredBatchInsert<TIn, TOut>(SQLiteAsyncConnection sourceConnection, DataStorage newStorage,
        List<TOut> batch, IDebugLogger logger)
        where TIn : OldModel, new()
        where TOut : GalsanexObject
    {
        // The caller passes only non-empty batches, so the first object always exists to give the
        // table name.
        var tableName = batch[0].EntityType.ToTableName();
        var serializer = JsonSerializer.Create(JsonSerializeHelper.SerializerSettings);
        try
        {
            // Each object becomes its entity, stamped with the current user id and
            // ChangeType.Insert, and is serialized with the shared serializer settings.
            await newStorage.Store.UpsertAsync(tableName,
                batch.Select(o => JObject.FromObject(o.ToEntity(newStorage.CurrentUser?.Id, ChangeType.Insert), serializer)), true);
        }
        catch (Exception e) when (batch is List<Trait> traits)
        {
            // The filter matches only when TOut is Trait, so a failed batch of any other type
            // propagates out of the migration. For traits the page is retried one insert at a
            // time.
            logger.Warn($"Batch insert of {typeof(TIn).Name} failed, inserting one at a time", e);
            var failedTraits = new List<Trait>();
            foreach (var trait in traits)
            {
                try
                {
                    await newStorage.Insert(trait);
                }
                catch (Exception)
                {
                    failedTraits.Add(trait);
                }
            }
            // Returning here skips BatchUpsertOperations and BatchUpsert for this page of traits,
            // so only the single inserts and retries apply.
            await TryInsertTraitsWithForeignKeyFailures(failedTraits, newStorage, sourceConnection);
            return;
        }
        // This runs only after the store upsert succeeds: operations are written first, then
        // BatchUpsert, and a failure in either one propagates.
        await newStorage.BatchUpsertOperations(tableName, batch);
        await newStorage.BatchUpsert(batch, false);
    }

    private static async Task<Dictionary<string, RecordType>> MigrateForms(SQLiteAsyncConnection sourceConnection,
                                                                           DataStorage            newStorage, MigrationPhaseEventArguments args, MigrationData data)
    {
        return await MigrateTable<OldForm, RecordType, MigrationData>(sourceConnection, newStorage, args, MigrateForm, data);
    }

    private static async Task<Dictionary<string, Trait>> MigrateTraits(SQLiteAsyncConnection sourceConnection,
                                                                       DataStorage            newStorage, MigrationPhaseEventArguments args)
    {
        // Template data from trait conversion is collected across all pages and written in one
        // BatchUpsert after the whole table is done.
        var templateData = new List<TemplateData>();
        var migrated = await MigrateTable<OldTrait, Trait>(sourceConnection, newStorage, args, async trait =>
        {
            var result = await trait.ToTrait(sourceConnection);
            if (result.data != null)
            {
                templateData.AddRange(result.data);
            }
            // A link-list trait with no related record type is still returned and migrated; it is
            // only logged.
            if (result.trait?.DataType == DataType.LinkList && result.trait.RelatedRecordTypeId == null)
            {
                newStorage.Logger.Warn("No related record type specified for Trait " + result.trait.Id + $" ({result.trait.Name})");
                newStorage.Logger.Error($"No related record type specified for Trait");
            }
            return result.trait;
        });
        await newStorage.BatchUpsert(templateData, true);
        return migrated;
    }

    private static async Task<Dictionary<string, RecordTypeTrait>> MigrateFormTraits(
        SQLiteAsyncConnection sourceConnection,
        DataStorage            newStorage, MigrationPhaseEventArguments args, MigrationData data)
    {
        // A KeyNotFoundException while converting a form trait is logged and the row skipped; any
        // other error is rethrown and aborts the migration.
        var result =  await MigrateTable<OldFormTrait, RecordTypeTrait, MigrationData>(sourceConnection, newStorage, args, MigrateFormTrait, data,
            (toConvert, error) =>
            {
                if (error is KeyNotFoundException)
                {
                    newStorage.Logger.Error(error.Message, error);
                }
                else
                {
                    throw error;
                }
                return Task.FromResult<RecordTypeTrait>(null);
            });
        // Template data collected in the shared state is written once here and then cleared, so a
        // later write will not repeat it.
        if (data.TemplateData?.Count > 0)
        {
            await newStorage.BatchUpsert(data.TemplateData);
            data.TemplateData.Clear();
        }

        // Entries still in Subsections at this point are reported as lacking a subsection parent;
        // nothing else is done with them.
        if (data.Subsections?.Count > 0)
        {
            newStorage.Logger.Error($"There are {data.Subsections.Count} forms that were previously designated as subsections that do not have a subsection parent");
            foreach (var kvp in data.Subsections)
            {
                newStorage.Logger.Warn($"Form " + kvp.Key + " " + kvp.Value.Name + " is missing parent subsection");
            }
        }
        return result;
    }

    private static async Task MigrateUsers(SQLiteAsyncConnection sourceConnection, DataStorage newStorage, MigrationPhaseEventArguments args)
    {
        // The returned dictionary is not kept; only the empty case is logged.
        var results = await MigrateTable<OldUser, ProjectUser>(sourceConnection, newStorage, args, MigrateUser);
        if (results.Count == 0)
        {
            newStorage.Logger.Debug("No USER's found to migrate");
        }
    }

    private static async Task MigrateSettings(SQLiteAsyncConnection sourceConnection,DataStorage newStorage,
                                              MigrationPhaseEventArguments args, MigrationData migrationData)
    {
        await MigrateTable<OldSetting, Setting, MigrationData>(sourceConnection, newStorage, args, MigrateSetting, migrationData);
    }

    [SuppressMessage("ReSharper", "HeapView.ClosureAllocation")]
    private static async Task<Setting> MigrateSetting(OldSetting arg, MigrationData data)
    {
        DataStorage storage = data?.Storage;
        var setting = arg.ToSetting();
        // The setting != null check also skips seed handling when ToSetting filtered the key out.
        if (arg.PrimaryKey == "SeedData" && arg.StringValue != null && storage != null && setting != null)
        {
            // If a setting with this id is already in the new storage, the row is returned as a
            // plain setting and the seed is not applied again.
            if (await storage.HasId("galsanex_setting", setting.Id))
            {
                storage.Logger.Warn("Multiple seed settings found");
                return setting;
            }
            var seedData = JsonConvert.DeserializeObject<SeedData>(arg.StringValue);
            var startScreenWorkflow = (string[])null;
            if (seedData.StartScreenWorkflow?.Length > 0)
            {
                // Ids are normalized before lookup. Each id that resolves to a migrated record
                // type becomes a hierarchy level at its index, so ids [a, b, c] give levels 0, 1
                // and 2, and an unknown b leaves level 1 out.
                startScreenWorkflow = seedData.StartScreenWorkflow.Select(s => s.NormalizeId()).ToArray();
                for (var i = 0; i < startScreenWorkflow.Length; i++)
                {
                    var recordTypeId = startScreenWorkflow[i];
                    var recordType = await storage.LookupAsync<RecordType>(recordTypeId);
                    if (recordType != null)
                    {
                        var firstScreen = TemplateData.CreateProjectHierarchyLevel(recordType, i);
                        await storage.Insert(firstScreen);
                    }
                }
            }
            // The app name and icon fall back to the storage info, and the icon falls back to 0
            // after that. The normalized workflow is saved with them, including ids that did not
            // resolve.
            await storage.SaveProjectTemplateInfo(new ProjectTemplateInfo(new TemplateInfo(seedData.AppName ?? storage.StorageInfo.Name, seedData.Icon ?? storage.StorageInfo.Icon ?? 0, seedData.Color) { Description = seedData.Description }, startScreenWorkflow));
            return null;
        }
        else if (arg.PrimaryKey == "DbInfo" && arg.StringValue != null && storage != null)
        {
            var legacyInfo = JsonConvert.DeserializeObject<OldDatabaseInfo>(arg.StringValue);
            // Template info is saved only when the old info has an icon. Existing template info is
            // reused unchanged; otherwise a new one is built from the active database name.
            if (legacyInfo?.Icon != null)
            {
                var project = storage.ProjectTemplateInfo?.TemplateInfo ??
                              new TemplateInfo(storage.ActiveDatabaseName, legacyInfo.Icon ?? storage.StorageInfo.Icon ?? 0, legacyInfo.Color);
                await storage.SaveProjectTemplateInfo((storage.ProjectTemplateInfo ?? new ProjectTemplateInfo(project, null)) with { TemplateInfo = project });
            }
            // The row's own tenant id wins over the one in the JSON. The project id changes only
            // when the info explicitly says OfflineOnly false, not when the info is null.
            var tenantId = arg.TenantId ?? legacyInfo?.GetTenantId();
            if (tenantId != null && legacyInfo is { OfflineOnly: false })
            {
                storage.Logger.Warn("Updating project ID to match tenant ID: " + tenantId);
                await storage.UpdateProjectId(tenantId);
            }
        }

        return setting;
    }

    [SuppressMessage("ReSharper", "HeapView.ClosureAllocation")]
    private static async Task<Record> MigrateTraitData<T>(OldFormData formData, MigrationData data,
                                                           Record @record)
        where T : OldTraitData, new()
    {
        // Loads the old target record first. If the value's trait id is unknown, it falls back to
        // the first link-list trait whose related type is the target's form. It then rewrites
        // item.TraitId, so the later grouping and link restoration use the chosen trait.
        async Task<RecordTypeTrait> FindLinkedRecordTypeTrait(OldFormDataTraitData oldLink, T item)
        {
            var targetRecord = await data.Source.Table<OldFormData>().Where(t => t.Id == oldLink.ValueId).FirstOrDefaultAsync();
            if (targetRecord?.FormId == null)
            {
                return null;
            }
            if (!data.Traits.TryGetValue(item.TraitId, out var trait))
            {
                data.Storage.Logger.Warn("Finding a relationship field that matches the target type");
                trait = data.Traits.Values.FirstOrDefault(t => t.DataType == DataType.LinkList && t.RelatedRecordTypeId == targetRecord.FormId);
            }
            if (trait == null)
            {
                data.Storage.Logger.Warn("Failed to find a relationship trait that would match the record type requirements to re-associate " + @record.Name + " to " + targetRecord.Name);
                return null;
            }
            item.TraitId = trait.Id;
            return await FindOrCreateRecordTypeTrait(data, @record, trait);
        }

        // Values are matched on the record's RawId.
        var traitData = await data.Source.Table<T>().Where(t => t.FormDataId == formData.RawId).ToListAsync();
        // Values whose IsFirst is not false (true or null) come first, ordered by creation time,
        // then the false ones by creation time. For example, A(false, t1), B(null, t3) and C(true,
        // t2) sort to C, B, A.
        traitData.Sort((t1, t2) =>
        {
            if (t1.IsFirst != false && t2.IsFirst != false)
            {
                return t1.LocalCreate.CompareTo(t2.LocalCreate);
            }
            if (t1.IsFirst != false)
            {
                return -1;
            }
            return t2.IsFirst != false ? 1 : t1.LocalCreate.CompareTo(t2.LocalCreate);
        });
        var traitDataDict = new Dictionary<RecordTypeTrait, List<T>>();
        foreach (var item in traitData)
        {
            // Linear search over all form traits for each value; a match needs both the record's
            // type and the value's trait.
            var recordTypeTrait = data.FormTraits.Values.FirstOrDefault(f =>
                f.RecordTypeId == @record.RecordTypeId && f.TraitId == item.TraitId);
            if (recordTypeTrait == null)
            {
                var logger = data.Storage.Logger;
                logger.Warn($"Failed to find RecordTypeTrait for {typeof(T).Name} {item.Id} '{item.DisplayValue}' TraitId: {item.TraitId} RecordId: {item.FormDataId} for record {@record.Name}");
                // Relationship values with both a target and a trait go through the target-based
                // search. Other values try to link their own trait to the record's type.
                if (item is OldFormDataTraitData oldLink && oldLink.ValueId != null && item.TraitId != null)
                {
                    try
                    {
                        recordTypeTrait = await FindLinkedRecordTypeTrait(oldLink, item);
                    }
                    catch (Exception e)
                    {
                        logger.Warn("Failed to migrate relationship link " + oldLink.Id + " on record " + formData.Id);
                        logger.Error("Failed to migrate trait data", e);
                    }
                }
                else
                {
                    try
                    {
                        if (data.Traits.TryGetValue(item.TraitId, out var trait))
                        {
                            recordTypeTrait = await FindOrCreateRecordTypeTrait(data, @record, trait);
                        }
                    }
                    catch (Exception e)
                    {
                        var type = item.GetType().Name;
                        logger.Warn("Failed to migrate traitData " + type + " " + item.Id + " on record " + formData.Id);
                        logger.Error("Failed to migrate " + type, e);
                    }
                }

                // Values that could not be placed are dropped, and the record goes on with the
                // rest.
                if (recordTypeTrait == null)
                {
                    logger.Error($"Failed to migrate TraitData because FormTrait was missing");
                    continue;
                }
            }

            if (!traitDataDict.TryGetValue(recordTypeTrait, out var lod))
            {
                traitDataDict[recordTypeTrait] = new List<T> { item };
            }
            else
            {
                lod.Add(item);
            }
        }
        // With no placed values the record is returned unchanged.
        if (traitDataDict.Count == 0)
        {
            return @record;
        }

        // Each group is attached with With, threading the record through so every group lands on
        // the same updated record.
        return traitDataDict.Aggregate(@record, (current, trait) => current.With(trait.Key, ToTraitData(trait.Value, trait.Key, @record, data)));
    }

    /// <summary>
    /// Returns the existing link between the record's type and the trait, or creates one. A new
    /// link is added to the shared FormTraits, which holds the Dictionary returned by MigrateTable,
    /// so later values reuse it, and it is inserted into the new storage.
    /// </summary>
    private static async Task<RecordTypeTrait> FindOrCreateRecordTypeTrait(MigrationData data, Record @record, Trait trait)
    {
        var formTrait = data.FormTraits.Values.FirstOrDefault(f =>
            f.RecordTypeId == @record.RecordTypeId && f.TraitId == trait.Id);
        if (formTrait == null)
        {
            data.Storage.Logger.Warn($"Recreating a link relationship from {@record.RecordType.Name} to {trait.RelatedRecordTypeId}");
            formTrait = new RecordTypeTrait(@record.RecordType, trait);
            ((Dictionary<string, RecordTypeTrait>)data.FormTraits)[formTrait.Id] = formTrait;
            await data.Storage.Insert(formTrait);
        }

        return formTrait;
    }

    /// <summary>
    /// Builds one new trait-data object from all old values of one link. The first value's id
    /// becomes the new id, and the concrete type follows the list's element type. Null typed values
    /// are filtered out. The result's Updated time is the first value's update time in Unix
    /// milliseconds.
    /// </summary>
    private static TraitDataBase ToTraitData<T>(List<T> traitValue, RecordTypeTrait recordTypeTrait, Record @record, MigrationData data)
        where T : OldTraitData
    {
        var sb = new StringBuilder();
        foreach (var item in traitValue)
        {
            sb.AppendLine(item.DisplayValue);
        }

        // Display values are joined one per line and trimmed: "red" and "blue" give red, newline,
        // blue, and two empty values give null.
        var displayValue = sb.ToString().Trim();
        if (string.IsNullOrEmpty(displayValue))
        {
            displayValue = null;
        }
        // Each group starts with one item, so First always has a value.
        var id = traitValue.First().Id;
        TraitDataBase traitData = traitValue switch
        {
            List<OldStringTraitData> stringTraits => StringTraitData.CreateWithId(recordTypeTrait.Trait, id, displayValue,
                stringTraits.Where(v => v.Value != null).Select(v => v.Value).ToArray()),
            List<OldBlobTraitData> blobTraits => ((Func<TraitDataBase>)(() =>
            {
                (Record record, OldBlobTraitData item, AttachmentInfo attachment)[] attachments =
                    blobTraits.Select(b => (record, b, ConvertToAttachmentInfo(b.Data, b.Id))).ToArray();
                // Each blob value is registered under its RawId for the attachment pass; a later
                // value with the same RawId replaces the entry.
                data.AttachmentIds ??= new Dictionary<string, (Record record, OldBlobTraitData item, AttachmentInfo attachment)>();
                foreach (var attachmentEntry in attachments)
                {
                    data.AttachmentIds[attachmentEntry.item.RawId] = attachmentEntry;
                }
                return new AttachmentTraitData(recordTypeTrait.Trait, displayValue, id, attachments.Select(b => b.attachment).ToArray());
            }))(),
            List<OldBoolTraitData> boolTraits => new BoolTraitData(recordTypeTrait.Trait, id, displayValue, boolTraits.Where(v => v.Value.HasValue).Select(v => v.Value.Value).ToArray()),
            List<OldDateTimeTraitData> dateTraits => new DateTimeTraitData(recordTypeTrait.Trait, id, displayValue, dateTraits.Where(v => v.Value.HasValue).Select(v => v.Date).ToArray()),
            List<OldFormDataTraitData> linkTraits => (TraitDataBase)((Func<LinkTraitData>)(() =>
            {
                // A target that is already migrated becomes a link target. A missing target is
                // queued under the old value so it can be linked after all records exist. A null
                // target is only logged.
                var records = linkTraits.Select(v =>
                {
                    if (v.ValueId == null)
                    {
                        data.Storage.Logger.Warn(@record.Id + " '" + @record.Name + "' relationship '" + recordTypeTrait.Trait.Name + "' was missing a target");
                        return null;
                    }
                    if (!data.Records.ContainsKey(v.ValueId))
                    {
                        data.Storage.Logger.Warn("Record ID " + v.ValueId + " referenced by " + @record.Id + " (" + @record.Name + ") " +
                                            recordTypeTrait.RecordType.Name + " " + recordTypeTrait.Trait.Name +
                                            " not yet found");
                        data.MisOrderedForeignKeyRecords ??= new Dictionary<OldFormDataTraitData, Record>();
                        data.MisOrderedForeignKeyRecords[v] = @record;
                        return null;
                    }
                    return data.Records[v.ValueId];
                }).Where(t => t != null).Select(r => r).ToArray();
                var trait = new LinkTraitData(recordTypeTrait.Trait, id, records);
                // A link with no resolved targets is still kept, but its entity is marked Deleted.
                if (records.Length == 0)
                {
                    var modifeidTrait = trait with { };
                    modifeidTrait = modifeidTrait with { Entity = modifeidTrait.Entity with { Deleted = true } };
                    trait = modifeidTrait;
                }

                // For form-valued traits, one value per record is noted for the subsection pass.
                // It is the only value when there is one, or the single value with a target when
                // there are several. If Single finds zero or several, the most recently updated
                // value with a target is used, else the most recently updated overall.
                if (recordTypeTrait.Trait.ValueType == TraitTypes.Form)
                {
                    data.SubsectionRecords ??= new List<(Record Record, OldFormDataTraitData Trait)>();
                    try
                    {
                        data.SubsectionRecords.Add((@record,
                            linkTraits.Count > 1
                                ? linkTraits.Single(f => f.ValueId != null)
                                : linkTraits.Single()));
                    }
                    catch (InvalidOperationException error)
                    {
                        data.Storage.Logger.Warn(string.Concat("Multiple ", recordTypeTrait.Trait.Name, " subsections existed for ", @record.Name));
                        data.Storage.Logger.Error("Multiple subsection links found. Only 1 should exist. The last updated will be used.", error);
                        data.SubsectionRecords.Add((@record,
                            linkTraits.OrderByDescending(k => k.LocalUpdate).FirstOrDefault(f => f.ValueId != null)
                            ?? linkTraits.OrderByDescending(k => k.LocalUpdate).First()));
                    }
                }

                return trait;
            }))(),
            List<OldDecimalTraitData> decimalTraits => new DecimalTraitData(recordTypeTrait.Trait, id, displayValue, decimalTraits.Where(v => v.Value.HasValue).Select(v => v.Value.Value).ToArray()),
            List<OldGeoSpatialTraitData> geoTraits => new GeoSpatialTraitData(recordTypeTrait.Trait, displayValue, id, geoTraits.Where(v => v.Value != null).Select(v => v.ToGeoValue()).ToArray()),
            List<OldNumberTraitData> numberTraits => new NumberTraitData(recordTypeTrait.Trait, id, displayValue, numberTraits.Where(v => v.Value.HasValue).Select(v => v.Value!.Value).ToArray()),
            _ => throw new ArgumentOutOfRangeException(nameof(traitValue))
        };
        return traitData with { Entity = traitData.Entity with { Updated = traitValue.First().LocalUpdate.ToUnixTimeMilliseconds() } };
    }

    /// <summary>
    /// For each noted subsection link, loads the target record from the new storage, sets its
    /// SubsectionParentId to the record that held the link, and writes all changes in one batch.
    /// The list is cleared afterwards, so a second call does nothing.
    /// </summary>
    private static async Task AddSubsectionParentAssociations(IDataStorage newStorage,
        MigrationPhaseEventArguments args, MigrationData data)
    {
        if (data.SubsectionRecords != null)
        {
            newStorage.Logger.Info("Updating subsection record foreign keys to parent records");
            var updated = new List<Record>();
            foreach (var sub in data.SubsectionRecords)
            {
                args.CancelToken.ThrowIfCancellationRequested();
                if (sub.Trait.ValueId == null)
                {
                    newStorage.Logger.Warn("Failed to find target subsection record for " + sub.Record.Name + " " + sub.Trait.FormDataId + " -> " + sub.Trait.Id);
                    continue;
                }
                // The old ValueId is used directly as the new record id, matching how data.Records
                // is keyed.
                var form = await newStorage.LookupAsync<Record>(sub.Trait.ValueId);
                if (form == null)
                {
                    newStorage.Logger.Warn("Failed to lookup target subsection record for " + sub.Record.Name + " " + sub.Trait.FormDataId + " -> " + sub.Trait.ValueId);
                    continue;
                }
                var updatedForm = form with { SubsectionParentId = sub.Record.Id };

                updated.Add(updatedForm);
            }
            await newStorage.BatchUpsert(updated);
            data.SubsectionRecords = null;
        }
    }

    /// <summary>
    /// Retries link-list traits whose insert failed because their related record type is missing,
    /// by inserting a copy that points at another record type. Candidates come first from the fid
    /// metadata of the trait's old form-trait rows. When there are none, candidates are the forms
    /// of records that the trait's old link values point to. The first candidate that exists and
    /// inserts wins, and a shortfall in count against the input is logged.
    /// </summary>
    private static async Task TryInsertTraitsWithForeignKeyFailures(List<Trait> failedTraits,
        DataStorage                                                      newStorage,
        SQLiteAsyncConnection                                                  oldStorage)
    {
        var logger = newStorage.Logger;
        var count = 0;
        foreach (var trait in failedTraits)
        {
            // A trait with no related type did not fail for this reason, so it is only logged.
            if (trait.RelatedRecordTypeId == null)
            {
                logger.Warn("Failed to insert trait " + trait.Id +
                                    " but does not appear to be due to foreign key problem");
                logger.Error("Unexpected trait foreign key failure");
                continue;
            }
            var related = await newStorage.LookupAsync<RecordType>(trait.RelatedRecordTypeId);
            // If the related type exists, the cause lies elsewhere and the trait is left out.
            if (related != null)
            {
                logger.Error("Related record type exists in the storage. Unable to determine why migration failed");
                continue;
            }
            logger.Warn("Failed to find related record type referenced by " + trait.Name + " (" + trait.Id + ")");

            var forms = await oldStorage.Table<OldFormTrait>().Where(t => t.TraitId == trait.Id).ToListAsync();
            if (forms.Count > 0)
            {
                foreach (var formTrait in forms)
                {
                    if (formTrait.MetaData == null)
                    {
                        continue;
                    }
                    var meta = JsonConvert.DeserializeObject<MetaData>(formTrait.MetaData, new MetaDataSerializer());
                    // Only an fid entry that differs from the current related type and exists in
                    // the new storage becomes a candidate.
                    if (meta?.TryGetValue("fid", out var fid) != true)
                    {
                        continue;
                    }
                    var recordId = fid?.ToString();
                    if (recordId == null || trait.RelatedRecordTypeId == recordId)
                    {
                        continue;
                    }
                    related = await newStorage.LookupAsync<RecordType>(recordId);
                    if (related == null)
                    {
                        continue;
                    }

                    // A successful insert stops the search for this trait; a failed one moves on
                    // to the next candidate.
                    var newRelatedTrait = trait with { RelatedRecordTypeId = recordId };
                    try
                    {
                        await newStorage.Insert(newRelatedTrait);
                        logger.Info("Re-associated trait " + trait.Name + " to " + recordId + " because " + trait.RelatedRecordTypeId + " did not exist");
                        count++;
                        break;
                    }
                    catch (Exception e)
                    {
                        logger.Error("Failed to migrate trait", e);
                    }
                    recordId = null;
                }

                logger.Warn("Failed to find a suitable related record type for relationship trait " + trait.Id);
            }
            else
            {
                logger.Warn("No FormTrait is referencing Trait " + trait.Id +
                                    " so it won't be migrated");
                var data = await oldStorage.Table<OldFormDataTraitData>().Where(t => t.TraitId == trait.Id).ToListAsync();
                if (data.Count > 0)
                {
                    foreach (var d in data)
                    {
                        var displayData = await oldStorage.FindAsync<OldFormData>(d.ValueId);
                        // Targets with no form, or already of the missing type, are skipped.
                        if (displayData?.FormId == null || displayData.FormId == trait.RelatedRecordTypeId)
                        {
                            continue;
                        }
                        var recordId = displayData.FormId;
                        var newRecordType = await newStorage.LookupAsync<RecordType>(recordId);
                        // A record type in a group is replaced by its group parent; for example,
                        // form F grouped under P retargets the trait to P.
                        recordId = newRecordType?.GroupParentId ?? recordId;
                        logger.Debug($"Found a record type ({recordId}) that can replace missing relationship type " + trait.RelatedRecordTypeId);
                        var newRelatedTrait = trait with { RelatedRecordTypeId = recordId };
                        try
                        {
                            await newStorage.Insert(newRelatedTrait);
                            logger.Info("Re-associated trait " + trait.Name + " to " + recordId + " because " +
                                                trait.RelatedRecordTypeId + " did not exist");
                            count++;
                            break;
                        }
                        catch (Exception e)
                        {
                            logger.Error("Failed to migrate trait", e);
                        }
                        recordId = null;
                    }
                }
            }
        }

        if (count != failedTraits.Count)
        {
            logger.Error("Failed to migrate some traits");
        }
    }

    /// <summary>
    /// Adds links whose targets were not yet migrated when the linking record was converted. For
    /// each queued value it takes the latest copy of the linking record and appends the now-known
    /// target to that record's link trait data, or creates the trait data. All updated records are
    /// written in one batch; if that fails, each record is updated alone and failures are logged
    /// per record.
    /// </summary>
    private static async Task TryRestoreMisOrderedForeignKeys(DataStorage newStorage,
        MigrationPhaseEventArguments       args, MigrationData data)
    {
        if (data.MisOrderedForeignKeyRecords == null || data.MisOrderedForeignKeyRecords.Count == 0)
        {
            return;
        }
        newStorage.Logger.Info("Restoring mis-ordered foreign key relationships");
        var count = 0;
           // We introduce a delay in raising the event because there is meaningful work that is done between the count for progress
        var timer = Stopwatch.StartNew();

        var updatedRecords = new Dictionary<string, Record>();
        foreach (var link in data.MisOrderedForeignKeyRecords)
        {
            // Progress is raised at most every 150 ms; with 400 queued links and count 100 it
            // reports 25.
            var progress = (int)(((double)count / data.MisOrderedForeignKeyRecords.Count) * 100);
            if (timer.ElapsedMilliseconds > 150)
            {
                timer.Restart();
                args.RaiseProgressChanged(new PhaseProgressChangedEventArgs(progress));
            }
            count++;
            args.CancelToken.ThrowIfCancellationRequested();
            var targetRecord = link.Value;
            // Several queued links on one record reuse the copy already updated, so each append
            // builds on the ones before.
            if (updatedRecords.TryGetValue(targetRecord.Id, out var alreadyUpdated))
            {
                targetRecord = alreadyUpdated;
            }
            else
            {
                // A record that is not active is replaced by the stored version when one exists;
                // otherwise, if it has no Storage, a copy bound to the new storage is used.
                if (!targetRecord.IsActive)
                {
                    var storedRecord = await newStorage.LookupAsync<Record>(targetRecord.Id);
                    if (storedRecord != null)
                    {
                        targetRecord = storedRecord;
                    }
                    else if (targetRecord.Storage == null)
                    {
                        var updated = targetRecord with { };
                        updated.Storage = data.Storage;
                        targetRecord = updated;
                    }
                }
                updatedRecords.Add(targetRecord.Id, targetRecord);
            }

            // If the target is still unknown, the link is logged and dropped.
            if (data.Records.ContainsKey(link.Key.ValueId))
            {
                var linkedRecord = data.Records[link.Key.ValueId];
                var current = targetRecord.CachedTraitData ?? await targetRecord.FetchTraitData();
                var linkTrait = current.FirstOrDefault(f => f.Key.TraitId == link.Key.TraitId);
                if (!(linkTrait.Value is LinkTraitData linkTraitData))
                {
                    // With no link trait data yet, one is created with this single target and
                    // attached through the form trait for the record's type.
                    linkTraitData = new LinkTraitData(data.Traits[link.Key.TraitId], linkedRecord, (string)null);
                    var traitKey = data.FormTraits.Values.First(f =>
                        f.RecordTypeId 
                            == targetRecord.RecordTypeId
                        && f.TraitId == link.Key.TraitId);
                    targetRecord = targetRecord.With(traitKey, linkTraitData);
                }
                else
                {
                    // The target id is appended to the existing ids and every id is mapped back
                    // through data.Records, so targets [r1] plus r2 give [r1, r2].
                    var newTarget = linkTraitData.TargetRecordIds.Append(link.Key.ValueId)
                        .Select(id => data.Records[id]).ToArray();
                    linkTraitData = new LinkTraitData(linkTraitData.Trait, linkTraitData.Id, newTarget);
                    targetRecord = targetRecord.ReplaceTraitData(linkTraitData);
                }

                // A fresh copy bound to the new storage replaces the record in the update map.
                var updatedTarget = targetRecord with { };
                updatedTarget.Storage = data.Storage;
                targetRecord = updatedTarget;
                updatedRecords[targetRecord.Id] = targetRecord;
            }
            else
            {
                newStorage.Logger.Error("Failed to migrate link from " + targetRecord.Id +" to target record " + link.Key.ValueId);
            }
        }

        try
        {
            args.RaiseProgressChanged(new PhaseProgressChangedEventArgs(-1));
            await newStorage.BatchUpsert(updatedRecords.Values, false);
            newStorage.Logger.Info("Restored mis-ordered foreign keys");
        }
        catch (Exception e)
        {
            newStorage.Logger.Warn("Failed to batch restore foreign keys", e);
            // count and the progress timer are reused for the per-record fallback.
            count = 0;
            foreach (var r in updatedRecords.Values)
            {
                var record = r;
                var progress = (int)(((double)count / updatedRecords.Count) * 100);
                if (timer.ElapsedMilliseconds > 150)
                {
                    timer.Restart();
                    args.RaiseProgressChanged(new PhaseProgressChangedEventArgs(progress));
                }
                count++;
                try
                {
                    await newStorage.Update(record);
                }
                catch (Exception exc)
                {
                    // SQLite errors wrapped as the inner exception also log their SQLite message.
                    if (exc.InnerException is SQLiteException hole)
                    {
                        newStorage.Logger.Error(hole.SqliteMessage, hole);
                    }

                    newStorage.Logger.Error("Failed to restore foreign keys from on " + record.Name, exc);
                }
            }
        }
    }

    /// <summary>
    /// A KeyNotFoundException skips the record by returning null; any other failure aborts the
    /// migration with the record id attached.
    /// </summary>
    private static Task<Record> OnRecordConversionFail(OldFormData original, Exception e)
    {
        if (e is KeyNotFoundException)
        {
            return Task.FromResult<Record>(null);
        }
        throw new InvalidOperationException("Failed to migrate record " + original.Id, e);
    }

    /// <summary>
    /// Builds the new attachment from the record, old blob value and attachment info registered
    /// during record conversion. It uses the old bytes and upload flag, and names the attachment
    /// from the value's display text or else the info's name. An attachment with no matching trait
    /// data throws ArgumentException, which MigrateRecords turns into a logged skip.
    /// </summary>
    private static Task<Attachment> MigrateAttachment(OldAttachment old, MigrationData data)
    {
        if ((data?.AttachmentIds?.ContainsKey(old.Id)).GetValueOrDefault() == false)
        {
            throw new ArgumentException("Local attachment " + old.Id +" does not have matching trait data");
        }

        if (old.Id == null)
        {
            return Task.FromResult<Attachment>(null);
        }
        var (rec, blobTraitData, attachment) = data.AttachmentIds[old.Id];
        var newAttachment =
            new Attachment(attachment, rec.Id, 0, old.ByteData, blobTraitData.DisplayValue ?? attachment.Name, null,
                isUploaded: old.IsUploaded);
        return Task.FromResult(newAttachment);
    }

    private static async Task<Record> MigrateRecord(OldFormData formData, MigrationData data)
    {
        var record         = formData.ToRecord(data.Forms);
        data.Records ??= new Dictionary<string, Record>();
        // The bare record is registered before its trait data, so links from later records, and
        // links to itself, can find it as a target.
        data.Records[record.Id] = record;
        // Each call returns a new record with one more trait-data type attached, so the result of
        // each step feeds the next.
        record = await MigrateTraitData<OldStringTraitData>   (formData, data, record);
        record = await MigrateTraitData<OldBlobTraitData>     (formData, data, record);
        record = await MigrateTraitData<OldBoolTraitData>     (formData, data, record);
        record = await MigrateTraitData<OldDecimalTraitData>  (formData, data, record);
        record = await MigrateTraitData<OldDateTimeTraitData> (formData, data, record);
        record = await MigrateTraitData<OldFormDataTraitData> (formData, data, record);
        record = await MigrateTraitData<OldGeoSpatialTraitData>(formData, data, record);
        record = await MigrateTraitData<OldNumberTraitData>   (formData, data, record);
        return record;
    }

    private static async Task MigrateRecords(SQLiteAsyncConnection sourceConnection, DataStorage newStorage,
        MigrationPhaseEventArguments args, MigrationData data)
    {
        await MigrateTable<OldFormData, Record, MigrationData>(sourceConnection, newStorage, args, MigrateRecord, data, OnRecordConversionFail);
        // The attachment pass runs only when some record had blob values; it pages 10 rows at a
        // time.
        if (data.AttachmentIds != null)
        {
            newStorage.Logger.Info($"Migrating {data.AttachmentIds.Count} attachments");
            args.RaisePhaseChanged(MigrationPhase.MigratingAttachments);
            await MigrateTable<OldAttachment, Attachment, MigrationData>(sourceConnection, newStorage, args, MigrateAttachment, data, (attachment, exception) =>
            {
                if (exception is ArgumentException arg)
                {
                    newStorage.Logger.Warn("Failed to migrate attachment: " + arg.Message);
                    return Task.FromResult<Attachment>(null);
                }
                throw exception;
            }, 10);
        }
        // The link passes run after records and attachments so every record that will exist is
        // already stored.
        args.RaisePhaseChanged(MigrationPhase.MigratingLinks);
        await AddSubsectionParentAssociations(newStorage, args, data);
        await TryRestoreMisOrderedForeignKeys(newStorage, args, data);
    }

    /// <summary>
    /// Parses the old blob bytes through OldAttachmentRecord.Deserialize and keeps the name and
    /// thumbnail under the old value's id.
    /// </summary>
    private static AttachmentInfo ConvertToAttachmentInfo(byte[] value, string dataId)
    {
        var data = OldAttachmentRecord.Deserialize(value);
        return new AttachmentInfo(dataId, data.Name, data.Thumbnail);
    }
}
