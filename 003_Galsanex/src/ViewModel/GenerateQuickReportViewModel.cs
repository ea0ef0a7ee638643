/*
 * Backs a quick-report and data-export screen: it holds the report items, the related record types
 * with their selectable fields, the date range, the chosen export format with its
 * coordinate-system settings, and the current wizard step. Most state sits in change-notifying
 * properties whose setters also raise the flags derived from them, so bound views and lazily
 * created commands refresh when a value changes. Records are picked through a search dialog whose
 * SearchViewModel calls back into OnSearchResultSelected, which adds or replaces an item and
 * resets the header so it can fall back to a record name. Picking a format updates ExportFormat,
 * stores it in app settings and re-derives the spatial reference default, while the GeoPackage and
 * file geodatabase shortcuts set ExportFormat directly and then run Export.
 */
using CommunityToolkit.Mvvm.ComponentModel; using ObservablePropertyAttribute = CommunityToolkit.Mvvm.ComponentModel.ObservablePropertyAttribute;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync; using Galsanex.Storage;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Gis;
using GARRINIX.CoordinateSystems;
using Galsanex.Subscription;
using DorneBex.Mvvm; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reactive.Linq;
using System.Xml.Serialization;
using System.Windows.Input;
using Galsanex.Data;
using Galsanex.Data.Export;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.Services;
using Galsanex.ViewModel.Configuration;
using Galsanex.ViewModel.ReportWizard;

namespace Galsanex.ViewModel
{
    public partial class GenerateQuickReportViewModel : ScreenViewModel<GenerateQuickReportMessage>,
        ISearchViewModelParent
    {
        private readonly IAccountManager? _subscriptionManager;
        /// <summary>
        /// Wraps the injected application and project storage; Storage, App, AppSettings and
        /// SpatialReferenceServices are all read through this one proxy, so they share its view of
        /// the project.
        /// </summary>
        private readonly ReportStorageProxy _storageProxy;
        private AsyncRelayCommand? _addReportItemCommand;
        private Boolean _allowExistingTemplate = true;
        private Boolean _canChangeReportItems;
        private AsyncRelayCommand? _closeCommand;
        private ReportRecordTypeFieldsViewModel? _currentRelatedRecordType;
        private GenerateReportWizardStep _currentWizardStep;
        private DateTime? _endDate;
        private AsyncRelayCommand? _exportCommand;
        private IList<MenuItem<FileFormats>>? _exportFormats;
        private AsyncRelayCommand? _exportGeoPackageCommand;
        
        /// <summary>
        /// True only when the screen was not opened with prefetched data and there is at least one
        /// level-1 related record type; the Level1RelatedRecordTypes setter raises it, and the
        /// constructor's subscription turns that into a CanExecute refresh of the save command.
        /// </summary>
        [ReactiveProperty]
        public Boolean CanSaveExportProfile =>
            Message?.PrefetchedData == null
            && Level1RelatedRecordTypes != null
           && Level1RelatedRecordTypes.Count > 0;
        
        private AsyncRelayCommand? _goBackCommand;
        private Boolean _hasGeospatialData;
        private Int32? _projectSrid;
        /// <summary>
        /// The project's SRID and its name are handed to ApplyExportDefault whenever the selected
        /// format switches between geographic and projected coordinate requirements.
        /// </summary>
        private String? _projectSridName;
        private Boolean _hasReportItems;
        private String? _header;
        private Boolean _includeExtras = true;
        private Boolean _isLoading;
        private IList<ReportRecordTypeFieldsViewModel>? _level1RelatedRecordTypes;
        private RecordDataColumnHeader[]? _pathColumns;
        private IList<TraitColumnViewModel>? _recordFields;
        private RecordType? _relatedFilterRecordType;
        private IList<ReportRecordTypeFieldsViewModel>? _relatedRecordTypes;
        /// <summary>
        /// When set, the next search result replaces this item in ReportItems instead of being
        /// added beside it; it is cleared after every selection, whether or not the result was
        /// added.
        /// </summary>
        private RecordViewModel? _replaceItem;
        private ObservableCollection<RecordViewModel>? _reportItems;
        /// <summary>
        /// The search dialog that OnSearchResultSelected hides; that method dereferences it without
        /// a null check, so the dialog must exist before a result is selected.
        /// </summary>
        private SearchDialogMessage? _reportItemsDialog;
        private Dictionary<String, Object?>? _reportMetaData;
        private RelayCommand? _saveExportProfileCommand;
        
        /// <summary>
        /// Holds three formats: attachments zip, GeoPackage and file geodatabase. The field is
        /// read-only but the list itself can still be changed.
        /// </summary>
        private readonly List<FileFormats> _userCancelableFileFormats =
            [FileFormats.AttachmentsZip, FileFormats.Geopackage, FileFormats.FileGeoDatabase];
        [ObservableProperty]
        private String? _exportName;

        [ObservableProperty]
        private String? _exportProfileName;
        private AsyncRelayCommand? _deleteProfileCommand;
        private String? _appliedProfileName;
        private MenuItem<FileFormats>? _selectedFormat;
        private ReportType _selectedReportType;
        private Boolean _showDateRange = true;
        private Boolean _showExcelButton = true;
        private Boolean _showExportButton;
        private Boolean _showExportButtons = true;
        private Boolean _showMoreOptionsMenu;
        private Boolean _showRecordTypeSelector = true;
        private Boolean _showReportTypeSelector;
        private Boolean _showPdfButton = true;
        private Boolean _showShapeButton;
        private SpatialReferenceConfigurationViewModel? _spatialReferenceConfiguration;
        private DateTime? _startDate;
        private ReportTemplate _template;
        private RelayCommand? _toggleReportDesignerCommand;
        private RelayCommand? _toggleSelectAllCommand;
        private IAttachmentManager? _attachmentManager;
        private readonly IUserAccessService? _userAccessService;

        public GenerateQuickReportViewModel(IFilePickerService filePickerService,
            IApplication app, IProjectStorage storage, ILocations locations, ILogger logger, IAccountManager subscriptionManager, IAttachmentManager attachmentManager, IUserAccessService userAccessService)
            : base(logger)
        {
            _subscriptionManager = subscriptionManager;
            FilePicker = filePickerService;
            Locations = locations;
            _attachmentManager = attachmentManager;
            // The App property comes from the proxy rather than from the app argument, so both go
            // through the same wrapper.
            _storageProxy = new ReportStorageProxy(app, storage);
            Storage = _storageProxy;
            App = _storageProxy.App;
            _userAccessService = userAccessService;
            // Passing this view model as the search parent is what routes chosen records back into
            // OnSearchResultSelected.
            SearchViewModel = new SearchViewModel(this, App, Storage, Logger);

            // Re-evaluates the save command whenever CanSaveExportProfile changes; DisposeWith
            // ties the subscription's lifetime to this view model.
            CanSaveExportProfileObservable.Subscribe(_ => _saveExportProfileCommand?.InvalidateCanExecute())
                .DisposeWith(this);
        }

        public event EventHandler<BrowseFileEventArgs>? FinishExport;

        public AsyncRelayCommand AddReportItemCommand
        {
            get
            {
                return _addReportItemCommand ??= new AsyncRelayCommand(ShowAddReportItemDialog);
            }
        }

        public Boolean AllowExistingTemplate
        {
            get => _allowExistingTemplate;
            set => SetProperty(ref _allowExistingTemplate, value);
        }

        public IApplication App { get; }
        public IAppSettings AppSettings => _storageProxy.SettingsProxy;

        public Boolean CanChangeReportItems
        {
            get => _canChangeReportItems;
            set
            {
                if (SetProperty(ref _canChangeReportItems, value))
                {
                    InvalidateReportTypeSelectorVisibility();
                }
            }
        }

        public AsyncRelayCommand CloseCommand
        {
            get
            {
                return _closeCommand ??= new AsyncRelayCommand(Close);
            }
        }

        public ReportRecordTypeFieldsViewModel? CurrentRelatedRecordType
        {
            get => _currentRelatedRecordType;
            set
            {
                // SelectAll reads the current type's IsAllSelected, so it is raised here; the loop
                // then leaves IsSelected true only on the entry equal to the new value, and null
                // clears every entry.
                if (SetProperty(ref _currentRelatedRecordType, value))
                {
                    OnPropertyChanged(nameof(SelectAll));
                    if (RelatedRecordTypes != null)
                    {
                        foreach (var relatedRecordType in RelatedRecordTypes)
                        {
                            relatedRecordType.IsSelected = value == relatedRecordType;
                        }
                    }
                }
            }
        }

        public GenerateReportWizardStep CurrentWizardStep
        {
            get => _currentWizardStep;
            set
            {
                if (SetProperty(ref _currentWizardStep, value))
                {
                    // Whether back is possible depends on the step, so the command and the derived
                    // flags are refreshed together (the relay command's own refresh: the ICommand
                    // one raises only the async commands).
                    _goBackCommand?.InvalidateCanExecute();
                    OnPropertyChanged(nameof(IsFirstStep));
                    OnPropertyChanged(nameof(IsBackVisible));
                }
            }
        }

        public AsyncRelayCommand ExportCommand
        {
            get
            {
                return _exportCommand ??= new AsyncRelayCommand(Export);
            }
        }

        /// <summary>
        /// Has no change notification; ShowSpatialOptions is refreshed only by the SelectedFormat
        /// and HasGeospatialData setters, not when the export shortcuts assign this directly.
        /// </summary>
        public FileFormats? ExportFormat { get; private set; }

        public Boolean HasGeospatialData
        {
            get => _hasGeospatialData;
            private set
            {
                if (SetProperty(ref _hasGeospatialData, value))
                {
                    OnPropertyChanged(nameof(ShowSpatialOptions));
                }
            }
        }

        /// <summary>
        /// Spatial options appear only when the data has geometry and the current format lets the
        /// user choose a coordinate system; a null format is passed straight to the extension
        /// check.
        /// </summary>
        public Boolean ShowSpatialOptions => HasGeospatialData
                                             && FileFormatsExtensions.SupportsCoordinateSystemSelection(ExportFormat);

        public IList<MenuItem<FileFormats>>? ExportFormats
        {
            get => _exportFormats;
            set => SetProperty(ref _exportFormats, value);
        }

        public AsyncRelayCommand ExportGeoPackageCommand
        {
            get
            {
                return _exportGeoPackageCommand ??= new AsyncRelayCommand(ExportGeoPackage);
            }
        }

        public IFilePickerService FilePicker { get; }

        public ICommand GoBackCommand
        {
            get
            {
                // Exposed as ICommand, but the field keeps the concrete AsyncRelayCommand so
                // CurrentWizardStep can refresh its CanExecute.
                return _goBackCommand ??= new AsyncRelayCommand(GoBack, CanGoBack);
            }
        }

        public Boolean HasRelatedTypes => RelatedRecordTypes?.Count > 0;

        public Boolean HasReportItems
        {
            get => _hasReportItems;
            set => SetProperty(ref _hasReportItems, value);
        }

        public Boolean HasSelectableRecordTypes
        {
            get
            {
                // A hidden selector always wins; otherwise any entry in either the level-1 list or
                // the related list makes the selector useful.
                if (!ShowRecordTypeSelector)
                {
                    return false;
                }

                if (Level1RelatedRecordTypes != null && Level1RelatedRecordTypes.Count > 0)
                {
                    return true;
                }

                if (RelatedRecordTypes != null && RelatedRecordTypes.Count > 0)
                {
                    return true;
                }

                return false;
            }
        }

        public String? Header
        {
            // Falls back in order: explicit header, message name, the template's report name, the
            // first report item's record name, then the generic resource text. Setting Header to
            // null and clearing Path.ReportName, as OnSearchResultSelected does, lets the first
            // record's name show through.
            get => _header ?? Message?.Name ?? Template?.Path?.ReportName ?? ReportItems?.FirstOrDefault()?.RecordName ?? StringResources.Report_GenerateReport;
            set => SetProperty(ref _header, value);
        }

        public Boolean IncludeExtras
        {
            get => _includeExtras;
            set => SetProperty(ref _includeExtras, value);
        }

        public Boolean IsBackVisible => CanGoBack();
        /// <summary>
        /// With no step at all the null-conditional yields null, so a missing step also counts as
        /// the first step.
        /// </summary>
        public Boolean IsFirstStep => CurrentWizardStep?.Previous == null;
        public Boolean IsFromTemplate => SelectedReportType == ReportType.ExistingReportTemplate;

        public Boolean IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        public Boolean IsRecordDetail => SelectedReportType == ReportType.RecordDetail;

        public IList<ReportRecordTypeFieldsViewModel>? Level1RelatedRecordTypes
        {
            get => _level1RelatedRecordTypes;
            // Both CanSaveExportProfile and HasSelectableRecordTypes depend on this list, so both
            // are raised when the reference changes; changes inside the same list raise nothing
            // here.
            protected internal set
            {
                if (SetProperty(ref _level1RelatedRecordTypes, value))
                {
                    OnPropertyChanged(nameof(CanSaveExportProfile));
                    OnPropertyChanged(nameof(HasSelectableRecordTypes));
                }
            }
        }

        public ILocations Locations { get; }
        public ReportGenerationPath Path => Template.Path;

        public IList<TraitColumnViewModel>? RecordFields
        {
            get => _recordFields;
            set => SetProperty(ref _recordFields, value);
        }

        public RecordType? RelatedFilterRecordType
        {
            get => _relatedFilterRecordType;
            set => SetProperty(ref _relatedFilterRecordType, value);
        }

        public IList<ReportRecordTypeFieldsViewModel>? RelatedRecordTypes
        {
            get => _relatedRecordTypes;
            set
            {
                if (SetProperty(ref _relatedRecordTypes, value))
                {
                    OnPropertyChanged(nameof(HasRelatedTypes));
                    OnPropertyChanged(nameof(HasSelectableRecordTypes));
                }
            }
        }

        public ObservableCollection<RecordViewModel>? ReportItems
        {
            get => _reportItems;
            private set
            {
                if (SetProperty(ref _reportItems, value))
                {
                    // Only items present at assignment get the click command, with
                    // CanModifyReportItems as its guard; items added later get theirs in
                    // OnSearchResultSelected.
                    if (value != null)
                    {
                        foreach (var item in value)
                        {
                            item.Command = new RelayCommand<RecordViewModel>(OnReportItemClick,
                                CanModifyReportItems);
                        }
                    }

                    // The report type selector's visibility depends on the items as well as on
                    // CanChangeReportItems, so both setters refresh it.
                    InvalidateReportTypeSelectorVisibility();
                }
            }
        }

        public Dictionary<String, Object?>? ReportMetaData
        {
            get => _reportMetaData;
            set => SetProperty(ref _reportMetaData, value);
        }

        public RelayCommand SaveExportProfileCommand
        {
            get { return _saveExportProfileCommand ??= new RelayCommand(SaveExportProfile, () => CanSaveExportProfile); }
        }

        /// <summary>
        /// A profile counts as applied only when its name is non-empty; an empty string behaves
        /// like null.
        /// </summary>
        public Boolean CanDeleteProfile => !String.IsNullOrEmpty(_appliedProfileName);

        public AsyncRelayCommand DeleteProfileCommand
        {
            // The guard is read on demand, so callers must raise NotifyCanExecuteChanged when the
            // applied profile or report type changes, as the SelectedReportType setter does.
            get { return _deleteProfileCommand ??= new AsyncRelayCommand(DeleteProfile, () => CanDeleteProfile); }
        }

        public SearchViewModel SearchViewModel { get; }

        public Boolean? SelectAll
        {
            get { return CurrentRelatedRecordType?.IsAllSelected; }
            set
            {
                if (CurrentRelatedRecordType != null)
                {
                    // A null value from a three-state checkbox inverts the current state, so an
                    // all-selected type becomes fully cleared and any other state becomes fully
                    // selected.
                    CurrentRelatedRecordType.ToggleSelectAll(value ?? !CurrentRelatedRecordType.IsAllSelected);
                }
            }
        }

        public MenuItem<FileFormats>? SelectedFormat
        {
            get => _selectedFormat;
            set
            {
                if (SetProperty(ref _selectedFormat, value))
                {
                    // ExportFormat follows the menu key; a null key clears ExportFormat, but the
                    // last-used setting is only overwritten with a real format.
                    ExportFormat = value?.Key;
                    if (ExportFormat.HasValue)
                    {
                        AppSettings.LastExportFormat = ExportFormat;
                    }

                    // Reapply export default when the format changes, since formats
                    // that require geographic CRS use a different default than projected formats
                    if (SpatialReferenceConfiguration != null)
                    {
                        var required = ExportFormat.RequiresGeographicCoordinateSystem();
                        // ApplyExportDefault runs only when the geographic requirement flips, so
                        // moving between two projected formats keeps whatever coordinate system
                        // the user chose.
                        if (SpatialReferenceConfiguration.GeographicOnly != required)
                        {
                            SpatialReferenceConfiguration.GeographicOnly = required;
                            SpatialReferenceConfiguration.ApplyExportDefault(
                                _projectSrid, _projectSridName, required);
                        }
                    }

                    OnPropertyChanged(nameof(ShowSpatialOptions));
                }
            }
        }

        public ReportType SelectedReportType
        {
            get => _selectedReportType;
            set
            {
                if (SetProperty(ref _selectedReportType, value))
                {
                    OnPropertyChanged(nameof(IsRecordDetail));
                    OnPropertyChanged(nameof(IsFromTemplate));
                    OnPropertyChanged(nameof(ShowDateRange));
                    OnPropertyChanged(nameof(CanSaveExportProfile));
                    OnPropertyChanged(nameof(CanDeleteProfile));
                    // Touching DeleteProfileCommand here creates the command if it did not exist
                    // yet, so the refresh always reaches a live instance.
                    DeleteProfileCommand.NotifyCanExecuteChanged();
                    OnPropertyChanged(nameof(ShowAdvancedToggleButton));
                }
            }
        }
        
        public Boolean ShowAdvancedToggleButton
        {
            get
            {
                // The advanced toggle is hidden only for existing templates; every other report
                // type shows it.
                if (SelectedReportType == ReportType.ExistingReportTemplate)
                    return false;
                return true;
            }
        }

        public Boolean ShowDateRange
        {
            get => _showDateRange;
            set => SetProperty(ref _showDateRange, value);
        }

        public Boolean ShowExcelButton
        {
            get => _showExcelButton;
            set => SetProperty(ref _showExcelButton, value);
        }

        public Boolean ShowExportButton
        {
            get => _showExportButton;
            set => SetProperty(ref _showExportButton, value);
        }

        public Boolean ShowExportButtons
        {
            get => _showExportButtons;
            set => SetProperty(ref _showExportButtons, value);
        }

        public Boolean ShowRecordTypeSelector
        {
            get => _showRecordTypeSelector;
            set => SetProperty(ref _showRecordTypeSelector, value);
        }

        public Boolean ShowMoreOptionsMenu
        {
            get => _showMoreOptionsMenu;
            set
            {
                if (SetProperty(ref _showMoreOptionsMenu, value))
                {
                    OnPropertyChanged(nameof(ShowPreviewButton));
                }
            }
        }

        public Boolean ShowPdfButton
        {
            get => _showPdfButton;
            set => SetProperty(ref _showPdfButton, value);
        }

        public Boolean ShowPreviewButton => ShowMoreOptionsMenu && Message?.ExportLocation == null;

        public Boolean ShowReportTypeSelector
        {
            get => _showReportTypeSelector;
            set => SetProperty(ref _showReportTypeSelector, value);
        }

        public Boolean ShowShapeButton
        {
            get => _showShapeButton;
            set => SetProperty(ref _showShapeButton, value);
        }

        public SpatialReferenceConfigurationViewModel? SpatialReferenceConfiguration
        {
            get => _spatialReferenceConfiguration;
            private set => SetProperty(ref _spatialReferenceConfiguration, value);
        }

        public ISpatialReferenceServices SpatialReferenceServices => _storageProxy.SpatialReferenceServices;

        public DateTime? StartDate
        {
            get => _startDate;
            set => SetProperty(ref _startDate, value);
        }

        public DateTime? EndDate
        {
            get => _endDate;
            set => SetProperty(ref _endDate, value);
        }

        // Map user selected DateTime to the appropriate value
        // DateTime start has Hour 00 minute 0 second 0
        // The query is based on >= DateTime start
        public DateTimeOffset? StartDateOffset
        {
            get
            {
                if (StartDate == null)
                {
                    return null;
                }
                // If StartDate has no time portion, force it to use 00:00:00.0 in the user's time zone offset
                //  so inclusive start day is properly handled
                if (StartDate.Value.Hour == 0)
                {
                    return new DateTime(StartDate.Value.Date.Ticks, DateTimeKind.Local);
                }
                return StartDate;
            }
        }

        // Map user selected DateTime to the appropriate value :
        // When user selects a date, DateTime end will not have Hour minute second
        // Step 1: When user selects a date with no time : To include the complete day, set the time to 23:59:59
        // Step 2. When user selects a date & time, the user wants to see everything up to that time stamp.
        // The query is based on <= DateTime end
        public DateTimeOffset? EndDateOffset
        {
            get
            {
                if (EndDate == null)
                {
                    return null;
                }
                DateTime? userDate = EndDate;
                // Force DateTime to have local kind
                if (userDate.Value.Hour == 0)
                {
                    userDate = DateTime.SpecifyKind(userDate.Value.Date, DateTimeKind.Local);
                }
                if (userDate.Value.Hour == 0)
                {
                    // The day is then widened to 23:59:59 local, so a date-only end includes
                    // records up to that second; an end such as 17:15 stays as picked.
                    userDate = userDate.Value.Add(new TimeSpan(23, 59, 59));
                }

                return userDate;
            }
        }

        public ReportTemplate Template
        {
            get => _template;
            set => SetProperty(ref _template, value);
        }

        public RelayCommand ToggleMoreOptionsCommand
        {
            // Despite the backing field's name, this command runs ToggleReportDesigner.
            get { return _toggleReportDesignerCommand ??= new RelayCommand(ToggleReportDesigner); }
        }

        public RelayCommand ToggleSelectAllCommand
        {
            get { return _toggleSelectAllCommand ??= new RelayCommand(ToggleSelectAll); }
        }

        protected internal Boolean HasColumnCustomizations { get; set; }
        public IProjectStorage Storage { get; }
        public Boolean SkipReload { get; set; }

        /// <summary>
        /// Called by the search view model when a record is chosen; it returns true once the dialog
        /// is hidden, whether or not the record was added.
        /// </summary>
        public async Task<Boolean> OnSearchResultSelected(RecordViewModel result)
        {
            // Since the single selection mode is disabled when using this dialog,
            // we need to check for duplicates ourselves and exclude them.
            ReportItems ??= [result];

            // Records are matched by RecordId, so choosing a record already in the list adds
            // nothing but still closes the dialog and clears the pending replacement.
            if (ReportItems.All(r => r.RecordId != result.RecordId))
            {
                // Replace the command that was bound to the add dialog
                result.Command = new RelayCommand<RecordViewModel>(OnReportItemClick, CanModifyReportItems);

                // The new item is added before the old one is removed, so a replacement never
                // leaves the list empty in between.
                ReportItems.Add(result);
                
                if (_replaceItem != null)
                {
                    ReportItems.Remove(_replaceItem);
                }

                // Clearing both the explicit header and the path's report name lets Header fall
                // back to the template or record name.
                Header = null;
                if (Path != null)
                {
                    Path.ReportName = null;
                }

                InvalidateReportHeader();
            }

            _replaceItem = null;
            await _reportItemsDialog!.Hide().ConfigureAwait(false);
            // Set on every call, so the flag also reflects a list created by the null case above.
            HasReportItems = ReportItems?.Count > 0;

            return true;
        }

        public Boolean CanGenerateReport()
        {
            return true;
        }

        public Boolean CanSetupPdfReport()
        {
            // Returns false only while the PDF setup step is current; any other step, including
            // none, allows setup.
            if (CurrentWizardStep is SetupPdfReportStep)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Walks the record type tree depth-first and appends each type with at least one selected
        /// field, parent before children. A type with no selected fields is skipped but its
        /// children are still visited: A (none selected) with child B (selected) that has child C
        /// (selected) yields [B, C].
        /// </summary>
        protected internal static void GatherSelectedRecordTypes(ReportRecordTypeFieldsViewModel item,
            ref List<ReportRecordTypeFieldsViewModel> allIncludedRecordTypes)
        {
            // A null Fields list counts as nothing selected, because the null-conditional result
            // is compared to true.
            if (item.Fields?.Any(f => f.IsSelected) == true)
            {
                allIncludedRecordTypes.Add(item);
            }

            if (item.RelatedRecordTypes != null)
            {
                foreach (var relatedRecordType in item.RelatedRecordTypes)
                {
                    GatherSelectedRecordTypes(relatedRecordType, ref allIncludedRecordTypes);
                }
            }
        }

        /// <summary>
        /// Forwards the exporter's progress events to the progress message; the handler stays
        /// attached for the exporter's lifetime.
        /// </summary>
        private static void MonitorExport(ProgressMessage progressMessage, DataExporter exporter)
        {
            exporter.ProgressChanged += (_, args) =>
            {
                // A null status keeps the last status text instead of blanking it.
                if (args.Status != null)
                {
                    progressMessage.Status = args.Status;
                }

                // Progress is updated only when the total is known and positive, which avoids
                // dividing by zero; the double cast gives a fraction, so 25 of 100 units becomes
                // 0.25.
                if (args.TotalWork > 0)
                {
                    progressMessage.UpdateProgress(Progress.FromRatio((double)args.CurrentWork / args.TotalWork));
                }
            };
        }

        public Task ExportGeoPackage()
        {
            // Sets the format directly rather than through SelectedFormat, so the last-used format
            // is not saved, the spatial default is not reapplied and ShowSpatialOptions is not
            // raised.
            ExportFormat = FileFormats.Geopackage;
            return Export();
        }

        public Task ExportFileGeodatabase()
        {
            // Same shortcut as ExportGeoPackage, for the file geodatabase format, with the same
            // bypass of the SelectedFormat setter.
            ExportFormat = FileFormats.FileGeoDatabase;
            return Export();
        }
    }
}
