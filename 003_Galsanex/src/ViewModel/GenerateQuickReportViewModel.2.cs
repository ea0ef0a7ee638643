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
		/// Gathers every selected record type reachable from the level-1 list, including the
		/// level-1 types themselves. Returns null, not an empty list, when no level-1 types are
		/// loaded yet.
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
				// Descendants are gathered before the level-1 type is added, so a type's selected
				// children come ahead of the type itself in the result.
				GatherSelectedRecordTypes(recordType, ref selectedRecordTypes);
				// The recursive gather can already have added this type, so the check keeps each
				// type in the result once.
				if (!selectedRecordTypes.Contains(recordType))
				{
					selectedRecordTypes.Add(recordType);
				}
			}

			return selectedRecordTypes;
		}

        /// <summary>
        /// Every export path builds its generator here, so the report metadata is attached no
        /// matter which format is chosen.
        /// </summary>
        public async Task<IReportDataGenerator> GetReportGenerator(bool includeGeometryWkt = false)
        {
            var reportGenerator = await CreateReportGenerator(includeGeometryWkt);
            reportGenerator.ReportMetaData = ReportMetaData;
            return reportGenerator;
        }

        /// <summary>
        /// Prefers level-1 types that have selected fields of their own. When none do but some have
        /// selected fields further down, their related types with selected fields stand in as the
        /// roots. Returns null when no level-1 types are loaded.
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
                if (type.Fields?.Any(f => f.IsSelected) == true)
                {
                    rootTypes.Add(type);
                }
                else if (type.HasSelectedFields)
                {
                    partialRootRecordTypes.Add(type);
                }
            }

            if (rootTypes.Count == 0 && partialRootRecordTypes.Count > 0)
            {
                // The Where clause always passes here, because partialRootRecordTypes can only be
                // non-empty when relatedRecordTypes has items.
                rootTypes = partialRootRecordTypes.Where(_ => relatedRecordTypes.Count > 0)
                    .SelectMany(i => i.RelatedRecordTypes.Where(f => f.HasSelectedFields)).ToList();
            }

            return rootTypes;
        }

        /// <summary>
        /// Decides whether a trait counts as a column of the current search path. Only search
        /// levels 0 and 1 are ever considered. The checks run from the broadest rule to the most
        /// specific, and the first match wins.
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

            // With no visible columns, or none of Default or RelatedTrait type, every non-related
            // trait counts as in the path.
            if (!isRelatedTrait && (Path.Filter.VisibleColumns == null ||
                !Path.Filter.VisibleColumns.Any(c => c.Item1 is RecordColumnHeaderType.Default or RecordColumnHeaderType.RelatedTrait)))
            {
				return true;
			}

            if (Message?.PrefetchedData != null && Path.Filter.VisibleColumns == null && !isRelatedTrait)
            {
                return true;
            }

			// Once the user has customised columns, the selection in the field view models takes
			// precedence over the path's stored columns. Fields are fetched on demand so the
			// lookup can see them.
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

            // The single '&' is a non-short-circuit AND on bools. Both sides are evaluated, and
            // the result is the same as '&&'.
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

			var pathColumns = Path.Filter.VisibleColumns;
            // The parsed headers are cached in _pathColumns on first use. Later changes to
            // VisibleColumns are not picked up until the field is reset.
            if (_pathColumns == null && pathColumns is { Length: > 0 })
            {
                var columns = new List<RecordDataColumnHeader>();
                foreach (var col in pathColumns)
                {
                    columns.Add(await RecordDataColumnHeader.CreateFromString(col, Storage, _storageProxy.SettingsProxy.UnitSystem, _storageProxy.SettingsProxy.UnitPreference));
                }

                _pathColumns = [.. columns];
            }

            // A Default column only matches a non-related trait, and a RelatedTrait column only
            // matches a related one.
            return _pathColumns != null && _pathColumns.Any(c => c.Key != null && c.Key.Id == ft.TraitId && ((c.Type == RecordColumnHeaderType.Default && !isRelatedTrait) || (c.Type == RecordColumnHeaderType.RelatedTrait && isRelatedTrait)));
		}


        /// <summary>
        /// Sets up the wizard from the incoming message. Menu items depend on the export format.
        /// Record-detail mode loads the report items, the record-field columns and the related
        /// record type tree. The template is then applied to the path. The order matters: later
        /// steps read Path, which is only available after base.OnAppearing.
        /// </summary>
        public override async Task OnAppearing(GenerateQuickReportMessage message)
        {
            IList<TraitData> relatedRecordTypeTraitData = null;
            var config = _storageProxy.SettingsProxy.ConfigurationSettings;
            // Only the first record type filter is used as the related filter record.
            message.RelatedFilterRecordId = message.Path.Filter.Query.RecordTypeFilters?.FirstOrDefault();
            TrySetTemplate(message.Template);
            SpatialReferenceConfiguration ??= _storageProxy.SettingsProxy.CoordinateSystemSettings
                .WithTransform(_storageProxy.SettingsProxy.UnitSystem).WithFormatting(_storageProxy.SettingsProxy.UnitSystemFormatting);

            // The menu actions write straight to the message, so toggles persist for the rest of
            // this screen's use of that message.
            var includeLocationTraitsCommand = new MenuItem(_ => message.IncludeLocationTraits = !message.IncludeLocationTraits, "Report_IncludeLocationTraits".GetLocalizedValue(), icon: SkiaIconType.XLocationDot);
            var includeOtherLocationsCommand = new MenuItem(_ => message.IncludeOtherLocations = !message.IncludeOtherLocations,  "Report_IncludeOtherLocations".GetLocalizedValue(), icon: SkiaIconType.XLocationDot);
            var linkAttachments = new MenuItem(_ => message.LinkAttachments = !message.LinkAttachments,  "Export_LinkAttachments".GetLocalizedValue());

            if (ExportFormat == FileFormats.Csv)
            {
                message.MenuItems = [
                    includeLocationTraitsCommand,
                    includeOtherLocationsCommand,
                    linkAttachments,
                    new ToggleMenuItem(_ => message.TransposeCsv = !message.TransposeCsv, "Report_TransposeCsvColumns".GetLocalizedValue()) { IsOn = message.TransposeCsv }
                ];
            }

            if (ExportFormat == FileFormats.KmlKmz)
            {
                message.MenuItems = [
                    includeOtherLocationsCommand,
                ];
            }

            // The GeoPackage menu and the default transform only apply to a plain template: one
            // with an empty, non-null related forms array that is not a record-detail report.
            if (ExportFormat == FileFormats.Geopackage && Template.RelatedForms?.Length == 0 && Template.IsRecordDetail != true)
            {
                message.MenuItems = [includeOtherLocationsCommand];
                EnableTransformByDefault = true;
            }

            // Esri formats need exports to be allowed, a mode other than export-only, and a
            // positive map coordinate system WKID.
            ShowEsriFormatsIfNeeded = config.AllowExports && message.Mode != GenerateQuickReportMode.PerformExportOnly && _storageProxy.Settings.UnitsConfiguration.MapCoordinateSystemWkId > 0;
            App.ScreenHistory.IgnoreHistoryOnBack = true;
            IsWebWfsReport = message.IsWebWfsReport;

            PostExportAction = config.Behavior?.ExportOperationsBehavior ?? PostExportOperation.Prompt;
            // Path is read after this call, so anything that uses Path has to come after it.
            await base.OnAppearing(message).ConfigureAwait(false);
            ReportMetaData = message.ReportMetaData;
            Header = message.Title ?? Path.DisplayName();
            RecordFiltersHasGeometry = message.Template.NumberOfGeometryLocations > 0;

            var relatedRecordType = Path.Filter.Query.RecordTypeFilters == null ? null :
                await Storage.RecordTypes.Get(Path.Filter.Query.RecordTypeFilters.FirstOrDefault()).ConfigureAwait(false);
            RelatedFilterRecordType = relatedRecordType;
            SearchViewModel.SearchFilters = $"{relatedRecordType?.Name}{GetAllFilterOptions()}";

            if (IsRecordDetail)
            {
                Title ??= message.Title;

                // When the template has no stored item ids, the single record is resolved from the
                // path. Its related data is then read either from an encoded record in the
                // template or from the record's stored related-data trait.
                if (message.Template.ReportItemIds == null)
                {
                    var item = await QueryRendererMethods.GatherSingleRecordDetailsItem(Path, _storageProxy.SettingsProxy).ConfigureAwait(false);
                    if (message.Template.RelatedData == null)
                    {
                        var tableName = item?.RecordType.BriefcaseTableName ?? message.Template.RelatedForms?.FirstOrDefault()?.RecordTypeId ?? message.Path.Filter.Query.RecordTypeFilters?.FirstOrDefault();
                        // RecordId may carry an encoded record. When it does, that record supplies
                        // the related data instead of stored record data.
                        var record = StringEncoding.OptionallyDecodeBase64Json<DorneBex.DataSync.Model.Record>(message.Template.RecordId);
                        if (record != null)
                        {
                            message.Template.RelatedData = [(await Storage.RecordTypeTraits.Get(tableName, DorneBex.WebApi.Shared.Constants.Identifiers.RelatedDataTrait), record)];
                        }
                        else
                        {
                            var trait = await Storage.RecordTypeTraits.Get(tableName, CommonRecordTypeTraits.RelatedData);
                            // When the item is not valid, data stays null and no related data is
                            // read. When the item is valid but has no stored data, data becomes an
                            // empty list.
                            IList<RecordData> data = item?.IsValid() != true ? null :
                                await Storage.GetData(tableName, item.RecordId) ?? [];
                            var recordData = data?.FirstOrDefault(r => r.TraitId == trait?.TraitId);
                            message.Template.RelatedData = recordData == null ? null : Juniper.Json.Json.FromBase64String<(Trait, Record)[]>(recordData.Value);
                        }

                    }

                    message.ReportItems = item?.IsValid() == true
                        ? [item]
                        : null;
                }

                // With no items to report on, a title is still supplied. When the related type is
                // known, a search is run so the user has records to choose from.
                if (message.Template.ReportItemIds == null && ReportItems is { Count: < 1 })
                {
                    if (relatedRecordType == null)
                    {
                        Title ??= message.Path.Filter.Query.RecordTypeFilters?[0]?.GetLocalizedValue();
                    }
                    else
                    {
                        Title ??= string.Format(StringResources.Report_RelatedRecordsCreate, relatedRecordType.Name);
                        await SearchViewModel.RunSearchAsync().ConfigureAwait(false);
                    }
                }


                await SearchViewModel.FetchReportItems(Path?.Filter, message.Template.ReportItemIds, Title ?? message.Template.Name).ConfigureAwait(false);
                HasColumnCustomizations = message.Path.Filter.VisibleColumns != null;
                message.Template ??= new ReportTemplate();

                if (ReportItems is { Count: > 0 })
                {
                    var token = CancellationTokenSource.Token;
                    // A visibility of -1 asks for every trait column when the path searches all
                    // record type traits. A visibility of 0 otherwise.
                    var visibility = 0L;
                    if (Path.AllSearchRecordTypeTraits)
                    {
                        visibility = -1;
                    }
                    else if (message.Path.Filter.VisibleColumns != null)
                    {
                        DefaultSelectedRecordDataColumns = (await RecordDataColumnHeader.ConvertFromString(message.Path.Filter.VisibleColumns, Storage, _storageProxy.SettingsProxy.UnitSystem, _storageProxy.SettingsProxy.UnitPreference)).ToArray();
                    }

                    // The continuation runs on any context and sets properties directly, so the
                    // cached columns and RecordFields may be assigned off the UI thread.
                    await Storage.RecordTypeTraits.GetReportTraitColumns(visibility, token).ContinueOnAnyContext(types =>
                    {
                        CachedColumnData = types;
                        TimeSpanExtensions.StopMeasurement("GetReportTraitColumns", ReportIdentifier ?? Id);
                        RecordFields = types.Select(t => t.ToTraitColumnViewModel(this, defaultSelected: DetermineIfSelected(t, message.Template.IncludedRecordDetails))).ToList();
                        EnableRecordDetailFeatures();
					}, token).ConfigureAwait(false);
                }
                else
                {
                    ReportItems = null;
                }

                relatedRecordType = await Storage.RecordTypes.GetCurrent(Path.Node.RelatedRecordTypeInformation?.RecordType.BriefcaseTableName).ConfigureAwait(false);
                var token2 = CancellationTokenSource.Token;
                TimeSpanExtensions.StartMeasurement(ReportIdentifier ?? Id);
               // The template values are copied to locals before the background projection below
               // uses them.
               var templateRelatedData = message.Template.RelatedData;
               var templateRelatedForms = message.Template.RelatedForms;
                try
                {
					relatedRecordTypeTraitData = await Storage.RecordTypeTraits.GetReportTraitColumns(relatedRecordType.BriefcaseTableName, 2, token2).ConfigureAwait(false);
					RelatedRecordTypes = await Task.Run(() => relatedRecordTypeTraitData.Select(t =>
					{
						var selected = templateRelatedData?.Any(d => d.Item1 != null && d.Item1.Id == t.RecordTypeTrait.TraitId) == true;
						// A trait id of -1 marks a record type entry rather than a field. A type
						// listed in the template's related forms also counts as a record type.
						var isRecordType = t.RecordTypeTrait.TraitId == -1 || (templateRelatedForms is { Length: > 0 }
																   && templateRelatedForms.Any(form => form.RecordTypeId == t.RecordType.BriefcaseTableName));
						// A selected count of -1 is used when a record type has no matching
						// related form. Non record types use 0.
						var selectedCount = !isRecordType ? 0 : templateRelatedForms?.FirstOrDefault(f => f.RecordTypeId == t.RecordType.BriefcaseTableName)?.SelectedFieldsCount ?? -1;
						var recordTypeFieldsViewModel = t.RecordType.ToReportRecordTypeFieldsViewModel(I18NPortable.PluralizationService_Unthreaded.Pluralize(t.RecordType.Name),
							selectedCount, selected, this);

						return recordTypeFieldsViewModel;
					}).ToList(), token2).ConfigureAwait(false);
				}
                catch (OperationCanceledException)
                {
					RelatedRecordTypes = null;
				}   


                if (RelatedRecordTypes == null)
                {
                    // Fallback: when the root type descends from (or is) the filter type, the
                    // distinct leaf types are used. Otherwise only the root type is offered,
                    // already selected.
                    var rootRecordType = await Storage.GetCurrent(message.Path.Node?.RelatedRecordTypeInformation?.RecordType).ConfigureAwait(false);
                    if (rootRecordType != null && rootRecordType.IsDescendentOrSelfOf(message.Path.Filter.Query.RecordTypeFilters?.FirstOrDefault()))
                    {
                        // relatedRecordTypeTraitData is still null here if GetReportTraitColumns
                        // itself was cancelled.
                        RelatedRecordTypes = await Task.Run(() => GetDistinctLeafRecordTypes(relatedRecordTypeTraitData.Select(t => t.RecordType)), token2).ConfigureAwait(false);
                    }
                    else
                    {
                        RelatedRecordTypes = [rootRecordType.ToReportRecordTypeFieldsViewModel(selected: true, parent: this)];
                    }
                }

                TimeSpanExtensions.StopMeasurement("GetReportTraitColumns", ReportIdentifier ?? Id);

                // The loaded list moves into Level1RelatedRecordTypes, and RelatedRecordTypes is
                // cleared before the view models are built from it.
                Level1RelatedRecordTypes = RelatedRecordTypes;
                RelatedRecordTypes = null;
                BuildRelatedRecordTypeViewModels(message);

                foreach (var relatedRecordType1 in Level1RelatedRecordTypes)
                {
                    // Only top-level types, or types on the filter's lineage, become the current
                    // related type.
                    if (relatedRecordType1.SearchLevel == 0 || relatedRecordType1.IsDescendentOrSelfOf(message.Path.Filter.Query.RecordTypeFilters?.FirstOrDefault()))
                    {
                        await SetRelatedRecordType(relatedRecordType1).ConfigureAwait(false);
                    }
                }

                // Fields are merged from the template unless every level-1 type is selected and
                // the template has related forms and no related data.
                if (!Level1RelatedRecordTypes.All(r => r.IsSelected) || message.Template.RelatedForms?.Length == 0 || templateRelatedData is { Length: > 0 })
                {
                    foreach (var relatedRecordType1 in Level1RelatedRecordTypes)
                    {
                        if (templateRelatedData == null)
                        {
                            await relatedRecordType1.FetchRecordTypeFields().ConfigureAwait(false);
                        }

                        var fields = relatedRecordType1.Fields;
                        // This merge is started and not awaited, so the code below can run before
                        // the fields are merged.
                        Task.Run(() => fields.Merge(GetViewModelFieldsForRecordType(relatedRecordType1.RecordType.BriefcaseTableName), selectedRecordTypeData: templateRelatedData?.Where(f => f.Item1?.Id != -1)));
                    }
                }

                SelectedRelatedDataColumns = GetRootLevelSelectedRecordTypes();
                EnableRelatedDataFeatures();

                // When the first level-1 type's object id is selected and that type is not the
                // path's start type, its object id becomes the only related data column.
                if (Level1RelatedRecordTypes?.Count > 0 && IsSelected(Level1RelatedRecordTypes[0].Fields.FirstOrDefault(f => f.RecordTypeTrait.TraitId == CommonRecordTypeTraits.ObjectId) ?? Level1RelatedRecordTypes[0])
                    && Level1RelatedRecordTypes[0].RecordType.Id != Path.StartNode?.RecordType.Id)
                {
                    RelatedDataColumns = new ObservableCollection<RecordDataColumnHeader>(new[] { CreateColumnHeader(Level1RelatedRecordTypes[0].RecordType, CommonRecordTypeTraits.ObjectId, RecordColumnHeaderType.Default) });
                    await RelatedDataColumns[0].FetchNameAsync();
                }

                // Stored record-detail columns are only restored when editing a template whose
                // path does not search all traits.
                var columns = message.Context == ReportGenerationContext.Edit && message.Path?.AllSearchRecordTypeTraits != true &&
                              message.Template?.IncludedRecordDetails is {Length: > 0}
                                  ? message.Template.IncludedRecordDetails
                                  : null;
                
                RecordFields = await GetViewModelsForColumnHeaders(columns).ConfigureAwait(false);
            }

            // When Path is null, the message path is kept as the fallback and the message is given
            // a path rebuilt from the template.
            ReportGenerationPath tmpPath;
            if (Path == null)
            {
                tmpPath = message.Path;
                message.Path = new ReportGenerationPath(message.Template.Path);
            }
            else
            {
				tmpPath = new ReportGenerationPath(message.Template.Path);
			}
            
            // LoadTemplate is called without await, so the filter below is assigned while the
            // template may still be loading.
            if (message.Template.ReportItemIds == null)
            {
                LoadTemplate(message.Template);
                Path.Filter = message.Path?.Filter ?? tmpPath?.Filter;
            }
            else if (message.Path != null)
            {
                Path.Filter = message.Path.Filter;
            }

            // With exactly one related data field, the related data ids are taken from the first
            // report item.
            if (RelatedDataFields?.Length == 1)
            {
                message.Template.RelatedData = await RecordMultiSelectViewModel.GetRelatedDataIds(ReportItems?.FirstOrDefault()?.LoadRecordData(CancellationTokenSource.Token));
			}
        }

        public event EventHandler<HandledEventArgs> PreviewExport;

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

		public async Task<SearchDialogMessage> ShowReportItemSelector()
		{
            _reportItemsDialog = new(SearchViewModel, StringResources.Report_SelectAdditionalItems);
            if (RelatedFilterRecordType != null)
            {
                SearchViewModel.FilterOptions.AffixedFormFilters = [RelatedFilterRecordType];
            }
            await _reportItemsDialog.Show().ConfigureAwait(false);

            await SearchViewModel.RunSearchAsync(runOffline: false).ConfigureAwait(false);
            return _reportItemsDialog;
        }

        /// <summary>
        /// An existing PDF setup step is reused. Without a map only page setup is offered.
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
        /// Builds view models for the given types, all selected. An empty input shows an error and
        /// returns null. The first type is marked as root when its name matches rootRecordType.
        /// </summary>
        protected internal async Task<IList<ReportRecordTypeFieldsViewModel>> GetDistinctLeafRecordTypes(IEnumerable<RecordType> relatedRecordTypes, ReportRecordTypeFieldsViewModel parent = null, RecordType rootRecordType = null)
		{
			var toConvert = relatedRecordTypes.ToList();
			if (toConvert.Count == 0)
			{
				var messageCollection = new MessageCollection();
				await messageCollection.Initialize(App);
				await messageCollection.ErrorMessage(null, "Error_NoRelatedRecordFilterRecordTypes".GetLocalizedValue());
				return null;
			}

			return toConvert.ToReportRecordTypeFieldsViewModel(selected: true, parent: parent, isRoot: rootRecordType?.Name == toConvert[0].Name);
		}

		/// <summary>
		/// Removes unselected non-level-1 types from both lists, adds the searched record types
		/// when all traits are searched, and builds field view models for the rest.
		/// </summary>
		protected internal async Task UpdateRelatedRecordTypes(IList<ReportRecordTypeFieldsViewModel> relatedRecordTypes)
		{
			relatedRecordTypes ??= RelatedRecordTypes;

			// FilteredItems takes precedence over FilteredItemIds.
			var objectIds = Path.FilteredItems ?? Path.FilteredItemIds;

            var relatedRecordTypeTraitData = await Task.Run(() => Storage.RecordTypeTraits.GetReportTraitColumns(Level1RelatedRecordTypes[0].RecordType.BriefcaseTableName, 2));
			// This assumes Level1RelatedRecordTypes has at least one entry.
			var selectedRecordTypes = relatedRecordTypes.Except(Level1RelatedRecordTypes).Where(IsSelected).Select(r => r.RecordType).ToList();
			var hideRecordTypes = relatedRecordTypes.Except(Level1RelatedRecordTypes).Where(r => !IsSelected(r)).ToList();

			foreach (var hideRecordType in hideRecordTypes)
			{
				relatedRecordTypes.Remove(hideRecordType);
				Level1RelatedRecordTypes.Remove(hideRecordType);
			}

			if (Path.AllSearchRecordTypeTraits)
			{
				foreach (var record in await Storage.RecordTypes.GetSearchedRecordTypesAsync(objectIds).ConfigureAwait(false))
				{
					if (selectedRecordTypes.Any(r => r.Id == record.Id))
					{
						continue;
					}

					selectedRecordTypes.Add(record);
				}
			}

			GetViewModelsFromColumnHeadersForRecordTypes(selectedRecordTypes, relatedRecordTypeTraitData);
		}

        /// <summary>
        /// The owned search view model, spatial configuration and storage proxy are only disposed
        /// on an explicit dispose, after the base class.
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

        private bool UserCanCancelReportGeneration()
        {
            return ExportFormat.HasValue && _userCancelableFileFormats.Contains(ExportFormat.Value);
        }

        private bool CanGoBack()
        {
            if (CurrentWizardStep?.BackCommand == null)
            {
                return false;
            }

            return CurrentWizardStep.BackCommand.CanExecute(null);
        }

        private bool CanModifyReportItems(RecordViewModel arg)
        {
            return CanChangeReportItems;
        }

        private async Task Close()
        {
            await Message.TryHide().ConfigureAwait(false);
        }

		private MenuItem<FileFormats> CreateExportItem(FileFormats format, bool isBeta = false, UserAccessLevel requiredAccess = UserAccessLevel.Premium)
        {
            return new(OnFormatSelected, format, format.ToDisplayText(), format.ToIcon(), isBeta: isBeta) { RequiredAccess = requiredAccess };
        }
        /// <summary>
        /// Builds a savable template from the current selections. It also saves the spatial
        /// reference configuration as a side effect.
        /// </summary>
        private async Task<ReportTemplate> CreateExportProfile()
        {
            var templates = new List<ReportFormTemplate>();
            if (Level1RelatedRecordTypes != null && !IsRecordDetail)
            {
                foreach (var recordType in Level1RelatedRecordTypes)
                {
                    // Below search level 2, every level-1 type is saved. Deeper than that, only
                    // the selected types are saved.
                    if (CurrentRelatedRecordType?.SearchLevel > 1 && !recordType.IsSelected)
                    {
                        continue;
                    }

                    templates.Add(await recordType.GetReportTemplate());
                }
            }

            var path = Path;
            // With customised columns and every related type fully selected, the saved path drops
            // the all-traits flag.
            if (path.AllSearchRecordTypeTraits && HasColumnCustomizations && RelatedRecordTypes?.All(f => f.IsAllSelected) == true)
            {
                path.AllSearchRecordTypeTraits = false;
            }

            if (SpatialReferenceConfiguration != null)
            {
                await SpatialReferenceConfiguration.SaveAsync().ConfigureAwait(false);
            }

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
            };

        }

        /// <summary>
        /// A trait is selected when the template's included details name it, either directly by id
        /// or through a related-trait header. Without included details, a new template selects
        /// everything, and an existing one selects only traits that have data.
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
                        if (recordColumnHeader.Key?.Id == recordTypeTrait.Id)
                        {
                            return true;
                        }
                    }

                    
                }

				return false;
			}

            return !Message.IsExistingTemplate || recordTraitData.Any(t => t.Trait.Id == recordTypeTrait.TraitId);
        }

        private string GetExportFileName(IReportDataGenerator reportGenerator)
        {
            // Whitespace-only export names fall back to the generator's report name, then to the
            // header.
            return string.IsNullOrWhiteSpace(ExportName) ? reportGenerator.ReportName ?? Header : ExportName;
        }

        private async Task<string> ExportExcel(ProgressMessage progressMessage)
        {
            var reportGenerator = await GetReportGenerator();
            var folder = await FilePicker.SelectDirectory(InnerName);
            if (folder == null)
            {
                return null;
            }

            var excelExporter = new ExcelExporter(folder, base.Logger.Value)
            {
                CoordinateSystemConfig = CoordinateSystemConfig,
                LinkAttachments = LinkAttachments,
                SpatialReferenceSettings = _storageProxy.SettingsProxy.CoordinateSystemSettings,
                TransposeCsv = CsvExporter.TransposeCsv,
                FileName = ExportName ?? reportGenerator.ReportName ?? reportGenerator.Path?.File 
            };

            MonitorExport(progressMessage, excelExporter);

            await excelExporter.Export(reportGenerator, progressMessage);
            return (string)excelExporter.OutputDirectory;
        }

        private async Task<string> ExportZipFile(ProgressMessage progressMessage, CancellationToken token)
        {
            var reportGenerator = await GetReportGenerator();
            var fileName = await FilePicker.SaveFile(GetExportFileName(reportGenerator), PreferredFileType.ShapeFileZipFile);
            if (fileName == null)
            {
                return null;
            }

            var zipExporter = new ZipFileExporter(fileName, Storage, base.Logger)
            {
                CoordinateSystemConfig = CoordinateSystemConfig,
                DateFormatting = _storageProxy.SettingsProxy.ConfigurationSettings.DateFormatting?.ShapefileDateFormat ?? DateFormatStyle.YYYYMMDD,
                FieldCase = ShapefileNameCasing,
                IncludeZm = IncludeZm,
                ContinueOnMissingGeometry = ContinueOnMissingGeometry,
                ContinueOnUnknownGeometry = ContinueOnUnknownGeometry,
                SpatialReferenceSettings = _storageProxy.SettingsProxy.CoordinateSystemSettings,
                CachedColumnData = CachedColumnData?.ToArray()
            };

            MonitorExport(progressMessage, zipExporter);

            try
            {
                await zipExporter.Export(reportGenerator, progressMessage, token);
            }
            catch (OperationCanceledException)
            {
                // A cancelled zip export deletes the partly written file before the cancellation
                // is rethrown.
                await FileDestination.DeleteFile((FilePath)zipExporter.OutputDirectory);
                throw;
            }
            
            return (string)zipExporter.OutputDirectory;
        }

        private async Task<string> ExportGeoPackage(ProgressMessage msg, CancellationToken cancellationToken)
        {
            // The file is chosen before the generator is built, so a cancelled picker does no
            // generator work.
            var fileName = await FilePicker.SaveFile(Header);
            if (fileName == null)
            {
                return null;
            }

            var reportGenerator = await GetReportGenerator();
            var exporter = new GeoPackageExporter(fileName, Storage, msg, App) {ExportName = ExportName ?? Header};
            MonitorExport(msg, exporter);
            
            return await exporter.Export(reportGenerator, msg, cancellationToken, Logger.Value);
        }

        private async Task<string> ExportKml(ProgressMessage progressMessage)
        {
            var reportGenerator = await GetReportGenerator();
            var fileName = await FilePicker.SaveFile(GetExportFileName(reportGenerator), PreferredFileType.KML, PreferredFileType.KMZ);
            // extension is read before the null check, and the null-conditional keeps that from
            // throwing.
            var extension = fileName?.Extension;
            if (fileName == null)
            {
                return null;
            }

            var kmlExporter = new KmlExporter(fileName, Storage, base.Logger)
            {
                CoordinateSystemConfig = CoordinateSystemConfig,
                Extended = IncludeExtras,
                SpatialReferenceSettings = _storageProxy.SettingsProxy.CoordinateSystemSettings,
                LinkAttachments = LinkAttachments
            };

            // The extension is lowercased. Any value other than kml, kmz or kmls leaves Options
            // unset.
            switch (extension.ToLower())
            {
                case "kml":
                    kmlExporter.Options = KmlExportOptions.None;
                    break;
                case "kmz":
                    kmlExporter.Options = KmlExportOptions.CompressedKmlFile;
                    break;
                case "kmls":
                    kmlExporter.Options = KmlExportOptions.KmlStream;
                    break;
            }

            MonitorExport(progressMessage, kmlExporter);

            await kmlExporter.Export(reportGenerator, progressMessage);
            return (string)kmlExporter.OutputDirectory;
        }

        private async Task<string> ExportCsv(ProgressMessage msg, CancellationToken cancellationToken)
        {
            var reportGenerator = await GetReportGenerator();
            var fileName = await FilePicker.SelectDirectory(reportGenerator.ReportName ?? Header);
            if (fileName == null)
            {
                return null;
            }

            var csvExporter = new CsvExporter(fileName, Storage, Logger.Value)
            {
                CoordinateSystemConfig = CoordinateSystemConfig,
                LinkAttachments = LinkAttachments,
                TransposeCsv = TransposeCsv,
                SpatialReferenceSettings = _storageProxy.SettingsProxy.CoordinateSystemSettings,
            };

            MonitorExport(msg, csvExporter);

            await csvExporter.Export(reportGenerator, msg);
            return (string)csvExporter.OutputDirectory;
        }

        private async Task<string> ExportShape(ProgressMessage progressMessage)
        {
            var reportGenerator = await GetReportGenerator();
            var folder = await FilePicker.SelectDirectory(GetExportFileName(reportGenerator));
            if (folder == null)
            {
                return null;
            }

            var shapeExporter = new ShapefileExporter(folder, Storage, base.Logger);

            MonitorExport(progressMessage, shapeExporter);

            await shapeExporter.Export(reportGenerator, progressMessage);
            return (string)shapeExporter.OutputDirectory;
        }

        private async Task<string> ExportFileGeodatabase(ProgressMessage progressMessage, CancellationToken token)
        {
            var reportGenerator = await GetReportGenerator();
            var folder = await FilePicker.SelectDirectory(reportGenerator.ReportName ?? Header);
            if (folder == null)
            {
                return null;
            }

            // Attachments are included unless the file geodatabase setup step is current and has
            // them turned off.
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

                // Progress is only reported once the total work is known, which avoids a
                // percentage taken against zero.
                if (args.TotalWork > 0)
                {
                    progressMessage.UpdateProgress(Progress.FromPercentage(args.ProgressPercent));
                }
            };

            var outputPath = await exporter.ExportAsync(folder, reportGenerator, Storage, progressMessage, token);
            return outputPath;
        }

        internal async Task<(RecordColumnHeaderType, string)[]> GetIncludedRecordDetails()
        {
            if (RecordFields is not { Count: > 0 })
            {
                return null;
            }

            var columns = await ReportRecordTypeFieldsViewModel.GetSelectedColumns(RecordFields, Storage);
            return columns.ToArray();
        }
        /// <summary>
        /// Applies a saved template: builds view models for its related forms, reusing ones already
        /// loaded. It then rebuilds the level-1 list and current type, enables dependent fields,
        /// and refreshes the selected columns.
        /// </summary>
        internal async Task LoadTemplate(ReportTemplate template)
        {
            var forms = new List<ReportRecordTypeFieldsViewModel>();

            if (template.RelatedForms != null)
            {
                var relatedRecordTypeTraitData = await Task.Run(() => Storage.RecordTypeTraits.GetReportTraitColumns(CurrentRelatedRecordType?.RecordType.BriefcaseTableName ?? Template.RelatedForms[0].RecordTypeId));
                foreach (var relatedForm in template.RelatedForms)
                {
                    var form = await Storage.RecordTypes.Get(relatedForm.RecordTypeId).ConfigureAwait(false);
                    // RecordType equality decides duplicates, so a form repeated in the template
                    // yields one view model.
                    if (forms.Any(f => f.RecordType == form))
                    {
                        continue;
                    }

                    var selected = template.RelatedData?.Any(d =>  d.Item1 != null && d.Item1.Id == form.Id) == true;
                    var viewModel = form.ToReportRecordTypeFieldsViewModel(relatedForm.SelectedFieldsCount, selected, template.Path?.Node?.RecordType == form, this, null);
                    var existing = Level1RelatedRecordTypes.FirstOrDefault(r => r.RecordType == form);
                    forms.Add(existing ?? viewModel);
                    if (existing != null)
                    {
                        RecursivelyEnableRelatedRecordType(existing);

                        var msg = new IntEventMessage((int)WellKnownEvent.OnLayoutUpdated);
                        App.Messenger.Send(msg);

                        existing.IsSelected = true;
                    }
                    else
                    {
                        var fields = viewModel.Fields;
                        await Task.Run(() => fields.Merge(GetViewModelFieldsForRecordType(form.BriefcaseTableName, template.IncludedRecordDetails),  false,
                            template.RelatedForms?.FirstOrDefault(f => f.RecordTypeId == viewModel.RecordType.BriefcaseTableName), relatedRecordTypeTraitData));
                    }
                    
                    if (template.Path?.Node?.IsRecordType == true && template.Path.Node?.RecordType == form)
                    {
                        CurrentRelatedRecordType = viewModel;
                    }
                }

                // The parent is only assigned when every related form produced a view model, with
                // none skipped as duplicates.
                if (template.RelatedForms.Length == forms.Count)
                {
                    forms.ForEach(f => f.ParentType = CurrentRelatedRecordType);
                }
            }

            // Without related forms, one selected root view model is built from the first id
            // available. The order is the filter type, then the path filter, then the start type.
            if (forms.Count == 0)
            {
                var relatedRecordTypeTraitData = await Task.Run(() => Storage.RecordTypeTraits.GetReportTraitColumns(Template.RelatedForms?[0].RecordTypeId ?? Template.FilterRecordTypeId ?? Path.FilterInformation?.RecordTypeId ?? Path.StartNode.RecordType.BriefcaseTableName));
                RelatedRecordTypes = new[] { (await Storage.RecordTypes.GetCurrent(Template.FilterRecordTypeId ?? Path.FilterInformation?.RecordTypeId ?? RelatedRecordTypes?[0].RecordType.BriefcaseTableName ?? Path.StartNode.RecordType.BriefcaseTableName).ConfigureAwait(false)).ToReportRecordTypeFieldsViewModel(template.RelatedForms?[0].SelectedFieldsCount ?? -1, true, true, this) };
                forms.Add(RelatedRecordTypes[0]);
            }

            RelatedRecordTypeSummary = new ReportRecordTemplateCollection(this);
            if (Level1RelatedRecordTypes == null)
            {
                Level1RelatedRecordTypes = new ObservableCollection<ReportRecordTypeFieldsViewModel>();
            }

            foreach (var recordType in forms)
            {
                if (Level1RelatedRecordTypes.Any(r => r.RecordType == recordType.RecordType))
                {
                    if (Level1RelatedRecordTypes.FirstOrDefault(r => r.RecordType == recordType.RecordType).IsSelected)
                    {
                        RelatedRecordTypeSummary.Add(recordType);
                    }
                }
                else
                {
                    RelatedRecordTypeSummary.Add(recordType);
                    Level1RelatedRecordTypes.Add(recordType);
                    recordType.IsSelected = true;
                }
            }

            // When any loaded type's fields belong to a type whose field list contains one of
            // these blocked ids, the rest of the setup stops.
            var blockedIds = new[] { TaskRecordType.TaskTrait, ChecklistTemplate.ChecklistTrait, ChecklistTemplate.ChecklistItemTrait }.Select(i => i.Id).ToList();
            blockedIds.AddRange(_blockedTraitIds.Select(t => t.Id));

            if (Level1RelatedRecordTypes?.Any(f => f.Fields != null && f.Fields.Any(t =>
                    t.RecordTypeTrait.RecordType.Fields.Split(',').Any(i => int.TryParse(i, out var id) && blockedIds.Contains(id)))) == true)
            {
                return;
            }

            // Without a current type, the level is one less than the count of repeatable types.
            // With neither, it is 0.
            var level = (CurrentRelatedRecordType?.SearchLevel ?? Path.RepeatableRecordTypes?.Count - 1) ?? 0;
            // Top-level types are always kept. Levels 0 and 1 keep types up to that level, and
            // deeper levels keep only fully selected types.
            var vms = Level1RelatedRecordTypes.Where(t => t.SearchLevel == 0 || level > -1 && level < 2 && t.SearchLevel <= level || level > 1 && t.IsAllSelected).ToList();
            RelatedRecordTypes = Level1RelatedRecordTypes;
            CurrentRelatedRecordType = vms.LastOrDefault();
            // When nothing matches, the first top-level form is used, falling back to the first
            // form.
            Level1RelatedRecordTypes = vms.Count > 0 ? vms : [forms.FirstOrDefault(t => t.SearchLevel == 0) ?? forms[0]];
            RelatedRecordTypes = null;
            CurrentRelatedRecordType ??= Level1RelatedRecordTypes[^1];

            foreach (var relatedRecordType in Level1RelatedRecordTypes)
            {
                if (relatedRecordType.IsAllSearchRecordTypes || relatedRecordType.Fields?.Any(f => f.DependencyToTraitId != null) != true)
                {
                    continue;
                }

                // The delay and layout event come before selecting a type with dependent fields,
                // so the layout has updated before the dependencies are applied.
                await Task.Delay(1000);
                var msg = new IntEventMessage((int)WellKnownEvent.OnLayoutUpdated);
                App.Messenger.Send(msg);

                relatedRecordType.IsSelected = true;
                // Types not named in the template's related forms get every field selected, with
                // their dependencies forced on.
                if (template.RelatedForms?.All(t => t.RecordTypeId != relatedRecordType.RecordType.BriefcaseTableName) == true)
                {
                    foreach (var traitColumnViewModel in relatedRecordType.Fields)
                    {
                        traitColumnViewModel.IsSelected = true;
                        CheckDependencies(traitColumnViewModel, forceEnable: true);
                    }
                }
            }

            BuildRelatedRecordTypeViewModels(null, Level1RelatedRecordTypes);

            await CurrentWizardStep.FirstReportGeneratorStep.Init(this);
            // With two or fewer non-record-type entries, the root-level selection is used.
            // Otherwise the full selected-column list is used.
            SelectedRelatedDataColumns = Level1RelatedRecordTypes.Count(f => !f.IsRecordType) <= 2
                ? GetRootLevelSelectedRecordTypes()
                : await ReportRecordTypeFieldsViewModel.GetSelectedColumns(Level1RelatedRecordTypes, Storage);
            RelatedDataColumns = (await ReportRecordTypeFieldsViewModel.GetSelectedColumns(Level1RelatedRecordTypes, Storage))?.ToObservableCollection(SelectedRelatedDataColumn_Remove);
            EnableRelatedDataFeatures();
            if (RelatedDataColumns is { Count: > 0 })
            {
                await RelatedDataColumns[0].FetchNameAsync();
            }
        }
    }
}
