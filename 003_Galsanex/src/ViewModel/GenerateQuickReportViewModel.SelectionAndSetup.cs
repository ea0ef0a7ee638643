/*
 * Collects the record types and fields picked for a report, decides which traits become export
 * columns, builds the saved report template and runs the wizard and export steps for each output
 * format. Level1RelatedRecordTypes is the root of the selection tree that the gathering methods
 * and CreateExportProfile walk. IsColumnInPath parses the path's visible columns once into
 * _pathColumns and reuses them on later calls. Setup methods push new steps through
 * CurrentWizardStep.GoNext, so a current step must exist first. The export methods build a report
 * generator, ask for a target folder, return null if none is chosen, and pass progress on to a
 * ProgressMessage.
 */
using AsyncAwaitBestPractices;
using JetBrains.Annotations;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.WebApi.Shared.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Gis;
using SkiaSharp;
using Galsanex.Core.WellKnownTemplates;
using Galsanex.Data.Export;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.Services;
using Galsanex.ViewModel.ReportWizard;

namespace Galsanex.ViewModel
{
	public partial class GenerateQuickReportViewModel : ScreenViewModel<GenerateQuickReportMessage>, ISearchViewModelParent
	{
		/// <summary>
		/// Returns null when there is no level-1 list. Each level-1 type's gathered types come
		/// before that type itself. The level-1 type is then added even if it is not selected, and
		/// the Contains check stops it from being added twice.
		/// </summary>
		public IReadOnlyList<ReportRecordTypeFieldsViewModel> GetAllSelectedReportRecordTypes()
		{
			var selectedRecordTypes = new List<ReportRecordTypeFieldsViewModel>();
			var level1RecordTypes = Level1RelatedRecordTypes;
			if (level1RecordTypes == null)
			{
				return null;
			}

			foreach (var recordType in level1RecordTypes)
			{
				// The list is passed by ref, so the helper can add to it or replace it before the
				// Contains check below.
				GatherSelectedRecordTypes(recordType, ref selectedRecordTypes);
				if (!selectedRecordTypes.Contains(recordType))
				{
					selectedRecordTypes.Add(recordType);
				}
			}

			return selectedRecordTypes;
		}

        public async Task<IReportDataGenerator> GetReportGenerator(bool includeGeometryWkt = false)
        {
            var reportGenerator = await CreateReportGenerator(includeGeometryWkt);
            reportGenerator.ReportMetaData = ReportMetaData;
            return reportGenerator;
        }

        /// <summary>
        /// Types with a directly selected field are roots. Types whose selection lies only below
        /// them are kept as a fallback. For example, if A has no selected field but its child B
        /// does, the result is [B].
        /// </summary>
        public IReadOnlyList<ReportRecordTypeFieldsViewModel> GetRootLevelSelectedRecordTypes()
        {
            var rootTypes = new List<ReportRecordTypeFieldsViewModel>();
            var partialRootRecordTypes = new List<ReportRecordTypeFieldsViewModel>();
            var relatedRecordTypes = Level1RelatedRecordTypes;
            if (relatedRecordTypes == null)
            {
                return null;
            }

            foreach (var type in relatedRecordTypes)
            {
                // A null Fields list compares as not true, so that type counts as having no
                // directly selected field.
                if (type.Fields?.Any(f => f.IsSelected) == true)
                {
                    rootTypes.Add(type);
                }
                else if (type.HasSelectedFields)
                {
                    partialRootRecordTypes.Add(type);
                }
            }

            // The fallback applies only when no type had a directly selected field. Otherwise
            // partial types are dropped from the result.
            if (rootTypes.Count == 0 && partialRootRecordTypes.Count > 0)
            {
                rootTypes = partialRootRecordTypes.Where(_ => relatedRecordTypes.Count > 0)
                    .SelectMany(i => i.RelatedRecordTypes.Where(f => f.HasSelectedFields)).ToList();
            }

            return rootTypes;
        }

        /// <summary>
        /// The checks run in a set order, and the first match decides. Search levels deeper than 1
        /// are never in the path. Non-related traits are included when every trait is searched, or
        /// when no trait columns are visible.
        /// </summary>
        public async Task<bool> IsColumnInPath(RecordTypeTrait ft, bool isRelatedTrait, int searchLevel)
        {
            if (searchLevel > 1)
            {
                return false;
            }

            if (Path.AllSearchRecordTypeTraits && !isRelatedTrait)
            {
                return true;
            }

            if (!isRelatedTrait && (Path.Filter.VisibleColumns == null ||
                !Path.Filter.VisibleColumns.Any(c => c.Item1 is RecordColumnHeaderType.Trait or RecordColumnHeaderType.RelatedTrait)))
            {
				return true;
			}

            if (Message?.PrefetchedData != null && Path.Filter.VisibleColumns == null && !isRelatedTrait)
            {
                return true;
            }

			// With column customizations, the first field whose trait id matches decides the
			// result. Field lists are fetched on demand, so a type with no loaded fields is loaded
			// here.
			if (HasColumnCustomizations && !isRelatedTrait)
            {
                foreach (var relatedRecordType in RelatedRecordTypes)
                {
                    if (relatedRecordType.Fields == null)
                    {
                        await relatedRecordType.FetchRecordTypeFields();
                    }

                    foreach (var type in relatedRecordType.Fields)
                    {
                        if (type.RecordTypeTrait.TraitId == ft.TraitId)
                        {
                            return type.IsSelected;
                        }
                    }
                }
            }

            if (Path.Filter.Query.RecordTypeFilters != null && Path.AllSearchRecordTypeTraits & !isRelatedTrait)
            {
                foreach (var recordTypeId in Path.Filter.Query.RecordTypeFilters)
                {
                    var isCompatible = await Storage.IsDescendent(ft.RecordType, recordTypeId);
                    if (isCompatible)
                    {
						return true;
					}

				}
            }

			// Visible columns are parsed once and cached in _pathColumns. While the path has no
			// visible columns the cache stays null, so parsing is tried again on the next call.
			var pathColumns = Path.Filter.VisibleColumns;
            if (_pathColumns == null && pathColumns is { Length: > 0 })
            {
                var columns = new List<RecordDataColumnHeader>();
                foreach (var col in pathColumns)
                {
                    columns.Add(await RecordDataColumnHeader.CreateFromString(col, Storage, _storageProxy.SettingsProxy.UnitSystem, _storageProxy.SettingsProxy.UnitPreference));
                }

                _pathColumns = [.. columns];
            }

            // A Trait column only matches a non-related trait, and a RelatedTrait column only
            // matches a related one.
            return _pathColumns != null && _pathColumns.Any(c => c.Key != null && c.Key.Id == ft.TraitId && ((c.Type == RecordColumnHeaderType.Trait && !isRelatedTrait) || (c.Type == RecordColumnHeaderType.RelatedTrait && isRelatedTrait)));
		}


        public event EventHandler<HandledEventArgs> PreviewExport;

        /// <summary>
        /// Each Show*Setup method creates its format's setup step with the current step as its
        /// previous step, then moves the wizard forward to it.
        /// </summary>
        public async Task ShowGeoPackageSetup()
        {
            var step = new GeoPackageSetupStep(CurrentWizardStep, true);
            await CurrentWizardStep.GoNext(step);
        }

        public async Task ShowFileGeodatabaseSetup()
        {
            var step = new FileGeodatabaseSetupStep(CurrentWizardStep, true);
            await CurrentWizardStep.GoNext(step);
        }

        public async Task ShowKmlSetup()
        {
	        var kmlSetupStep = new KmlKmzSetupStep(CurrentWizardStep, true);
            await CurrentWizardStep.GoNext(kmlSetupStep);
        }

        public async Task ShowCsvSetup()
        {
            var step = new CsvSetupStep(CurrentWizardStep, true);
            await CurrentWizardStep.GoNext(step);
        }

		/// <summary>
		/// The dialog is kept in _reportItemsDialog. When a related filter record type is set, it
		/// is fixed as a form filter before the dialog is shown, so the search that follows is
		/// limited to that type.
		/// </summary>
		public async Task<SearchDialogMessage> ShowReportItemSelector()
		{
            _reportItemsDialog = new(SearchViewModel, StringResources.Report_SelectAdditionalItems);
            if (RelatedFilterRecordType != null)
            {
                SearchViewModel.FilterOptions.AffixedFormFilters = [RelatedFilterRecordType];
            }
            await _reportItemsDialog.Show().ConfigureAwait(false);

            // ConfigureAwait(false) lets this continuation run off the calling context, so code
            // after it must not need the UI thread.
            await SearchViewModel.RunSearchAsync().ConfigureAwait(false);
            return _reportItemsDialog;
        }

        /// <summary>
        /// A SetupPdfReportStep that is already next is reused, which keeps its settings when the
        /// user returns to it. Without a map, including when Message is null, the simpler
        /// PageSetupStep is used instead.
        /// </summary>
        public async Task<IPdfExportStep> ShowSetupPdfReport()
        {
            if (CurrentWizardStep.Next is SetupPdfReportStep existing)
            {
                await CurrentWizardStep.GoNext(existing);
                return existing;
            }

            if (Message?.IncludeMap is not true)
            {
                var advancedSetup = new PageSetupStep(CurrentWizardStep, true);
                await CurrentWizardStep.GoNext(advancedSetup);
                return advancedSetup;
            }

            var step = new SetupPdfReportStep(CurrentWizardStep);
            await CurrentWizardStep.GoNext(step);
            return step;
        }

        /// <summary>
        /// Builds view models for the given types, once per type and all selected. An empty input
        /// shows an error and returns null when it is the screen's own list (no parent); a record
        /// type without related types (a parent given) has none to nest and gets an empty list.
        /// </summary>
        protected internal async Task<IList<ReportRecordTypeFieldsViewModel>> GetDistinctLeafRecordTypes(IEnumerable<RecordType> relatedRecordTypes, ReportRecordTypeFieldsViewModel parent = null, RecordType rootRecordType = null)
		{
			// DistinctBy keeps the first record type for each Id, so duplicates in the input
			// produce a single view model.
			var toConvert = relatedRecordTypes.DistinctBy(r => r.Id).ToList();
			if (toConvert.Count == 0 && parent is not null)
			{
				return [];
			}
			if (toConvert.Count == 0)
			{
				var messageCollection = new MessageCollection();
				// The message collection has to be initialized with App before it can show the
				// error.
				await messageCollection.Initialize(App);
				await messageCollection.ErrorMessage(null, StringResources.RecordMultiSelect_NoRelatedRecordTypes);
				return null;
			}

			return toConvert.Select(r => new ReportRecordTypeFieldsViewModel(r, this, parent) { IsSelected = true }).ToList();
		}

        /// <summary>
        /// The base class is always disposed. The search view model, spatial reference
        /// configuration and storage proxy are released only on an explicit dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (!disposing)
            {
                return;
            }

            SearchViewModel.Dispose();
            SpatialReferenceConfiguration?.Dispose();
            _storageProxy.Dispose();
        }

        /// <summary>
        /// Returns false when no export format is chosen yet, as well as for formats that are not
        /// in _userCancelableFileFormats.
        /// </summary>
        private bool UserCanCancelReportGeneration()
        {
            return ExportFormat.HasValue && _userCancelableFileFormats.Contains(ExportFormat.Value);
        }

        /// <summary>
        /// Returns false when there is no current step or it has no back command. Otherwise the
        /// command's own CanExecute decides.
        /// </summary>
        private bool CanGoBack()
        {
            if (CurrentWizardStep?.BackCommand == null)
            {
                return false;
            }

            return CurrentWizardStep.BackCommand.CanExecute(null);
        }

        /// <summary>
        /// The record argument is ignored, so every item follows the single CanChangeReportItems
        /// flag.
        /// </summary>
        private bool CanModifyReportItems(RecordViewModel arg)
        {
            return CanChangeReportItems;
        }

        private async Task Close()
        {
            await Message.TryHide().ConfigureAwait(false);
        }

		/// <summary>
		/// Selecting the item calls OnFormatSelected with the format. Access defaults to Premium
		/// unless a lower level is passed.
		/// </summary>
		private MenuItem<FileFormats> CreateExportItem(FileFormats format, bool isBeta = false, UserAccessLevel requiredAccess = UserAccessLevel.Premium)
        {
            return new(OnFormatSelected, format, format.ToDisplayText(), format.ToIcon(), isBetaFeature: isBeta) { RequiredAccess = requiredAccess };
        }
        /// <summary>
        /// Builds the template that is saved for the report. Related form templates are added only
        /// outside record detail. When the current related type is below search level 1, unselected
        /// level-1 types are skipped.
        /// </summary>
        private async Task<ReportTemplate> CreateExportProfile()
        {
            var templates = new List<ReportFormTemplate>();
            if (Level1RelatedRecordTypes != null && !IsRecordDetail)
            {
                foreach (var recordType in Level1RelatedRecordTypes)
                {
                    if (CurrentRelatedRecordType?.SearchLevel > 1 && !recordType.IsSelected)
                    {
                        continue;
                    }

                    templates.Add(await recordType.GetReportTemplate());
                }
            }

            var path = Path;
            // Every trait being searched is switched off when customizations exist and every
            // related type is fully selected, so the saved path does not keep it set.
            if (path.AllSearchRecordTypeTraits && HasColumnCustomizations && RelatedRecordTypes?.All(f => f.IsAllSelected) == true)
            {
                path.AllSearchRecordTypeTraits = false;
            }

            // The spatial reference settings are saved before the template reads
            // CoordinateSystemSettings from the settings proxy.
            if (SpatialReferenceConfiguration != null)
            {
                await SpatialReferenceConfiguration.SaveAsync().ConfigureAwait(false);
            }

			// With exactly one report item, its related data ids are looked up fresh; otherwise
			// the template's existing related data is kept. The filter record type falls back to
			// the first report item's type.
			return new ReportTemplate
            {
                Path = path,
                IsRecordDetail = IsRecordDetail,
                RelatedData = ReportItems?.Count == 1 ? await RecordMultiSelectViewModel.GetRelatedDataIds(ReportItems[0]) : Template.RelatedData,
                RelatedForms = templates.ToArray(),
                ReportItemIds = ReportItems?.Select(f => f.RecordId).ToArray(),
                FilterRecordTypeId = Template.FilterRecordTypeId ?? ReportItems?.FirstOrDefault()?.RecordTypeId,
                IncludedRecordDetails = await GetIncludedRecordDetails(),
                CoordinateSystem = _storageProxy.SettingsProxy.CoordinateSystemSettings,
                ExportFormat = ExportFormat,
            };

        }

        /// <summary>
        /// If the template lists included details, a trait is selected when a header's id equals
        /// its trait id, or when a related-trait header parses to a key with that id. Otherwise a
        /// new template selects every trait, and an existing template selects only traits that have
        /// data.
        /// </summary>
        private async Task<bool> DetermineIfSelected(RecordTypeTrait recordTypeTrait, IEnumerable<RecordData> recordTraitData)
        {
            if (Template.IncludedRecordDetails is { Length: > 0 })
            {
                foreach (var header in Template.IncludedRecordDetails)
                {
                    if (header.Item2 == recordTypeTrait.TraitId)
                    {
                        return true;
                    }

                    if (header.Item1 == RecordColumnHeaderType.RelatedTrait)
                    {
                        var recordColumnHeader = await RecordDataColumnHeader.CreateFromString(header, Storage, _storageProxy.SettingsProxy.UnitSystem, _storageProxy.SettingsProxy.UnitPreference);
                        if (recordColumnHeader.Key?.Id == recordTypeTrait.TraitId)
                        {
                            return true;
                        }
                    }

                    
                }

				return false;
			}

            return !Message.IsExistingTemplate || recordTraitData.Any(t => t.Trait.Id == recordTypeTrait.TraitId);
        }

        /// <summary>
        /// Name precedence is ExportName unless it is blank or whitespace, then the generator's
        /// ReportName, then Header.
        /// </summary>
        private string GetExportFileName(IReportDataGenerator reportGenerator)
        {
            return string.IsNullOrWhiteSpace(ExportName) ? reportGenerator.ReportName ?? Header : ExportName;
        }

        private async Task<string> ExportShape(ProgressMessage progressMessage)
        {
            var reportGenerator = await GetReportGenerator();
            var folder = await FilePicker.SelectDirectory(GetExportFileName(reportGenerator));
            if (folder == null)
            {
                return null;
            }

            // MonitorExport is hooked up before Export starts, so progress from the start of the
            // export is not missed.
            var shapeExporter = new ShapefileExporter(folder, Storage, base.Logger);

            MonitorExport(progressMessage, shapeExporter);

            await shapeExporter.Export(reportGenerator, progressMessage);
            return (string)shapeExporter.OutputDirectory;
        }

        /// <summary>
        /// Attachments are included by default and can be turned off only by a
        /// FileGeodatabaseSetupStep that is the current step. The flag reaches the generator only
        /// when it is a ReportDataGenerator.
        /// </summary>
        private async Task<string> ExportFileGeodatabase(ProgressMessage progressMessage, CancellationToken token)
        {
            var reportGenerator = await GetReportGenerator();
            var folder = await FilePicker.SelectDirectory(reportGenerator.ReportName ?? Header);
            if (folder == null)
            {
                return null;
            }

            var includeExtras = true;

            if (CurrentWizardStep is FileGeodatabaseSetupStep setupStep)
            {
                includeExtras = setupStep.IncludeAttachments;
            }

            if (reportGenerator is ReportDataGenerator gen)
            {
                gen.IncludeExtras = includeExtras;
            }

            var exporter = App.Ioc.Get<IFileGeodatabaseExportService>();
            exporter.ProgressChanged += (_, args) =>
            {
                if (args.Status != null)
                {
                    progressMessage.Status = args.Status;
                }

                // The TotalWork check avoids dividing by zero. The cast to double gives a
                // fractional ratio, so 25 of 100 becomes 0.25.
                if (args.TotalWork > 0)
                {
                    progressMessage.UpdateProgress(Progress.FromRatio((double)args.CurrentWork / args.TotalWork));
                }
            };

            return await exporter.ExportAsync(folder, reportGenerator, Storage, progressMessage, token);
        }

        /// <summary>
        /// Returns null when no record fields exist. Otherwise it returns the selected columns as
        /// header type and identifier pairs.
        /// </summary>
        internal async Task<(RecordColumnHeaderType, string)[]> GetIncludedRecordDetails()
        {
            if (RecordFields is not { Count: > 0 })
            {
                return null;
            }

            var columns = await ReportRecordTypeFieldsViewModel.GetSelectedColumns(RecordFields, Storage);
            return columns.ToArray();
        }
    }
}
