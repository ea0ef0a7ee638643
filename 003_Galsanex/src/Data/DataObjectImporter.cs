/*
 * Writes a prepared bulk import into project storage in a fixed order inside one bulk operation:
 * forms, traits, per-form trait sets, template data, then records. Each phase reports through its
 * own child notifier taken from a progress splitter built on this instance. The notifier callbacks
 * come back here, where the latest percentage and status are kept and raised together as
 * ProgressChanged events. Before a record is saved, its record type may be re-read from storage,
 * its date filled from a date trait and a blank name synthesized. Records are upserted one by one
 * under 50 and batched otherwise, and the record count and batch flag are exposed as properties
 * afterwards.
 */
using LorroMex.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Mvvm.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.Storage;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Template;

namespace Galsanex.Data
{
    public class DataObjectImporter : IDataObjectImporter, IProgressNotifier
    {
        public DataObjectImporter(IProjectStorage storage, ILogger logger)
        {
            Storage = storage;
            Logger = logger;
        }

        #region Events

        public event EventHandler<ImportProgressEventArgs>? ProgressChanged;

        #endregion

        public ILogger Logger { get; }
        public IProjectStorage Storage { get; }

        /// <summary>
        /// Set to true once SaveRecords takes the batched path (50 or more records); nothing in
        /// this class sets it back to false.
        /// </summary>
        public bool RequiredBatchInsert { get; private set; }
        /// <summary>
        /// Number of records walked by the last SaveRecords run, which is every record in the
        /// collection, whether saved singly or in the batch.
        /// </summary>
        public int ImportedRecordCount { get; private set; }

        /// <summary>
        /// Explicit interface member that returns the same storage object, seen through the
        /// IDataStorage interface.
        /// </summary>
        IDataStorage IDataObjectImporter.Storage => Storage;

        public async Task ImportToDatabase(BulkDataObjectImport bulkData)
        {
            using var progressSplitter = new ProgressSplitter(this);

            // Five child notifiers, one per save phase below, in the order the phases run; index 4
            // belongs to records.
            var progressUpdaters = Enumerable.Range(0, 5).Select(_ => progressSplitter.Split()).ToList();
            
            await Storage.StartBulkOperation();
            try
            {
                // We need to save forms first, before all other objects because other objects have foreign keys
                // to forms that cannot be broken, so we need to have references (though empty) in the database 
                // at the start of subsequent save operations.
                await SaveForms(bulkData.Forms, progressUpdaters[0], bulkData.Records);
                await SaveTraits(bulkData.Traits, progressUpdaters[1]);
                await SaveFormTraits(bulkData.RecordTypeTraits, progressUpdaters[2]);
                await SaveTemplateData(bulkData.TemplateData, progressUpdaters[3]);
                await SaveRecords(bulkData.Records, progressUpdaters[4]);
            }
            finally
            {
                // Placed in finally so the bulk operation is closed even when a save throws; the
                // exception still propagates to the caller.
                await Storage.CompleteBulkOperation();
            }
        }

        /// <summary>
        /// Callback from the child notifiers: stores the new percentage and raises it with the last
        /// known status, so each event carries both values.
        /// </summary>
        void IProgressNotifier.UpdateProgress(Progress progress)
        {
            _lastProgress = progress.ProgressPercentage;
            RaiseProgressChanged(new ImportProgressEventArgs(_lastProgress, _lastStatus));
        }

        void IProgressNotifier.UpdateStatus(string status)
        {
            _lastStatus = status;
            RaiseProgressChanged(new ImportProgressEventArgs(_lastProgress, _lastStatus));
        }

        /// <summary>
        /// Latest values from either callback; a null progress reaches ImportProgressEventArgs as
        /// an indeterminate state with Progress 0.
        /// </summary>
        private int? _lastProgress = null;
        private string? _lastStatus = null;

        /// <summary>
        /// Truncates toward zero, e.g. i = 1, total = 3 gives 33. Callers pass the index before
        /// incrementing, so the last item reports (n - 1) / n, such as 75 for 4 items; total is
        /// never zero because it is only called inside a loop over a non-empty collection.
        /// </summary>
        private static int GetPercentage(int i, int total) => (int) ((double) i / total * 100);

        protected virtual void RaiseProgressChanged(ImportProgressEventArgs e)
        {
            // Null-conditional invoke, so raising with no subscribers does nothing.
            ProgressChanged?.Invoke(this, e);
        }

        private async Task SaveRecords(IReadOnlyCollection<MutableRecord> records, IProgressNotifier progressNotifier)
        {
            Logger.Info($"Importing {records.Count} records");
            var i = 0;
            var saveRecords = new List<Record>();
            foreach (var record in records)
            {
                var progressMsg = $"Saving {(i + 1)}/{records.Count} records";
                
                // Logs the message for records 1, 51, 101 and so on, to limit debug output.
                if (i % 50 == 0) Logger.Debug(progressMsg);

                // An inactive record type on the record is swapped for the one stored under
                // RecordTypeId; if none is found the record keeps its current type and only a
                // warning is logged.
                if (!record.RecordType.IsActive)
                {
                    if (await Storage.LookupAsync<RecordType>(record.RecordTypeId) is { } recordType)
                    {
                        record.RecordType = recordType;
                    }
                    else
                    {
                        Logger.Warn($"Failed to find an instance of recordType {record.RecordTypeId} referenced by record {record.Id}");
                    }
                }
                
                progressNotifier.UpdateStatus(progressMsg);
                progressNotifier.UpdateProgress(Progress.Determinate(GetPercentage(i, records.Count)));
                
                // Populate the record's Date field if we find a trait with a Date type
                var traitData = record.Data.Values.ToArray();
                // Only the first date-time trait value is used, and only when the record's Date
                // still holds its default value, so an existing date is not overwritten.
                if (traitData.OfType<MutableDateTimeTraitData>().FirstOrDefault() is { } dataTrait && record.Date == default) 
                {
                    record.Date = dataTrait.Value;
                }

                // Attempt to synthesize a name for the record
                if (string.IsNullOrWhiteSpace(record.Name))
                {
                    // The computed name replaces the blank one before the fallback checks below,
                    // which act only when it is the bare type name or the type name followed by "
                    // - ".
                    record.Name = await record.ToImmutableObject().ComputeRecordName(Storage);
                    
                    // If after Name Computation our name is just the formtype name or the form type name plus a
                    // counter, then proceed
                    if (record.Name == record.RecordType.Name || record.Name.StartsWith(record.RecordType.Name + " - "))
                    {
                        // First, attempt to find a trait on the record we're going to commit that has the word Name in it like:
                        // Fish Name, or Well_Name:
                        var recordNameCandidate = traitData.FirstOrDefault(f => 
                            !string.IsNullOrEmpty(f.DisplayText) && f.Trait.Name.ToLowerInvariant().Contains("name")) ??
                           
                           // Next, try a trait that starts with: id
                           traitData.FirstOrDefault(f => 
                            !string.IsNullOrEmpty(f.DisplayText) && f.Trait.Name.ToLowerInvariant().StartsWith("id")) ??

                           // Next, try a trait that ends with: _id
                           traitData.FirstOrDefault(f => 
                            !string.IsNullOrEmpty(f.DisplayText) && f.Trait.Name.ToLowerInvariant().EndsWith("_id")) ??

                           // Next, attempt to find a trait called: id
                           traitData.FirstOrDefault(f => 
                            !string.IsNullOrEmpty(f.DisplayText) && f.Trait.Name.ToLowerInvariant().Equals("id"));

                        // A null candidate or null DisplayText makes this lifted comparison false,
                        // as does text of 30 characters or more; e.g. a DisplayText of "Well 7" (6
                        // characters) becomes the name.
                        if (recordNameCandidate?.DisplayText?.Length < 30) 
                        {
                            record.Name = recordNameCandidate.DisplayText;
                        }
                        else
                        {
                            // Keeps the computed name; the one-based index, such as "12" for i =
                            // 11, is used only if the name is null.
                            record.Name ??= (i + 1).ToString();
                        }
                    }

                    // Trimming applies to synthesized names only, not to names the record already
                    // had.
                    record.Name = record.Name.Trim();
                }

                // Incremented before saving, so after the loop i equals the number of processed
                // records.
                i++;

                // The choice depends on the total count, not on i, so all records of one
                // collection take the same path: 49 records give 49 single upserts, 120 give one
                // BatchUpsert of 120 after the loop.
                if (records.Count < 50)
                {
                    await Storage.Upsert(record.ToImmutableObject());
                }
                else
                {
                    if (!RequiredBatchInsert)
                    {
                        Logger.Debug("Batch insert required");
                        RequiredBatchInsert = true;
                    }
                    saveRecords.Add(record.ToImmutableObject());
                }

            }

            // Only the batched path fills saveRecords; progress turns indeterminate because the
            // whole batch is saved in one call here.
            if (saveRecords.Count > 0)
            {
                RequiredBatchInsert = true;
                Logger.Info($"Using batch insert to save {saveRecords.Count} records");
                progressNotifier.UpdateStatus($"Saving {saveRecords.Count} records...");
                progressNotifier.UpdateProgress(Progress.Indeterminate);
                await Storage.BatchUpsert(saveRecords);
            }

            ImportedRecordCount = i;
        }

        private async Task SaveForms(IReadOnlyCollection<RecordType> forms, IProgressNotifier progressNotifier, IReadOnlyCollection<MutableRecord> records)
        {
            Logger.Info($"Importing {forms.Count} forms");
            var i = 0;
            progressNotifier.UpdateStatus($"Saving {forms.Count} Forms");

            foreach (var form in forms)
            {
                progressNotifier.UpdateProgress(Progress.Determinate(GetPercentage(i, forms.Count)));

                // Checks, using the != operator on record types, whether any record in the import
                // refers to this form; forms without records are still saved, only the log level
                // differs.
                if (records.All(k => k.RecordType != form))
                {
                    // It can make sense that recordTypes might not have data associated, like in the case of 
                    // parent groups. We still want to import the RT in this case.
                    if (forms.Any(f => f.GroupParentId == form.Id))
                    {
                        Logger.Debug($"Although {form.Name} has no data, it does have child record types");
                    }
                    else
                    {
                        Logger.Warn($"Importing {form.Name} but it has no associated data");
                    }
                }

                await Storage.Upsert(form);
                i++;
            }
        }

        private async Task SaveTemplateData(IReadOnlyCollection<TemplateData> templateData, IProgressNotifier progressNotifier)
        {
            Logger.Info($"Importing {templateData.Count} TemplateData sets");
            var i = 0;
            progressNotifier.UpdateStatus($"Saving {templateData.Count} Template Data");
            foreach (var data in templateData)
            {
                progressNotifier.UpdateProgress(Progress.Determinate(GetPercentage(i, templateData.Count)));
                await Storage.Upsert(data);
                i++;
            }
        }

        private async Task SaveFormTraits(IReadOnlyCollection<IReadOnlyCollection<RecordTypeTrait>> formTraitSets, IProgressNotifier progressNotifier)
        {
            Logger.Info($"Importing {formTraitSets.Count} recordTypeTrait sets");
            var i = 0;
            foreach (var recordTypeTraits in formTraitSets)
            {
                // Progress advances once per set, not per RecordTypeTrait, so a large set shows as
                // a single step.
                progressNotifier.UpdateStatus($"Saving {i + 1}/{formTraitSets.Count} Field templates");
                progressNotifier.UpdateProgress(Progress.Determinate(GetPercentage(i, formTraitSets.Count)));
                foreach (var fieldTemplate in recordTypeTraits)
                {
                    await Storage.Upsert(fieldTemplate);
                }

                i++;
            }
        }

        private async Task SaveTraits(IReadOnlyCollection<Trait> traits, IProgressNotifier progressNotifier)
        {
            Logger.Info($"Importing {traits.Count} traits");
            var i = 0;
            foreach (var trait in traits)
            {
                progressNotifier.UpdateStatus($"Saving {i + 1}/{traits.Count} Fields");
                progressNotifier.UpdateProgress(Progress.Determinate(GetPercentage(i, traits.Count)));
                await Storage.Upsert(trait);
                i++;
            }
        }
    }
}
