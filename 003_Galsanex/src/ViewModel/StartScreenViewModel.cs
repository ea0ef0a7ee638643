/*
 * Walks the user down a chain of record types read from the project hierarchy. The first level
 * lists records of the first type. Picking a record pushes it onto a selection stack and lists
 * records of the next type, filtered to that record as origin. At the last level, picking a record
 * opens a workspace instead. Search results from the embedded SearchViewModel flow through a
 * DynamicData pipeline into Items, wrapped as StartScreenItem and sorted by the active sort
 * option. Back navigation pops the stack and reloads the level above. Load (run from OnAppeared)
 * must succeed before SelectItem, back navigation or loading from the start, because those
 * dereference Workflow with the null-forgiving operator.
 */
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using DynamicData.Binding;
using Humanizer;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Abstractions;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel.RecordTypeDesign;
using Galsanex.ViewModel.Workspaces;
using CommunityToolkit.Mvvm.ComponentModel;

[assembly: InternalsVisibleTo("Galsanex.Core.Tests")]
namespace Galsanex.ViewModel;

/// <summary>
/// A screen view model driven by StartScreenMessage, which OnAppeared receives and uses to decide
/// between a fresh load and a reload.
/// </summary>
public class StartScreenViewModel : ScreenViewModel<StartScreenMessage>, ISearchViewModelParent
{
    /// <summary>
    /// Filled by the Bind call in the constructor and updated on the UI thread through ObserveOnUI.
    /// </summary>
    private readonly ReadOnlyObservableCollection<StartScreenItem> _items;
    /// <summary>
    /// Owns the subscription of the results pipeline; Dispose(bool) releases it.
    /// </summary>
    private readonly CompositeDisposable _cacheDisposables;
    /// <summary>
    /// One entry per level descended; the top entry is the parent record of the list currently
    /// shown, and an empty stack means the first level.
    /// </summary>
    private readonly Stack<StartScreenItem> _selectionPath;

    public ReadOnlyObservableCollection<StartScreenItem> Items => _items;
    public SearchViewModel SearchViewModel { get; }

    public StartScreenViewModel(IApplication app, IProjectStorage storage)
    {
        _selectionPath = new Stack<StartScreenItem>();

        App = app;
        Storage = storage;
        AddButtonCommand = new AsyncRelayCommand(OnAddButtonClick);
        // Results are selectable and the selection view is shown as a dialog.
        SearchViewModel = new SearchViewModel(this, App, Storage, Logger)
        {
            CanShowColumnSelector = false,
            CanResultsBeSelected = true,
                SelectionViewModel =
                {
                    IsViewAsDialog = true
                }
            };
        SearchViewModel.SearchComplete += OnSearchCompleted;
        // The ??= keeps any filter function that is already set and only installs OnFilterFilter
        // when none exists.
        SearchViewModel.QuickFiltersViewModel.IncludedFilterFunc ??= OnFilterFilter;

        var menuItemsToRemove = new HashSet<RecordMultiSelectViewModel.MenuItems>
            {
                RecordMultiSelectViewModel.MenuItems.Filter,
                RecordMultiSelectViewModel.MenuItems.Add,
                RecordMultiSelectViewModel.MenuItems.View
            };
        // Off the desktop platform the Feed entry is removed as well as Filter, Add and View.
        if (App.Platform != ApplicationPlatform.Desktop)
        {
            menuItemsToRemove.Add(RecordMultiSelectViewModel.MenuItems.Feed);
        }
        SearchViewModel.SelectionViewModel.SelectedMenuItems.RemoveAll(x => menuItemsToRemove.Contains(x.Key));

        _cacheDisposables = new CompositeDisposable();

        // Created, Updated and RecordDate sort by the record's timestamps; any other option sorts
        // by record name, falling back to form name when the record name is null.
        var sortKeySelector = SearchViewModel.GetSortingComparisonObservable<StartScreenItem>(
            static (model, option, _) => option switch
            {
                SortOption.Created => model.Result.LocalCreated,
                SortOption.Updated => model.Result.LocalUpdated,
                SortOption.RecordDate => model.Result.RecordDate,
                _ => model.Result.RecordName ?? model.Result.FormName,
            });

        // Each result is wrapped in a StartScreenItem; DisposeMany disposes wrappers as they leave
        // the cache. Bind with 25 resets the collection when a change set exceeds 25 changes.
        // After every change set, each item re-raises IsLast, because inserts and re-sorts can
        // move which item is last.
        SearchViewModel.SearchResultsSource
            .Connect()
            .Transform(r => new StartScreenItem(r, this))
            .DisposeMany()
            .Sort(sortKeySelector)
            .ObserveOnUI(app)
            .Bind(out _items, 25)
            .Subscribe(a => _items.ForEach(item => item.RaisePropertyChanged(nameof(StartScreenItem.IsLast))))
            .DisposeWith(_cacheDisposables);
    }

    /// <summary>
    /// The Workflow node whose record type is listed now; Next is the level below and Previous the
    /// level above.
    /// </summary>
    public LinkedListNode<RecordType>? CurrentScreen
    {
        get;
        set => SetProperty(ref field, value);
    }

    public IApplication App { get; }
    public IProjectStorage Storage { get; }

    public string? Header
    {
        get;
        set => SetProperty(ref field, value);
    }

    public IList<RecordDataColumnHeader> Headers
    {
        // Built lazily on first read, so the header event wiring in CreateHeaders happens only
        // then.
        get => field ??= CreateHeaders();
        set => field = value;
    }

    public bool HasResults => Items?.Any() == true;

    /// <summary>Shows selector for new record types.</summary>
    public AsyncRelayCommand AddButtonCommand { get; }

    /// <summary>
    /// On a real change, exactly the new header is marked selected and every other header is
    /// cleared.
    /// </summary>
    public RecordDataColumnHeader? SelectedHeader
    {
        get;
        set
        {
            if (SetProperty(ref field, value))
            {
                foreach (var header in Headers)
                {
                    header.IsSelected = header == value;
                }
            }
        }
    }

    public StartScreenItem? SelectedItem
    {
        get;
        set
        {
            // Only an actual change refreshes the command and the dependent properties.
            if (SetProperty(ref field, value))
            {
                OnSelectedItemChanged();
            }
        }
    }

    /// <summary>
    /// Null when nothing has been picked yet.
    /// </summary>
    public StartScreenItem? LastSelectionPath => _selectionPath?.Count is > 0 ? _selectionPath.Peek() : null;

    public bool HasSelectedItem => SelectedItem is not null;

    public string? FormName
    {
        get;
        // Stored lowercased, so "Site" is kept as "site"; null stays null.
        set => SetProperty(ref field, value?.ToLower());
    }

    public string? SubHeader
    {
        get;
        set => SetProperty(ref field, value);
    }

    /// <summary>
    /// Created on first access; CanShowMoreInfo gates execution on a selected item.
    /// </summary>
    public AsyncRelayCommand? ShowMoreInfoCommand => field ??= new AsyncRelayCommand(ShowMoreInfo, CanShowMoreInfo);

    public AsyncRelayCommand<StartScreenItem>? SelectItemCommand => field ??= new AsyncRelayCommand<StartScreenItem>(SelectItem);

    public LinkedList<RecordType>? Workflow { get; private set; }

    public ListAnimationType Animation
    {
        get;
        set => SetProperty(ref field, value);
    }

    public AppIcon SelectedFormIcon => SelectedItem?.Result.Icon ?? AppIcon.Unknown;
    /// <summary>
    /// Falls back to black when nothing is selected.
    /// </summary>
    public string SelectedFormColor => SelectedItem?.FormColor ?? "#000000";

    /// <summary>
    /// A result picked from search is wrapped and run through SelectItem exactly like a tap in the
    /// list, so it may descend a level or open a workspace. It reports true in every case.
    /// </summary>
    public async Task<bool> OnSearchResultSelected(RecordViewModel result)
    {
        await SelectItem(new StartScreenItem(result, this)).ConfigureAwait(false);

        return true;
    }

    /// <summary>
    /// Decides whether a quick filter applies. A filter with no record type restriction passes.
    /// With a workflow, it passes when any of its type IDs equals a workflow type's ID or names a
    /// type that descends from one. For example, with workflow [Region, Site] and filter IDs [X], X
    /// passes if it is Region, Site or a descendant of either.
    /// </summary>
    private async Task<bool> OnFilterFilter(QuickFilter arg)
    {
        if (arg.Query.RecordTypeFilters == null || arg.Query.RecordTypeFilters.Length == 0)
        {
            return true;
        }

        if (Workflow != null)
        {
            if (arg.Query.RecordTypeFilters == null)
            {
                return true;
            }

            foreach (var workflowRecordType in Workflow)
            {
                foreach (string filterID in arg.Query.RecordTypeFilters)
                {
                    if (workflowRecordType.Id == filterID)
                    {
                        return true;
                    }

                    // The lookup is repeated for every workflow level, because the descendant test
                    // is made against each level's ID in turn.
                    RecordType? filterType = await Storage.LookupAsync<RecordType>(filterID);
                    if (filterType is not null && await Storage.IsDescendent(filterType, workflowRecordType.Id))
                    {
                        return true;
                    }
                }
            }
        }
        else
        {
            // If there's no workflow we shouldn't have eneterd the form at all - let it pass
            return true;
        }

        // Reached only when no filter ID matched any workflow level.
        return false;
    }

    /// <summary>
    /// Items and HasResults are re-raised so bindings pick up the finished search.
    /// </summary>
    private void OnSearchCompleted(object? sender, AfterSearchCompleteEventArgs e)
    {
        OnPropertyChanged(nameof(Items));
        OnPropertyChanged(nameof(HasResults));
    }

    private void OnSelectedItemChanged()
    {
        // Keeps the More Info command's enabled state in step with the selection.
        ShowMoreInfoCommand.InvalidateCanExecute();

        OnPropertyChanged(nameof(HasSelectedItem));
        OnPropertyChanged(nameof(SelectedFormColor));
        OnPropertyChanged(nameof(SelectedFormIcon));
    }

    private Task OnAddButtonClick()
    {
        return ShowCreateNewRecordSelector();
    }

    /// <summary>
    /// A single record-name header; its PreviewSelect goes to OnHeaderSelected, which takes over
    /// the selection logic.
    /// </summary>
    private List<RecordDataColumnHeader> CreateHeaders()
    {
        var recordNameHeader = new RecordDataColumnHeader(RecordColumnHeaderType.RecordName, null);
        recordNameHeader.PreviewSelect += OnHeaderSelected;

        return [recordNameHeader];
    }

    /// <summary>
    /// Clears the previous header, marks the event handled so the header does not select itself,
    /// and reselecting the same header flips IsToggled. It then sorts by name in the direction
    /// IsToggled gives. For example, two clicks on the name header sort one way and then the other.
    /// </summary>
    private async void OnHeaderSelected(object? sender, HandledEventArgs e)
    {
        if (SelectedHeader != null && SelectedHeader != sender)
        {
            SelectedHeader.IsSelected = false;
        }

        var header = (RecordDataColumnHeader)sender!;
        e.Handled = true;
        if (header.IsSelected)
        {
            // Same header - toggle the sort direction
            header.IsToggled = !header.IsToggled;
        }

        SelectedHeader = header;
        await SearchViewModel.SelectSortOption(SortOption.Name, header.IsToggled).ConfigureAwait(false);
    }

    /// <summary>
    /// Once the stack holds Workflow.Count - 1 entries, the user is at the last level and the
    /// record opens in a Stage workspace. With three levels, the first two picks push and descend,
    /// and the third pick (count 2 &gt;= 2) opens the workspace. Otherwise the item is pushed
    /// before loading, so LoadFromSelection and back navigation see it on top.
    /// </summary>
    public async Task SelectItem(StartScreenItem value)
    {
        Logger.LogInformation($"Start item selected: {value.RecordName}");
        if (_selectionPath.Count >= Workflow!.Count - 1)
        {
            await new WorkspaceHostMessage(value.Result.Record, new WorkspaceType[] { WorkspaceType.Stage })
                .Show()
                .ConfigureAwait(false);
        }
        else
        {
            // display selected item
            SelectedItem = value;

            // Forward direction
            Animation = ListAnimationType.SlideIn;

            // push to previous screens
            _selectionPath.Push(value);

            // Load next screen with selected animation
            await LoadFromSelection(value, ListAnimationType.SlideIn);
        }
    }

    /// <summary>
    /// Lowercases the name and prefixes the an-article when its first letter is a vowel, otherwise
    /// the a-article; "Order" becomes the an-article plus "order". The name must be non-empty,
    /// since index 0 is read without a check.
    /// </summary>
    private static string GetProperRecordTypeName(string formName)
    {
        var typeName = formName.ToLower();
        typeName = typeName[0] switch
        {
            'a' or 'e' or 'i' or 'o' or 'u' => StringResources.IndefiniteArticle_An + typeName,
            _ => StringResources.IndefiniteArticle_A + typeName,
        };

        return typeName;
    }

    /// <summary>
    /// Pluralizes and then title-cases with Humanizer, so "site visit" becomes "Site Visits".
    /// </summary>
    public static string ToUpperPlural(string formName)
    {
        return formName.Pluralize().Titleize();
    }

    /// <summary>
    /// With no workflow there is nowhere to go back to. Away from the first level, back is always
    /// possible; on the first level the base class decides.
    /// </summary>
    public override bool CanNavigateBack()
    {
        if (Workflow == null)
        {
            return false;
        }

        return CurrentScreen != Workflow.First || base.CanNavigateBack();
    }

    /// <summary>
    /// Moves CurrentScreen up a node, staying on the first node when there is no previous one.
    /// </summary>
    public override async Task OnNavigateBack(BackNavigationArgs args)
    {
        CurrentScreen = CurrentScreen?.Previous ?? Workflow!.First;

        // nothing in the path? Go to the home screen
        if (_selectionPath.Count <= 0)
        {
            // The event is left unhandled here, so the surrounding navigation handles back itself.
            return;
        }

        var msg = await ProgressMessage.ShowAsync().ConfigureAwait(false);
        // Handled is set so only this view model's level change happens.
        args.Handled = true;

        _selectionPath.Pop();
        // Filters from the level being left are cleared silently before the parent level reloads.
        await SearchViewModel.FilterOptions.SilentClearFilters();
        if (_selectionPath.Count > 0)
        {
            SelectedItem = _selectionPath.Peek();
            await LoadFromSelection(SelectedItem, ListAnimationType.SlideBack);
        }
        else
        {
            SelectedItem = null;
            await LoadFromStart(ListAnimationType.SlideBack);
        }

        await msg.Hide();
    }

    /// <summary>
    /// The parent for a new record is the selected item or, failing that, the top of the stack; it
    /// may be null on the first level.
    /// </summary>
    private async Task ShowCreateNewRecordSelector()
    {
        var selectedParent = SelectedItem?.Result
            ?? (_selectionPath?.Count > 0 ? _selectionPath.Peek().Result : null);
        if (CurrentScreen == null)
        {
            Logger.LogError("Failed to determine the selected screen from selected parent " + selectedParent?.FormName);
            return;
        }

        // The child types of the current level decide whether a type choice is offered at all.
        var children = await Storage.GetChildRecordTypes(CurrentScreen.Value).ConfigureAwait(false);

        // Template editing is offered when children exist or advanced form features are enabled.
        var allowTemplateEditing = children.Count > 0 || TemplateDesignerViewModel.AllowAdvancedFormFeatures;

        // Shortcut dialog if there is no choice,.
        if (children.Count == 0)
        {
            // The selector's access rule and notification hold on the shortcut too.
            var requiredAccess = RecordTypeSelectorViewModel.DetermineRequiredAccess(CurrentScreen.Value, false, children.Count);
            // The editor opens only when the access check does not refuse the user.
            if (!await RecordTypeSelectorViewModel.IsRefused(App.Ioc.Get<IUserAccessService>(), requiredAccess, CurrentScreen.Value.Name).ConfigureAwait(false))
            {
                await ShowNewRecordScreen(CurrentScreen.Value, selectedParent).ConfigureAwait(false);
            }
            return;
        }

        var formTypeSelector = new RecordTypeSelectorMessage(new[] { CurrentScreen.Value }, false)
        {
            Origin = selectedParent?.Record,
            AllowTemplateEditing = allowTemplateEditing,
        };

        // Did they actually select anything?
        formTypeSelector.AfterHidden(async _ =>
        {
            if (formTypeSelector.Selected == null)
            {
                // If they created a new template
                if (formTypeSelector.NewRecordTypeMsg != null)
                {
                    // When the user created a new record type instead of picking one, the workflow
                    // is updated once that editor closes with both a record type and a group.
                    formTypeSelector.NewRecordTypeMsg.AfterHidden(async args =>
                    {
                        if (args is { ResultRecordType: not null, ResultGroup: not null })
                        {
                            // the group type was probably changed by their edits
                            await InvalidateWorkflow(CurrentScreen.Value, args.ResultGroup).ConfigureAwait(false);
                        }
                    });
                }
                return;
            }

            var originalCategory = formTypeSelector.Selected;

            // Opens the editor for the chosen type, prepopulated with the parent.
            await ShowNewRecordScreen(originalCategory, selectedParent).ConfigureAwait(false);
        });

        await formTypeSelector.Show().ConfigureAwait(false);
    }

    /// <summary>Loads the available form types based on the current form type.</summary>
#pragma warning disable RCS1046 // Asynchronous method name should end with 'Async'.
    public override async Task OnAppeared(StartScreenMessage message)
#pragma warning restore RCS1046 // Asynchronous method name should end with 'Async'.
    {
        // The base screen logic runs first; IsReshow then chooses between keeping the current
        // level and starting over.
        await base.OnAppeared(message).ConfigureAwait(false);
        Logger.LogDebug($"Loading start screen. Reshow: {message.IsReshow}");
        await Load(message.IsReshow).ConfigureAwait(false);
    }

    /// <summary>
    /// A progress indicator covers workflow loading. Exceptions are logged and shown to the user,
    /// and count as not loaded, in which case this screen's message is hidden. On a reload with a
    /// non-empty stack, the top item's level is rebuilt; otherwise loading starts from the first
    /// level.
    /// </summary>
    public async Task Load(bool reload)
    {
        // Restore the workflow from project settings
        var msg = await ProgressMessage.ShowAsync().ConfigureAwait(false);
        var loaded = false;
        try
        {
            loaded = await LoadWorkflow();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, ex.Message);
            await UserNotification.ShowError(ex.Message, StringResources.StartScreen_FailedToLoad);
        }

        await msg.Hide();
        if (!loaded)
        {
            if (Message is not null)
            {
                await Message.Hide();
            }

            return;
        }

        // Did we already have a start selected?
        if (reload && _selectionPath.Count > 0)
        {
            var currentSelection = _selectionPath.Peek();
            Logger.LogInformation($"Re-loading start screen from {currentSelection.RecordName}");
            await LoadFromSelection(currentSelection, ListAnimationType.None);
        }
        else
        {
            Logger.LogInformation($"Loading start screen");
            await LoadFromStart(ListAnimationType.None).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Resolves the hierarchy's IDs to record types in order, skipping IDs that do not resolve.
    /// When none resolve, the local count is only used for diagnostic logging, except that a retry
    /// with no local types gives up at once.
    /// </summary>
    private async Task<bool> LoadWorkflow(bool isRetry = false)
    {
        var workflow = Storage.ProjectTemplateInfo?.ProjectHierarchy;
        if (workflow == null)
        {
            Logger.LogError("Project did not contain a start workflow");
            return false;
        }

        var recordTypes = new List<RecordType>();
        foreach (var recordTypeId in workflow)
        {
            var recordType = await Storage.LookupAsync<RecordType>(recordTypeId);
            if (recordType != null)
            {
                recordTypes.Add(recordType);
            }
        }

        if (recordTypes.Count == 0 && workflow.Length > 0)
        {
            var localCount = await Storage.GetLocalCount<RecordType>();
            if (localCount <= 0)
            {
                if (isRetry)
                {
                    Logger.LogError("Workflow recordTypes coult not be found");
                    return false;
                }

                Logger.LogError("User is not authenticated, but no recordTypes exist in the DB");
            }
            else
            {
                Logger.LogWarning($"{localCount} recordTypes exist in the database but none match the workflow IDs");
            }
        }

        // Items are added only when non-null, so this tests for an empty list.
        if (recordTypes.FirstOrDefault() == null)
        {
            Logger.LogWarning("Failed to map start screen workflow to actual recordTypes in the database");
            foreach (var item in workflow)
            {
                Logger.LogWarning($"Failed to find recordType ID: {item}");
            }

            Message?.Hide();
            await UserNotification.ShowError(StringResources.StartScreen_NoProjectHierarchy, StringResources.Error);
            return false;
        }

        // A linked list so levels can step to Next and Previous nodes.
        Workflow = new LinkedList<RecordType>(recordTypes);

        // Track start screen workflow
        try
        {
            // Tracking failures are logged and do not fail the load.
            App.TrackEvent("Start Screen",
                new Dictionary<string, string>
                {
                    { "Start RecordType", recordTypes.FirstOrDefault()?.Name! },
                    { "Levels", recordTypes.Count.ToString() }
                });

        }
        catch (Exception ex)
        {
            Logger.LogError(ex, ex.Message);
        }

        return true;
    }

    /// <summary>Load sub-items - the ones below the currently-selected item.</summary>
    /// <param name="selected"></param>
    /// <param name="animate"></param>
    /// <remarks>Triggers the data storage to reload.</remarks>
    protected async Task LoadFromSelection(StartScreenItem selected, ListAnimationType animate)
    {
        // locate the current selection in the linked list
        var current = Workflow!.Find(selected.Result.RecordType);

        if (current is null)
        {
            // Must be a child class...
            foreach (var item in Workflow!)
            {
                if (await Storage.IsDescendent(selected.Result.RecordType, item.Id))
                {
                    current = Workflow!.Find(item);
                    break;
                }
            }

            if (current is null)
            {
                if (CurrentScreen?.Value != null
                    && await Storage.IsDescendent(selected.Result.RecordType, CurrentScreen.Value.Id))
                {
                    current = CurrentScreen;
                }
            }
        }

        // CurrentScreen becomes the level below. It is null at the last level or when no match was
        // found, and LoadItems then gets no type filter.
        CurrentScreen = current?.Next;

        // Update the UI
        Header = selected.RecordName;
        // FormName is lowercased by its setter before the article is added to the subheader.
        FormName = CurrentScreen?.Value.Name;
        if (FormName is { } formName)
        {
            var properName = GetProperRecordTypeName(formName);
            SubHeader = string.Format(StringResources.StartScreen_SelectFormType, properName);
        }
        else
        {
            SubHeader = null;
        }

        await LoadItems(CurrentScreen?.Value, selected.Result.Record, animate);
    }

    /// <summary>
    /// Resets to the first level with the database name as header, then loads its items on the
    /// thread pool with no parent record.
    /// </summary>
    protected Task LoadFromStart(ListAnimationType animate)
    {
        Logger.LogDebug("Loading from beginning of start screen workflow");
        CurrentScreen = Workflow!.First!;

        Header = Storage.ActiveDatabaseName;
        FormName = CurrentScreen.Value.Name;
        SubHeader = string.Format(StringResources.StartScreen_ChooseToBegin, GetProperRecordTypeName(CurrentScreen.Value.Name!));

        return Task.Run(async () =>
        {
            await LoadItems(CurrentScreen.Value, null, animate);
        });
    }

    /// <param name="workflowRecordTypeFilter">Filter the results to items based on this record type</param>
    /// <param name="selectedRecord">Really the selected parent record. Filters the results to those with this parent</param>
    /// <param name="animation">Animate at the end of loading</param>
    public async Task LoadItems(RecordType? workflowRecordTypeFilter, Record? selectedRecord, ListAnimationType animation)
    {
        Animation = animation;
        var sw = Stopwatch.StartNew();

        // A single affixed type limits results to that level; null removes the restriction.
        SearchViewModel.FilterOptions.AffixedFormFilters = workflowRecordTypeFilter != null ? new List<RecordType> { workflowRecordTypeFilter } : null;
        await SearchViewModel.FilterOptions.SetOriginRecordFilter(selectedRecord).ConfigureAwait(false);
        SearchViewModel.SearchBoxText = null;
        SearchViewModel.SelectedJumpTo = null;
        // Need to refresh subforms in case adding a subform causes us to cross the multiFormSelector threshold
        if (SearchViewModel.FilterOptions.RecordTypeFilterOptions is null)
        {
            await SearchViewModel.FilterOptions.LoadFilterOptions().ConfigureAwait(false);
        }
        await SearchViewModel.InvalidateSearch().ConfigureAwait(false);

        Logger.LogDebug($"Took {sw.ElapsedMilliseconds} ms to load {SearchViewModel.SearchResults?.Count} {FormName}s");

        // Update UI
        OnPropertyChanged(nameof(HasResults));

        Animation = ListAnimationType.None;
    }

    /// <summary>
    /// More Info is enabled only while an item is selected.
    /// </summary>
    private bool CanShowMoreInfo()
    {
        if (SelectedItem is null)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Guards again in case the command runs without a selection.
    /// </summary>
    private Task ShowMoreInfo()
    {
        if (SelectedItem is not null)
        {
            return new RecordDetailsScreenMessage(SelectedItem.Result.Record).Show();
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// With a parent, the new record gets a prepopulated relationship field pointing at it.
    /// </summary>
    private Task ShowNewRecordScreen(RecordType selected, RecordViewModel? selectedParent)
    {
        var recordMessage = new EditRecordMessage(selected);
        if (selectedParent != null)
        {
            recordMessage.PrepopulatedRecords = [
                new EditRecordMessage.PrepopulatedRelationshipField(selectedParent.Record)
            ];
        }

        return recordMessage.Show();
    }

    /// <summary>
    /// The pipeline subscription is released only on managed disposal.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        if (disposing)
        {
            _cacheDisposables.Dispose();
        }
    }

    /// <summary>
    /// Replaces the current node's record type and rewrites every matching ID in the project
    /// hierarchy list in place. It warns when the new type is not the original's group parent. When
    /// the hierarchy is null, the loop condition compares with null, is false, and nothing is
    /// rewritten.
    /// </summary>
    private Task InvalidateWorkflow(RecordType originalCategory, RecordType newCategory)
    {
        CurrentScreen!.Value = newCategory;

        IList<string>? hierarchy = Storage.ProjectTemplateInfo?.ProjectHierarchy;
        for (var i = 0; i < hierarchy?.Count; ++i)
        {
            if (hierarchy[i] == originalCategory.Id)
            {
                Logger.LogInformation($"Updating workflow step {i} from id {originalCategory.Id} ({originalCategory.Name}) to {newCategory.Id} ({newCategory.Name})");
                if (originalCategory.GroupParentId != newCategory.Id)
                {
                    Logger.LogWarning($"Changing workflow index {i} from {originalCategory.Name} to {newCategory.Name} but it is not a parent of {originalCategory.Name}");
                }

                hierarchy[i] = newCategory.Id;
            }
        }

        // One way or another, project defaults are now hardcoded
        return Task.CompletedTask;
    }
}
