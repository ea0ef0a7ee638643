/*
 * Fills newly created field editors from values carried in the screen's message, builds nested
 * screens for subsection tabs, keeps a shared form date in step with those subsections, and tears
 * down the screen's state on disposal. The prepopulation methods run once per field editor and
 * read the message: geospatial positions go to the first geospatial field of each kind, and the
 * name is cleared once used so only one field receives it. Subsections are nested
 * EditRecordViewModel instances loaded with a message that points back to this parent, and form
 * date changes are pushed down to them through UpdateFormDateOnSubsections. Disposal first waits
 * for any save still in flight, then releases the semaphore, editors, conditions and subsections,
 * detaches handlers and resumes sync if it was paused.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using DynamicData.Binding;
using DorneBex.Core; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.Mutable;
using DorneBex.Gis;
using GARRINIX.Geometry; using Galsanex.Data;
using GARRINIX.Positioning;
using Galsanex.Subscription;
using DorneBex.Mvvm; using Galsanex.Messaging;
using DorneBex.Mvvm.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging; using ILogger = Microsoft.Extensions.Logging.ILogger;
using Sentry;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.Services;
using Galsanex.ViewModel.Messaging;
using Galsanex.ViewModel.TraitDataValues;
using Galsanex.ViewModel.TraitDataValues.Editors;

namespace Galsanex.ViewModel
{
    public partial class EditRecordViewModel : ScreenViewModel<EditRecordMessage>, IRecordEditor
    {
        private void TryPrepopulateGeoSpatialData(RecordValueEditor currentField)
        {
            // Message may itself be null, which yields null here, and the pattern check below
            // rejects both null and an empty collection.
            var prepopulatedPositions = Message?.PrePopulatedGeoSpatial;

            if (prepopulatedPositions is not { Count: > 0 }) return;
            if (currentField.Trait.DataType != DataType.GeoSpatial) return;

            // Editor types other than point, line and polygon are left untouched.
            switch (currentField.TraitData)
            {
                case GeoPointTraitDataEditor geoPointTrait:
                {
                    // Only one point fits a point field, so extra positions are logged and dropped
                    // while the first is still applied.
                    if (prepopulatedPositions.Count > 1)
                    {
                        Logger.LogError(@"Bulk add of points not supported");
                    }

                    geoPointTrait.Position = ConvertToGnssPosition(prepopulatedPositions.First());

                    break;
                }
                case GeoLineTraitDataEditor geoLineTrait:
                {
                    // Lines and polygons take every position, in the order the message holds them.
                    geoLineTrait.Points = prepopulatedPositions.Select(ConvertToGnssPosition).ToArray();

                    break;
                }
                case GeoPolygonTraitDataEditor geoPolygonTrait:
                {
                    geoPolygonTrait.Points = prepopulatedPositions.Select(ConvertToGnssPosition).ToArray();

                    break;
                }
            }
        }

        /// <summary>
        /// A GnssPosition is returned as is; any other point becomes a new position stamped with
        /// the current UTC time, with Y passed before X. For example, a plain point with X=10 and
        /// Y=20 becomes GnssPosition(now, 20, 10, NaN) with an Unknown source.
        /// </summary>
        private GnssPosition ConvertToGnssPosition(Point2D point)
        {
            switch (point)
            {
                case GnssPosition gnssPosition:
                {
                    return gnssPosition;
                }
                // A Point3D keeps its Z as the altitude argument; the GnssPosition case above is
                // tested first, so such inputs never reach this branch.
                case Point3D point3D:
                {
                    return new GnssPosition(DateTime.UtcNow, point.Y, point.X, point3D.Z);
                }
                default:
                {
                    return new GnssPosition(DateTime.UtcNow, point.Y, point.X, double.NaN)
                    {
                        PositionSourceType = PositionSourceType.Unknown
                    };
                }
            }
        }

        private void TryPrepopulateNameField(RecordValueEditor currentField)
        {
            var prepopulatedName = Message?.PrepopulatedName;

            // The name is applied only when the message carries one, the trait's name contains the
            // reserved name resource, the field is still empty and its data type is the enum's
            // default value.
            if (prepopulatedName == null
                || string.IsNullOrEmpty(currentField.Trait?.Name)
                || !currentField.Trait.Name.Contains(ReservedTraits.NameResource)
                || currentField.TraitData.DisplayValue != null
                || currentField.Trait.DataType != default(DataType))
            {
                return;
            }

            currentField.TraitData.DisplayValue = prepopulatedName;
            // Clearing the name makes later calls return early, so a second matching field is
            // never filled.
            Message.PrepopulatedName = null;
        }

        /// <summary>
        /// Once a link editor's selection moves to a record other than the context record, that
        /// context no longer applies and is dropped; a null selection with a null context counts as
        /// a match.
        /// </summary>
        private void OnContextRecordEditorPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(LinkTraitDataEditor.SelectedRecord)) return;

            if (sender is LinkTraitDataEditor linkTraitDataEditor &&
                linkTraitDataEditor.SelectedRecord?.RecordId != ContextRecord?.RecordId)
            {
                ContextRecord = null;
            }
        }

        /// <summary>
        /// Returns null when the prepopulated relationship names neither a target field nor a
        /// target trait, so callers can tell "no target given" apart from "no match". TargetField
        /// takes precedence over TargetTrait.
        /// </summary>
        private static bool? MatchesTargetField(
                    EditRecordMessage.PrepopulatedRelationshipField prepopulatedRelationship,
                    ITraitDataRenderer targetRelationshipField)
        {
            if (prepopulatedRelationship.TargetField != null)
            {
                return prepopulatedRelationship.TargetField == targetRelationshipField.RecordTypeTrait;
            }

            if (prepopulatedRelationship.TargetTrait != null)
            {
                return prepopulatedRelationship.TargetTrait == targetRelationshipField.Trait;
            }

            return default;
        }

        /// <summary>
        /// Reads the record type id from the link editor and defers to the id-based overload; a
        /// null record or editor gives false.
        /// </summary>
        private async Task<bool> IsMatchingRecordType(Record? record,
            LinkTraitDataEditor linkTraitDataTrait)
        {
            if (record == null || linkTraitDataTrait == null) return false;

            var recordTypeId = linkTraitDataTrait.RecordTypeId;

            return await IsMatchingRecordType(record, recordTypeId);
        }

        private async Task<bool> IsMatchingRecordType(Record? record,
            string? recordTypeId)
        {
            if (record == null || recordTypeId == null) return false;

            // An exact id match skips the storage lookup; otherwise storage decides whether the
            // record's type descends from the requested one.
            if (record.RecordTypeId == recordTypeId)
                return true;

            return await Storage.IsDescendent(record, recordTypeId);
        }

        private async Task<TraitDataBase?> GetExistingTraitData(RecordTypeTrait trait)
        {
            // Prefers the trait data of the original record when one exists, falling back to this
            // record's own; returns null when the trait has no data.
            var traitData = await (Record.Original?.FetchTraitData() ?? Record.FetchTraitData());
            return traitData.TryGetValue(trait, out var data) ? data : null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Logger.LogInformation($@"Cleaning up {Name} edit record view model ");
                // The field is copied to a local so the wait below uses the task seen at this
                // moment.
                var saving = _savingTask;
                if (saving != null)
                {
                    Logger.LogWarning($@"{Name} was still saving when it was being cleaned up");
                    // Blocks until the pending save finishes, before the save semaphore and field
                    // editors below are disposed.
                    SyncOverAsync.RunSync(() => saving);
                }

                _saveSemaphore.Dispose();

                base.Dispose(true);

                if (RecordTraits != null)
                {
                    foreach (var trait in RecordTraits)
                    {
                        // The handler is detached before each editor is disposed.
                        trait.PropertyChanged -= OnFieldPropertyChanged;
                        trait.Dispose();
                    }
                }

                _recordTypeTraits = null;
                if (Conditions != null)
                {
                    foreach (var condition in Conditions)
                    {
                        condition.Dispose();
                    }

                    Conditions = null;
                }

                // The null-conditional makes this false when the map is null.
                if (_subsectionTabViewModels?.Count > 0)
                {
                    foreach (var viewModelBase in _subsectionTabViewModels.Values)
                    {
                        viewModelBase.Dispose();
                    }

                    _subsectionTabViewModels.Clear();
                }

                ShuttingDownMessage.Unregister(this);
                ScreenChangerHub.PreviewShowScreenRequested -= OnShowScreenRequest;

                // Sync is switched back on here so storage is not left paused after this screen
                // goes away.
                if (Storage.SyncingPaused)
                {
                    Logger.LogInformation($@"Resuming synchronization after edit record view model disposed");
                    Storage.SyncingPaused = false;
                }

                return;
            }

            // The cleanup above runs only when disposing; this path just calls the base class.
            base.Dispose(false);
        }

        private async Task CreateSubsectionTabViewModel(RecordValueEditor recordValueEditor)
        {
            if (recordValueEditor.Trait.ValueType == (int)Galsanex.Storage.Model.TraitValueTypes.LinkValueTypes.RelatedTable)
            {
                // Related table fields use their own editor as the tab view model, so no nested record
                // screen is built for them.
                _subsectionTabViewModels.Add(recordValueEditor, recordValueEditor.TraitData);
                return;
            }

            // Other link fields get a nested screen that shares this screen's services and context
            // record.
            var subsectionViewModel = new EditRecordViewModel(App, Storage, AppSettings, _subscriptionManager, _userAccessService, _loggerFactory )
            {
                ContextRecord = ContextRecord
            };

            // The subsection is registered before Load is awaited, so it is already in the map
            // while it loads.
            _subsectionTabViewModels.Add(recordValueEditor, subsectionViewModel);
            // This cast throws InvalidCastException if a non-related-table subsection field holds
            // a different editor type.
            var relationshipTraitData = (LinkTraitDataEditor)recordValueEditor.TraitData;
            // The nested screen opens the linked record type with the currently selected record,
            // if any, and is told which field and parent own it; prepopulated records are handed
            // down.
            await subsectionViewModel.Load(
                new EditRecordMessage(relationshipTraitData.TargetRecordType,
                    relationshipTraitData.SelectedRecord?.Record)
                    {
                        SubsectionParent = (recordValueEditor, this),
                        PrepopulatedRecords = Message.PrepopulatedRecords
                    }
            );
            // Runs after Load; if the subsection has no form date field the null-conditional skips
            // it.
            subsectionViewModel.CurrentFormDate?.SetValue(CurrentFormDate?.Value, false);

            // Edit mode is only switched on here, never off.
            if (IsEdit)
            {
                subsectionViewModel.IsEdit = true;
            }
        }

        private async Task ShowStyleSelector()
        {
            var traits = RecordTraits?.Select(t => t.Trait);

            if (!IsEdit)
            {
                // A record that is not yet in edit mode is soft-saved before the style screen
                // opens.
                await SoftSave("");
            }

            var msg = EditStyleMessage.Create(traits, Record.ToImmutableObject(), FinalRecordType!);
            // When the style screen hides, its style is written back and Color and Icon
            // notifications let bindings refresh.
            msg.Hidden += (_, _) =>
            {
                Record.Style = msg.StyleToEdit;
                OnPropertyChanged(nameof(Color));
                OnPropertyChanged(nameof(Icon));
            };

            await msg.Show();
        }

        /// <summary>
        /// Customizing the fields is done on the record type's edit screen.
        /// </summary>
        private Task ShowCustomizeFieldsScreen() => ShowEditRecordType();

        public void UpdateFormDateOnSubsections(DateTimeTraitDataEditor formDateField)
        {
            // no point in applying this change to subsections if the form dates don't match

            if (CurrentFormDate?.Trait != formDateField?.Trait)
            {
                // A warning is logged only when this screen has a form date field other than the
                // one passed in; with none, the method returns silently.
                if (CurrentFormDate != null)
                {
                    Logger.LogWarning("The date field did not match the current recordType date field when loaded. This field will not propagate to subsections");
                }
                return;
            }

            if (_subsectionTabViewModels == null)
            {
                return;
            }

            // Only nested record screens receive the date; related-table editors in the map are
            // skipped.
            foreach (var subsection in _subsectionTabViewModels.Values.OfType<EditRecordViewModel>())
            {
                if (subsection.CurrentFormDate != null)
                {
                    subsection.CurrentFormDate.SetValue(formDateField?.Value, false);
                }
                else
                {
                    Logger.LogInformation("Subsection {subsectionName} did not have a formdate field set", subsection.Name);
                }
            }
        }

        internal void SetFormDateField(DateTimeTraitDataEditor formDateField)
        {
            // Replacing a different, earlier field logs a warning, but the new field still takes
            // over.
            if (CurrentFormDate != null && CurrentFormDate != formDateField)
            {
                Logger.LogWarning("Form date field had been set previously");
            }
            CurrentFormDate = formDateField;
        }

        protected virtual void RaisePreviewNavigateBack(BackNavigationArgs e)
        {
            PreviewNavigateBack?.Invoke(this, e);
        }

        private async Task Hide()
        {
            // Listeners are notified before the message is asked to hide.
            RaiseHiding();
            await Message.TryHide().ConfigureAwait(false);
        }

        public event EventHandler? Hiding;

        protected virtual void RaiseHiding()
        {
            Hiding?.Invoke(this, EventArgs.Empty);
        }

        public static bool LiteUserCanSaveRecordType(RecordType? recordType)
        {
            // Both the reserved name and the name must equal "Point", ignoring case; a null record
            // type gives false through the == true checks.
            return recordType?.ReservedName.EqualsIgnoreCase("Point") == true &&
                   recordType?.Name.EqualsIgnoreCase("Point") == true;
        }

        /// <summary>
        /// Emits the current ShowDelete at once, then again after each change notification for that
        /// property.
        /// </summary>
        public IObservable<bool> ShowDeleteObservable => this.ObservePropertyChanged()
            .Where(x => x.PropertyName == nameof(ShowDelete)).Select(_ => ShowDelete).StartWith(ShowDelete);

        /// <summary>
        /// Exposes this screen's logger through the IRecordEditor interface.
        /// </summary>
        ILogger IRecordEditor.Logger => this.Logger;
    }
}
