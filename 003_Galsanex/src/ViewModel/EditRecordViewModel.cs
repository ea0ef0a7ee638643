/*
 * Backs a record-editing screen. It keeps one editor per trait of a record and tracks which editor
 * is selected. It also builds the tab list from a main tab and subsection tabs, and reports
 * unsaved changes, counting those in nested subsection editors. Replacing RecordTraits rewires
 * change handlers, disposes editors that were dropped and clears the cached subsection and tab
 * lists, which are then rebuilt lazily on next read. A change of selection refreshes the
 * custom-key menu on the UI thread and starts an auto-save check on a background task.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Transactions;
using System.Windows.Input;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.Services;
using Galsanex.ViewModel.Messaging;
using Galsanex.ViewModel.TraitDataValues.Editors;
using Galsanex.ViewModel.TraitDataValues.PreRendering;
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.IO; using Galsanex.ViewModel.Map;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Mutable;
using DorneBex.Licensing;
using DorneBex.Licensing.Subscription;
using Galsanex.Subscription;
using DorneBex.Mvvm; using Galsanex.Messaging;
using DorneBex.Mvvm.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NetTopologySuite.Geometries;

namespace Galsanex.ViewModel;

public partial class EditRecordViewModel : ScreenViewModel<EditRecordMessage>, IRecordEditor
{
    private readonly IAccountManager _subscriptionManager;
    private readonly ILoggerFactory _loggerFactory;
    private bool _allowCustomizeFields;
    private RecordType? _baseRecordType;
    private AsyncRelayCommand? _cancelCommand;
    private ViewModelBase? _currentSubsectionTab;
    private AsyncRelayCommand? _customizeFieldsCommand;
    private ObservableCollection<RecordValueEditor>? _recordTypeTraits;
    private string? _header;
    private ObservableCollection<RecordViewModel>? _historicalData;
    private bool _invalidateFieldsOnReload;
    private bool _isDialog;
    private bool _isEdit;
    private string[]? _lastSoftSave;
    private string? _name;
    /// <summary>
    /// Created lazily by CurrentEditor and reused, so CurrentEditor never returns null.
    /// </summary>
    private NoSelectionTrait? _noSelectedTrait;
    private RecordValueEditor? _prePopulatedContextField;
    private Task<bool>? _savingTask;
    private RecordValueEditor? _selected;
    private bool _showCancel;
    private AsyncRelayCommand<RecordViewModel>? _showHistoricalPopupCommand;
    private AsyncRelayCommand? _showContextRecordCommand;
    private bool _showSaveAndNew;
    private AsyncRelayCommand? _showStyleSelectorCommand;
    /// <summary>
    /// Cache behind SubsectionTraits; only the RecordTraits setter clears it.
    /// </summary>
    private IList<RecordValueEditor>? _subsections;
    private RelayCommand? _viewMainTabCommand;
    private readonly Stopwatch _lastAutoSave;
    /// <summary>
    /// Read by HasChanges, where any value that is itself an EditRecordViewModel with changes makes
    /// this editor report changes.
    /// </summary>
    private readonly Dictionary<RecordValueEditor, ViewModelBase> _subsectionTabViewModels;
    /// <summary>
    /// -1 means the main tab is selected; IsMainSelected tests exactly this value.
    /// </summary>
    private int _tabIndex;
    /// <summary>
    /// Holds the editor that was selected before the current one; both Select and the Selected
    /// setter update it.
    /// </summary>
    private RecordValueEditor? _lastSelected;
    private AsyncRelayCommand? _deleteCommand;
    private RecordViewModel? _contextRecord;
    /// <summary>
    /// Created with one permit, so at most one holder at a time.
    /// </summary>
    private readonly SemaphoreSlim _saveSemaphore;
    /// <summary>
    /// Cache behind Tabs; only the RecordTraits setter clears it.
    /// </summary>
    private IList<IRecordTypeTab>? _formTabs;
    private readonly IUserAccessService _userAccessService;

    private BannerNotification? _userAccessBannerNotification;

    public bool IsSoftSaved { get; private set; }
    /// <summary>
    /// Falls back to the message's record type when no base type was set directly.
    /// </summary>
    public RecordType? BaseRecordType => _baseRecordType ?? Message?.RecordType;
    /// <summary>
    /// A style icon is used only when a style exists and its icon is not AppIcon.None; otherwise
    /// the final record type supplies the icon.
    /// </summary>
    public AppIcon Icon => StyleData is { Icon: var styleIcon, } && styleIcon != (int)AppIcon.None
        ? (AppIcon) StyleData.Icon
        : FinalRecordType.GetIcon();

    public string? Name
    {
        get => _name;
        set
        {
            // Header falls back to Name when no explicit header is set, so a name change must also
            // notify Header.
            if (SetProperty(ref _name, value))
            {
                OnPropertyChanged(nameof(Header));
            }
        }
    }

    public string? Description => FinalRecordType?.Description;

    /// <summary>
    /// Computed once and cached; an editor whose visibility changes afterwards is not added or
    /// removed until RecordTraits is replaced.
    /// </summary>
    public IList<RecordValueEditor>? SubsectionTraits => _subsections ??= RecordTraits?
            .Where(t => t.IsVisible && IsSubsection(t))
            .ToList();

    public IList<EditorConditionalLogicExecutor>? Conditions { get; private set; }
    public StyleMetaData? StyleData => Record?.Style;

    /// <summary>
    /// Precedence: a non-blank style colour, then the final record type colour, then the base
    /// record type colour, then a fixed grey.
    /// </summary>
    public string? Color
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(StyleData?.Color))
            {
                return StyleData.Color;
            }

            if (FinalRecordType?.Color is { } recordTypeColor)
            {
                return recordTypeColor;
            }

            if (BaseRecordType?.Color is { } baseColor)
            {
                return baseColor;
            }

            return "#5f5f5f";
        }
    }

    public IRecordValueEditor CurrentEditor
    {
        get
        {
            if (Selected != null)
            {
                return Selected;
            }

            return _noSelectedTrait ?? (_noSelectedTrait = new NoSelectionTrait(this));
        }
    }

    public ICommand SaveCommand { get; }

    public bool IsDialog
    {
        get => _isDialog;
        set => SetProperty(ref _isDialog, value);
    }

    public bool ShowSaveAndNew
    {
        get => _showSaveAndNew;
        set => SetProperty(ref _showSaveAndNew, value);
    }


    public AsyncRelayCommand ShowContextRecordCommand => _showContextRecordCommand ??= new AsyncRelayCommand(ShowContextRecordDetails);
    public string? Header
    {
        get => _header ?? Name;
        set => SetProperty(ref _header, value);
    }

    public bool ShowTabBar => SubsectionTraits?.Any() == true;

    public ICommand CancelCommand => _cancelCommand ??= new AsyncRelayCommand(Cancel, CanCancel);

    public bool ShowCancel
    {
        get => _showCancel;
        set => SetProperty(ref _showCancel, value);
    }


    /// <summary>
    /// Checks run in order: field edits since load, then any nested subsection editor, then unsaved
    /// values or cascade changes of the record.
    /// </summary>
    public bool HasChanges
    {
        get
        {
            if (HasChangesAfterLoad)
            {
                return true;
            }

            foreach (var subsectionVms in _subsectionTabViewModels)
            {
                if (subsectionVms.Value is EditRecordViewModel editRecordSubVm && editRecordSubVm.HasChanges)
                {
                    return true;
                }
            }

            // Cascade changes count only when the record has an original that is active; otherwise
            // only unsaved field values decide the result.
            var changedCascade = false;
            if (Record.Original?.IsActive == true)
            {
                changedCascade = Record.GetHasChanges();
            }

            return HasUnsavedValues || changedCascade;
        }
    }

    /// <summary>
    /// An editor counts only if its trait data both has a value and reports it unsaved; null
    /// RecordTraits gives false.
    /// </summary>
    public bool HasUnsavedValues =>
        RecordTraits?.Any(recordTypeTrait => recordTypeTrait.TraitData?.HasValue == true && recordTypeTrait.TraitData?.HasUnsavedValue() == true) == true;


    /// <summary>
    /// False when there are no traits; true at the first editor whose trait data reports a change
    /// since load.
    /// </summary>
    public bool HasChangesAfterLoad
    {
        get
        {
            if (RecordTraits == null)
            {
                return false;
            }

            foreach (var recordTypeTrait in RecordTraits)
            {
                if (recordTypeTrait.TraitData?.HasChangesAfterLoad == true)
                {
                    return true;
                }
            }

            return false;
        }
    }

    public bool NavigatingPrevious { get; protected set; }
    public bool IsTaskForm => FinalRecordType?.IsTask == true;

    /// <summary>
    /// Setting marks the task complete or incomplete on the record. When completing and CanSave
    /// allows it, a prompt offers Save, which runs SaveCommand, or Cancel. The prompt is
    /// fire-and-forget so the setter does not wait on the user.
    /// </summary>
    public bool IsComplete
    {
        get => Record?.Archived == true;
        set
        {
            Record.CompleteTask(value);
            OnPropertyChanged(nameof(IsComplete));
            if (value && CanSave())
            {
                UserNotification.ShowSuccess(StringResources.EditRecord_SaveCompletedPrompt, StringResources.EditRecord_ConfirmSave,
                        [NotificationAction.ForCommand(SaveCommand, StringResources.Save, true), NotificationAction.NoOp(StringResources.Cancel),])
                    .SafeFireAndForget();
            }
        }
    }

    public ObservableCollection<RecordViewModel>? HistoricalData
    {
        get => _historicalData;
        set => SetProperty(ref _historicalData, value);
    }

    public AsyncRelayCommand<RecordViewModel> ShowHistoricalPopupCommand => _showHistoricalPopupCommand ??= new AsyncRelayCommand<RecordViewModel>(ShowHistoricalPopup);
    public RelayCommand ViewMainTabCommand => _viewMainTabCommand ??= new RelayCommand(ShowMainTab);

    public int TabIndex
    {
        get => _tabIndex;
        set
        {
            if (SetProperty(ref _tabIndex, value))
            {
                OnPropertyChanged(nameof(IsMainSelected));
                OnPropertyChanged(nameof(SelectedTab));
                // Tabs[0] is the main tab only when MainTabSupportsDataEntry inserted it;
                // otherwise this clears the first subsection tab's selection.
                if (value != -1 && Tabs.Count > 0)
                {
                    // Clear the main select
                    Tabs[0].IsSelected = false;
                }
            }
        }
    }

    public IList<IRecordTypeTab> Tabs => _formTabs ??= CreateSelectableTabs();
    /// <summary>
    /// Example: two subsection tabs plus visible form fields gives [Main, Sub1, Sub2], with Main
    /// pre-selected; subsections but no visible fields gives just [Sub1, Sub2].
    /// </summary>
    private IList<IRecordTypeTab> CreateSelectableTabs()
    {
        var tabs = SubsectionTraits?.OfType<IRecordTypeTab>().ToList();
        if (MainTabSupportsDataEntry)
        {
            var mainTab = new MainTab(ViewMainTab, this, FinalRecordType?.Name, Icon) { IsSelected = true, };
            if (tabs == null)
            {
                return [mainTab,];
            }
            tabs.Insert(0, mainTab);
        }

        return tabs;
    }

    /// <summary>
    /// Menu handler for the main tab: switches to the main tab, then marks the tapped item
    /// selected.
    /// </summary>
    private void ViewMainTab(MenuItem<EditRecordViewModel> arg)
    {
        ShowMainTab();
        arg.IsSelected = true;
    }

    /// <summary>
    /// Falls back to this editor both when the main tab is selected and when no subsection view
    /// model is set.
    /// </summary>
    public ViewModelBase SelectedTab => IsMainSelected ? this : CurrentSubsectionTab ?? this;

    public bool IsMainSelected => TabIndex == -1;

    public ProgressMessage? LoadProgress { get; private set; }
    public IReadOnlyList<Record>? BulkAddOriginData { get; private set; }

    /// <summary>
    /// True when any field is visible at this path. False when no field is visible but subsections
    /// exist. True when both are absent, so an empty form still gets a main tab.
    /// </summary>
    public bool MainTabSupportsDataEntry
    {
        get
        {
            if (VisibleFormFields?.Count() > 0)
            {
                return true;
            }

            if (SubsectionTraits?.Count > 0)
            {
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// The floating save button and context-record button depend on which subsection is showing, so
    /// both are re-notified.
    /// </summary>
    public ViewModelBase? CurrentSubsectionTab
    {
        get => _currentSubsectionTab;
        set
        {
            if (SetProperty(ref _currentSubsectionTab, value))
            {
                Logger.LogDebug("Subsection tab changed");
                OnPropertyChanged(nameof(SelectedTab));
                OnPropertyChanged(nameof(ShowFloatingSaveButton));
                OnPropertyChanged(nameof(ShowContextRecordButton));
            }
        }
    }

    protected internal DateTimeTraitDataEditor? CurrentFormDate { get; private set; }

    public bool AllowCustomizeFields
    {
        get => _allowCustomizeFields;
        set => SetProperty(ref _allowCustomizeFields, value);
    }

    public AsyncRelayCommand CustomizeFieldsCommand => _customizeFieldsCommand ??= new AsyncRelayCommand(ShowCustomizeFieldsScreen);
    public bool ShowTaskCompletionCheck => IsTaskForm && IsEdit;

    public bool IsStyleOverridable
    {
        get
        {
            // When the record type does not set the flag, the style can be overridden only if some
            // field is a geospatial trait.
            if (FinalRecordType?.MetaData?.StyleOverrideable is not { } styleOverridable)
            {
                return _recordTypeTraits?.Any(t => t.Trait?.DataType == DataType.GeoSpatial) == true;
            }

            // An explicit flag on the record type wins over the geospatial check: false blocks
            // overriding and true allows it.
            if (styleOverridable == false)
            {
                return false;
            }

            return true;
        }
    }

    #region StyleOverrideService

    public AsyncRelayCommand? ShowStyleSelectorCommand => _showStyleSelectorCommand ??= new AsyncRelayCommand(ShowStyleSelector);

    #endregion

    public MutableRecord? Record { get; internal set; }
    public ICommand NextCommand { get; }
    public IProjectStorage Storage { get; }
    public IAppSettings AppSettings { get; }

    public bool Disappearing { get; private set; }

    /// <summary>
    /// Runs only when the collection reference changes.
    /// </summary>
    public ObservableCollection<RecordValueEditor>? RecordTraits
    {
        get => _recordTypeTraits;
        protected set
        {
            var original = _recordTypeTraits;
            if (SetProperty(ref _recordTypeTraits, value))
            {
                // Old editors lose the handler, but only those absent from the new collection are
                // disposed, so editors carried over stay usable.
                if (original != null)
                {
                    foreach (var trait in original)
                    {
                        trait.PropertyChanged -= OnFieldPropertyChanged;
                        if (value?.Contains(trait) != true)
                        {
                            trait.Dispose();
                        }
                    }
                }
                if (value != null)
                {
                    foreach (var trait in value)
                    {
                        trait.PropertyChanged += OnFieldPropertyChanged;
                    }
                }
                // Cached subsections and tabs are cleared here so the next read rebuilds them from
                // the new editors.
                SynchronizeDisplayedFields();
                _subsections = null;
                _formTabs = null;
                OnPropertyChanged(nameof(VisibleFormFields));
                OnPropertyChanged(nameof(SubsectionTraits));
                OnPropertyChanged(nameof(Tabs));
                OnPropertyChanged(nameof(ShowTabBar));
            }
        }
    }

    /// <summary>
    /// Stable collection for binding; its contents are replaced by SynchronizeDisplayedFields
    /// rather than the collection itself.
    /// </summary>
    public ObservableCollection<RecordValueEditor> DisplayedFormFields { get; }

    /// <summary>
    /// Only visibility-related property changes trigger a rebuild of the displayed list.
    /// </summary>
    private void OnFieldPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(RecordValueEditor.IsVisible) or nameof(RecordValueEditor.IsShowing))
        {
            SynchronizeDisplayedFields();
        }
    }

    /// <summary>
    /// Clears and re-adds every visible field on the UI thread, because the collection is bound to
    /// the view.
    /// </summary>
    private void SynchronizeDisplayedFields()
    {
        App.InvokeOnUI(() => { DisplayedFormFields.Clear(); foreach (var field in VisibleFormFields ?? []) DisplayedFormFields.Add(field); });
    }
    /// <summary>
    /// Evaluated lazily on each enumeration, so it always reflects current visibility.
    /// </summary>
    public IEnumerable<RecordValueEditor>? VisibleFormFields => RecordTraits?.Where(t => t.IsVisible && t.ShowAtPath);

    public RecordValueEditor? Selected
    {
        get => _selected;
        set
        {
            var previous = _selected;
            if (SetProperty(ref _selected, value))
            {
                // The previous editor is deselected and remembered; reselecting the same editor
                // does nothing because SetProperty returns false.
                if (previous != null && value != previous)
                {
                    previous.IsSelected = false;
                    _lastSelected = previous;
                }
                OnPropertyChanged(nameof(CurrentEditor));
                InvalidateCustomKeys();
                // Runs on the thread pool without being awaited; failures go to the logger.
                Task.Run(InvalidateAutoSave).SafeFireAndForget(Logger);
            }
        }
    }

    /// <summary>
    /// With a field selected, shows keys only if its trait data has any; with none selected, defers
    /// to a nested subsection editor.
    /// </summary>
    public bool ShowCustomKeys => Selected is { } selected
        ? selected.TraitData?.CustomKeys?.Length > 0
        : CurrentSubsectionTab is EditRecordViewModel subsectionEditor && subsectionEditor.ShowCustomKeys;

    public ObservableCollection<MenuItem<CustomKey>?> CustomKeys { get; } = [ ];
    /// <summary>
    /// With no keys on the selected field, the menu is emptied. Otherwise it is patched by index
    /// rather than rebuilt: differing entries are replaced, extra ones appended and surplus ones
    /// removed from the end. Example: existing [A,B,C] and new [A,D] give keyCount 3; A is kept, B
    /// is replaced by D and C is removed, leaving [A,D].
    /// </summary>
    private void InvalidateCustomKeys()
    {
        if (Selected?.TraitData?.CustomKeys is not { } selectedValueCustomKeys)
        {
            OnPropertyChanged(nameof(ShowCustomKeys));
            if (CustomKeys.Count > 0)
            {
                App.InvokeOnUI(() => CustomKeys.Clear());
            }
            return;
        }

        var newKeys = selectedValueCustomKeys.Select(k => new MenuItem<CustomKey>(OnCustomKeyTap, k, k.DisplayKey)).ToList();
        App.InvokeOnUI(() =>
        {
            var keyCount = Math.Max(newKeys.Count, CustomKeys.Count);
            for (var index = 0; index < keyCount; index++)
            {
                if (newKeys.Count > index)
                {

                    if (CustomKeys.Count > index)
                    {
                        if (CustomKeys[index].Key != newKeys[index].Key)
                        {
                            CustomKeys[index] = newKeys[index];
                        }
                    }
                    else
                    {
                        CustomKeys.Add(newKeys[index]);
                    }
                }
                else
                {
                    // One removal per index past the new count, so old count minus new count items
                    // are dropped from the end.
                    CustomKeys.RemoveAt(CustomKeys.Count - 1);
                }
            }

            OnPropertyChanged(nameof(ShowCustomKeys));
        });
    }
    public event EventHandler<CustomKeyTapEventArgs>? PreviewCustomKeyTap;

    /// <summary>
    /// Subscribers to PreviewCustomKeyTap can set Handled to stop further processing. Otherwise
    /// only collection-valued fields respond. An empty or missing collection is first seeded with a
    /// default serialized collection, then the collection editor records the key, runs, reselects
    /// its parent and takes focus.
    /// </summary>
    private async Task OnCustomKeyTap(MenuItem<CustomKey> arg)
    {
        if (arg.Key is not { } customKey)
        {
            // Not a value
            return;
        }
        var previewArgs = new CustomKeyTapEventArgs(customKey);
        PreviewCustomKeyTap?.Invoke(this, previewArgs);
        if (previewArgs.Handled)
        {
            // Will handled on their end, probably a UI action
            return;
        }

        var selected = Selected;
        if (selected?.Trait is not { ValueType: DataValueType.Collection, } traitAsArray)
        {
            return;
        }

        if (selected.Value is not MutableDataCollection mutableCollection || !mutableCollection.Any())
        {
            var defaultTrait = new DefaultTrait { ValueType = DataValueType.Collection, };
            var defaultCollection = defaultTrait.Serialize();
            if (defaultCollection is not { } valueToSet)
            {
                return;
            }

            // Change notifications are raised after the value is replaced so bindings pick up the
            // seeded collection.
            selected.Value = valueToSet;
            selected.TraitDataProperty.InvokePropertyChanged();
            selected.TraitDataProperty.InvokePropertyChanging();
        }

        if (selected.Value is MutableDataCollection collection && collection.Any())
        {
            if (selected.TraitData is not CollectionTraitDataEditor { ArrayValues: { } arrayValues, } arrayEditor)
            {
                return;
            }

            arrayEditor.SetCustomKeyTapped(customKey);
            // An async void lambda cannot pass exceptions to a caller, so each stage catches and
            // logs its own errors.
            App.InvokeOnUI(async void () =>
            {
                try
                {
                    await arrayEditor.Execute(null);
                    if (arrayEditor.Parent != null)
                    {
                        await Select(arrayEditor.Parent);
                    }

                    arrayEditor.IsFocused = true;
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, $"Error executing array options for custom key {customKey}");
                }
                // Kept in its own try so the tapped key is reset even when executing the editor
                // failed.
                try
                {
                    arrayEditor.LastCustomKeyTapped = null;
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, $"Error invalidating custom key {customKey}");
                }
            });
        }
    }
    public ICommand PreviousCommand { get; }

    public bool IsEdit
    {
        get => _isEdit;
        private set => SetProperty(ref _isEdit, value);
    }

    public IApplication App { get; }
    /// <summary>
    /// Prefers the message's final record type, falling back to BaseRecordType.
    /// </summary>
    public RecordType? FinalRecordType => Message?.FinalRecordType ?? BaseRecordType;

    public RecordViewModel? ContextRecord
    {
        get => _contextRecord;
        private set
        {
            if (SetProperty(ref _contextRecord, value))
            {
                OnPropertyChanged(nameof(ShowContextRecordButton));
                OnPropertyChanged(nameof(ContextCaption));
            }
        }
    }

    public EditRecordViewModel(IApplication app, IProjectStorage storage, IAppSettings appSettings, IAccountManager subscriptionManager, IUserAccessService userAccessService, ILoggerFactory loggerFactory) : base(loggerFactory)
    {
        _subscriptionManager = subscriptionManager;
        _loggerFactory = loggerFactory;
        _lastAutoSave = new Stopwatch();
        _userAccessService = userAccessService;
        App = app;
        Storage = storage;
        AppSettings = appSettings;
        // GoBack, GoNext's counterpart, steps back from the selected field; GoPrevious steps back from a focused field.
        PreviousCommand = new AsyncRelayCommand(GoBack);
        // Save can run only when CanSave allows it.
        NextCommand = new AsyncRelayCommand(GoNext);
        SaveCommand = new AsyncRelayCommand(SaveOnBackgroundTask, CanSave);
        // Must exist before RecordTraits is assigned, because that setter fills this collection
        // through SynchronizeDisplayedFields.
        DisplayedFormFields = [ ];
        // Assigned through the setter so handlers are attached and the displayed list is
        // synchronised; App is already set, which the UI-thread call needs.
        RecordTraits = [ ];
        _subsectionTabViewModels = new Dictionary<RecordValueEditor, ViewModelBase>();
        Record = new MutableRecord();
        // Set on the field so the main tab starts selected without notifications or building Tabs.
        _tabIndex = -1;
        _saveSemaphore = new SemaphoreSlim(1, 1);

        ShuttingDownMessage.Register(this, OnPreviewShutdownAction);

        // The delete command is created lazily, so the null-conditional skips re-evaluation until
        // it exists.
        ShowDeleteObservable.Subscribe(_ => _deleteCommand?.InvalidateCanExecute()).DisposeWith(this);
    }

    public IRecordEditor? SubsectionParent => Message?.SubsectionParent.Item2;

    /// <summary>
    /// Tabs listed in Tabs switch TabIndex. Plain editors become Selected, are flagged selected and
    /// have their OnSelected awaited. Any other kind of editor is ignored.
    /// </summary>
    public async Task Select(IRecordValueEditor selected)
    {
        switch (selected)
        {
            // There are individual tabs.  Need to show the page for given tab
            case IRecordTypeTab tab when Tabs.Contains(tab):
                TabIndex = Tabs.IndexOf(tab);
                break;
            case RecordValueEditor editor:
                _lastSelected = Selected;
                Selected = editor;
                editor.IsSelected = true;
                await (editor.TraitData?.OnSelected() ?? Task.CompletedTask);
                break;
        }
    }

    /// <summary>
    /// False when there is neither a message nor an edit in progress; otherwise true whenever
    /// RecordTraits is non-null, which the attribute tells the compiler.
    /// </summary>
    [MemberNotNullWhen(true, nameof(RecordTraits))]
    public bool CanSave()
    {
        if (Message == null && !IsEdit)
        {
            return false;
        }

        // Allow sub-screen form to show prior to load completion
        return RecordTraits != null;
    }

    public bool Loaded { get; private set; }
    public event EventHandler? LoadComplete;

    /// <summary>
    /// Requires a parent editor, a parent field with a trait, and an array value type; any missing
    /// part gives false.
    /// </summary>
    public bool PresentAsSubsection
    {
        get
        {
            if (Message?.SubsectionParent.Item2 == null)
            {
                return false;
            }

            if (Message.SubsectionParent.Item1?.Trait is not { } trait)
            {
                return false;
            }
            if (trait.ValueType != DataValueType.Array)
            {
                return false;
            }

            return true;
        }
    }

    public bool IsSoftSaving { get; private set; }

    public bool HasPrepopulatedGeometry => Message?.PrePopulatedGeoSpatial?.Count > 0;


    public AsyncRelayCommand DeleteCommand => _deleteCommand ??= new AsyncRelayCommand(Delete, () => ShowDelete);


    [ReactiveProperty]
    public bool ShowDelete => Record?.Id != null;

    public bool HasContextRecord => ContextRecord != null;

    /// <summary>
    /// Name of the context record, shown on its button.
    /// </summary>
    public string? ContextCaption => ContextRecord?.RecordName;

    /// <summary>
    /// Hidden inside a subsection presentation and while a subsection tab is showing.
    /// </summary>
    public bool ShowContextRecordButton => HasContextRecord && !PresentAsSubsection && CurrentSubsectionTab == null;
}
