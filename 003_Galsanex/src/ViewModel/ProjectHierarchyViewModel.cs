/*
 * Shows the project hierarchy as an editable tab and writes changes back through the template
 * manager. The hierarchy is an ordered list of record types, one per level. Load reads the saved
 * record type IDs and builds one ProjectHierarchyItem per ID. After that, every Add to
 * WorkflowItems and every AddNewWorkflowItem call runs InvalidateTemplateWorkflow, which compares
 * the list with the saved levels under a one-slot lock. AddLevel offers record types related to
 * the current last level, or top-level forms with relationships when the list is empty, and falls
 * back to creating or picking a record type and linking forms to it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.Mutable;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel.RecordTypeDesign;

namespace Galsanex.ViewModel;

public partial class ProjectHierarchyViewModel : ViewModelBase, ITabItem
{
    private readonly IAnalytics _analytics;

    public ITemplateManager TemplateManager { get; }
    public ILocations Locations { get; }
    public IApplication App { get; }

    /// <summary>
    /// Backing field for NewRecordType, built once so a selector's result can be matched against it
    /// by reference.
    /// </summary>
    private RecordType? _newRecordType;
    private AsyncRelayCommand? _addWorkflowItemCommand;
    /// <summary>
    /// Cache that maps top-level record types to their external relationships, holding only types
    /// with at least one. It is cleared on Load, on trait data changes and after relationship
    /// edits, and rebuilt by GetRelationshipDictionary.
    /// </summary>
    private Dictionary<RecordType, IReadOnlyCollection<RecordTypeTrait>>? _oneToManyForms;
    private ObservableCollection<ProjectHierarchyItem>? _workflowItems;
    /// <summary>
    /// One-slot lock so that two hierarchy saves never interleave. AddNewWorkflowItem starts two of
    /// them: one through the collection handler and one directly.
    /// </summary>
    private readonly SemaphoreSlim _hierarchySaveLock = new(1, 1);

    public ProjectHierarchyViewModel(ITemplateManager templateManager, ILocations locations, IApplication app, IAnalytics analytics, ILogger logger) : base(logger)
    {
        _analytics = analytics;
        TemplateManager = templateManager;
        Locations = locations;
        App = app;
        HeaderText = StringResources.ProjectHierarchy_HeaderText;
        TemplateManager.DataChanged += OnTemplateDataChanged;
    }

    private void OnTemplateDataChanged(object? sender, Galsanex.Storage.DataObjectChangedEventArgs e)
    {
        // A trait change can add or remove relationships, so the cache is dropped and the whole
        // hierarchy is reloaded on the UI thread.
        if (e.ChangedTypesInclude<RecordTypeTrait>())
        {
            _oneToManyForms = null;
            e.AddHandlingTask(() =>
            {
                return App.InvokeOnUIAsync(Load);
            }, false);
        }
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing)
        {
            // Assigning null through the setter also detaches OnWorkflowItemsChanged from the old
            // collection.
            WorkflowItems = null;
            TemplateManager.DataChanged -= OnTemplateDataChanged;
        }
    }

    private async void OnWorkflowItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Only additions are saved from here; removals, moves and resets write nothing.
        if (e.Action != NotifyCollectionChangedAction.Add) return;
        await InvalidateTemplateWorkflow().ConfigureAwait(false);
    }

    public async Task Load()
    {
        var newCollection = new ObservableCollection<ProjectHierarchyItem>();
        if (WorkflowItems != null)
        {
            // The old items are disposed before the list is rebuilt, because the whole collection
            // is replaced.
            foreach (var item in WorkflowItems)
                item.Dispose();
        }
        _oneToManyForms = null;
        var startingWorkflowItems = await TemplateManager.GetProjectHierarchy();
        // No saved hierarchy yields an empty, hooked collection rather than null.
        if (startingWorkflowItems == null)
        {
            WorkflowItems = newCollection;
            return;
        }
        foreach (var id in startingWorkflowItems)
        {
            // The ID is looked up among regular record types first, then among reserved ones.
            var form = await TemplateManager.LookupAsync<RecordType>(id) ??
                       await TemplateManager.LookupReservedAsync<RecordType>(id);
            if (form == null)
            {
                Logger.LogError($"Failed to find start screen workflow item with ID: {id}");
                // Loading stops at the first unknown ID, so later IDs are dropped from the view;
                // for example, [A, missing, C] shows only A.
                break;
            }
            ProjectHierarchyItem workflowItem = new(newCollection, form, App);
            await workflowItem.Load(TemplateManager);
            // newCollection has no handler yet, so these Adds do not trigger a save of the
            // hierarchy being loaded.
            newCollection.Add(workflowItem);
        }
        WorkflowItems = newCollection;
    }

    public string Text => StringResources.ProjectHierarchy_Title;
    public AppIcon Icon => AppIcon.WorkflowConfiguration;
    public bool IsBetaFeature => true;

    public string HeaderText { get; }

    public ObservableCollection<ProjectHierarchyItem>? WorkflowItems
    {
        get => _workflowItems;
        set
        {
            var original = _workflowItems;
            // Handlers move only when SetProperty reports a real change, so assigning the same
            // collection again does not subscribe twice.
            if (SetProperty(ref _workflowItems, value))
            {
                if (original != null)
                    original.CollectionChanged -= this.OnWorkflowItemsChanged;
                if (value != null)
                    value.CollectionChanged += this.OnWorkflowItemsChanged;
            }
        }
    }

    public AsyncRelayCommand AddLevelCommand => _addWorkflowItemCommand ??= new AsyncRelayCommand(this.AddLevel);

    private async Task AddLevel()
    {
        ICollection<RecordType> recordTypes;
        if (WorkflowItems?.Count > 0)
        {
            // ToList copies the related types so that levels already in the list can be removed
            // from them; for example, with levels [A, B] and B related to [A, C], only C is
            // offered.
            recordTypes = (await TemplateManager.GetRelatedRecordTypes(WorkflowItems.Last().Key)).ToList();
            foreach (var item in WorkflowItems)
            {
                recordTypes.Remove(item.Key);
            }
        }
        else
        {
            var relationships = await GetRelationshipDictionary();
            recordTypes = relationships.Keys;
        }

        if (recordTypes.Count == 0)
        {
            // We make it here with no valid connections so far
            await UserNotification.ShowNormal(StringResources.ProjectHierarchy_NoOneToManyRelationship, StringResources.ProjectHierarchy_CreateNewLevel,
                NotificationAction.ForAction(() => this.CreateLevelUsingNewRecordType().SafeFireAndForget(Logger), StringResources.CreateNew, true),
                NotificationAction.ForAction(() => this.SelectExistingRecordTypeForNewLevel().SafeFireAndForget(Logger), StringResources.ProjectHierarchy_UseExisting, true),
                NotificationAction.NoOp(StringResources.Cancel));
            return;
        }

        // The NewRecordType entry is appended so that picking it opens the creation wizard. This
        // builds a new list, which leaves the cached dictionary's keys untouched.
        recordTypes = recordTypes.Append(NewRecordType).ToList();
        var msg = new RecordTypeSelectorMessage(recordTypes.ToArray(), false)
        {
            AllowTemplateEditing = false,
            AllowGenericFormSelection = true,
            Header = StringResources.ProjectHierarchy_AddLevel
        };
        msg.Hidden += (_, e) =>
        {
            if (msg.Selected == null) return;
            // This is a reference comparison against the single NewRecordType instance.
            if (msg.Selected == NewRecordType)
            {
                e.HandleAsync(async () => await CreateLevelUsingNewRecordType()).SafeFireAndForget(Logger);
            }
            else
            {
                var recordType = msg.Selected;
                e.HandleAsync(async () =>
                {
                    await AddNewWorkflowItem(recordType);
                }).SafeFireAndForget(Logger);
            }
        };
        await msg.Show().ConfigureAwait(false);

        // The level count is read after the selector's Show returns.
        _analytics.TrackEvent("Add project level", new Dictionary<string, string>
        {
            {"Levels", WorkflowItems?.Count.ToString()}
        });
    }

    private async Task SelectExistingRecordTypeForNewLevel()
    {
        var msg = new RecordTypeSelectorMessage(null, false)
        {
            AllowGenericFormSelection = true,
            AllowImporting = false,
            AllowTemplateEditing = false,
            SubHeader = StringResources.ProjectHierarchy_SelectNextLevel
        };
        // Only an actual selection leads on to CreateNewLevel, which may ask to link all forms to
        // it.
        msg.AfterHidden(async m =>
        {
            if (m.Selected != null)
                await CreateNewLevel(msg.Selected);
        });
        await msg.Show().ConfigureAwait(false);
    }

    private async Task<Dictionary<RecordType, IReadOnlyCollection<RecordTypeTrait>>> GetRelationshipDictionary()
    {
        // A cached map is returned as is until something sets the field back to null.
        if (_oneToManyForms != null) return _oneToManyForms;

        // Only top-level forms are considered: those with no group parent that are not
        // subsections.
        var forms = (await TemplateManager.GetRecordTypes()).Where(f => f.GroupParentId == null && !f.IsSubsection).ToArray();

        _oneToManyForms = new Dictionary<RecordType, IReadOnlyCollection<RecordTypeTrait>>();
        foreach (var form in forms)
        {
            var relatedForms = await TemplateManager.GetExternalRelationships(form);
            // Forms without external relationships are left out, so an empty map means no
            // top-level form has any.
            if (relatedForms.Count > 0)
                _oneToManyForms.Add(form, relatedForms);
        }

        return _oneToManyForms;
    }

    private async Task AddNewWorkflowItem(RecordType recordType)
    {
        // Before the new level is added, fields on the current last level that point at the new
        // record type are deleted.
        if (WorkflowItems.Count > 0)
            await RemoveLastWorkflowRelationship(recordType);

        var newItem = new ProjectHierarchyItem(WorkflowItems, recordType, App);
        // The Add runs on the UI thread and fires OnWorkflowItemsChanged, which saves the
        // hierarchy. The explicit save below runs after the item has loaded, and the lock keeps
        // the two saves apart.
        await App.InvokeOnUIAsync(() => WorkflowItems.Add(newItem));
        await newItem.Load(TemplateManager).ConfigureAwait(false);
        await InvalidateTemplateWorkflow();
        
        _analytics.TrackEvent("Project level added", new Dictionary<string, string>
        {
            {"Levels", WorkflowItems.Count.ToString()},
            {"Name", recordType.Name}
        });
    }

    private async Task InvalidateTemplateWorkflow()
    {
        await _hierarchySaveLock.WaitAsync();
        try
        {
            await InvalidateTemplateWorkflowCore();
        }
        finally
        {
            _hierarchySaveLock.Release();
        }
    }

    private async Task InvalidateTemplateWorkflowCore()
    {
        // An empty or null list becomes null IDs, which compare equal to a null saved hierarchy.
        var recordTypes = WorkflowItems?.Count > 0 ? WorkflowItems.Select(i => i.Key).ToArray() : null;
        var existingWorkflow = await TemplateManager.GetTemplateData(new TemplateDataQuery(){Type = Galsanex.Storage.TemplateDataType.ProjectHierarchy});
        var original = await TemplateManager.GetProjectHierarchy();

        var recordTypeIds = recordTypes?.Select(f => f.Id).ToArray();
        // The reference check is true when both are null; otherwise the IDs are compared in order.
        if (recordTypeIds == original || (recordTypeIds != null && original != null && recordTypeIds.SequenceEqual(original)))
        {
            Logger.LogDebug("Project Hierarchy already matches what is saved");
            return;
        }

        Logger.LogDebug("Updating project hierarchy");
        // The loop walks the longer of the two lists. For saved [A, B] and current [A, C]: index 0
        // matches and is skipped, while at index 1 B's row is deleted and C's row is inserted.
        // Where the current list is shorter, the saved rows past its end are deleted.
        for (var i = 0; i < Math.Max(recordTypes?.Length ?? 0, original?.Length ?? 0); i++)
        {
            TemplateData? newLevel = null;
            TemplateData? existing = null;
            if (recordTypes?.Length > i)
                newLevel = TemplateData.CreateProjectHierarchyLevel(recordTypes[i], i);

            if (original?.Length > i)
            {
                // The saved row is looked up by level index first.
                existing = existingWorkflow.FirstOrDefault(l => l.Index == i);
                if (existing == null && newLevel == null)
                {
                    // If no row has this index and nothing replaces this level, the row is matched
                    // by record type ID instead, and an inactive row is ignored rather than
                    // deleted.
                    existing = existingWorkflow.FirstOrDefault(l => l.RecordTypeId == original[i]);
                    if (existing != null && !existing.IsActive)
                    {
                        Logger.LogWarning($"Project hierarchy appears invalid at index {i} because {existing} is not active");
                        existing = null;
                    }
                }
            }

            // Same record type and index means the level is unchanged. Both being null also lands
            // here, so nothing is written.
            if (newLevel?.RecordTypeId == existing?.RecordTypeId && newLevel?.Index == existing?.Index)
                continue;

            Logger.LogInformation($"Updating project hierarchy at level {i}");
            // The old row is deleted before the replacement is inserted.
            if (existing != null)
                await TemplateManager.Delete(existing);
            if (newLevel != null)
                await TemplateManager.Insert(newLevel);
        }
    }

    private async Task CreateLevelUsingNewRecordType()
    {
        // The wizard is given the current last level's record type, or null when the list is
        // empty.
        var newMsg = RecordTypeCreationWizardMessage.New(null, WorkflowItems?.LastOrDefault()?.Key);
        newMsg.Hidden += (_, args) =>
        {
            if (newMsg.ResultRecordType != null)
            {
                args.HandleAsync(async () =>
                {
                    await CreateNewLevel(newMsg.ResultRecordType);
                }).SafeFireAndForget(Logger);
            }
        };
        await newMsg.Show();
    }

    private async Task CreateNewLevel(RecordType newRecordType)
    {
        // The relationship map is built if needed, because its size chooses the path below.
        if (_oneToManyForms == null)
            await GetRelationshipDictionary();

        // When no top-level form has relationships, all forms are linked and the level is added
        // without asking; otherwise the user must confirm linking all forms.
        if (_oneToManyForms?.Count == 0)
        {
            await AddRelationshipToForms(newRecordType);
            await AddNewWorkflowItem(newRecordType);
            return;
        }

        await UserNotification.ShowNormal(string.Format(StringResources.ProjectHierarchy_LinkAllConfirmMessage, newRecordType.Name),
            StringResources.ProjectHierarchy_NewProjectHierarchy,
            NotificationAction.ForAction(async () =>
                {
                    await AddRelationshipToForms(newRecordType, checkForExisting: true);
                    await AddNewWorkflowItem(newRecordType);
                },
                StringResources.ProjectHierarchy_LinkAll, true),
            NotificationAction.NoOp(StringResources.Cancel));
    }

    /// <summary>
    /// Links every top-level form to <paramref name="recordType"/>: each gets a relationship field
    /// to it (many to one, as the relationship wizard builds one), so each can be a level below
    /// it. With <paramref name="checkForExisting"/>, a form that already links to it is left as it is.
    /// </summary>
    private async Task AddRelationshipToForms(RecordType recordType, bool checkForExisting = false)
    {
        var forms = (await TemplateManager.GetRecordTypes()).Where(f => f.GroupParentId == null && !f.IsSubsection && f.Id != recordType.Id).ToArray();
        foreach (var form in forms)
        {
            // With checkForExisting, a form is skipped if any of its fields already points at the
            // record type, either directly or through its trait.
            if (checkForExisting && (await TemplateManager.GetRecordTypeTraits(form))
                    .Any(t => t.RelatedRecordTypeId == recordType.Id || t.Trait?.RelatedRecordTypeId == recordType.Id))
                continue;

            var trait = new MutableTrait(recordType.Name, DataType.Link) { RelatedRecordTypeId = recordType.Id, ValueType = 0 };
            await TemplateManager.Insert(trait.ToImmutableObject());
            // The trait is inserted first, then the record type trait that attaches it to the
            // form.
            await TemplateManager.Insert(new MutableRecordTypeTrait(form, trait.ToImmutableObject()).ToImmutableObject());
        }

        // The relationships changed, so the cached map is rebuilt on the next read.
        _oneToManyForms = null;
    }

    /// <summary>
    /// Removes the relationship fields of <paramref name="recordType"/> that point at
    /// <paramref name="relatedRecordType"/>.
    /// </summary>
    private async Task RemoveWorkflowRelationships(RecordType recordType, RecordType relatedRecordType)
    {
        // A field matches when either the record type trait or its trait refers to the related
        // record type.
        var relationships = (await TemplateManager.GetRecordTypeTraits(recordType))
            .Where(t => t.RelatedRecordTypeId == relatedRecordType.Id || t.Trait?.RelatedRecordTypeId == relatedRecordType.Id)
            .ToArray();
        foreach (var relationship in relationships)
        {
            await TemplateManager.Delete(relationship);
        }

        // Deleted relationships make the cached map stale.
        _oneToManyForms = null;
    }

    private async Task RemoveLastWorkflowRelationship(RecordType newLevel)
    {
        var lastWorkflow = WorkflowItems.LastOrDefault()?.Key;
        // With no levels, there is no previous level to unlink, so nothing is deleted.
        if (lastWorkflow == null) return;

        await RemoveWorkflowRelationships(lastWorkflow, newLevel);
    }

    /// <summary>
    /// Created once and reused, so the selector result at AddLevel can be matched to it by
    /// reference.
    /// </summary>
    public RecordType NewRecordType => _newRecordType ??= new RecordType(StringResources.NewRecordType, 33, "#757575", string.Empty)
    {
        Description = StringResources.ProjectHierarchy_NewRecordTypeDescription
    };
}
