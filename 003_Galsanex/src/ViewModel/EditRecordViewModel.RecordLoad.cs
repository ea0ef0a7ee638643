using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.Query;
using DorneBex.Gis;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.WebApi.Shared;
using Microsoft.Extensions.Logging;
using NetTopologySuite.Geometries;
using Sentry;
using SQLite;
using System.Collections.ObjectModel;
using System.Reactive.Linq;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel.TraitDataValues;
using Galsanex.ViewModel.TraitDataValues.Editors;

namespace Galsanex.ViewModel
{
    /// <summary>
    /// Edit screen View Model.
    /// </summary>
    public partial class EditRecordViewModel
        : ScreenViewModel<EditRecordMessage>, IRecordEditor
    {
        /// <summary>
        /// Sets up the screen from the edit request.
        /// </summary>
        /// <param name="message">The edit request.</param>
        /// <returns>An async task representing the load.</returns>
        public async Task PrivateLoad(EditRecordMessage message)
        {
            // Keep track on this call if the screen should include the cancel button or not.
            if(message.Type == ScreenRequestType.ShowDialog || message.IsBackPrevented)
            {
                ShowCancel = true;
            }

            // A second load with a different message replaces the first; only an error is logged.
            if(Message != null && Message != message)
            {
                // Meaning it was loaded twice.
                Logger.LogError("Reloading viewmodel with a different EditRecordMessage");
            }

            Message = message;

            BulkAddOriginData = message.BulkAddOriginData;

            OnPropertyChanged(nameof(PresentAsSubsection));

            // Save-and-new is hidden when records are prepopulated, and for every edit below.
            ShowSaveAndNew = Message.PrepopulatedRecords?.Count > 0 ? false : true;

            IsDialog = Message.Type == ScreenRequestType.ShowDialog;
            OnPropertyChanged(nameof(Icon));

            if (message.IsEdit)
            {
                if (message.IsReshow)
                {
                    // Return to the same page
                    // Do not reload the record
                    await SetupReShow(true);
                }
                else
                {
                    ShowSaveAndNew = false;
                    IsEdit = true;
                    Record = await Message.SavedRecord
                        .ToEditableObject();

                    OnPropertyChanged(nameof(ShowDelete));
                    // ShowDelete and the delete command depend on IsEdit and Record, so they are
                    // refreshed after both are set.
                    _deleteCommand?.InvalidateCanExecute();

                    // A null Record means the saved record could not be loaded; the screen closes
                    // before any field setup uses it.
                    if (Record == null)
                    {
                        // The record could not be loaded, show an error and close the dialog
                        if(!message.IsReshow)
                        {
                            await ToastNotification.ShowError(
                                string.Format(StringResources.EditRecord_RecordNotFound,
                                              Message.SavedRecord.Name)
                                );
                        }

                        await message.Hide();
                        return;
                    }

                    // Name uses Record, so it is set only after the null check.
                    Name = string.Format(StringResources.EditFormat, Record.Name);

                    Logger.LogDebug("Loading recordType data edit screen");
                    // Set the initial default values and display fields

                    await FinishLoad(message.FinalRecordType ?? message.RecordType);
                }
            }
            else
            {
                IsEdit = false;
                await LoadNewRecord(message.IsReshow);
            }

            // Find the view to select, should the message indicate one
            RecordValueEditor? selected;
            // On a reshow the earlier selection is kept instead of the requested trait.
            if (!message.IsReshow && Message.SelectedTrait != null)
            {
                selected = RecordTraits.FirstOrDefault(f => f.Trait == Message.SelectedTrait);
                if (selected != null)
                {
                    // A requested trait not present in the form leaves the current selection
                    // unchanged.
                    Selected = selected;
                }
            }

            // Open the selected view, if there is one
            if (Selected != null)
            {
                // Opens whichever field is selected, whether just chosen or kept from before.
                await Select(Selected);
            }
        }


        /// <summary>
        /// Starts a new record. A reshow keeps the record and rebuilds the fields; otherwise a new
        /// record is made and the form is loaded for the record type, letting the user pick one
        /// when the base type has several.
        /// </summary>
        private async Task LoadNewRecord(bool isReshow)
        {
            if (isReshow)
            {
                await SetupReShow(false);
                return;
            }

            Record = new MutableRecord();
            await LoadForm();
        }

        /// <summary>
        /// Loads the historical data when the record type's layout uses it.
        /// </summary>
        /// <returns>A task</returns>
        private async Task LoadHistoricalDataForLayout()
        {
            // Historical data is only shown for layout 1.
            if (FinalRecordType.MetaData?.Layout == 1)
            {
                await LoadHistoricalData(ContextRecord?.Record).ConfigureAwait(false);
            }
        }

        private async Task LoadHistoricalData(Record? origin)
        {
            // Without an origin there is no record to query by, so HistoricalData keeps whatever
            // it held.
            if (origin == null)
            {
                Logger.LogWarning("No context record provided to load historical data");
                return;
            }

            IReadOnlyList<Record>? records;
            if (PresentAsSubsection && Message?.SubsectionParent.Item2 != null)
            {
                // Previously we would use the ContextRecord which is being edited (one of its subrecords probably)
                // This had an issue where the link trait field couldn't be found and the query wouldn't find any results.

                // Ensure the parent record's historical data is loaded first to ensure the link editor can access it
                if(Message.SubsectionParent.Item2.HistoricalData == null)
                {
                    // That is a programming error, handle gracefully and log it
                    // However the rest of the function depends on HistoricalData so need to load it now
                    Logger.LogInformation($"Parent {Message.SubsectionParent.Item2.Name} historical data had not been loaded when the subsection {FinalRecordType?.Name} was loading");
                    // The parent's own context record is preferred; this screen's context record
                    // is used only when the parent has none.
                    await Message.SubsectionParent.Item2.LoadHistoricalData(Message.SubsectionParent.Item2.ContextRecord?.Record ?? ContextRecord?.Record);
                }

                // Now that we know it has been loaded, we can search in its data
                var parentRecords = Message.SubsectionParent.Item2.HistoricalData;
                records = parentRecords?
                    .Select(r => r.Record)
                    .ToList();
            }
            else
            {
                // Newest first by date, capped at 30 records of this record type for the origin.
                records = await Storage.SearchRecords(new RecordQuery()
                {
                    RecordId = origin.Id,
                    RecordTypeFilters = [FinalRecordType.Id],
                    Descending = true,
                    Limit = 30,
                    SortOption = SortOption.RecordDate
                });
            }

            // Each fetched record is replaced by the target of its link to the subsection parent's
            // trait, so the list holds linked targets, not the fetched records; records with no
            // such link are dropped.
            if (PresentAsSubsection && records != null)
            {
                // For subsections, we need to filter the records based on the subsection parent
                // Filter the relationship records to only show the records related to the selected record
                // For example, if you are editing an observation which is a subsection of and a camera
                // only show the observations that correspond to that camera
                var filteredSubrecords = new List<Record>();
                foreach (var record in records)
                {
                    // Get all records for all trait data that is a link trait data
                    // then check if any are pointing to the same record
                    // all the ones that contain the expected link will be added as subsection records
                    var data = await record.FetchRecordData();
                    var targetRecord = (data.FirstOrDefault(t => t.Trait.Id == Message!.SubsectionParent.Item1.Trait.Id)?.TraitData as LinkTraitData)?.TargetRecord;
                    if(targetRecord != null)
                        filteredSubrecords.Add(targetRecord);
                }
                records = filteredSubrecords;
            }

            if (records != null)
            {
                var result = new ObservableCollection<RecordViewModel>(
                    records.Select(r => new RecordViewModel(r, Storage))
                    );

                // The record being edited would otherwise appear in its own history list. If it is
                // not in the list, FirstOrDefault yields null and nothing is removed.
                if (IsEdit)
                {
                    // Remove the edit record from the resultset
                    var record = result.FirstOrDefault(f => f.RecordId == Record.Id);
                    result.Remove(record);
                }

                // HistoricalData is only replaced when a list was found; a null result leaves the
                // previous value in place.
                HistoricalData = result;
            }
        }

        /// <summary>
        /// Turns a new record into a bulk add, one record per linked origin, when the link editor's
        /// record type matches the origins. Returns false for an edit, for no origin data, or for a
        /// mismatch.
        /// </summary>
        public async Task<bool> SetBulkAddOriginData(LinkTraitDataEditor linkTraitDataTrait, RecordValueEditor currentField)
        {
            if (BulkAddOriginData == null || BulkAddOriginData.Count == 0)
            {
                return false;
            }

            if (IsEdit)
            {
                return false;
            }

            // Only the first origin is checked against the link's record type; the remaining
            // origins are assumed to be of the same type.
            var origin = BulkAddOriginData.First();

            var isMatching = await IsMatchingRecordType(origin, linkTraitDataTrait);

            // Only continue when the origin matches the record type of the link
            if(!isMatching)
            {
                return false;
            }

            // The message's bulk origin type name is preferred; the first origin's name is the
            // fallback.
            string recordTypeString = Message.BulkOriginType?.Name ?? origin.Name;

            Header = string.Format(StringResources.EditRecord_BulkAddHeader, FinalRecordType.Name, BulkAddOriginData.Count, recordTypeString);
            
            Logger.LogInformation(Header);

            // Use this data for the bulk add operations
            linkTraitDataTrait.SetBulkAddData(BulkAddOriginData);
            // Cleared after handing the data to the link editor, so any later call returns false
            // at the first check and the bulk data is applied only once.
            BulkAddOriginData = null;

            // Hide the relationship tab
            currentField.IsVisible = false;
            return true;
        }
    }
}
