/*
 * Builds an import operation by walking a tree of importable sources and turning their records
 * into mutable records held in one shared imported-data map. CreateOperation drives the recursive
 * PopulateMap, which validates each leaf source and passes it to Import. Import streams the
 * source's records into ImportRecord, which either hands a record to its own importer or parses it
 * field by field through ParseRecord and ParseFieldsToTraitData, then runs form conditional logic
 * and may flush a batch to storage. Record types and records are created lazily with AsyncLazy,
 * and failures at source, record and field level become messages rather than ending the import.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LorroMex.Logging;
using Mvvm.Core;
using Nito.AsyncEx;
using Galsanex.Data.ConditionalLogic;
using Galsanex.Model;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.TraitData;
using Galsanex.ViewModel;

namespace Galsanex.Data.Import
{
    /// <summary>
    /// Keeps no per-import state: each CreateOperation call builds its own map, message collection
    /// and progress splitter, so the only members shared between calls are the factory, the logger
    /// and the Error event.
    /// </summary>
    public sealed class ImportOrchestrator
    {
        /// <summary>
        /// Used only once the map has been fully built, to create the importer handed to the
        /// returned operation.
        /// </summary>
        private readonly IDataObjectImporterFactory _dataObjectImporterFactory;
        private readonly LorroMex.Logging.ILogger _logger;

        public ImportOrchestrator(IDataObjectImporterFactory dataObjectImporterFactory, LorroMex.Logging.ILogger logger)
        {
            // Both dependencies are required; a null argument fails at construction instead of
            // partway through an import.
            _dataObjectImporterFactory = dataObjectImporterFactory ?? throw new ArgumentNullException(nameof(dataObjectImporterFactory));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Raised with each error that reaches an operation's message collection. The forwarding
        /// handler is never detached, so it stays wired for as long as that collection is in use.
        /// </summary>
        public event EventHandler<ImportErrorMessage>? Error;

        /// <summary>
        /// Builds the map before returning, so every source has already been read when the
        /// operation comes back. As a side effect it replaces the ProgressNotifier on the caller's
        /// options object, which then also goes to the operation.
        /// </summary>
        public async Task<ImportOperation> CreateOperation(
            IImportableSourceProvider sourceProvider,
            IProjectStorage dataStorage,
            ImportOperationOptions importOperationOptions)
        {
            // Shared by every recursion level and every source below, so record types and records
            // asked for under the same key resolve to the same entries.
            var map = new ImportedDataMap(dataStorage, importOperationOptions.Mode, importOperationOptions.Behavior, importOperationOptions.ParentRecordType);

            // Get the top level record information in case we're nesting
            IImportableSourceProvider topLevelProvider = sourceProvider;

            // This kicks off the creation of the form fields in a thread safe way
            var topLevelForm = new AsyncLazy<MutableRecordType>(async () =>
            {
                // The top-level record type is keyed by the provider's name. Name, description and
                // style are overwritten only when there is no active original, so an existing
                // active record type keeps its own values.
                var formMap = await map.GetMap(topLevelProvider.Name).ConfigureAwait(false);
                var form = formMap.RecordType;
                if (form.Original?.IsActive != true)
                {
                    form.Name = sourceProvider.Name;
                    form.Description = $"Imported from {sourceProvider.Name}";
                    form.Style = form.Style with { Icon = SelectableIconsAndColors.CloudImport, Color = SelectableIconsAndColors.GetRandomColor().HexColor };
                }
                return form;
            });

            // Every error added to this collection is re-raised through Error with the
            // orchestrator as sender.
            var messageCollection = new ImportMessageCollection();
            void HandleMessageEvent(object? sender, ImportErrorMessage message) => Error?.Invoke(this, message);
            messageCollection.Error += HandleMessageEvent;

            // Wraps the collection and tags messages with the source and record context set
            // through SetSource and SetRecord.
            var importMessageHelper = new ImportMessageHelper(messageCollection);

            // A no-op fallback means Split always has a notifier to divide, even when the caller
            // supplied none.
            var progressSplitter = new ProgressSplitter(
                importOperationOptions.ProgressNotifier ?? new NoOpProgressNotifier());

            // Recursive local function: it walks one provider's sources and recurses into any
            // source that is itself a provider. parent is the lazily created record type of the
            // enclosing provider and becomes the nesting target under ImportNesting.All.
            async Task PopulateMap(
                IImportableSourceProvider importableSourceProvider,
                IProgressNotifier progressNotifier,
                AsyncLazy<MutableRecordType> parent)
            {
                _logger.Info("Starting import from source provider " + importableSourceProvider.Name);

                // Each provider divides its own notifier among its sources, so progress nests the
                // same way the providers do.
                var sourceProgressSplitter = new ProgressSplitter(progressNotifier);

                var options = importableSourceProvider.Options;
                // The operation-level setting wins unless it is missing or DeferToProvider, in
                // which case the provider's own option decides. For example, with Options null the
                // value falls back to DeferToProvider and then to options.Nesting.
                var nestingMode = importOperationOptions.Options?.Nesting ?? ImportNesting.DeferToProvider;
                if (nestingMode == ImportNesting.DeferToProvider)
                {
                    nestingMode = options.Nesting;
                }

                // TopLevelOnly attaches every leaf source to the top-level record type, All
                // attaches it to its immediate parent, and any other value gives null, so no
                // nested map entry is requested.
                var nestedParentForm = nestingMode switch
                {
                    ImportNesting.TopLevelOnly => topLevelForm,
                    ImportNesting.All => parent,
                    _ => null,
                };

                // This provider's own record type, handed to nested providers as their parent. Its
                // description names the top-level provider, and it is created only if a nested
                // source awaits it.
                var form = new AsyncLazy<MutableRecordType>(async () =>
                {
                    var formMap = await map.GetMap(importableSourceProvider.Name).ConfigureAwait(false);
                    var form = formMap.RecordType;
                    if (form.Original?.IsActive != true)
                    {
                        form.Name = importableSourceProvider.Name;
                        form.Description = $"Imported from {topLevelProvider.Name}";
                        form.Style = form.Style with { Icon = SelectableIconsAndColors.CloudImport, Color = SelectableIconsAndColors.GetRandomColor().HexColor };
                    }

                    return form;
                });
                // All splits are taken in one pass before any source reports progress. Every
                // source shares the same token, with CancellationToken.None when none was given.
                var tasks = importableSourceProvider.Sources
                    .Select(s => (Name: s, Notifier: sourceProgressSplitter.Split(), CancellationToken: importOperationOptions.CancellationToken ?? CancellationToken.None))
                    .ToList();

                foreach (var providerSource in tasks)
                {

                    _logger.Info($"Starting import from source {providerSource.Name}");
                    providerSource.Notifier.UpdateStatus("Importing " + providerSource.Name);
                    // Cancellation is checked before each source is fetched. The catch filters
                    // below exclude OperationCanceledException, so cancellation stops the whole
                    // walk.
                    providerSource.CancellationToken.ThrowIfCancellationRequested();

                    try
                    {
                        // If fetching the source fails, the outer catch records the error with a
                        // null identifier, because no descriptor is available yet.
                        var importableSource = await importableSourceProvider.GetSource(providerSource.Name).ConfigureAwait(false);

                        try
                        {
                            providerSource.CancellationToken.ThrowIfCancellationRequested();
                            // A nested provider is recursed into with this source's notifier and
                            // this provider's record type as parent. Afterwards it still passes
                            // through the interceptor, validation and Import below as a source in
                            // its own right.
                            if (importableSource is IImportableSourceProvider nestedProvider)
                            {
                                _logger.Info($"Import source {providerSource.Name} has nested sources");

                                await PopulateMap(
                                        nestedProvider,
                                        providerSource.Notifier,
                                        form)
                                    .ConfigureAwait(false);
                            }
                            else if (nestedParentForm != null)
                            {
                                // If we have a nested form to add, do so, regardless of if
                                // validation fails
                                var recordMap = await map.GetMap(importableSource.Descriptor.Id, (await nestedParentForm).ReservedName).ConfigureAwait(false);
                            }

                            // Optional hook that runs before validation and before any records are
                            // read.
                            if (importOperationOptions.Interceptor != null)
                            {
                                await importOperationOptions.Interceptor.BeforeSourceImport(importableSource, importOperationOptions).ConfigureAwait(false);
                            }

                            // A validation failure is recorded against the source, but the source
                            // is still imported.
                            var validationError = await importableSource.ValidateSource().ConfigureAwait(false);
                            if (validationError != null)
                            {
                                messageCollection.AddError(new ImportMessageIdentifier(importableSource.Descriptor),
                                    validationError.Message);
                            }

                            await Import(importableSource, map, importMessageHelper, providerSource.Notifier, providerSource.CancellationToken)
                                .ConfigureAwait(false);
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        {
                            messageCollection.AddError(
                                new ImportMessageIdentifier(importableSource.Descriptor),
                                "Failed to import from source", ex);
                        }
                        finally
                        {
                            _logger.Info($"Finished import from source {providerSource.Name}");
                        }
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        messageCollection.AddError(null, $"Failed to get import source {providerSource.Name}",
                            ex);
                    }
                }
            }

            // The first split covers building the map. The second split is handed to the returned
            // operation by replacing the notifier on the caller's options object. Both are taken
            // before the map reports progress, since the splitter refuses a split after that.
            var mapProgressNotifier = progressSplitter.Split();
            // Both splits exist before PopulateMap starts reporting through the first one.
            var newProgressNotifier = progressSplitter.Split();
            // The top-level form is passed as parent here, so at the first level TopLevelOnly and
            // All resolve to the same record type.
            await PopulateMap(sourceProvider, mapProgressNotifier, topLevelForm).ConfigureAwait(false);

            // The importer is created only after every source has been read into the map.
            IDataObjectImporter dataObjectImporter = _dataObjectImporterFactory.CreateDataObjectImporter(dataStorage, _logger);

            // Replaces the notifier on the caller's options in place. The same options object goes
            // to the operation, which therefore reports through the second split.
            importOperationOptions.ProgressNotifier = newProgressNotifier;

            return new ImportOperation(dataObjectImporter, importOperationOptions, map, messageCollection);
        }

        /// <summary>
        /// Reads one leaf source into the shared map. Fields are fetched once and reused for every
        /// record, and warnings and errors are tagged with the source descriptor until the method
        /// returns.
        /// </summary>
        private async Task Import(IImportableSource importableSource, ImportedDataMap dataMap,
            ImportMessageHelper messageHelper, IProgressNotifier progressNotifier, CancellationToken cancellationToken)
        {
            IReadOnlyList<ImportableField> fields = await importableSource.GetFields().ConfigureAwait(false);

            var sourceDescriptor = importableSource.Descriptor;

            using var sourceContextDisposable = messageHelper.SetSource(sourceDescriptor);

            // The source's record-type entry is keyed by its descriptor id. Its reserved name,
            // name, description and style are set only when there is no active original, and the
            // style only when the source supplies one.
            var map = new AsyncLazy<ImportedRecordTypeMap>(async () =>
            {
                var map = await dataMap.GetMap(sourceDescriptor.Id).ConfigureAwait(false);
                if (map.RecordType.Original?.IsActive == true)
                {
                    return map;
                }

                map.RecordType.ReservedName = sourceDescriptor.Id;
                map.RecordType.Name = sourceDescriptor.Name;
                map.RecordType.Description = sourceDescriptor.Description;

                var style = await importableSource.GetStyle().ConfigureAwait(false);
                if (style == null)
                {
                    return map;
                }

                map.RecordType.Style = map.RecordType.Style with
                {
                    Color = style.Color,
                    Icon = style.Icon
                };
                map.RecordType.ToImmutableObject();
                return map;
            });

            // Two separate delegate instances with the same body let each -= remove exactly the
            // handler that was added. The record handler is attached while a record imports and
            // the source handler between records; neither is attached before the first record
            // starts.
            EventHandler<ImportWarningEventArgs> importWarningEventHandler = (sender, args) => messageHelper.AddWarning(args.Warning);
            EventHandler<ImportWarningEventArgs> recordWarningEventHandler = (sender, args) => messageHelper.AddWarning(args.Warning);

            try
            {
                // recordCount starts at 1 and rises after each record, so after n records it holds
                // n + 1. With totalRecords 200, the first record reports (int)(2 / 200 * 100) = 1
                // percent, and after 199 records it reaches 200 and reports 100.
                int totalRecords = await importableSource.GetRecordCount().ConfigureAwait(false);
                int recordCount = 1;
                var timer = Stopwatch.StartNew();
                var metadata = await importableSource.GetMetadata().ConfigureAwait(false);
                // Metadata is applied only when non-empty, and applying it forces the record-type
                // entry to be created before any record is read.
                if (metadata?.Count > 0)
                {
                    (await map).SetMetadata(metadata);
                }
                // The token goes to the async enumerator, and the loop also checks it explicitly.
                // Both checks sit outside the per-record catch, so cancellation ends the source.
                await foreach (IImportableRecord importableRecord in importableSource.GetRecords().WithCancellation(cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var descriptor = importableRecord.Descriptor;
                    // Disposed at the end of each iteration, so each message carries the current
                    // record's descriptor.
                    using var _ = messageHelper.SetRecord(descriptor);

                    try
                    {
                        importableSource.Warning -= importWarningEventHandler;
                        importableSource.Warning += recordWarningEventHandler;
                        await ImportRecord(importableRecord, fields, dataMap, await map, messageHelper)
                            .ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // A failing record is recorded and the loop continues with the next
                        // record.
                        messageHelper.AddError("The record could not be imported", ex);
                    }
                    finally
                    {
                        importableSource.Warning -= recordWarningEventHandler;
                        importableSource.Warning += importWarningEventHandler;
                        recordCount++;
                        // Progress is reported only when more than 50 ms have passed or the end is
                        // reached. The status and log line also need a count divisible by 10 or
                        // more than 100 ms. The timer restarts only in that inner branch, so once
                        // 50 ms have passed progress may be reported on every record until a
                        // status update resets it.
                        if (timer.ElapsedMilliseconds > 50 || recordCount >= totalRecords)
                        {
                            progressNotifier.UpdateProgress(Progress.Determinate((int)((double)recordCount / totalRecords * 100.0)));
                            if (recordCount % 10 == 0 || timer.ElapsedMilliseconds > 100)
                            {
                                string message = $"Importing {sourceDescriptor.Name} ({recordCount}/{totalRecords})";
                                _logger.Debug(message + $" {timer.Elapsed.TotalMilliseconds:N3} ms");
                                progressNotifier.UpdateStatus(message);
                                timer.Restart();
                            }
                        }
                    }
                }
            }
            finally
            {
                importableSource.Warning -= importWarningEventHandler;
            }
        }

        /// <summary>
        /// Picks how to build the record from the runtime type of the importable record; any other
        /// type throws and is recorded as a record error. A null record, such as one aborted by a
        /// required field, is only logged. Otherwise conditional logic runs before any batch write.
        /// </summary>
        private async Task ImportRecord(IImportableRecord importableRecord, IEnumerable<ImportableField> fields, ImportedDataMap dataMap, ImportedRecordTypeMap map, ImportMessageHelper messageHelper)
        {
            try
            {
                MutableRecord record = importableRecord switch
                {
                    IRecordImporter recordImporter => await recordImporter.Import(fields, map, messageHelper),
                    IParsedFieldImportableRecord importableFieldsRecord => await ParseRecord(importableFieldsRecord, fields, dataMap, map, messageHelper),
                    _ => throw new ArgumentOutOfRangeException(nameof(importableRecord), importableRecord, "Unsupported importable record type")
                };

                if (record == null)
                {
                    _logger.Warn("Failed to import record " + importableRecord.Descriptor.Id + ":" + importableRecord.Descriptor.Name);
                    return;
                }
    
                await ApplyConditionalLogic(record);

                await WriteToStorageIfNecessary(map, messageHelper);
            }
            catch (Exception ex)
            {
                messageHelper.AddError("The record could not be imported", ex);
            }
        }

        /// <summary>
        /// Outside BatchOnComplete, pending data is flushed once it reaches 1000 items. For
        /// example, 999 pending items do nothing, while 1000 trigger an import through a new
        /// DataObjectImporter over the map's storage. Missing foreign keys add one error per flush,
        /// but the flush still runs.
        /// </summary>
        private async Task WriteToStorageIfNecessary(ImportedRecordTypeMap map, ImportMessageHelper importMessageHelper)
        {
            // A batch-on-complete import writes once at the end, never in batches here.
            if (map.ImportedData.ImportBehavior == ImportOperationBehavior.BatchOnComplete)
            {
                return;
            }

            var importableData = await map.ImportedData.GetImportableData();
            if (importableData.Count >= 1000)
            {
                if (importableData.MissingForeignKeys?.Count > 0)
                {
                    importMessageHelper.AddError("Some data failed to import due to missing relationships");
                }
                map.ImportedData.Storage.Logger.Debug($"Batch importing records incrementally after {importableData.Count}");
                await map.ImportedData.Import(new DataObjectImporter(map.ImportedData.Storage, new MicrosoftLoggerAdapter(map.ImportedData.Storage.Logger)));
            }
        }

        /// <summary>
        /// Parses record data by enumerating field data.
        /// </summary>
        private async Task<MutableRecord?> ParseRecord(
            IParsedFieldImportableRecord importableRecord,
            IEnumerable<ImportableField> fields,
            ImportedDataMap dataMap,
            ImportedRecordTypeMap map,
            ImportMessageHelper messageHelper)
        {
            // The record is created lazily, so a record aborted before any field touches it is
            // never fetched or created in the map.
            var descriptor = importableRecord.Descriptor;
            var timeStamp = descriptor.TimeStamp;

            var record = new AsyncLazy<MutableRecord>(async () =>
            {
                var record = await map.GetOrCreateRecord(descriptor).ConfigureAwait(false);

                // An existing name and reserved name are kept. Date is set only when it is still
                // default, taking the descriptor's timestamp or else the current UTC time.
                if (string.IsNullOrEmpty(record.Name))
                {
                    record.Name = descriptor.Name;
                }

                record.ReservedName ??= descriptor.Id;

                var now = DateTimeOffset.UtcNow;
                if (record.Date == default)
                {
                    record.Date = timeStamp ?? now;
                }

                return record;
            });

            var traitDataList = new AsyncLazy<MutableRecordData>(async () =>
            {
                var mutableRecord = await record;
                return mutableRecord.Data;
            });

            // OrderBy is a stable sort, so only the GeoSpatial fields move. For example,
            // [GeoSpatial, String, Number] becomes [String, Number, GeoSpatial].
            var dataTypeComparer = Comparer<DataType>.Create((a, b) =>
            {
                // The geodata type should always be imported last
                var aValue = a == DataType.GeoSpatial ? 1 : 0;
                var bValue = b == DataType.GeoSpatial ? 1 : 0;

                return aValue.CompareTo(bValue);
            });

            foreach (var field in fields.OrderBy(x => x.DataType, dataTypeComparer))
            {
                try
                {
                    // AbortRecord discards the whole record by returning null. Exceptions from a
                    // single field are recorded, and the remaining fields still import.
                    ParseTraitDataResult result = await ParseFieldsToTraitData(importableRecord, dataMap, map, messageHelper, field, record, traitDataList);
                    if (result == ParseTraitDataResult.AbortRecord)
                    {
                        return null;
                    }
                }
                catch (ImportException iex)
                {
                    // ParseFieldsToTraitData wraps its failures in ImportException, whose message
                    // already names the field and its type.
                    messageHelper.AddError(iex.Message, iex);
                }
                catch (Exception ex)
                {
                    messageHelper.AddError("The field data '" + field.Name + "' could not be imported", ex);
                }
            }
            return await record;
        }

        /// <summary>
        /// Skipped leaves the field out of the record, and AbortRecord drops the record entirely.
        /// </summary>
        private enum ParseTraitDataResult { Success, Skipped, AbortRecord }

        private async Task<ParseTraitDataResult> ParseFieldsToTraitData
        (
            IParsedFieldImportableRecord importableRecord,
            ImportedDataMap dataMap,
            ImportedRecordTypeMap map,
            ImportMessageHelper messageHelper,
            ImportableField field,
            AsyncLazy<MutableRecord> record,
            AsyncLazy<MutableRecordData> traitDataList
        )
        {
            try
            {
                // An unsupported type adds a warning and yields null, which then follows the
                // no-value path below.
                TraitDataBase? traitData = field.DataType switch
                {
                    DataType.String => await importableRecord.ImportStringData(field).ConfigureAwait(false),
                    DataType.Number => await importableRecord.ImportNumberData(field, messageHelper.AddWarning).ConfigureAwait(false),
                    DataType.Decimal => await importableRecord.ImportDecimalData(field, messageHelper.AddWarning).ConfigureAwait(false),
                    DataType.Bool => await importableRecord.ImportBoolData(field, messageHelper.AddWarning).ConfigureAwait(false),
                    DataType.DateTime => await importableRecord.ImportDateData(field, messageHelper.AddWarning).ConfigureAwait(false),
                    DataType.Link => await importableRecord.ImportRelationshipData(field, dataMap).ConfigureAwait(false),
                    DataType.GeoSpatial => await importableRecord.ImportGeoTraitData(field, map, messageHelper, _logger).ConfigureAwait(false),
                    _ => LogUnsupportedDataType()
                };

                // A field matching the name field overwrites the name set when the record was
                // created, but only with non-empty display text.
                if (field.MatchesName(ImportableField.NameField.Name) && traitData is not null && !string.IsNullOrEmpty(traitData.DisplayText))
                {
                    // if this is a name field, update the name on the record
                    var r = await record.ConfigureAwait(false);
                    r.Name = traitData.DisplayText;
                }

                // With no values, Mapped mode skips silently. Otherwise a warning is added, and
                // the record is aborted only when an existing trait is on the form and marked
                // Required. A missing trait or form trait just skips the field.
                if (traitData?.ValuesCount is null or <= 0)
                {
                    if (dataMap.ImportMode == ImportMode.Mapped)
                    {
                        return ParseTraitDataResult.Skipped;
                    }

                    messageHelper.AddWarning($"No value provided for field {field.Name} source data");

                    Trait? existing = await dataMap.GetExistingTrait(field).ConfigureAwait(false);
                    if (existing == null)
                    {
                        return ParseTraitDataResult.Skipped;
                    }

                    RecordTypeTrait? traitInForm = await map.GetExistingFormTrait(existing).ConfigureAwait(false);
                    if (traitInForm == null)
                    {
                        return ParseTraitDataResult.Skipped;
                    }

                    if (traitInForm.Required)
                    {
                        messageHelper.AddError($"The field {traitInForm.GetTraitName()} requires a value but none was found in the source data.");
                        return ParseTraitDataResult.AbortRecord;
                    }

                    return ParseTraitDataResult.Skipped;
                }

                // IsActive is what counts as the trait already existing. An existing trait of
                // another data type is not overwritten: the field is skipped, or the record
                // aborted when the form trait is required.
                Trait traitTemp = await map.GetOrCreateTrait(field).ConfigureAwait(false);

                var traitExists = traitTemp.IsActive;
                if (traitExists && traitTemp.DataType != field.DataType)
                {

                    messageHelper.AddWarning("Source field " + field.Name + " has a different data type then " +
                                                    traitTemp.Name + " and was not imported");

                    RecordTypeTrait? traitInForm = await map.GetExistingFormTrait(traitTemp).ConfigureAwait(false);
                    if (traitInForm == null)
                    {
                        return ParseTraitDataResult.Skipped;
                    }

                    if (traitInForm.Required)
                    {
                        messageHelper.AddError($"The field {traitInForm.GetTraitName()} requires a value but none was found in the source data.");
                        return ParseTraitDataResult.AbortRecord;
                    }

                    return ParseTraitDataResult.Skipped;
                }

                // ValueType can be null, which means the trait does not store a particular value
                // or the trait does not require typed value type data
                int? valueType = field.DataType switch
                {
                    DataType.String => 1,
                    DataType.Number => 1,
                    DataType.Decimal => 1,
                    DataType.DateTime => 1,
                    DataType.GeoSpatial => 4,
                    _ => null
                };

                // With several values, a new trait or an existing one whose ValueType already
                // matches gets a warning. An existing trait with a different ValueType is instead
                // replaced with an updated copy in the map, without a warning.
                if (traitData.ValuesCount > 1)
                {
                    if (valueType != null)
                    {
                        if (!traitExists || traitExists && traitTemp.ValueType == valueType)
                        {
                            messageHelper.AddWarning(
                                $"Multiple values provided for source field {field.Name}, but {traitTemp.Name} does not support multiple values. Only the first value was taken.");
                        }

                        if (traitExists && traitTemp.ValueType != valueType)
                        {
                            var trait = traitTemp with { ValueType = valueType };
                            traitTemp = trait;
                            map.UpdateTrait(traitTemp);
                        }
                    }
                }

                // The trait is bound to the data, a record style from the source replaces the
                // record's style, and the data is added under the form trait for that trait.
                traitData = traitData.WithTrait(traitTemp);

                StyleMetaData? style = await importableRecord.GetStyle().ConfigureAwait(false);
                if (style != null)
                {
                    MutableRecord r = await record.ConfigureAwait(false);
                    r.Style = style;
                }

                MutableRecordData td = await traitDataList.ConfigureAwait(false);
                td.Add(map.GetFormTrait(traitData.Trait), traitData.ToEditableObject());

                return ParseTraitDataResult.Success;

                // Local helper so the switch above can warn and still yield a value.
                TraitDataBase? LogUnsupportedDataType()
                {
                    messageHelper.AddWarning($"Data type {field.DataType} for field {field.Name} is not supported");
                    return null;
                }
            }
            catch (Exception serviceException)
            {
                // Every failure is rethrown as ImportException with the field name and type
                // prepended to the original message, keeping the original as inner exception.
                throw new ImportException(
                    $"Unable to import data for field {field.Name} with type {field.DataType}. {serviceException.Message}", serviceException);
            }
        }

        /// <summary>
        /// Runs in two passes. The first creates and evaluates an executor for each form-condition
        /// entry in the record's data. The list getter reads the list when called, so by the second
        /// pass every executor can see all the others. Only then is each executor notified with its
        /// result.
        /// </summary>
        private async Task ApplyConditionalLogic(MutableRecord record)
        {
            var recordData = record.Data;

            var conditionalLogicExecutors = new List<EditorlessConditionalLogicExecutor>();
            foreach (var formCondition in recordData.Where(x => ReservedTraits.IsFormCondition(x.Key)))
            {
                var ruleExecutor = new EditorlessConditionalLogicExecutor(() => conditionalLogicExecutors, formCondition.Key, record, _logger, null);
                conditionalLogicExecutors.Add(ruleExecutor);
                ruleExecutor.EvaluateCondition();
            }
            foreach (var ruleExecutor in conditionalLogicExecutors)
            {
                await ruleExecutor.OnAllConditionsMetChanged(ruleExecutor.ConditionsRequirementMet);
            }
        }
    }
}
