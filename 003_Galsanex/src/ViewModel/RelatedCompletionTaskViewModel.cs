/*
 * Presents a task's completion relationship as a link editor, and completes the task once a
 * related record has been chosen. Create builds the view model and awaits Load. Load wraps the
 * task record's relationship field in a LinkTraitDataEditor, styles the editor by whether the task
 * is past due, and subscribes to the editor's CompleteTask event. When that event fires, the
 * handler commits the chosen link, marks the task complete and hides the task details screen if
 * one was given.
 */
using CommunityToolkit.Mvvm.Input;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel.TraitDataValues.Editors;

namespace Galsanex.ViewModel;

internal class RelatedCompletionTaskViewModel
{
    /// <summary>
    /// Optional. When it is null, completing the task leaves the current screen showing.
    /// </summary>
    readonly ScreenChangeMessage? _taskDetailsScreen;

    /// <summary>
    /// Private, so instances come from Create, which also runs Load. Until Load has run,
    /// RelationshipEditor is still null.
    /// </summary>
    RelatedCompletionTaskViewModel(RecordTypeTrait completionTaskRelationship, RecordViewModel taskRecord, IApplication app,
        ScreenChangeMessage? taskDetailsScreen)
    {
        _taskDetailsScreen = taskDetailsScreen;
        CompletionTaskRelationshipField = completionTaskRelationship;
        RelatedRecordTypeId = CompletionTaskRelationshipField.RelatedRecordTypeId;
        TaskRecord = taskRecord;
        Storage = app.Ioc.Get<IProjectStorage>();
        App = app;
    }

    public IProjectStorage Storage { get; }
    public ILogger Logger => Storage.Logger;
    public string? RelatedRecordTypeId { get; }
    public RecordTypeTrait CompletionTaskRelationshipField { get; set; }
    public RecordViewModel TaskRecord { get; }
    public IApplication App { get; }
    public LinkTraitDataEditor RelationshipEditor { get; private set; } = null!;

    public static async Task<RelatedCompletionTaskViewModel> Create(RecordTypeTrait completionTaskRelationship, RecordViewModel taskRecord,
        IApplication app, ScreenChangeMessage? taskDetailsScreen)
    {
        var viewModel = new RelatedCompletionTaskViewModel(completionTaskRelationship, taskRecord, app, taskDetailsScreen);
        await viewModel.Load();
        return viewModel;
    }

    /// <summary>
    /// Handles the editor's CompleteTask event. Commit runs first, so the chosen relationship is
    /// stored before TryUpdateTaskComplete marks the task done. With no selected record, nothing is
    /// stored and the task stays open.
    /// </summary>
    async void OnCompletionTaskSaved(object? sender, EventArgs e)
    {
        if (RelationshipEditor.SelectedRecord == null)
        {
            Logger.LogError("Cannot complete the task because the associated completion relationship was not assigned");
            return;
        }

        Logger.LogInformation($"Completing task '{TaskRecord.RecordName}'");
        await RelationshipEditor.Commit();
        await TaskRecord.TryUpdateTaskComplete(true);

        if (_taskDetailsScreen != null)
            await _taskDetailsScreen.Hide();
    }

    public async Task Load()
    {
        // Starts from an empty link list for the task record's relationship field, not from links
        // the record already holds.
        var relationshipData =
            new RecordData<LinkTraitData>(TaskRecord.Record, CompletionTaskRelationshipField,
                new LinkTraitData(CompletionTaskRelationshipField.Trait, Array.Empty<Record>()), Storage);

        // The cast expects TraitDataEditor.Create to return a link editor for link data. Any other
        // editor type would throw InvalidCastException here.
        RelationshipEditor = (LinkTraitDataEditor)await TraitDataEditor.Create(relationshipData, Storage);
        RelationshipEditor.ViewDetailsCommand = new AsyncRelayCommand(() => RelationshipEditor.ShowNewFormDialog(ScreenRequestType.Navigate));
        RelationshipEditor.DisplayValue = CompletionTaskRelationshipField.Trait.Description ?? StringResources.Related_TapToComplete;
        // A past-due task shows its selection as invalid and its icon in #f44336. Otherwise the
        // icon takes the target record type's color, falling back to the same value when there is
        // none.
        RelationshipEditor.InvalidSelection = TaskRecord.IsPastDue;
        RelationshipEditor.IsValid = !TaskRecord.IsPastDue;
        if (TaskRecord.IsPastDue)
            RelationshipEditor.TraitIconColor = "#f44336";
        else
            RelationshipEditor.TraitIconColor = RelationshipEditor.TargetRecordType?.Color ?? "#f44336";
        // Each call to Load creates a new editor and subscribes this handler to that editor.
        RelationshipEditor.CompleteTask += OnCompletionTaskSaved;

        // Without a related record type id, the editor's target type and icon are not looked up.
        if (RelatedRecordTypeId != null)
        {
            RelationshipEditor.TargetRecordType = await Storage.LookupAsync<RecordType>(RelatedRecordTypeId);
            RelationshipEditor.TraitIcon = RelationshipEditor.TargetRecordType.GetIcon();
        }

        RelationshipEditor.SkipLoad();
    }
}
