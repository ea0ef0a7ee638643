/*
 * Lets the user pick one record type by walking down a tree of groups and children, then hides its
 * screen message with the choice. OnAppeared reads the message's flags and start list, and
 * UpdateSelectableForms turns record types into bound items. Tapping an item goes through
 * OnSelected to GoNext, which pushes onto _selectionStack; GetChildMostRecordType then either
 * shows the next level or returns a leaf that becomes the result. GoBack pops the stack and
 * rebuilds the level above it. Edit mode sends taps to the editing screens and saves hidden types
 * when it is switched off, and the quick-capture filter narrows the list using a cached
 * eligibility check.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.Input;
using DynamicData.Binding;
using Humanizer;
using DorneBex.Core; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using GARRINIX.Devices;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Auth;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.Services;
using Galsanex.ViewModel.RecordTypeDesign;

namespace Galsanex.ViewModel;

/// <summary>
/// State is kept across calls. Message is the screen message handed to OnAppeared, and it is set
/// back to the captured original whenever the selector is shown again after an editor or wizard.
/// </summary>
public class RecordTypeSelectorViewModel : ScreenViewModel<RecordTypeSelectorMessage>
{
    #region Constructors

    private readonly IAppSettings _appSettings;
    private readonly IImportService _importService;
    private readonly IGeolocationManager _geoLocationManager;
    private readonly IUserAccessService _userAccessService;
    /// <summary>
    /// Holds every record type drilled into through GoNext, with the level being listed on top.
    /// CanGoBack is true while it holds anything. GoBack pops it and expands the new top again.
    /// </summary>
    private readonly Stack<RecordType> _selectionStack = new();
    /// <summary>
    /// Holds the last input given to UpdateSelectableForms, including child lists built by
    /// GetChildMostRecordType. RebuildSelectableFormsAsync replays it when the quick-capture filter
    /// is toggled. It stays null until the first build.
    /// </summary>
    private IReadOnlyCollection<RecordType>? _currentStartForms;
    // The group whose children are listed, offered as a choice of its own while the list shows.
    private RecordType? _selectedBaseRecordType;

    /// <summary>
    /// Four dependencies are null-checked. Storage, app and locations are stored unchecked. The
    /// display mode is seeded from settings, so the layout chosen last time comes back.
    /// </summary>
    public RecordTypeSelectorViewModel(ITemplateStorage storage,
                                       IImportService importService,
                                       IApplication app,
                                       ILocations locations,
                                       IAppSettings appSettings,
                                       IGeolocationManager geoLocationManager,
                                       IUserAccessService userAccessService)

    {
        _userAccessService = userAccessService ?? throw new ArgumentNullException(nameof(userAccessService));
        _importService = importService ?? throw new ArgumentNullException(nameof(importService));
        _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
        _geoLocationManager = geoLocationManager ?? throw new ArgumentNullException(nameof(geoLocationManager));

        Storage = storage;
        Locations = locations;
        App = app;
        DisplayMode = appSettings.RecordTypeSelectorDisplay;

        // Starts empty rather than null, so toggling edit mode before the first build walks an
        // empty list instead of logging an error.
        SelectableForms = new ObservableCollection<RecordTypeItem>();

        // Both subscriptions keep this view model reachable from the settings and geolocation
        // objects until Dispose removes them.
        _geoLocationManager.IsListeningChanged += OnGpsListeningChanged;
        _appSettings.SettingsChanged += OnAppSettingsChanged;
    }

    /// <summary>
    /// Settings can change the map shortcut option that IsQuickCaptureAvailable reads, so both
    /// computed properties raise change notifications again.
    /// </summary>
    private void OnAppSettingsChanged(object? sender, AsyncEventArgs e)
    {
        OnPropertyChanged(nameof(IsQuickCaptureAvailable));
        OnPropertyChanged(nameof(ShowFooter));
    }

    #endregion Constructors

    /// <summary>
    /// Reads false while no message has been received yet.
    /// </summary>
    public bool AllowBaseFormSelection => Message?.AllowGenericFormSelection ?? false;

    private bool _allowImporting;

    public bool AllowImporting
    {
        get => _allowImporting;
        private set => SetProperty(ref _allowImporting, value);
    }

    private bool _allowQuickCapture;

    public bool AllowQuickCapture
    {
        get => _allowQuickCapture;
        // IsQuickCaptureAvailable and ShowFooter have no backing fields, so they are raised here
        // whenever this flag really changes.
        internal set
        {
            if (SetProperty(ref _allowQuickCapture, value))
            {
                OnPropertyChanged(nameof(IsQuickCaptureAvailable));
                OnPropertyChanged(nameof(ShowFooter));
            }
        }
    }

    private bool _allowTemplateEditing;

    /// <summary>
    /// OnAppeared can only turn this on. A later message without the flag leaves an earlier true
    /// value in place.
    /// </summary>
    public bool AllowTemplateEditing
    {
        get => _allowTemplateEditing;
        set
        {
            if (SetProperty(ref _allowTemplateEditing, value))
            {
                OnPropertyChanged(nameof(ShowFooter));
            }
        }
    }

    private bool _allowTogglingTemplateEditing = true;

    public bool AllowTogglingTemplateEditing
    {
        get => _allowTogglingTemplateEditing;
        private set => SetProperty(ref _allowTogglingTemplateEditing, value);
    }

    public IApplication App { get; }

    private AsyncRelayCommand? _backCommand;

    public AsyncRelayCommand BackCommand
    {
        get
        {
            // The command is created once with CanGoBack as its predicate. GoNext and the
            // ShowBackButton setter call InvalidateCanExecute, because the predicate reads state
            // that raises no command events.
            return _backCommand ?? (_backCommand = new AsyncRelayCommand(OnBackClick, CanGoBack));
        }
    }

    private AsyncRelayCommand? _closeCommand;

    public AsyncRelayCommand CloseCommand
    {
        get
        {
            return _closeCommand ?? (_closeCommand = new AsyncRelayCommand(Close));
        }
    }

    private RecordTypeSelectorDisplay _displayMode;

    /// <summary>
    /// The setter writes the value back to settings only when it changes, so the next construction
    /// picks the layout up in its constructor.
    /// </summary>
    public RecordTypeSelectorDisplay DisplayMode
    {
        get => _displayMode;
        set
        {
            if (SetProperty(ref _displayMode, value))
            {
                _appSettings.RecordTypeSelectorDisplay = value;
            }
        }
    }

    private string _formTypeName = "Form";

    public string RecordTypeName
    {
        get => _formTypeName;
        set => SetProperty(ref _formTypeName, value);
    }

    private string? _header;

    /// <summary>
    /// An explicit header wins. When the header is null, the text depends on edit mode, which is
    /// why IsTemplateEditEnabled raises a change for Header.
    /// </summary>
    public string? Header
    {
        get
        {
            return _header ?? (IsTemplateEditEnabled ? StringResources.RecordTypeSelector_EditRecordType : StringResources.RecordTypeSelector_SelectRecordType);
        }
        set => SetProperty(ref _header, value);
    }

    private AsyncRelayCommand? _importCommand;

    public AsyncRelayCommand ImportCommand
    {
        get
        {
            return _importCommand ?? (_importCommand = new AsyncRelayCommand(Import));
        }
    }

    private bool _isTemplateEditEnabled;

    /// <summary>
    /// On a real change, every item gets the new edit flag and a new required access, since edit
    /// mode makes every item free. A group entry that base selection does not allow is removed. If
    /// edit mode is turned on while a base group exists without its entry, the entry is inserted at
    /// the top. Example: group Trees lists Oak and Pine with base selection off. Enabling edit adds
    /// a Trees group entry first, and disabling edit removes it again.
    /// </summary>
    public bool IsTemplateEditEnabled
    {
        get => _isTemplateEditEnabled;
        set
        {
            if (SetProperty(ref _isTemplateEditEnabled, value))
            {
                // SelectableForms has a public setter and is nullable, so a null list is logged
                // instead of walked.
                if (SelectableForms == null)
                {
                    Logger.LogError("No recordTypes available to edit");
                }
                else
                {
                    RecordTypeItem? groupItem = null;
                    foreach (var f in SelectableForms)
                    {
                        f.IsFormEditEnabled = IsTemplateEditEnabled;

                        if (f.IsGroupSelectionItem)
                        {
                            groupItem = f;
                        }

                        f.RequiredAccess = DetermineRequiredAccess(f);
                    }

                    if (groupItem != null)
                    {
                        if (!AllowBaseFormSelection)
                        {
                            SelectableForms.Remove(groupItem);
                        }
                    }
                    else if (IsTemplateEditEnabled && _selectedBaseRecordType != null)
                    {
                        var item = CreateFormSelectionItem(_selectedBaseRecordType);
                        SelectableForms.Insert(0, item);
                    }
                }

                OnPropertyChanged(nameof(Header));
                OnPropertyChanged(nameof(IsQuickCaptureAvailable));
                OnPropertyChanged(nameof(ShowFooter));
            }
        }
    }

    public bool IsQuickCaptureAvailable
    {
        get
        {
            // All four conditions must hold. Missing map customization options count as shortcuts
            // being shown.
            return AllowQuickCapture
                && _geoLocationManager.IsListening
                && !IsTemplateEditEnabled
                && (_appSettings.MapCustomizationOptions?.ShowShortcuts ?? true);
        }
    }

    private bool _isQuickCaptureFilterActive;

    public bool IsQuickCaptureFilterActive
    {
        get => _isQuickCaptureFilterActive;
        private set => SetProperty(ref _isQuickCaptureFilterActive, value);
    }

    public string QuickCaptureFilterMessage
    {
        get => StringResources.RecordTypeSelector_FastMapFilterMessage;
    }

    private AsyncRelayCommand? _toggleQuickCaptureFilterCommand;

    public AsyncRelayCommand ToggleQuickCaptureFilterCommand
    {
        get => _toggleQuickCaptureFilterCommand ?? (_toggleQuickCaptureFilterCommand = new AsyncRelayCommand(ToggleQuickCaptureFilterAsync));
    }

    /// <summary>
    /// Only the flag flips before the current level is rebuilt. The selection stack and the parent
    /// are left alone.
    /// </summary>
    private async Task ToggleQuickCaptureFilterAsync()
    {
        IsQuickCaptureFilterActive = !IsQuickCaptureFilterActive;
        await RebuildSelectableFormsAsync();
    }

    public bool ShowFooter
    {
        get
        {
            // FastMap exposes the filter toggle even when template editing is not available.
            return AllowTemplateEditing || IsQuickCaptureAvailable;
        }
    }

    public ILocations Locations { get; }

    private AsyncRelayCommand? _newRecordTypeCommand;

    public AsyncRelayCommand NewRecordTypeCommand
    {
        get
        {
            return _newRecordTypeCommand ?? (_newRecordTypeCommand = new AsyncRelayCommand(OnNewRecordTypeClick));
        }
    }

    private string? _newRecordTypeLabel;

    public string NewRecordTypeLabel
    {
        get
        {
            return _newRecordTypeLabel ?? StringResources.NewRecordType;
        }
        set => SetProperty(ref _newRecordTypeLabel, value);
    }

    private RecordType? _parentRecordType;

    /// <summary>
    /// A non-null parent resets the new-type label to its default. Unless the message supplied its
    /// own header, it also builds a "select type of" header from the parent's name. A null parent
    /// clears both, so their getters fall back to defaults. Message is read without a null check,
    /// so this must not run with a non-null value before a message exists.
    /// </summary>
    public RecordType? ParentRecordType
    {
        get => _parentRecordType;
        set
        {
            if (SetProperty(ref _parentRecordType, value))
            {
                if (value != null)
                {
                    NewRecordTypeLabel = StringResources.NewRecordType;

                    if (Message.Header == null)
                    {
                        Header = string.Format(StringResources.RecordTypeSelector_SelectTypeOf, value.Name);
                    }
                }
                else
                {
                    NewRecordTypeLabel = null;
                    Header = null;
                }
            }
        }
    }

    private ObservableCollection<RecordTypeItem>? _selectableForms;

    public ObservableCollection<RecordTypeItem>? SelectableForms
    {
        get => _selectableForms;
        set => SetProperty(ref _selectableForms, value);
    }

    private bool _showBackButton;

    public bool ShowBackButton
    {
        get => _showBackButton;
        set
        {
            // The back command is invalidated even when the value did not change. The
            // null-conditional covers a command that has not been created yet.
            SetProperty(ref _showBackButton, value);
            _backCommand?.InvalidateCanExecute();
        }
    }

    public ITemplateStorage Storage { get; }

    private string? _subHeader;

    public string? SubHeader
    {
        get => _subHeader;
        set => SetProperty(ref _subHeader, value);
    }

    private RelayCommand<RecordTypeSelectorDisplay>? _toggleDisplayModeCommand;

    public RelayCommand<RecordTypeSelectorDisplay> ToggleDisplayModeCommand
    {
        get
        {
            return _toggleDisplayModeCommand ?? (_toggleDisplayModeCommand = new RelayCommand<RecordTypeSelectorDisplay>(d => DisplayMode = d));
        }
    }

    private RelayCommand? _toggleFormEditCommand;

    public RelayCommand ToggleFormEditCommand
    {
        get
        {
            return _toggleFormEditCommand ?? (_toggleFormEditCommand = new RelayCommand(ToggleFormEdit));
        }
    }

    private AsyncRelayCommand? _templateEditorCommand;

    public AsyncRelayCommand ViewTemplateEditorCommand
    {
        get
        {
            return _templateEditorCommand ?? (_templateEditorCommand = new AsyncRelayCommand(ShowTemplateEditor));
        }
    }

    // Use this to track eligibility for quickCaptureSelector and record types
    private readonly Dictionary<string, bool> _quickCaptureEligibilityCache = new();

    /// <summary>
    /// Uses the same rule as the back command: there is a level to pop, or the back button is
    /// shown.
    /// </summary>
    public override bool CanNavigateBack()
    {
        return CanGoBack();
    }

    /// <summary>
    /// Order matters here. A header built from TypeName is replaced by an explicit header. The
    /// flags are applied before the list is built, because building reads them. A forced edit mode
    /// is applied after building, so its setter walks the finished list.
    /// </summary>
    public override async Task OnAppeared(RecordTypeSelectorMessage message)
    {
        await base.OnAppeared(message);

        var startForms = message.StartForms;

        if (message.TypeName != null)
        {
            RecordTypeName = message.TypeName;
            Header = string.Format(StringResources.RecordTypeSelector_SelectType, RecordTypeName);
        }

        if (message.Header != null)
        {
            Header = message.Header;
        }

        if (message.SubHeader != null)
        {
            SubHeader = message.SubHeader;
        }

        if (message.AllowTemplateEditing)
        {
            AllowTemplateEditing = true;
        }

        if (message.AllowImporting)
        {
            AllowImporting = true;
        }

        AllowQuickCapture = message.AllowQuickCapture;

        // A missing or empty start list falls back to the types related to the origin, or to the
        // root types when there is no origin.
        if (startForms == null || startForms.Count == 0)
        {
            Logger.LogWarning("No starting recordTypes specified");
            startForms = await GetDefaultStartRecordTypes(message);
        }

        // This is a return from an editor while drilled in with edit mode on. The current level is
        // kept and each item is reloaded, so the user lands on the same level instead of the start
        // list.
        if (IsTemplateEditEnabled && SelectableForms?.Count > 0 && _selectionStack.Count > 0)
        {
            Logger.LogDebug("Re-showing recordType selector in edit mode");

            foreach (var item in SelectableForms)
            {
                // Fixes RT edit of record types not recognized by this form.
                await item.LoadAsync(Storage, refreshKey: false).ConfigureAwait(false);
            }
        }
        else
        {
            // Every other appearance starts over: the stack is cleared and the start list is
            // rebuilt.
            _selectionStack.Clear();

            await UpdateSelectableForms(startForms).ConfigureAwait(false);
        }

        if (message.IsTemplateEditModeRequested)
        {
            IsTemplateEditEnabled = true;
            // A requested edit mode is locked on, and the toggle is hidden.
            AllowTogglingTemplateEditing = false;
        }

        // Auto-selection needs the one start form to survive the build unchanged as the only item.
        // Example: start [Oak], where Oak has no children, gives a list of [Oak]. OnSelected then
        // pushes Oak, GetChildMostRecordType returns Oak, and the message hides with Oak selected.
        // If Oak had two children, the list would hold those children instead and nothing would be
        // auto-selected.
        if (startForms?.Count == 1
         && SelectableForms?.Count == 1
         && startForms.First() == SelectableForms[0].Key
         && !AllowTemplateEditing
         && !message.IsHideRequested)
        {
            Logger.LogDebug("Only 1 recordType to select. Auto-selecting: {f}", SelectableForms[0].Key.Name);
            await OnSelected(SelectableForms[0]).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Every back navigation is marked as handled here and turned into GoBack, so this screen moves
    /// one level up instead of the platform leaving it.
    /// </summary>
    public override Task OnNavigateBack(BackNavigationArgs args)
    {
        args.Handled = true;
        return GoBack();
    }

    #region Private Methods

    /// <summary>
    /// The stack counts first. With an empty stack, back is offered only when a flat view such as
    /// the subsections list has set the back button.
    /// </summary>
    private bool CanGoBack()
    {
        if (_selectionStack.Count > 0)
        {
            return true;
        }

        return ShowBackButton;
    }

    private async Task Close()
    {
        await Message.TryHide().ConfigureAwait(false);
    }

    /// <summary>
    /// Each item calls OnSelected when tapped. Required access is worked out last, after the hidden
    /// and group-entry flags are set.
    /// </summary>
    private RecordTypeItem CreateFormSelectionItem(RecordType f)
    {
        RecordTypeItem item = new(OnSelected, f, f.GetIcon())
        {
            Color = f.Color,
            Description = f.Description,
            IsFormEditEnabled = IsTemplateEditEnabled,
        };

        // Types can only be hidden when the list is relative to an origin type. They start hidden
        // when the origin's metadata lists their id. A list still being built when the screen is
        // hidden finds the message cleared.
        if (Message?.OriginRecordType is { } origin)
        {
            item.CanBeHidden = true;

            var hidden = origin.MetaData?.HiddenTypes;
             // A hidden type is also made invisible, so it disappears outside edit mode but stays
             // marked for saving in ToggleFormEdit.
             if (hidden?.Length > 0 && hidden.Contains(f.Id))
            {
                Logger.LogDebug("{childRecordType} is a hidden relationship on {originRecordType}", f.Name, origin.Name);
                item.IsHidden = true;
                item.IsVisible = false;
            }
        }

        // The base group becomes a labelled group entry only when base selection or edit mode is
        // on. Otherwise it keeps the plain look set above.
        if (_selectedBaseRecordType == f)
        {
            if (AllowBaseFormSelection || IsTemplateEditEnabled)
            {
                item.Description = StringResources.RecordType_GroupLabel;
                item.Text = string.Format(StringResources.RecordType_AnyFormat, f.Name.Singularize());
                item.IsGroupSelectionItem = true;
            }
        }

        item.RequiredAccess = DetermineRequiredAccess(item);

        return item;
    }

    /// <summary>
    /// Returns a record type only when the descent ends at one with no children left to choose
    /// from. Returns null after it has published a list for the user to choose from, and callers
    /// treat null as "wait for another tap". Example: group A whose only child is group B, which
    /// has children C and D, with base selection off. It recurses into B, sets B as the base, lists
    /// C and D, and returns null, while the stack still holds only A.
    /// </summary>
    private async Task<RecordType?> GetChildMostRecordType(RecordType recordType)
    {
        var childRecordTypes = await Storage.GetChildRecordTypes(recordType, false);
        var childForms = childRecordTypes.ToList();

        // Pruning happens only when the list is relative to an origin type.
        if (Message.OriginRecordType != null)
        {
            await PruneRecordTypesWithoutOriginRelationship(recordType, childForms);
        }

        // Subsections are dropped unless the message asks for them.
        if (!Message.IncludeSubsectionForms)
        {
            childForms = childForms.Where(f => !f.IsSubsection).ToList();
        }

        if (childForms.Count > 0)
        {
            if (childForms.Count == 1)
            {
                // A single child is not skipped when the group itself may be chosen or edited. The
                // group goes first and the child follows, so the user sees both.
                if (AllowBaseFormSelection || IsTemplateEditEnabled)
                {
                    _selectedBaseRecordType = recordType;
                    childForms.Insert(0, recordType);
                }
                else
                {
                    // We only have 1 child. Is it a group or recordType?
                    return await GetChildMostRecordType(childForms.First());
                }
            }
            else
            {
                // With several children the group is always recorded as the base. It is listed as
                // an entry only when base selection or edit mode allows it.
                _selectedBaseRecordType = recordType;

                if (AllowBaseFormSelection || IsTemplateEditEnabled)
                {
                    childForms.Insert(0, recordType);
                }
            }

            await UpdateSelectableForms(childForms).ConfigureAwait(false);
        }
        else
        {
            return recordType;
        }

        return null;
    }

    /// <summary>
    /// Keeps children that relate to the origin directly, and drops the rest unless one of their
    /// own children relates to it. This checks one level down only. Example: origin Site with
    /// children Tree (related), Note (unrelated, no children) and Animals (unrelated, child Bird
    /// related to Site) keeps Tree and Animals and drops Note.
    /// </summary>
    private async Task PruneRecordTypesWithoutOriginRelationship(RecordType recordType, List<RecordType> childForms)
    {
        var relatedChildRecordTypes = await Storage.GetChildRecordTypesWithRelationship(recordType, Message.OriginRecordType!);

        var relatedChildForms = relatedChildRecordTypes.ToHashSet();
        var candidateRecordTypes = childForms.Where(form => !relatedChildForms.Contains(form)).ToList();
        foreach (var form in candidateRecordTypes)
        {
            var formChildRecordTypes = await Storage.GetChildRecordTypes(form, false);
            var hasChildren = formChildRecordTypes is { Count: > 0 };
            if (!hasChildren)
            {
                // Removing from the list passed in changes the caller's list in place. That is
                // safe here because the loop walks the separate candidate copy.
                childForms.Remove(form);
            }
            else
            {
                var formRelatedChildRecordTypesWithRelationship  = await Storage.GetChildRecordTypesWithRelationship(form, Message.OriginRecordType!);
                var hasMatchingChildren = formRelatedChildRecordTypesWithRelationship.Count > 0;
                if (!hasMatchingChildren)
                {
                    childForms.Remove(form);
                }
            }
        }
    }

    /// <returns>
    /// recordTypes that have a group parent, root recordTypes that does not have a group parent, or recordTypes that
    /// have no children (regardless of a group parent)
    /// </returns>
    private async Task<IReadOnlyCollection<RecordType>>  GetDefaultStartRecordTypes(RecordTypeSelectorMessage message)
    {
        IReadOnlyCollection<RecordType> recordTypes;

        if (message.OriginRecordType != null)
        {
            recordTypes = await Storage.GetRelatedRecordTypes(message.OriginRecordType);
        }
        else
        {
            var data = await Storage.GetRootRecordTypes();
            recordTypes = data.ToArray();
        }

        return recordTypes;
    }

    /// <summary>
    /// The parent is cleared first, so the header and label fall back. Then the level just left is
    /// popped and the base group is forgotten, before the level above is expanded again by
    /// GetChildMostRecordType, which sets a new base. Example: stack [A, B] while B's children
    /// show. Popping B leaves A on top, and A's children are listed again.
    /// </summary>
    private async Task GoBack()
    {
        ParentRecordType = null;

        if (_selectionStack.Count > 0)
        {
            _selectionStack.Pop();
        }

        _selectedBaseRecordType = null;

        if (_selectionStack.Count > 0)
        {
            await GetChildMostRecordType(_selectionStack.Peek());
        }
        else
        {
            // Completely reset because we're going to allow sub section forms again.
            var recordTypes = Message.StartForms ?? (Message.StartForms = await GetDefaultStartRecordTypes(Message));
            await UpdateSelectableForms(Message.StartForms);
            ShowBackButton = false;
        }
    }

    /// <summary>
    /// The level is pushed and back is enabled before the children are queried, so a failed query
    /// still leaves a level that Back can pop.
    /// </summary>
    private async Task GoNext(RecordType finalRecordType)
    {
        _selectionStack.Push(finalRecordType);
        BackCommand.InvalidateCanExecute();
        ShowBackButton = true;

        try
        {
            finalRecordType = await GetChildMostRecordType(finalRecordType);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, ex.Message);
            // A failed query shows an error toast and leaves the current list as it was.
            await ToastNotification.ShowError(string.Format(StringResources.RecordTypeSelector_QueryFailed, ex.Message));
            return;
        }

        if (finalRecordType == null)
        {
            Logger.LogDebug("RecordType decision still needs to be made");
            return;
        }

        // A leaf result closes the selector. The filter flag tells the receiver whether the choice
        // was made while the quick-capture filter was on.
        await Message.TryHide(m =>
        {
            m.Selected = finalRecordType;
            m.QuickCaptureSelected = IsQuickCaptureFilterActive;
        });
    }

    private async Task Import()
    {
        // The import flow is scoped to the current parent and the message's origin. The selector
        // hides before the import screen shows, and the click is tracked whether or not a message
        // came back.
        var importMessage = await _importService.FlowSelector.GetImportMessage(parent: ParentRecordType, origin: Message?.Origin).ConfigureAwait(false);
        if (importMessage != null)
        {
            await Message.TryHide().ConfigureAwait(false);
            await importMessage.Show().ConfigureAwait(false);
        }

        App.TrackEvent("Import Click");
    }

    /// <summary>
    /// Runs after the creation wizard closes and refreshes the list so the new entry can appear.
    /// Nothing happens unless a record type was produced, and ResultGroup is looked at only in that
    /// case.
    /// </summary>
    private async Task InsertNewSelectableRecordType(RecordTypeSelectorMessage originalScreen, RecordTypeCreationWizardMessage msg)
    {
        if (msg.ResultRecordType != null)
        {
            Message = originalScreen;

            // While drilled in, the current level is rebuilt by going back and then forward to the
            // same record type. Example: stack [A] pops to the start list, then pushes A again and
            // lists A's children, new one included.
            if (_selectionStack?.Count > 0)
            {
                var selectedRecordType = _selectionStack.Peek();
                await GoBack();
                await GoNext(selectedRecordType);
            }
            else
            {
                if (originalScreen.StartForms == null)
                {
                    // With no start list stored, the selection is cleared. The Show that follows
                    // re-enters OnAppeared, which finds no start forms and loads the defaults.
                    ResetSelection();
                }
                else
                {
                    if (msg.ResultGroup != null)
                    {
                        // The distinct group parents of the current start list decide the case.
                        // One null parent means roots were listed, so roots are reloaded. One real
                        // parent means a single group was listed, so its children are reloaded
                        // without changing the stored start list.
                        var startFormGroupIds = originalScreen.StartForms.Select(f => f.GroupParentId).Distinct().ToArray();
                        if (startFormGroupIds.Length == 1)
                        {
                            if (startFormGroupIds[0] == null)
                            {
                                // We were displaying root objects only. Refresh and it'll appear. We're done here.
                                var rootRecordTypes = await Storage.GetRootRecordTypes();
                                originalScreen.StartForms = rootRecordTypes.ToArray();
                                await UpdateSelectableForms(originalScreen.StartForms);
                                return;
                            }

                            // We're displaying all objects from a single group. Refresh.
                            var data = await Storage.GetChildRecordTypes(startFormGroupIds[0]!);
                            await UpdateSelectableForms(data);
                        }
                        else if (startFormGroupIds.Length == 2
                              && startFormGroupIds[0] == null
                              && startFormGroupIds[1] == msg.ResultGroup.Id)
                        {
                            // The new thing doesn't belong/shouldn't be visible here. We were showing root items only.
                            // Set Start forms to root items and reveal
                            var data = await Storage.GetRootRecordTypes();
                            originalScreen.StartForms = data.ToArray<RecordType>();
                            await UpdateSelectableForms(originalScreen.StartForms);
                            return;
                        }
                        else
                        {
                            // We're showing a group and we're adding another group. Insert the group into starting forms and refresh
                            await UpdateSelectableForms(originalScreen.StartForms.Concat(Enumerable.Repeat(msg.ResultGroup, 1)));
                        }

                        return;
                    }

                    // We're adding a recordType. Was it added to our current group?
                    if (msg.ResultRecordType.GroupParentId != null)
                    {
                        Logger.LogDebug("{f} was added to group {p}", msg.ResultRecordType.Name, msg.ResultRecordType.GroupParentId);
                        return;
                    }

                    // Was added to root. Show it because it should appear with the other root types.
                    var recordTypes = originalScreen.StartForms.Concat(Enumerable.Repeat(msg.ResultRecordType!, 1)).ToArray();
                    originalScreen.StartForms = recordTypes;
                    await UpdateSelectableForms(recordTypes);
                }
            }
        }
    }

    private Task OnBackClick() => GoBack();

    private Task OnEditRecordTypeClick(RecordTypeItem clicked) => ShowEditFormScreen(clicked);

    /// <summary>
    /// Creation is checked against the current user's permission only when data storage exists. A
    /// non-null result means the user was refused and already notified.
    /// </summary>
    private async Task OnNewRecordTypeClick()
    {
        var storage = this.Storage.GetDataStorage();

        if (storage != null)
        {
            var result = await PermissionsAccessNotification.CheckPermissionsAndNotifyIfNecessary(storage.CurrentUser,
                Permissions.ManageRecordTypes,
                StringResources.Permission_NoAccessCreateRecordTypes,
                NotificationType.Toast);

            if (result != null)
            {
                return;
            }
        }

        await ShowRecordTypeCreatorView();
    }

    /// <summary>
    /// In edit mode, tapping an item without a positive visible child count opens its editor, while
    /// items that show children still drill down. Otherwise the access gate runs first. A second
    /// tap on the selected item, or a tap on the base group entry, confirms it directly. Example:
    /// tapping the group entry for B hides the message with B selected.
    /// </summary>
    private async Task OnSelected(MenuItem<RecordType> obj)
    {
        if (obj is RecordTypeItem f &&
            f.IsFormEditEnabled &&
            !(f.ShowChildrenCount && f.ChildrenCount > 0))
        {
            await OnEditRecordTypeClick(f).ConfigureAwait(false);
            return;
        }

        if (await IsRefused(_userAccessService, obj.RequiredAccess, obj.Text).ConfigureAwait(false))
        {
            return;
        }

        var recordType = obj.Key;

        if (obj.IsSelected || _selectedBaseRecordType == obj.Key)
        {
            Message.Selected = recordType;
            Message.QuickCaptureSelected = IsQuickCaptureFilterActive;
            await Message.Hide().ConfigureAwait(false);
        }
        else
        {
            // Only one item stays marked as selected, so a second tap on it can be recognised as a
            // confirmation.
            foreach (var item in SelectableForms!)
            {
                if (item != obj)
                {
                    item.IsSelected = false;
                }
            }

            obj.IsSelected = true;
            await GoNext(recordType).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The subsections replace the list without anything being pushed on the stack. Back then
    /// relies on the button flag, and GoBack returns to the start list and clears it.
    /// </summary>
    private async Task OnSubsectionGroupSelected(IEnumerable<RecordType> subsections)
    {
        await UpdateSelectableForms(subsections).ConfigureAwait(false);
        ShowBackButton = true;
    }

    /// <summary>
    /// Clearing StartForms makes the next OnAppeared fall back to the default start list.
    /// </summary>
    private void ResetSelection()
    {
        if (Message != null)
        {
            Message.StartForms = null;
        }

        ParentRecordType = null;
        _selectionStack?.Clear();
        _selectedBaseRecordType = null;
        SelectableForms!.Clear();
    }

    /// <summary>
    /// The selector hides, and the storage's update event records whether the clicked type changed
    /// while the editor is open. The handler is attached after the hide and before the editor
    /// shows, and it is removed once the editor closes.
    /// </summary>
    private async Task ShowEditFormScreen(RecordTypeItem clicked)
    {
        IDataStorage? storage = Storage.GetDataStorage();
        if (storage != null)
        {
            var result = await PermissionsAccessNotification.CheckPermissionsAndNotifyIfNecessary(storage.CurrentUser,
                Permissions.ManageRecordTypes,
                $"Admin privileges are required to edit the {clicked.Text} record type. Contact your project administrator to request access.",
                NotificationType.Toast);

            if (result != null)
            {
                App.TrackEvent("prevent-edit-record-type");
                return;
            }
        }

        var msg = new EditRecordTypeMessage(clicked.Key);
        var originalMessage = Message;
        originalMessage.EditRecordTypeMessage = msg;
        bool resetRequired = false;

        await Message.Hide().ConfigureAwait(false);

        if (storage != null)
        {
            storage.DataUpdated += RecordTypeEdited;
        }
        // When the editor closes, the selector is shown again through its original message. A
        // deleted type is removed from both the visible list and the stored start list, so a
        // rebuild in OnAppeared does not bring it back. Example: deleting Oak from [Oak, Pine]
        // leaves [Pine]. If the deleted item cannot be found, the method returns early and the
        // selector is not shown again.
        msg.AfterHidden(async m =>
        {
            if (storage != null)
            {
                storage.DataUpdated -= RecordTypeEdited;
            }

            originalMessage.EditRecordTypeMessage = null;

            if (m.Deleted == true)
            {
                var deleted = SelectableForms?.FirstOrDefault(f => f.Key == m.RecordType);
                if (deleted == null)
                {
                    Logger.LogWarning("Failed to find selectable recordType {f} to remove. RecordType selector will not be reshown", clicked.Text);
                    return;
                }

                await App.InvokeOnUIAsync(() => SelectableForms!.Remove(deleted));

                if (originalMessage.StartForms != null)
                {
                    originalMessage.StartForms = originalMessage.StartForms.Where(f => f != deleted.Key).ToList();
                }
            }

            Logger.LogInformation("Re-showing record type selector after editing {f}", clicked.Text);
            Message = originalMessage;

            // The clicked item is reloaded with a fresh key only when an update to its record type
            // was seen.
            if (resetRequired)
            {
                Logger.LogInformation("{formName} was updated. RecordType will be refreshed", clicked.Text);
                await clicked.LoadAsync(Storage, true).ConfigureAwait(false);
            }

            await originalMessage.Show().ConfigureAwait(false);
        });

        await msg.Show().ConfigureAwait(false);
        App.TrackEvent("Selector Form Edit");

        // Only the first changed object is compared, by equality, with the clicked item's record
        // type.
        void RecordTypeEdited(object? sender, DataObjectChangedEventArgs e)
        {
            var recordType = e.DataObjects.FirstOrDefault() as RecordType;
            if (recordType is not null && recordType == clicked.Key)
            {
                resetRequired = true;
            }
        }
    }

    private async Task ShowRecordTypeCreatorView()
    {
        // The wizard is given the current parent, the origin and the keys listed now, or the
        // stored start list when there is no list.
        var msg = RecordTypeCreationWizardMessage.New(
            ParentRecordType,
            Message.OriginRecordType,
            SelectableForms?.Select(m => m.Key).ToArray() ?? Message.StartForms?.ToArray());

        Message.NewRecordTypeMsg = msg;
        // The message is captured because Message can be replaced while the wizard is open. The
        // refresh and the reshow both target this original.
        var screenMessage = Message;

        // Don't await this
        msg.Hidden += async (_, args) =>
        {
            Logger.LogDebug("Re-showing record type selector after creating '{recordType}'", msg.ResultRecordType?.Name ?? msg.ResultGroup?.Name ?? "nothing");
            // After the wizard hides, the list is updated before the selector is shown again, so
            // it reappears already refreshed.
            await args.HandleAsync(async () =>
            {
                await InsertNewSelectableRecordType(screenMessage, msg).ConfigureAwait(false);
                await screenMessage.Show().ConfigureAwait(false);
            }).ConfigureAwait(false);
        };

        await Message.Hide().ConfigureAwait(false);
        await msg.Show().ConfigureAwait(false);
    }

    /// <summary>
    /// An initialized project storage needs the manage-record-types permission and opens the
    /// designer from its storage info. Any other storage, including an uninitialized project,
    /// exports the template and passes that instead.
    /// </summary>
    private async Task ShowTemplateEditor()
    {
        var storage = this.Storage.GetDataStorage();
        TemplateDesignerMessage msg;
            
        if (storage is IProjectStorage projectStorage && projectStorage.IsInitialized)
        {
            var result = await PermissionsAccessNotification.CheckPermissionsAndNotifyIfNecessary(projectStorage.CurrentUser,
                Permissions.ManageRecordTypes,
                StringResources.Permission_NoAccessEditProject,
                NotificationType.Toast);

            if (result != null)
            {
                return;
            }
            msg = new TemplateDesignerMessage(null, projectStorage.StorageInfo);
        }
        else
        {
            var template = await Storage.ExportTemplate();
            msg = new TemplateDesignerMessage(template, null);
        }

        await Message.Hide();
        await msg.Show();

        App.TrackEvent("Selector Template Editor");
    }

    /// <summary>
    /// Runs as async void under a synchronous RelayCommand, so the command returns before the
    /// permission check and any save finish. Permission is checked only when turning edit mode on.
    /// </summary>
    private async void ToggleFormEdit()
    {
        var storage = Storage.GetDataStorage();

        if (storage != null && !IsTemplateEditEnabled)
        {
            var result = await PermissionsAccessNotification.CheckPermissionsAndNotifyIfNecessary(storage.CurrentUser,
                Permissions.ManageRecordTypes,
                StringResources.Permission_AdminRequiredEditTemplate,
                NotificationType.Toast);

            if (result != null)
            {
                return;
            }
        }

        IsTemplateEditEnabled = !IsTemplateEditEnabled;

        // persist hidden forms
        if (!IsTemplateEditEnabled && Message.OriginRecordType != null)
        {
            var hiddenTypeIds = SelectableForms!.Where(t => t.IsHidden).Select(f => f.Key.Id).ToArray();
            // Saves whenever types are hidden now or were hidden before, so unhiding everything
            // writes an empty list. Example: previously [x] and now none stores an empty
            // HiddenTypes. The origin and its metadata are copied with "with", and the changed
            // copy is what gets stored.
            if (hiddenTypeIds.Length > 0 || Message.OriginRecordType.MetaData?.HiddenTypes?.Any() == true)
            {
                Logger.LogInformation($"Setting {hiddenTypeIds.Length} hidden relationships on {Message.OriginRecordType.Name}");
                var metadata = Message.OriginRecordType.MetaData != null 
                    ? Message.OriginRecordType.MetaData with { HiddenTypes = hiddenTypeIds }
                    : new RecordTypeMetaData { HiddenTypes = hiddenTypeIds };

                var hiddenRelationshipRecordType = Message.OriginRecordType with { MetaData = metadata };
                await Storage.Update(hiddenRelationshipRecordType);
            }
        }
    }

    /// <summary>
    /// Builds the items for one level. Subsections are set apart, a lone item is collapsed through
    /// GetChildMostRecordType, a shared group becomes the parent, the items are sorted, a
    /// subsections group entry is added, the filter is applied, and each item is loaded before the
    /// list is published as a new collection.
    /// </summary>
    private async Task UpdateSelectableForms(IEnumerable<RecordType>? startForms)
    {
        var sf = startForms?.ToList() ?? new List<RecordType>();
        _currentStartForms = sf;

        List<RecordTypeItem> recordTypes = new List<RecordTypeItem>();
        var subsections = new List<RecordType>();

        foreach (var recordType in sf)
        {
            // Subsections pass only when the message includes them or base selection is allowed.
            // The inner check then routes them aside instead of adding them straight away.
            if (recordType.IsSubsection == false
             || Message.IncludeSubsectionForms
             || AllowBaseFormSelection)
            {
                if (recordType.IsSubsection)
                {
                    subsections.Add(recordType);
                    continue;
                }

                var item = CreateFormSelectionItem(recordType);
                recordTypes.Add(item);
            }

            // else we're skipping it because we have a current subsection, or starting forms were a single subsection
        }

        // Subsections appear one by one only when there is exactly one or nothing else is listed.
        // Example: [A, s1] shows both, [s1, s2] shows both, and [A, s1, s2] shows A plus a group
        // entry.
        if (subsections.Count == 1 || recordTypes.Count == 0)
        {
            recordTypes.AddRange(subsections.Select(CreateFormSelectionItem));
        }

        // A lone item is resolved at once. A different returned type replaces it, the leaf at the
        // end of a single-child chain. A null result means the nested call already published a
        // child list, so this pass only sets the parent and stops without overwriting it. Example:
        // [A], where A's only child is leaf B and base selection is off, becomes [B].
        if (recordTypes.Count == 1)
        {
            var childMostRecordType = await GetChildMostRecordType(recordTypes.First().Key);
            if (childMostRecordType != null)
            {
                // It has children
                if (recordTypes[0].Key != childMostRecordType)
                {
                    recordTypes = new List<RecordTypeItem> { CreateFormSelectionItem(childMostRecordType) };
                }
                else if (recordTypes[0].Key != childMostRecordType)
                {
                    ParentRecordType = recordTypes[0].Key;
                }
            }
            else
            {
                ParentRecordType = recordTypes.First().Key;
                return;
            }
        }

        // When every item shares the same non-null group, that group is fetched as the parent,
        // which drives the header and the new-type label.
        if (recordTypes.Count > 0 && recordTypes.All(f => f.Key.GroupParentId == recordTypes.First().Key.GroupParentId && f.Key.GroupParentId != null))
        {
            var firstInGroup = recordTypes.First().Key;
            ParentRecordType = await firstInGroup.FetchGroupParent();
        }

        // The base group entry sorts first and items with an empty id sort last. Everything else
        // is ordered by NaturalSort.Compare on the display text.
        recordTypes.Sort((f1, f2) =>
        {
            if (f1.Key == _selectedBaseRecordType && _selectedBaseRecordType != null)
            {
                return -1;
            }

            if (f2.Key == _selectedBaseRecordType && _selectedBaseRecordType != null)
            {
                return 1;
            }

            if (string.IsNullOrEmpty(f1.Key.Id) && !string.IsNullOrEmpty(f2.Key.Id))
            {
                return 1;
            }

            if (string.IsNullOrEmpty(f2.Key.Id) && !string.IsNullOrEmpty(f1.Key.Id))
            {
                return -1;
            }

            return NaturalSort.Compare(f1.Text, f2.Text);
        });

        // The group entry is appended after sorting, so it sits at the end. Its callback lists the
        // subsections instead of going through OnSelected.
        if (subsections.Count > 1 && recordTypes.Select(f => f.Key).Intersect(subsections).Count() != subsections.Count)
        {
            // Not all of our items displayed have subsection parens. Give group selection a key that we can compare to our result key to determine
            // if the user ended up selecting a group
            var subsectionGroupItem = new RecordTypeItem(_ => OnSubsectionGroupSelected(subsections), new RecordType(StringResources.Tabs, 159, "#757575"), AppIcon.LayersTriple)
            {
                IsFormEditEnabled = IsTemplateEditEnabled
            };
            recordTypes.Add(subsectionGroupItem);
        }

        // Filtering happens after building and sorting, so it can only drop entries. The order
        // stays the same.
        if (IsQuickCaptureFilterActive)
        {
            recordTypes = await FilterToQuickCapturableAsync(recordTypes).ConfigureAwait(false);
        }

        foreach (var item in recordTypes)
        {
            // Access is worked out again after loading, because the rule reads ChildrenCount.
            // Under the filter, that count is then replaced by the number of eligible children.
            await item.LoadAsync(Storage).ConfigureAwait(false);
            item.RequiredAccess = DetermineRequiredAccess(item);
            item.ShowQuickCaptureBadge = IsQuickCaptureFilterActive;

            if (IsQuickCaptureFilterActive && item.ShowChildrenCount && item.Key != null)
            {
                item.ChildrenCount = await CountQuickCapturableChildrenAsync(item.Key).ConfigureAwait(false);
            }
        }

        // A new collection is assigned instead of changing the old one, so bindings see a single
        // property change. This replaces any list a nested call published earlier in this pass.
        SelectableForms = new ObservableCollection<RecordTypeItem>(recordTypes);
    }

    #region QuickCapture methods

    /// <summary>
    /// Rebuilds the currently displayed items to match the filter state.
    /// </summary>
    /// <remarks>
    /// This method deliberately does not use <c>GoNext</c> or selection; the filter only changes what is displayed.
    /// </remarks>
    private async Task RebuildSelectableFormsAsync()
    {
        // Before the first build there is nothing to replay, so the toggle only flips the flag.
        if (_currentStartForms == null)
        {
            return;
        }

        await UpdateSelectableForms(_currentStartForms).ConfigureAwait(false);
    }

    /// <summary>
    /// Filters a set of selectable <see cref="RecordTypeItem"/>s to quick-capturable record types.
    /// </summary>
    /// <param name="items">The selectable item list built from current subsection / group context.</param>
    /// <returns>A filtered list containing only quick-capturable record types.</returns>
    private async Task<List<RecordTypeItem>> FilterToQuickCapturableAsync(List<RecordTypeItem> items)
    {
        // Items without a key are dropped. The rest keep their order, and each is checked through
        // the cached eligibility test.
        var filtered = new List<RecordTypeItem>();

        foreach (var item in items)
        {
            if (item.Key == null)
            {
                continue;
            }

            if (await IsAvailableInQuickCaptureModeAsync(item.Key).ConfigureAwait(false))
            {
                filtered.Add(item);
            }
        }

        return filtered;
    }

    /// <summary>
    /// Counts how many child record types are available in quick capture mode.
    /// </summary>
    /// <param name="recordType">The parent record type to query children for.</param>
    /// <returns>The number of quick-capture-ready child record types.</returns>
    private async Task<int> CountQuickCapturableChildrenAsync(RecordType recordType)
    {
        // Only direct children are counted. Each child's own eligibility still considers its
        // descendants through the recursive check.
        var children = await Storage.GetChildRecordTypes(recordType, false).ConfigureAwait(false);
        if (children == null || children.Count == 0)
        {
            return 0;
        }

        var count = 0;
        foreach (var child in children)
        {
            if (await IsAvailableInQuickCaptureModeAsync(child).ConfigureAwait(false))
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Computes whether a record type is eligible for the Fast Map / quick capture pathway.
    /// </summary>
    /// <param name="recordType">The record type to evaluate.</param>
    /// <returns>True if the record type is considered quick-capture ready; otherwise false.</returns>
    private async Task<bool> IsAvailableInQuickCaptureModeAsync(RecordType recordType)
    {
        // A type without an id is never eligible and is not cached.
        if (recordType?.Id == null)
        {
            return false;
        }

        // Example: a group G with children X (not eligible) and Y (eligible) checks X, then Y,
        // stops at Y and caches G as true. The next call for G with the same origin returns from
        // the cache without querying storage.
        var key = $"{recordType.Id}|{Message?.Origin?.Id}";
        if (_quickCaptureEligibilityCache.TryGetValue(key, out var cached))
        {
            return cached;
        }

        bool eligible;

        // A record type without children is decided by the extension; a group is eligible when any child is.
        var children = await Storage.GetChildRecordTypes(recordType, false).ConfigureAwait(false);
        if (children == null || children.Count == 0)
        {
            eligible = await recordType.IsQuickCapturableAsync(Storage, Message?.Origin).ConfigureAwait(false);
        }
        else
        {
            eligible = false;
            foreach (var child in children)
            {
                if (await IsAvailableInQuickCaptureModeAsync(child).ConfigureAwait(false))
                {
                    eligible = true;
                    break;
                }
            }
        }

        _quickCaptureEligibilityCache[key] = eligible;
        return eligible;
    }

    #endregion QuickCapture methods

    private UserAccessLevel DetermineRequiredAccess(RecordTypeItem item)
    {
        // Edit mode gives every item free access, so editing is never blocked by the access gate.
        if (IsTemplateEditEnabled)
        {
            return UserAccessLevel.Free;
        }

        return DetermineRequiredAccess(item.Key, Message?.IsAddingRelationship == true, item.ChildrenCount);
    }

    /// <summary>
    /// The rule outside edit mode, which the start screen's shortcut past this selector (a level
    /// with a single record type) applies too.
    /// </summary>
    internal static UserAccessLevel DetermineRequiredAccess(RecordType? recordType, bool isAddingRelationship, int? childrenCount)
    {
        // When adding a relationship, a type a lite user cannot save needs Lite, and one they can
        // save needs Premium. Otherwise Premium is needed only for an unsaveable type without a
        // positive child count, where a null count counts as none. Example: an unsaveable type
        // with 3 children needs Lite.
        if (isAddingRelationship)
        {
            if (!EditRecordViewModel.LiteUserCanSaveRecordType(recordType))
            {
                return UserAccessLevel.Lite;
            }

            return UserAccessLevel.Premium;
        }

        if (!EditRecordViewModel.LiteUserCanSaveRecordType(recordType) && childrenCount is not > 0)
        {
            // The user can't save this recordType and it has no children to choose from instead.
            return UserAccessLevel.Premium;
        }

        return UserAccessLevel.Lite;
    }

    /// <summary>
    /// A choice above the user's access level is refused with the access notification.
    /// </summary>
    internal static async Task<bool> IsRefused(IUserAccessService access, UserAccessLevel requiredAccess, string featureName)
    {
        // The check depends on the order of the UserAccessLevel values, and an equal level passes.
        // The notification is awaited before the refusal is reported, so callers can simply
        // return.
        if (access.UserAccessLevel >= requiredAccess)
        {
            return false;
        }

        await access.ShowUserAccessNotification(access.UserAccessLevel, requiredAccess, featureName).ConfigureAwait(false);
        return true;
    }

    #endregion Private methods

    #region Event handlers

    private void OnGpsListeningChanged(object? sender, EventArgs e)
    {
        // The listening event may be raised off the UI thread, so the change notifications are
        // sent through the UI dispatcher.
        App.InvokeOnUI(() =>
        {
            OnPropertyChanged(nameof(IsQuickCaptureAvailable));
            OnPropertyChanged(nameof(ShowFooter));
        });
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Removes the two subscriptions made in the constructor. The storage update handler is
            // attached and removed for each edit in ShowEditFormScreen instead.
            _geoLocationManager.IsListeningChanged -= OnGpsListeningChanged;
            _appSettings.SettingsChanged -= OnAppSettingsChanged;
        }
        base.Dispose(disposing);
    }

    #endregion Event handlers
}
