/*
 * Drives the screen for editing one record type. It loads the type's traits into row view models
 * and splits them across four tabs: fields, tabs, relationships and logic. It also keeps each
 * trait's stored sort order in step with the order on screen. Load builds the rows, then
 * SortRecordTypeTraits renumbers and saves them and publishes the list through
 * SetAllRecordTypeTraits, which refreshes the traits shown for the selected tab. Dialogs for
 * adding traits feed their results back into that same sort path when they hide. RecordType is set
 * from the message only in OnAppeared, so Load and the commands rely on it having run, while
 * OnNavigateBack compares label fields against the snapshot taken there.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Query;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DorneBex.Core; using Galsanex.Ioc;
using System;
using System.Windows.Input;
using Galsanex.Auth;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.Services;
using Galsanex.ViewModel.RecordTypeDesign;
using Galsanex.ViewModel.RecordTypeDesign.Conditions;

namespace Galsanex.ViewModel;

/// <summary>
/// Bound to an EditRecordTypeMessage. Message and Logger come from the base type, as do the appear,
/// disappear and back-navigation hooks overridden below.
/// </summary>
public class EditRecordTypeViewModel : ScreenViewModel<EditRecordTypeMessage>, ITitledScreenViewModel
{
    public bool AnimateTemporaryText { get; set; } = true;

    private AsyncRelayCommand _addTraitCommand;
    private List<RecordTypeTraitItemViewModel> _allRecordTypeTraits;
    private ICollection<MenuItem<RecordType>> _childForms;
    private bool _childFormsVisible;
    private bool _canHaveChildForms = true;
    private Tabs _currentTab;
    private AsyncRelayCommand _deleteCommand;
    private AsyncRelayCommand _editFormCommand;
    /// <summary>
    /// Starts as the static header set, but InvalidateRecordTypeTraits replaces it with the first
    /// shown row's AllHeaders, which is null when the selected tab has no rows.
    /// </summary>
    private IReadOnlyList<string> _headers = RecordTypeTraitItemViewModel.Headers;
    private RecordType _recordType;
    private List<RecordTypeTraitItemViewModel> _recordTypeTraits;
    /// <summary>
    /// Starts true; the IsAdvanced getter also ORs in the global AllowAdvancedFormFeatures flag, so
    /// clearing this alone does not make IsAdvanced false when that flag is set.
    /// </summary>
    private bool _isAdvanced = true;
    private bool _hasLabelChanges;
    private AsyncRelayCommand _newChildFormCommand;
    /// <summary>
    /// Snapshot of the label rows taken on the first appearance and kept on a reshow.
    /// OnNavigateBack compares against it, and PerformRelabel retakes it after renaming records.
    /// </summary>
    private RecordTypeTraitItemViewModel[] _originalLabelFields;
    private EditRecordTypeTab _selectedTab;
    private bool _showAdvancedFeatures;
    private RelayCommand _showConditionsCommand;
    private RelayCommand _showFieldsCommand;
    private RelayCommand _showTabsCommand;
    private ICommand _toggleChildFormsVisibilityCommand;
    private string _title = StringResources.EditRecordType_Title;
    private RelayCommand _showRelationshipsCommand;

    private IUserAccessService _userAccessService;
    /// <summary>
    /// Banner shown to users below Premium access. It is dismissed when access rises to Premium or
    /// when the screen disappears.
    /// </summary>
    private BannerNotification? _userAccessBannerNotification;
    /// <summary>
    /// Set once back navigation starts, so OnPreviewShowScreenRequested stops blocking screens such
    /// as the relabel prompt shown while leaving.
    /// </summary>
    private bool _isNavigatingBack;

    public EditRecordTypeViewModel(
        IApplication app,
        ITemplateManager storage,
        IUserAccessService userAccessService,
        ILogger logger)
        : base(logger)
    {
        App = app;
        Storage = storage;
        // Builds one tab view model per enum member, in the enum's order (Fields, Tabs,
        // Relationships, Conditions), each holding a back reference to this view model plus a
        // display name and icon.
        SelectableTabs = Enum.GetValues(typeof(Tabs)).OfType<Tabs>().Select(t => new EditRecordTypeTab(this, t, ToDisplayName(t), ToIcon(t))).ToList();
        // The default CurrentTab is already Fields (value 0), so the SelectedTab setter's
        // CurrentTab assignment changes nothing and InvalidateRecordTypeTraits does not run before
        // any traits are loaded.
        SelectedTab = SelectableTabs.First(t => t.Key == Tabs.Fields);
        _userAccessService = userAccessService;
    }

    protected override void Dispose(bool disposing)
    {
        // The tab view models are created here and disposed here only when disposing is true,
        // after the base type has released its own resources.
        base.Dispose(disposing);
        if (disposing)
        {
            foreach (var selectableTab in SelectableTabs)
            {
                selectableTab.Dispose();
            }
        }
    }

    public IList<EditRecordTypeTab> SelectableTabs { get; }

    public EditRecordTypeTab SelectedTab
    {
        get => _selectedTab;
        set
        {
            var oldValue = _selectedTab;
            // Moves the IsSelected flag from the old tab to the new one and syncs CurrentTab. The
            // CurrentTab setter checks the key again, so the two setters do not call each other
            // endlessly.
            if (SetProperty(ref _selectedTab, value))
            {
                if (oldValue != null)
                {
                    oldValue.IsSelected = false;
                }
                if (value != null)
                {
                    value.IsSelected = true;
                    CurrentTab = value.Key;
                }
            }
        }
    }

    public IApplication App { get; }
    public ITemplateManager Storage { get; }

    public RecordType RecordType
    {
        get => _recordType;
        private set
        {
            // Icon, Color, Name and Description are computed from RecordType, so each is re-raised
            // whenever the reference changes.
            if (SetProperty(ref _recordType, value))
            {
                OnPropertyChanged(nameof(RecordType));
                OnPropertyChanged(nameof(Icon));
                OnPropertyChanged(nameof(Color));
                OnPropertyChanged(nameof(Name));
                OnPropertyChanged(nameof(Description));
            }
        }
    }

    /// <summary>
    /// Falls back to the Ribbon icon when there is no record type or it yields no icon.
    /// </summary>
    public AppIcon Icon => RecordType?.GetIcon() ?? AppIcon.Ribbon;

    public string Color => RecordType?.Color;

    public string Name => RecordType?.Name;

    /// <summary>
    /// Gets all of the RecordTypeTraits for the project,
    /// used for Relationshps, Fields, and Conditions
    /// </summary>
    public List<RecordTypeTraitItemViewModel> AllRecordTypeTraits => _allRecordTypeTraits;

    /// <summary>
    /// Publishes a new master list of rows. It acts only when the reference changes;
    /// SortRecordTypeTraits always passes a freshly built list, so every sort goes through here.
    /// </summary>
    protected async Task SetAllRecordTypeTraits(List<RecordTypeTraitItemViewModel> value)
    {
        if (SetProperty(ref _allRecordTypeTraits, value))
        {
            // The event is awaited before InvalidateRecordTypeTraits, so every handler has
            // finished before the selected tab's RecordTypeTraits is read.
            await AllRecordTypeTraitsChanged.InvokeAsync(this, null).ConfigureAwait(false);
            InvalidateRecordTypeTraits();
        }
    }

    public event EventHandler<AsyncEventArgs>? AllRecordTypeTraitsChanged;

    /// <summary>
    /// Gets fields for the currently selected tab
    /// </summary>
    public List<RecordTypeTraitItemViewModel> RecordTypeTraits
    {
        get => _recordTypeTraits;
        set
        {
            // The four count properties read TraitItemsCount from the tab view models, so they are
            // re-raised whenever the shown list is replaced.
            if (SetProperty(ref _recordTypeTraits, value))
            {
                OnPropertyChanged(nameof(FieldCount));
                OnPropertyChanged(nameof(RelationshipCount));
                OnPropertyChanged(nameof(ConditionCount));
                OnPropertyChanged(nameof(TabsCount));
            }
        }
    }


    public IReadOnlyList<string> Headers
    {
        get => _headers;
        set => SetProperty(ref _headers, value);
    }

    public string? Description => RecordType?.Description;

    #region Child Form Commands

    /// <summary>
    /// Commands here and below are created lazily on first access and then reused.
    /// </summary>
    public ICommand NewChildFormCommand => _newChildFormCommand ??= new AsyncRelayCommand(ShowCreateChildFormScreen);

    public ICommand ToggleChildFormsVisibilityCommand => _toggleChildFormsVisibilityCommand ??=
        new RelayCommand(ToggleChildFormsVisibility);

    public bool ChildFormsVisible
    {
        get => _childFormsVisible;
        set => SetProperty(ref _childFormsVisible, value);
    }

    /// <summary>
    /// False both when ChildForms was never loaded (null) and when it is empty.
    /// </summary>
    public bool HasChildForms => ChildForms != null && ChildForms.Count > 0;

    public ICollection<MenuItem<RecordType>> ChildForms
    {
        get => _childForms;
        set
        {
            // Adding to the existing collection in place raises nothing, which is why the
            // child-form dialogs assign a copied list after adding.
            if (SetProperty(ref _childForms, value))
            {
                OnPropertyChanged(nameof(HasChildForms));
            }
        }
    }
    #endregion

    /// <summary>
    /// AddTrait picks what to add from the current tab; CanAddTrait always allows it.
    /// </summary>
    public AsyncRelayCommand AddTraitCommand => _addTraitCommand ??= new AsyncRelayCommand(AddTrait, CanAddTrait);

    /// <summary>
    /// Message.Parent is set by OnChildFormSelected when this screen is opened for a child form, so
    /// ParentName is null for a top-level record type.
    /// </summary>
    public string ParentName => Message?.Parent?.Name;

    public AsyncRelayCommand EditFormCommand => _editFormCommand ??= new AsyncRelayCommand(EditForm);

    public AsyncRelayCommand DeleteFormCommand => _deleteCommand ??= new AsyncRelayCommand(DeleteForm);

    public RelayCommand ShowFieldsCommand => _showFieldsCommand ??= new RelayCommand(ShowFields);

    public RelayCommand ShowRelationshipsCommand => _showRelationshipsCommand ??= new RelayCommand(ShowRelationships);

    public Tabs CurrentTab
    {
        get => _currentTab;
        set
        {
            // For example, ShowRelationships sets Relationships: the four Is…Selected flags are
            // raised and SelectedTab moves to the Relationships tab. That tab's setter assigns
            // CurrentTab again with the same value, which returns false, and then the shown traits
            // are refreshed once here.
            if (SetProperty(ref _currentTab, value))
            {
                OnPropertyChanged(nameof(IsFieldsSelected));
                OnPropertyChanged(nameof(IsRelationshipsSelected));
                OnPropertyChanged(nameof(IsConditionsSelected));
                OnPropertyChanged(nameof(IsTabsSelected));

                // Skipped when SelectedTab already has this key, such as when the change started
                // in the SelectedTab setter.
                if (value != SelectedTab?.Key)
                {
                    SelectedTab = SelectableTabs.FirstOrDefault(f => f.Key == value);
                }
                // Requires SelectedTab to be non-null, because InvalidateRecordTypeTraits
                // dereferences it.
                InvalidateRecordTypeTraits();
            }
        }
    }
    public bool IsFieldsSelected => CurrentTab == Tabs.Fields;
    public bool IsRelationshipsSelected => CurrentTab == Tabs.Relationships;
    public bool IsConditionsSelected => CurrentTab == Tabs.Conditions;
    public bool IsTabsSelected => CurrentTab == Tabs.Tabs;

    public RelayCommand ShowTabsCommand => _showTabsCommand ??= new RelayCommand(ShowTabs);

    public RelayCommand ShowConditionsCommand => _showConditionsCommand ??= new RelayCommand(ShowConditions);

    /// <summary>
    /// Each count is 0 when no tab with that key exists.
    /// </summary>
    public int RelationshipCount => SelectableTabs?.FirstOrDefault(t => t.Key == Tabs.Relationships)?.TraitItemsCount ?? 0;
    public int TabsCount => SelectableTabs?.FirstOrDefault(t => t.Key == Tabs.Tabs)?.TraitItemsCount ?? 0;
    public int FieldCount => SelectableTabs?.FirstOrDefault(t => t.Key == Tabs.Fields)?.TraitItemsCount ?? 0;
    public int ConditionCount => SelectableTabs?.FirstOrDefault(t => t.Key == Tabs.Conditions)?.TraitItemsCount ?? 0;

    /// <summary>
    /// Order matters: SelectableTabs follows it, and Fields as the first member (value 0) is the
    /// default for CurrentTab.
    /// </summary>
    public enum Tabs
    {
        Fields,
        Tabs,
        Relationships,
        Conditions,
    }

    public bool CanHaveChildForms
    {
        // Child forms are offered only when the stored flag is set and IsAdvanced is true.
        get => _canHaveChildForms && IsAdvanced;
        set => SetProperty(ref _canHaveChildForms, value);
    }

    public bool ShowAdvancedFeatures
    {
        get => _showAdvancedFeatures;
        set => SetProperty(ref _showAdvancedFeatures, value);
    }

    public bool IsAdvanced
    {
        // True when either the local flag or the global AllowAdvancedFormFeatures is set.
        get => _isAdvanced || TemplateDesignerViewModel.AllowAdvancedFormFeatures;
        set
        {
            if (SetProperty(ref _isAdvanced, value))
            {
                OnPropertyChanged(nameof(ChildFormsVisible));
            }
        }
    }

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public bool HasLabelChanges
    {
        get => _hasLabelChanges;
        // Never set inside this class; it is read by CanNavigateBack.
        protected internal set => SetProperty(ref _hasLabelChanges, value);
    }

    /// <summary>
    /// Passes HasLabelChanges to the navigation base type as the answer to whether back navigation
    /// is intercepted.
    /// </summary>
    public override bool CanNavigateBack()
    {
        return HasLabelChanges;
    }

    /// <summary>
    /// Decides whether changed label fields need existing records renamed. Example: the snapshot
    /// holds rows A and B and the current label rows are A and C. The lengths match (2), but the
    /// union holds A, B and C, so 3 differs from 2 and the label set counts as changed. Rows B and
    /// A in a new order give a union of 2 and count as unchanged. Union uses the row type's
    /// equality.
    /// </summary>
    public override async Task OnNavigateBack(BackNavigationArgs args)
    {
        _isNavigatingBack = true;

        var fields = GetLabelFields();
        if (_originalLabelFields?.Length != fields.Length // not the same number of fields...
            || _originalLabelFields?.Union(fields).Count() != _originalLabelFields?.Length) // lists do not contain exactly the same items
        {
            // Existing records are checked only when a data storage is active; when only a
            // template is being edited there are none to rename.
            var storageIsActive = Storage.IsDataStorageActive;
            var hasExistingRecords = storageIsActive && await Storage.HasData(RecordType, true);
            if (!hasExistingRecords)
            {
                if (storageIsActive)
                {
                    Logger.LogDebug("Label fields changed, but there are no existing " + RecordType.Name +
                                    " records");
                }
                else
                {
                    Logger.LogDebug("Label fields changed, but the user is only editing a template");
                }
                return;
            }
            // Marks the navigation as handled here, so the prompt decides what happens next:
            // relabel and close, close keeping the old labels, or cancel and stay on the screen.
            args.Handled = true;
            
            var result = await UserNotification.ShowWarning(
                StringResources.EditRecordType_LabelChangedPrompt,
                StringResources.EditRecordType_LabelChangedTitle,
                NotificationAction.ForAction(PerformRelabel, StringResources.EditRecordType_RelabelRecords, true),
                NotificationAction.ForAction(Close, StringResources.EditRecordType_KeepExistingLabels, true),
                NotificationAction.NoOp(StringResources.Cancel)
            );
        }

        // Reached when the label set is unchanged, and also after the prompt has been shown.
        await base.OnNavigateBack(args);
    }

    #region Lifecycle

    public override async Task OnDisappeared(EditRecordTypeMessage message)
    {
        // Undoes the subscriptions made in OnAppeared and dismisses any licence banner.
        _userAccessService.UserAccessUpdated -= OnUserAccessUpdated;
        _userAccessBannerNotification?.Dismiss();
        ScreenChangerHub.PreviewShowScreenRequested -= OnPreviewShowScreenRequested;
        await base.OnDisappeared(message);
    }

    private void OnUserAccessUpdated(object? sender, EventArgs e)
    {
        // Only a rise to Premium clears the banner; other access changes leave it in place.
        if (_userAccessService.UserAccessLevel == UserAccessLevel.Premium)
        {
            _userAccessBannerNotification?.Dismiss();
            _userAccessBannerNotification = null;
        }
    }

    #endregion

    /// <summary>
    /// Maps each tab to its icon; a value outside the enum throws.
    /// </summary>
    private AppIcon ToIcon(Tabs tabs)
    {
        switch (tabs)
        {
            case Tabs.Fields:
                return AppIcon.BoardGames_DocumentReport;
            case Tabs.Tabs:
                return AppIcon.DataSelection;
            case Tabs.Relationships:
                return AppIcon.Link;
            case Tabs.Conditions:
                return AppIcon.Ribbon;
        }
        throw new ArgumentOutOfRangeException(nameof(tabs), tabs, null);
    }

    /// <summary>
    /// The Conditions tab is labelled with the Logic resource string; a value outside the enum
    /// throws.
    /// </summary>
    private string ToDisplayName(Tabs tabs)
    {
        switch (tabs)
        {
            case Tabs.Fields:
                return StringResources.Fields;
            case Tabs.Tabs:
                return StringResources.Tabs;
            case Tabs.Relationships:
                return StringResources.Relationships;
            case Tabs.Conditions:
                return StringResources.Logic;
        }
        throw new ArgumentOutOfRangeException(nameof(tabs), tabs, null);
    }

    private void ShowFields()
    {
        CurrentTab = Tabs.Fields;
    }

    /// <summary>
    /// Copies the selected tab's traits into a new list, so RecordTypeTraits always gets a new
    /// reference and the counts are re-raised. The headers come from the first row, and
    /// RecordTypeTraits is null when the tab's list is null.
    /// </summary>
    private void InvalidateRecordTypeTraits()
    {
        RecordTypeTraits = SelectedTab.RecordTypeTraits?.ToList();
        Headers = RecordTypeTraits?.FirstOrDefault()?.AllHeaders;
    }

    private void ShowConditions()
    {
        CurrentTab = Tabs.Conditions;
    }

    private void ShowTabs()
    {
        CurrentTab = Tabs.Tabs;
    }

    private void ShowRelationships()
    {
        CurrentTab = Tabs.Relationships;
    }

    /// <summary>
    /// A record type with child forms gets a delete-all warning; any other gets a plain
    /// confirmation. Both lead to ConfirmDelete only if the user confirms.
    /// </summary>
    private async Task DeleteForm()
    {
        if (ChildForms?.Count > 0)
        {
            await UserNotification.ShowWarning(
                string.Format(StringResources.EditRecordType_DeleteGroupPrompt, Name),
                StringResources.EditRecordType_DeleteRecordGroup,
                NotificationAction.ForAction(() => ConfirmDelete(), StringResources.DeleteAll, true),
                NotificationAction.NoOp(StringResources.Cancel)
            );
            return;
        }

        await UserNotification.ShowWarning(
            string.Format(StringResources.EditRecordType_ConfirmDeletePrompt, Name),
            StringResources.EditRecordType_ConfirmDeletion,
            NotificationAction.ForAction(() => ConfirmDelete(), StringResources.Delete, true),
            NotificationAction.NoOp(StringResources.Cancel)
        );
    }

    /// <summary>
    /// Runs as the confirm action of a notification, so it is async void. It first tries the
    /// cascade delete flow, then checks external relationships and existing data, and only then
    /// deletes.
    /// </summary>
    private async void ConfirmDelete()
    {
        var outcome = await TemplateItemCascadeDeleteFlow.TryRunAsync(
            TemplateItemType.RecordType,
            RecordType.Id,
            Logger);
        // CascadeApplied deletes straight away. Any other non-default outcome stops here, and only
        // the default outcome falls through to the checks below.
        if (outcome == TemplateItemCascadeDeleteFlow.CascadeFlowOutcome.CascadeApplied)
        {
            await FinalConfirmDelete().ConfigureAwait(false);
            return;
        }

        if (outcome != default(TemplateItemCascadeDeleteFlow.CascadeFlowOutcome))
        {
            return;
        }

        // A null trait list skips both the relationship check and the data check and goes directly
        // to deletion after logging a warning.
        if (AllRecordTypeTraits == null)
        {
            Logger.LogWarning("Deleting a recordType with no recordType traits");
        }
        else
        {
            Logger.LogInformation("Deleting " + RecordType.Name);
            // Looks for the first external relationship trait that points straight at this record
            // type, or at a record type that IsDescendent reports as under this one, and stops at
            // the first match. For example, a trait in another type that relates to a child of
            // this group matches on the descendant check.
            var externalRelationships = await Storage.GetExternalRelationships(RecordType).ConfigureAwait(false);
            if (externalRelationships.Count > 0)
            {
                RecordTypeTrait firstExternalRecordTypeTrait = null;
                foreach (var recordTypeTrait in externalRelationships)
                {
                    if (recordTypeTrait.RelatedRecordTypeId == RecordType.Id)
                    {
                        firstExternalRecordTypeTrait = recordTypeTrait;
                        break;
                    }
                    var relatedRecordType =
                        await Storage.LookupAsync<RecordType>(recordTypeTrait.RelatedRecordTypeId)
                            .ConfigureAwait(false);
                    var isDescendent = await Storage.IsDescendent(relatedRecordType, RecordType.Id)
                        .ConfigureAwait(false);
                    if (isDescendent)
                    {
                        firstExternalRecordTypeTrait = recordTypeTrait;
                        break;
                    }
                }

                if (firstExternalRecordTypeTrait != null)
                {
                    // When such a trait exists, deletion waits for the user to choose DeleteAll.
                    // The delete then runs fire-and-forget with failures logged, and this method
                    // returns.
                    await UserNotification.ShowWarning(
                        string.Format(StringResources.EditRecordType_ExternalRelationshipsPrompt,
                            firstExternalRecordTypeTrait.RecordType.Name, Name),
                        StringResources.EditRecordType_ExternalRelationshipsExist,
                        NotificationAction.ForAction(() => FinalConfirmDelete().SafeFireAndForget(Logger), StringResources.DeleteAll, true),
                        NotificationAction.NoOp(StringResources.Cancel)
                    );
                    return;
                }
            }

            // Record types that still hold records get an error prompt, and deletion proceeds only
            // if the user chooses to delete all data.
            var hasData = await Storage.HasData(RecordType, true).ConfigureAwait(false);
            if (hasData)
            {
                await UserNotification.ShowError(
                    string.Format(StringResources.EditRecordType_HasExistingRecordsPrompt, Name),
                    string.Format(StringResources.EditRecordType_DeleteData, Name),
                    NotificationAction.ForAction(() => FinalConfirmDelete().SafeFireAndForget(Logger),
                        StringResources.EditRecordType_DeleteAllData, true),
                    NotificationAction.NoOp(StringResources.Cancel));
                return;
            }
        }

        // Reached only when nothing above asked for an extra confirmation.
        await FinalConfirmDelete().ConfigureAwait(false);
    }

    private async Task FinalConfirmDelete()
    {
        // Name is read for the progress text before the record type is removed.
        var msg = await ProgressMessage.ShowAsync(string.Format(StringResources.EditRecordType_Deleting, Name), null, true).ConfigureAwait(false);
        try
        {
            // The deletion runs off the UI thread and reports status through the progress message.
            // Deleted is set only after it succeeds. A failure leaves the screen open with a
            // toast.
            // A field's delete cancelled, or its data kept, keeps the type: the screen stays open.
            if (!await Task.Run(() => RecordDeletionManager.DeleteRecordTypeAndRecords(Storage, RecordType, Logger, s => msg.Status = s)).ConfigureAwait(false))
            {
                return;
            }
            // Setting Deleted lets whatever owns the message see that the record type is gone.
            Message.Deleted = true;
        }
        catch (Exception e)
        {
            Logger.LogWarning($"Failed to delete {Name}");
            Logger.LogError(e, "Failed to delete recordType");
            await ToastNotification.ShowError(string.Format(StringResources.EditRecordType_FailedToDelete, Name, e.Message));
            return;
        }
        finally
        {
            // Hides the progress message after success, after a false result and after an
            // exception alike.
            await msg.Hide().ConfigureAwait(false);
        }
        // Only a true result reaches this line, because both the false branch and the catch return
        // first.
        await Message.Hide().ConfigureAwait(false);
    }


    /// <summary>
    /// Uses the full editor when advanced features are enabled on Windows, and the creation wizard
    /// in edit mode otherwise.
    /// </summary>
    private async Task EditForm()
    {
        ScreenChangeMessage editMessage;

        if (TemplateDesignerViewModel.AllowAdvancedFormFeatures && App.Platform == ApplicationPlatform.Windows)
        {
            editMessage = new NewRecordTypeMessage
            {
                RecordTypeToEdit = RecordType,
                GroupParentId = RecordType.GroupParentId,
            };
        }
        else
        {
            editMessage = RecordTypeCreationWizardMessage.Edit(RecordType);
        }

        // RecordType is not reassigned after editing, so the handler re-raises the display
        // properties by hand to make bindings re-read them from the current object.
        editMessage.Hidden += OnEditFormHidden;

        await editMessage.Show();
    }

    private void OnEditFormHidden(object sender, AsyncEventArgs e)
    {
        OnPropertyChanged(nameof(Description));
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(RecordType));
        OnPropertyChanged(nameof(Color));
        OnPropertyChanged(nameof(Icon));
    }

    /// <summary>
    /// Always true, so AddTraitCommand is always enabled.
    /// </summary>
    private bool CanAddTrait()
    {
        return true;
    }

    /// <summary>
    /// Routes the add button by tab: Relationships opens the relationship wizard, Conditions opens
    /// the condition editor, Tabs opens the new subsection dialog, and Fields opens the new trait
    /// dialog.
    /// </summary>
    private Task AddTrait()
    {
        if (IsRelationshipsSelected)
        {
            return AddRelationship();
        }
        if (IsConditionsSelected)
        {
            return AddCondition();
        }
        if (CurrentTab == Tabs.Tabs)
        {
            return AddTab();
        }
        return ShowNewTraitDialog();
    }

    private async Task AddTab()
    {
        var msg = new NewSubsectionTabMessage(RecordType);
        // Only a non-default NewSubsectionField leads to a reload; closing the dialog without one
        // changes nothing.
        msg.AfterHidden(async m =>
        {
            if (m.NewSubsectionField != default(RecordTypeTrait))
            {
                await HandleNewSubsectionTab(m).ConfigureAwait(false);
            }
        });
        await msg.Show().ConfigureAwait(false);
    }

    /// <summary>
    /// Reloads every row instead of inserting one. When the subsection created a new record type,
    /// its row then shows a temporary hint, run fire-and-forget with failures logged.
    /// </summary>
    private async Task HandleNewSubsectionTab(NewSubsectionTabMessage msg)
    {
        await Load();
        if (msg.IsSubsectionANewRecordType == true)
        {
            var allTrait = AllRecordTypeTraits.FirstOrDefault(f => f.RecordTypeTrait == msg.NewSubsectionField);
            if (allTrait != null)
            {
                allTrait.StartTemporaryTextUpdate(StringResources.EditRecordType_ClickToEditFields).SafeFireAndForget(Logger);
            }
        }
    }

    private Task AddCondition()
    {
        var msg = new RecordTypeConditionEditorMessage(RecordType);
        // A non-default editor result is added through the hidden event's HandleAsync, so the hide
        // waits on adding the trait.
        msg.Hidden += async (_, args) =>
        {
            if (msg.Result != default)
            {
                await args.HandleAsync(async ()=>
                {
                    await AddNewRecordTypeTrait(msg.Result);
                }).ConfigureAwait(false);
            }
        };
        return msg.Show();
    }

    private async Task AddRelationship()
    {
        if (!IsAdvanced)
        {
            await ToastNotification.ShowWarning(StringResources.EditRecordType_NoPermissionSubsections);
        }
        // When the wizard hides with a relationship field, the field is added, and then the row
        // whose related record type is the wizard's right side shows a temporary styling hint.
        var relationshipMessage = new NewRelationshipMessage(RecordType);
        relationshipMessage.Hidden += async (_, args) =>
        {
            Logger.LogDebug("Relationship wizard hidden");
            await args.HandleAsync(async () =>
            {
                if (relationshipMessage.RelationshipFieldResult != default)
                {
                    await AddNewRecordTypeTrait(relationshipMessage.RelationshipFieldResult);
                    var id = relationshipMessage.RightSide?.Id;
                    if (id != null)
                    {
                        var item = AllRecordTypeTraits.FirstOrDefault(t=>t.RelatedRecordType == relationshipMessage.RightSide);
                        if (item != default)
                        {
                            await item.StartTemporaryTextUpdate(StringResources.EditRecordType_ClickToAddStyles);
                        }
                    }
                }
            }).ConfigureAwait(false);
        };
        await relationshipMessage.Show();
    }

    /// <summary>
    /// Copies the trait into child forms first, then builds and loads its row and appends it to the
    /// master list. Sorting a copy means the current list is not reordered in place;
    /// SetAllRecordTypeTraits swaps in the new sorted list and saves any renumbered sort orders.
    /// </summary>
    private async Task<RecordTypeTraitItemViewModel> AddNewRecordTypeTrait(RecordTypeTrait newRecordTypeTrait)
    {
        await AddNewRecordTypeTraitToChildForms(newRecordTypeTrait);

        // add the new one
        RecordTypeTraitItemViewModel viewModel = new RecordTypeTraitItemViewModel(this, newRecordTypeTrait);
        await viewModel.Load().ConfigureAwait(false);
        AllRecordTypeTraits.Add(viewModel);

        var trait = new List<RecordTypeTraitItemViewModel>(AllRecordTypeTraits);
        await SortRecordTypeTraits(trait);
        return viewModel;
    }

    /// <summary>
    /// Works from Message.RecordType's child forms. Example: with children X and Y, where X already
    /// has a trait with the same TraitId, only Y gets an inserted copy from CopyToForm.
    /// </summary>
    private async Task AddNewRecordTypeTraitToChildForms(RecordTypeTrait newRecordTypeTrait)
    {
        // if the user wants it in a child record type it needs to go in all of the child record types too
        var childForms = await Storage.GetChildRecordTypes(Message.RecordType);
        foreach (var childForm in childForms)
        {
            // A trait counts as present in a child when one of the child's record type traits is
            // for the same trait.
            var exists = (await Storage.GetRecordTypeTraits(childForm)).Any(t => t.TraitId == newRecordTypeTrait.TraitId);
            if (!exists)
            {
                await Storage.Insert(newRecordTypeTrait.CopyToForm(childForm));
            }
        }
    }

    private void ToggleChildFormsVisibility()
    {
        ChildFormsVisible = !ChildFormsVisible;
    }

    private Task ShowCreateChildFormScreen()
    {
        // As EditForm: the full editor (routed on Windows only) with advanced features there, else the creation wizard.
        if (!(TemplateDesignerViewModel.AllowAdvancedFormFeatures && App.Platform == ApplicationPlatform.Windows))
        {
            var wizard = RecordTypeCreationWizardMessage.New(RecordType);
            wizard.Hidden += (_, _) =>
            {
                if (wizard.ResultRecordType != null)
                {
                    // Adds to the existing collection, then assigns a copy so that ChildForms and
                    // HasChildForms are raised. The copy is assigned even when the dialog produced
                    // nothing.
                    ChildForms.Add(ToChildFormMenuItem(wizard.ResultRecordType));
                }
                ChildForms = new List<MenuItem<RecordType>>(ChildForms);
            };
            return wizard.Show();
        }

        var msg = new NewRecordTypeMessage { GroupParentId = RecordType.Id };
        msg.Hidden += (_, _) =>
        {
            if (msg.Result != null)
            {
                ChildForms.Add(ToChildFormMenuItem(msg.Result));
            }
            ChildForms = new List<MenuItem<RecordType>>(ChildForms);
        };
        return msg.Show();
    }

    private Task ShowNewTraitDialog()
    {
        // Passes IsAdvanced so the dialog knows whether advanced trait options apply.
        var msg = new NewTraitMessage(RecordType, IsAdvanced);
        msg.Hidden += async (_, args)=>
        {
            if (msg.Result != default)
            {
                RecordTypeTrait recordTypeTrait = msg.Result;
                await args.HandleAsync(async ()=> await AddNewRecordTypeTrait(recordTypeTrait)).ConfigureAwait(false);
            }
        };
        return msg.Show();
    }

    public override async Task OnAppeared(EditRecordTypeMessage message)
    {
        await base.OnAppeared(message).ConfigureAwait(false);

        // If the template may not be edited, the screen closes before anything loads.
        if (!await ProjectTemplateGuards.EnsureCanEditTemplate(Storage.GetDataStorage()?.StorageInfo))
        {
            await message.Hide().ConfigureAwait(false);
            return;
        }

        ShowAdvancedFeatures = TemplateDesignerViewModel.AllowAdvancedFormFeatures;
        // RecordType is taken from the base Message property rather than the parameter; both refer
        // to this screen's message.
        RecordType = Message.RecordType;
        Title = string.Format(StringResources.EditRecordType_EditTitle, Name);
        Logger.LogInformation("Loading edit " + Name + " recordType screen");

        var msg = await ProgressMessage.ShowAsync().ConfigureAwait(false);
        try
        {
            await Load().ConfigureAwait(false);
            // On a reshow the first snapshot is kept, so label changes are still measured against
            // the state at first opening.
            _originalLabelFields =
                message.IsReshow ? _originalLabelFields : GetLabelFields();
        }
        catch (Exception e)
        {
            // A load failure is logged and shown as an error, and the screen stays open with
            // whatever was loaded.
            Logger.LogError(e, e.Message);
            await UserNotification.ShowError(e.Message, StringResources.EditRecordType_FailedToLoadScreen);
        }

        // Runs after both a successful load and a load failure handled by the catch.
        await msg.Hide().ConfigureAwait(false);

        // A non-null result from the permission check means the current user lacks Manage
        // permission on the active data storage, and the screen closes; with no data storage this
        // check is skipped.
        if (Storage.GetDataStorage() is { } dataStorage
            && await Auth.PermissionsAccessNotification
               .CheckPermissionsAndNotifyIfNecessary(dataStorage.CurrentUser, Permissions.Manage,
                   StringResources.EditRecordType_NoTemplatePermission, NotificationType.Banner) is not null)
        {
           Logger.LogInformation("Authentication is required before editing an active project template");
           await Message.Hide();
        }
        else
        {
            // For simplicity, we will auto-show advanced mode if a subsection exists
            if (!TemplateDesignerViewModel.AllowAdvancedFormFeatures && !IsAdvanced)
            {
                // The counts come from the tabs filled during Load, so existing relationships or
                // conditions turn on advanced mode.
                if (RelationshipCount>0 || ConditionCount>0)
                {
                    Logger.LogDebug("Auto showing advanced options because they already exist on the recordType");
                    IsAdvanced = true;
                }
            }
            _userAccessService.UserAccessUpdated += OnUserAccessUpdated;
            // Below Premium access, record types that LiteUserCanSaveRecordType accepts get an
            // error banner, and other screens are blocked through the preview hook; the rest get a
            // preview-only warning.
            if (_userAccessService.UserAccessLevel < UserAccessLevel.Premium)
            {
                if (EditRecordViewModel.LiteUserCanSaveRecordType(RecordType))
                {
                    _userAccessBannerNotification = await BannerNotification
                        .ShowError(message: StringResources.License_PointRecordTypeRequired,
                            action: NotificationAction.NoOp("Dismiss"));
                    ScreenChangerHub.PreviewShowScreenRequested += OnPreviewShowScreenRequested;
                }
                else
                {
                    _userAccessBannerNotification = await BannerNotification
                        .ShowWarning(message: StringResources.License_RecordTypeEditPreviewOnly,
                            action: NotificationAction.NoOp("Dismiss"));
                }
            }
        }
    }

    /// <summary>
    /// Blocks other screens while the licence error banner is active. Progress messages and
    /// anything shown during back navigation pass through; other requests are marked handled,
    /// hidden if possible and answered with an error toast.
    /// </summary>
    private async void OnPreviewShowScreenRequested(object sender, PreviewScreenRequestEventArgs e)
    {
        if (_isNavigatingBack || e.Request.Message is ProgressMessage)
        {
            return;
        }

        e.Handled = true;
        await e.Request.Message.TryHide();
        await ToastNotification.ShowError(StringResources.License_PointRecordTypeRequired);
    }

    /// <summary>
    /// Subsections never get child forms. For other types, child forms are listed and shown when
    /// any exist; otherwise they are allowed only if ShowAdvancedFeatures is set. Each trait row is
    /// then built and loaded one after another, and SortRecordTypeTraits saves any changed sort
    /// orders and publishes the rows.
    /// </summary>
    public async Task Load()
    {
        if (RecordType.IsSubsection)
        {
            CanHaveChildForms = false;
        }
        else
        {
            var childForms =
                await Storage.GetChildRecordTypes(RecordType).ConfigureAwait(false);
            ChildForms = (from c in childForms
                          select ToChildFormMenuItem(c)).ToList();

            if (ChildForms.Count > 0)
            {
                ChildFormsVisible = true;
                CanHaveChildForms = true;
            }
            else
            {
                CanHaveChildForms = ShowAdvancedFeatures;
            }
        }

        var records =
            await Storage.GetRecordTypeTraits(RecordType).ConfigureAwait(false);

        var recordTypeTraits = records.ToList();

        var rows = new List<RecordTypeTraitItemViewModel>();
        foreach (var traits in recordTypeTraits)
        {
            var row = new RecordTypeTraitItemViewModel(this, traits);
            await row.Load().ConfigureAwait(false);
            rows.Add(row);
        }
       
        await SortRecordTypeTraits(rows).ConfigureAwait(false);
    }

    /// <summary>
    /// Closes the screen without renaming records, keeping their existing labels.
    /// </summary>
    private Task Close()
    {
        return Message.Hide();
    }

    /// <summary>
    /// Recomputes the name of every record of this type after label fields change, running the work
    /// on the thread pool while the progress message reports its status.
    /// </summary>
    private async Task PerformRelabel()
    {
        var msg = await ProgressMessage.ShowAsync(StringResources.EditRecordType_RenamingRecords, null, true).ConfigureAwait(false);
        await Task.Run(async () =>
        {
            var storage = Storage.GetDataStorage() as IProjectStorage;
            // A return inside this lambda only ends the background work, so the progress message
            // still hides and the screen still closes afterwards.
            if (storage == null)
            {
                Logger.LogError("Failed access data storage to rename existing records");
                return;
            }

            var childForms =
                await storage.GetChildRecordTypes(RecordType).ConfigureAwait(false);
            // Record types with child forms are refused here with a warning.
            if (childForms.Count > 0)
            {
                Logger.LogError("Re-labeling group record types is not supported");
                await UserNotification.ShowWarning(
                    StringResources.EditRecordType_CannotEditGroupLabels,
                    StringResources.EditRecordType_NotSupported);
                return;
            }

            // Fetches up to 100000 records filtered to this record type's id.
            RecordQuery search = new RecordQuery()
            {
                RecordTypeFilters = new string[] { RecordType.Id },
                Limit = 100000
            };

            var items = await storage.SearchRecords(search).ConfigureAwait(false);
            msg.Status = string.Format(StringResources.EditRecordType_RenamingCount, items.Count);
            var i = 0;
            foreach (var item in items)
            {
                i++;
                msg.Status = string.Format(StringResources.EditRecordType_RenamingProgress, i, items.Count);
                try
                {
                    var newName = await item.ComputeRecordName(storage).ConfigureAwait(false);
                    // A record is updated only when its recomputed name is non-null and differs;
                    // with creates a modified copy to save.
                    if (newName != item.Name && newName != null)
                    {
                        var changedItem = item with { Name = newName };

                        await Storage.Update(changedItem).ConfigureAwait(false);
                    }
                }
                catch (Exception e)
                {
                    Logger.LogWarning($"Failed to re-label {item.RecordType.Name} record {item.Name}");
                    Logger.LogError(e, "Failed to rename record");
                }
            }
            // Retaking the snapshot makes the current labels the new baseline for later
            // comparisons.
            _originalLabelFields = GetLabelFields();
        }).ConfigureAwait(false);
        await msg.Hide().ConfigureAwait(false);
        await Message.Hide().ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the label rows in master-list order; AllRecordTypeTraits must already be loaded.
    /// </summary>
    private RecordTypeTraitItemViewModel[] GetLabelFields()
    {
        return AllRecordTypeTraits.Where(f => f.RecordTypeTrait.IsLabel).ToArray();
    }

    /// <summary>
    /// Selecting the menu item opens that child form's edit screen through OnChildFormSelected.
    /// </summary>
    private MenuItem<RecordType> ToChildFormMenuItem(RecordType item)
    {
        return new MenuItem<RecordType>(OnChildFormSelected,
            item,
            item.Name,
            item.GetIcon())
        {
            Color = item.Color
        };
    }


    /// <summary>
    /// Sorts rows by trait comparison, then renumbers them 0, 2, 4 and so on, flags the first and
    /// last rows, and saves only the rows whose number changed. Example: saved orders 0, 1 and 4
    /// become 0, 2 and 4, so only the second row is written. The new list is then published.
    /// </summary>
    private async Task SortRecordTypeTraits(List<RecordTypeTraitItemViewModel> rows)
    {
        rows.Sort((v1, v2) => v1.RecordTypeTrait.CompareTo(v2.RecordTypeTrait));
        var traits = new List<RecordTypeTraitItemViewModel>();
        var currIndex = 0;
        foreach (var row in rows)
        {
            row.IsFirst = currIndex == 0;
            row.IsLast = currIndex == rows.Count - 1;
            traits.Add(row);
            var newSortIndex = currIndex * 2; // fixed increment for now
            if (row.SavedSortOrder != newSortIndex)
            {
                // update the item with new sort order
                var saveableItem = row.RecordTypeTrait with { SortOrder = newSortIndex };
                Logger.LogDebug($"Updating field sort order on {row.Name} from {row.SavedSortOrder} to {newSortIndex}");
                await Storage.Update(saveableItem).ConfigureAwait(false);
            }
            // SavedSortOrder holds the value written to storage, so the next sort can skip rows
            // whose number already matches.
            row.SavedSortOrder = newSortIndex;

            currIndex++;
        }

        await SetAllRecordTypeTraits(traits).ConfigureAwait(false);
    }

    /// <summary>
    /// Walks the master list from the top. Each selected row swaps sort orders with the nearest
    /// earlier unselected row. Example: for A(0), B(2), C(4) with C selected, C takes 2 and B takes
    /// 4 before the re-sort.
    /// </summary>
    public async Task MoveUp(List<RecordTypeTraitItemViewModel> itemsToMove)
    {
        await MoveItemsUp(itemsToMove, AllRecordTypeTraits);
    }

    /// <summary>
    /// Runs the same swap walk over the list reversed, so each selected row trades places with the
    /// nearest unselected row below it.
    /// </summary>
    public async Task MoveDown(List<RecordTypeTraitItemViewModel> itemsToMove)
    {
        await MoveItemsUp(itemsToMove, AllRecordTypeTraits.AsEnumerable().Reverse());
    }

    /// <summary>
    /// Gives the rows values -n, -n+1 and so on, all below the 0 that SortRecordTypeTraits starts
    /// from. Example: two rows get -2 and -1, and the re-sort then renumbers them 0 and 2.
    /// </summary>
    public async Task MoveTop(ICollection<RecordTypeTraitItemViewModel> itemsToMove)
    {
        await MoveToSortIndex(itemsToMove, sortOrderIndex: -itemsToMove.Count, 1);
    }

    /// <summary>
    /// Starts past the largest sort order among the shown tab's rows, with a null counting as that
    /// list's length, times two. Example: a maximum of 10 gives 20, and two moved rows get 20 and
    /// 22.
    /// </summary>
    public async Task MoveBottom(ICollection<RecordTypeTraitItemViewModel> itemsToMove)
    {
        var sortOrderIndex = RecordTypeTraits.Max(t => t.RecordTypeTrait.SortOrder ?? RecordTypeTraits.Count) * 2;
        await MoveToSortIndex(itemsToMove, sortOrderIndex, 2);
    }

    private async Task MoveToSortIndex(ICollection<RecordTypeTraitItemViewModel> itemsToMove, int sortOrderIndex,
        int increment)
    {
        // Rows are assigned in their current relative order, so a moved block keeps its internal
        // order.
        foreach (var item in itemsToMove.OrderBy(f => f.RecordTypeTrait.SortOrder))
        {
            await item.SetSortOrder(sortOrderIndex);
            item.JustUpdated = true;
            sortOrderIndex += increment;
        }

        await SortRecordTypeTraits();
        // JustUpdated stays set for half a second after the re-sort, then is cleared.
        await Task.Delay(500);
        foreach (var item in itemsToMove)
        {
            item.JustUpdated = false;
        }
    }

    private async Task MoveItemsUp(ICollection<RecordTypeTraitItemViewModel> itemsToMove,
        IEnumerable<RecordTypeTraitItemViewModel> allItems)
    {
        RecordTypeTraitItemViewModel previous = null;
        foreach (var item in allItems)
        {
            // previous is not advanced past a moved row, so several selected rows in a row all
            // swap in turn with the same earlier unselected row.
            if (itemsToMove.Contains(item) && previous != null)
            {
                var currSortOrder = item.RecordTypeTrait.SortOrder;
                await item.SetSortOrder(previous.RecordTypeTrait.SortOrder.GetValueOrDefault());
                await previous.SetSortOrder(currSortOrder.GetValueOrDefault());
            }
            else
            {
                previous = item;
            }
        }

        await SortRecordTypeTraits();
    }

    private Task OnChildFormSelected(MenuItem<RecordType> obj)
    {
        // Opens a new edit screen for the child with Parent set, which is what ParentName reads on
        // that screen.
        var msg = new EditRecordTypeMessage(obj.Key) { Parent = RecordType };
        return msg.Show();
    }

    /// <summary>
    /// Re-sorts and renumbers the current master list, then republishes it.
    /// </summary>
    public async Task SortRecordTypeTraits()
    {
        await SortRecordTypeTraits(AllRecordTypeTraits);
    }

    /// <summary>
    /// Set by a trait row once it has changed whether a field is required.
    /// </summary>
    public bool HasRequireChanges { get; set; }

    /// <summary>
    /// Set by a trait row once it has removed a field from the record type.
    /// </summary>
    public bool HasFormRemovals { get; set; }
}
