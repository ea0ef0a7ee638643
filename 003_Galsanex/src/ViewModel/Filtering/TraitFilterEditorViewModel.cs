/*
 * Backs a screen where the user edits the trait filters of one record type filter group. Load
 * takes the group's applied trait filters and turns each one into an EditableTraitFilterOption
 * row. Each row wraps a filter control picked by the trait's data type and value type. The
 * match-any and match-all flags are pushed onto every row whenever they or the row collection
 * change. ApplyFilters clears each visible trait filter option and hands it the valid row filters
 * for its trait. Apply then tells the host the selection changed and hides the screen, so Load
 * (normally through OnAppeared) must run before Apply.
 */
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using DorneBex.DataSync.Abstractions;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Logic;
using Galsanex.Storage.Model.Query;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using Galsanex.Properties;
using AsyncAwaitBestPractices;
using Microsoft.Extensions.Logging.Abstractions;
using StringResources = Galsanex.Properties.StringResources;
using TraitValueTypes = Galsanex.Storage.Model.TraitValueTypes;

namespace Galsanex.ViewModel.Filtering;

public class TraitFilterEditorViewModel : ScreenViewModel<TraitFilterEditorMessage>, ITraitFilterEditor
{
    /// <summary>
    /// A null collection makes the lifted comparison false, so a missing collection counts as "not
    /// multiple".
    /// </summary>
    public bool HasMultipleFilters => AppliedFilters?.Count > 1;

    #region Content & Flags

    public IProjectStorage Storage { get; }

    public ITemplateStorage? TemplateStorage { get; set; }
    public IApplication App { get; }

    /// <summary>
    /// Commands are created lazily on first read and then reused, so bindings always see the same
    /// instance.
    /// </summary>
    public AsyncRelayCommand CloseCommand => _closeCommand ??= new AsyncRelayCommand(Close);
    private AsyncRelayCommand? _closeCommand;

    public string? HeaderText
    {
        get => _headerText;
        set => SetProperty(ref _headerText, value);
    }

    private string? _headerText;

    /// <summary>
    /// CanApply returns true unconditionally, so Apply is always enabled; rows that are not valid
    /// are filtered out later, inside ApplyFilters.
    /// </summary>
    public AsyncRelayCommand ApplyCommand => _applyCommand ??= new AsyncRelayCommand(Apply, CanApply);
    private AsyncRelayCommand? _applyCommand;

    public bool ShowValue
    {
        get => _showValue;
        set => SetProperty(ref _showValue, value);
    }

    private bool _showValue;

    public AppIcon FormIcon
    {
        get => _formIcon;
        set => SetProperty(ref _formIcon, value);
    }

    private AppIcon _formIcon;

    public string? FormIconColor
    {
        get => _formIconColor;
        set => SetProperty(ref _formIconColor, value);
    }

    private string? _formIconColor;

    #endregion

    #region Filter Rows

    public RelayCommand AddFilterCommand => _addFilterCommand ??= new RelayCommand(AddFilter);
    private RelayCommand? _addFilterCommand;

    public bool HasExistingFilters => AppliedFilters?.Count > 0;

    public RelayCommand ClearAllFiltersCommand => _clearNewFilterCommand ??= new RelayCommand(ClearAllFilters);
    private RelayCommand? _clearNewFilterCommand;

    public RelayCommand<EditableTraitFilterOption> DeleteFilterCommand => _deleteFilterCommand ??= new RelayCommand<EditableTraitFilterOption>(DeleteFilter);
    private RelayCommand<EditableTraitFilterOption>? _deleteFilterCommand;

    #endregion

    #region Chain Logic

    public RelayCommand MatchAnyCommand => _matchAnyCommand ??= new RelayCommand(SetMatchAny);
    private RelayCommand? _matchAnyCommand;

    public RelayCommand MatchAllCommand => _matchAllCommand ??= new RelayCommand(SetMatchAll);
    private RelayCommand? _matchAllCommand;

    public bool MatchAny
    {
        get => _matchAny;
        set
        {
            // SetProperty returns true only when the value actually changed, so the rows are
            // re-synced only on a real toggle.
            if (SetProperty(ref _matchAny, value)) InvalidateMatchChainLogic();
        }
    }

    private bool _matchAny;

    public bool MatchAll
    {
        get => _matchAll;
        set
        {
            if (SetProperty(ref _matchAll, value)) InvalidateMatchChainLogic();
        }
    }

    /// <summary>
    /// Starts as true, so a new editor combines its rows with AND until SetMatchAny runs.
    /// </summary>
    private bool _matchAll = true;

    #endregion

    #region Filter Options

    public IRecordTypeFilterGroup? RecordTypeFilterGroup { get; private set; }

    public ObservableCollection<EditableTraitFilterOption>? AppliedFilters
    {
        get => _appliedFilters;
        set => SetProperty(ref _appliedFilters, value);
    }

    /// <summary>
    /// Created eagerly so the constructor can subscribe to its CollectionChanged event.
    /// </summary>
    private ObservableCollection<EditableTraitFilterOption>? _appliedFilters = new();

    #endregion

    #region Constructor, View Lifecycle, Initialization

    public TraitFilterEditorViewModel(IProjectStorage storage, IApplication app, ILogger logger) : base(logger)
    {
        Storage = storage;
        App = app;
        // This subscription drives the row flags and the chain logic in OnAppliedFiltersChanged.
        AppliedFilters!.CollectionChanged += OnAppliedFiltersChanged;
    }

    /// <summary>
    /// The rows are disposed only on an explicit dispose, after the base class has run its own
    /// cleanup.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        if (disposing && AppliedFilters != null)
        {
            foreach (var filter in AppliedFilters)
            {
                filter.Dispose();
            }
        }
    }

    /// <summary>
    /// Removal is marshalled to the UI thread, and the resulting CollectionChanged event refreshes
    /// the flags and the IsLast markers.
    /// </summary>
    public async void DeleteFilter(EditableTraitFilterOption item)
    {
        await App.InvokeOnUIAsync(() => AppliedFilters!.Remove(item)).ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike the public CreateFilterControl overload, this awaits the control's Load before
    /// returning it, so an existing filter's values are in place before the row is built.
    /// </summary>
    public async Task<TraitFilterControlViewModel> LoadFilterControl(RecordTypeTrait recordTypeTrait, TraitFilter existingFilter)
    {
        var control = CreateFilterControl(recordTypeTrait, existingFilter);
        await control.Load();
        return control;
    }

    /// <summary>
    /// Returns a control with no existing filter that has not been loaded yet; the caller is
    /// responsible for any loading.
    /// </summary>
    public TraitFilterControlViewModel CreateFilterControl(RecordTypeTrait recordTypeTrait)
    {
        return CreateFilterControl(recordTypeTrait, null);
    }

    /// <summary>
    /// Runs on every add, remove, clear or replace, so the bound flags and each row's AND/OR
    /// selection stay consistent with the collection.
    /// </summary>
    private void OnAppliedFiltersChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(HasExistingFilters));
        InvalidateMatchChainLogic();
        OnPropertyChanged(nameof(HasMultipleFilters));

        if (AppliedFilters?.Count > 0)
        {
            var updatedCount = 0;
            // Only the tail rows are refreshed, since an add or removal at the end changes which
            // row is last. updatedCount is incremented before the check, so four rows are
            // refreshed: with ten rows, indices 9, 8, 7 and 6.
            for (var i = AppliedFilters.Count - 1; i >= 0; i--)
            {
                var filter = AppliedFilters[i];
                filter.RaisePropertyChanged(nameof(EditableTraitFilterOption.IsLast));
                updatedCount++;

                if (updatedCount > 3) break;
            }
        }
    }

    /// <summary>
    /// Each row's AND/OR choice is overwritten from the editor flags. When both flags are false
    /// nothing is set; this happens briefly inside SetMatchAll, after MatchAny becomes false and
    /// before MatchAll becomes true.
    /// </summary>
    private void InvalidateMatchChainLogic()
    {
        foreach (var filter in AppliedFilters!)
        {
            if (MatchAny)
            {
                filter.OrSelected = true;
            }
            else if (MatchAll)
            {
                filter.AndSelected = true;
            }
        }
    }

    #endregion

    #region Commands, Command Logic

    private bool CanApply()
    {
        return true;
    }

    /// <summary>
    /// Does nothing more when ApplyFilters returns false, so the editor stays open on failure.
    /// </summary>
    private async Task Apply()
    {
        if (await ApplyFilters())
        {
            Logger.LogDebug("Forcing invalidation of applied filters on filter host");
            // The host is only notified when the group is a RecordTypeFilterOption. The External
            // source with null item arguments forces it to re-evaluate its filters.
            if (RecordTypeFilterGroup is RecordTypeFilterOption option)
                await option.Host.OnSelectionChanged(option, new SelectionChangedEventArgs(null, null, SelectionChangeSource.External, option));

            await Close();
        }
    }

    /// <summary>
    /// Returns false only when the group has no trait filter options; invalid rows are skipped with
    /// a warning and still yield true. RecordTypeFilterGroup must already be set by Load.
    /// </summary>
    public async Task<bool> ApplyFilters()
    {
        var visibleTraitFilterOptions = RecordTypeFilterGroup!.TraitFilterOptions;
        if (visibleTraitFilterOptions == null)
        {
            Logger.LogError("Failed to apply trait filters because filter options are not available");
            return false;
        }

        foreach (var recordTypeFilterOption in visibleTraitFilterOptions)
        {
            IEditableTraitFilter editableFilter = recordTypeFilterOption;

            // Relationship options receive their filters through their nested relationship filter,
            // and its RecordTypeTrait is what the rows are matched against.
            if (recordTypeFilterOption is TraitFilterOption {RelationshipTraitFilter: not null} traitFilterOption) editableFilter = traitFilterOption.RelationshipTraitFilter;

            // Clearing first means rows deleted in the editor also disappear from the option. Rows
            // whose trait matches no visible option are not applied anywhere.
            await editableFilter.ClearAppliedFilters();

            foreach (var editableTraitFilterOption in AppliedFilters!)
            {
                // A row is applied only when its control's trait equals this option's trait. For
                // example, two rows on the same trait are both applied to that one option.
                if (editableTraitFilterOption.CurrentFilterControl != null
                    && editableTraitFilterOption.CurrentFilterControl.RecordTypeTrait == editableFilter.RecordTypeTrait)
                {
                    if (!editableTraitFilterOption.CurrentFilterControl.IsValid)
                    {
                        Logger.LogWarning($"Filter {editableTraitFilterOption.CurrentFilterControl.FilterName} is not valid");
                        continue;
                    }
                    await editableFilter.ApplyFilters(editableTraitFilterOption.CurrentFilterControl.GetTraitFilter());
                }
            }
        }

        return true;
    }

    #endregion

    #region Lifecycle

    /// <summary>
    /// The group and trait are read from Message rather than the message parameter, and FilterGroup
    /// is assumed to be non-null.
    /// </summary>
    public override async Task OnAppeared(TraitFilterEditorMessage message)
    {
        await base.OnAppeared(message).ConfigureAwait(false);
        var filterGroup = Message.FilterGroup!;
        await Load(filterGroup, Message.RecordTypeTrait).ConfigureAwait(false);
        App.TrackEvent("Filter Editor");
    }

    #endregion

    #region Initialization

    /// <summary>
    /// The header and icon are set first, then the rows are rebuilt on the UI thread. The lambda is
    /// async, so each control's Load is awaited in order and the rows are added in the group's
    /// order.
    /// </summary>
    public async Task Load(IRecordTypeFilterGroup filterGroup, RecordTypeTrait? recordTypeTrait = null)
    {
        RecordTypeFilterGroup = filterGroup;
        FormIcon = RecordTypeFilterGroup.RecordType.GetIcon();
        FormIconColor = RecordTypeFilterGroup.RecordType.Color;
        HeaderText = string.Format(StringResources.Filtering_FieldFilters, RecordTypeFilterGroup.RecordType.Name);

        await App.InvokeOnUIAsync(async () =>
        {
            // Clear raises CollectionChanged, so the flags are refreshed even when the group has
            // no applied filters.
            AppliedFilters!.Clear();
            var appliedTraitFilters = RecordTypeFilterGroup.GetAppliedTraitFilters();
            foreach (var appliedTraitFilter in appliedTraitFilters)
            {
                var control = await LoadFilterControl(appliedTraitFilter.RecordTypeTrait, appliedTraitFilter.TraitFilter!);

                // A single existing filter chained with Or is enough to switch the whole editor to
                // match-any; nothing in this loop switches it back to match-all.
                if (control.ExistingFilter?.ChainLogic == LogicOperator.Or) SetMatchAny();

                AppliedFilters.Add(new EditableTraitFilterOption(this, control));
            }

            // A blank row is added when there are no rows, or when a trait was requested and no
            // row has it selected. For example, with requested trait X and rows only for Y, one
            // extra row is added with X preselected.
            if (AppliedFilters.Count == 0 || (recordTypeTrait != null && AppliedFilters.All(f => f.SelectedTrait?.Key != recordTypeTrait)))
            {
                var list = new EditableTraitFilterOption(this, null);
                AppliedFilters.Add(list);

                if (recordTypeTrait != null)
                {
                    // FirstOrDefault leaves the selection null when the requested trait is not
                    // among the row's selectable traits.
                    list.SelectedTrait = list.SelectableTraits.FirstOrDefault(f => f.Key == recordTypeTrait);
                }
            }
        });
    }

    /// <summary>
    /// MatchAny is cleared first and MatchAll set second. Only the second setter finds a flag set,
    /// so the rows end up with AndSelected.
    /// </summary>
    private void SetMatchAll()
    {
        MatchAny = false;
        MatchAll = true;
    }

    /// <summary>
    /// Setting MatchAny first means both setter callbacks see MatchAny as true, so each row gets
    /// OrSelected twice with the same result.
    /// </summary>
    private void SetMatchAny()
    {
        MatchAny = true;
        MatchAll = false;
    }

    #endregion

    #region Footer

    /// <summary>
    /// Clear raises a reset event, which sets HasExistingFilters and HasMultipleFilters to false
    /// through the change handler.
    /// </summary>
    private void ClearAllFilters()
    {
        AppliedFilters?.Clear();
    }

    #endregion

    #region Helpers

    private void AddFilter()
    {
        if (AppliedFilters?.Count > 0)
        {
            // A row with no control yet (no trait chosen) has a null IsValid, which fails the !=
            // true test. So a blank row blocks adding another until it is configured.
            if (AppliedFilters.Any(f => f.CurrentFilterControl?.IsValid != true))
            {
                // The warning runs fire-and-forget, so the command returns at once without adding
                // a row.
                UserNotification.ShowWarning(StringResources.Filtering_InvalidConfigMessage,
                        StringResources.Filtering_InvalidSettingsTitle)
                    .SafeFireAndForget();
                return;
            }
        }

        // This recreates the collection only if it was set to null; the constructor's subscription
        // belongs to the original instance.
        AppliedFilters ??= new ObservableCollection<EditableTraitFilterOption>();

        AppliedFilters.Add(new EditableTraitFilterOption(this, null));
    }

    /// <summary>
    /// The editor is chosen by the field's DataType, then by its ValueType within that kind. List
    /// and SelectList fields, and unknown data types, fall back to the generic editor, so a control is
    /// always returned.
    /// </summary>
    private TraitFilterControlViewModel CreateFilterControl(RecordTypeTrait recordTypeTrait, TraitFilter? existingFilter)
    {
        var dataType = recordTypeTrait.Trait.DataType;

        switch (dataType)
        {
            case DataType.String:
                return CreateStringFilterControl(recordTypeTrait, existingFilter);

            case DataType.Number:
                return CreateNumberFilterControl(recordTypeTrait, existingFilter);

            case DataType.Decimal:
                return CreateDecimalFilterControl(recordTypeTrait, existingFilter);

            case DataType.Bool:
                return CreateBoolFilterControl(recordTypeTrait, existingFilter);

            case DataType.DateTime:
                return CreateDateTimeFilterControl(recordTypeTrait, existingFilter);

            case DataType.Link:
                return CreateLinkFilterControl(recordTypeTrait, existingFilter);

            case DataType.SelectList:
            case DataType.List:
                return new GenericTraitFilterControl(Storage, recordTypeTrait, existingFilter);

            default:
                Logger.LogError($"Unsupported filter data type: {dataType}");
                return new GenericTraitFilterControl(Storage, recordTypeTrait, existingFilter);
        }
    }

    private TraitFilterControlViewModel CreateLinkFilterControl(RecordTypeTrait recordTypeTrait, TraitFilter? existingFilter)
    {
        // ValueType is cast to the nullable enum for this data type; null is treated like Default.
        var valueType = (TraitValueTypes.LinkValueTypes?)recordTypeTrait.Trait.ValueType;
        switch (valueType)
        {
            case null:
            case TraitValueTypes.LinkValueTypes.Default:
            case TraitValueTypes.LinkValueTypes.AssociatedParent:
            case TraitValueTypes.LinkValueTypes.List:
                return new RelationshipFilterControl(Storage, recordTypeTrait, existingFilter);

            // Unknown link value types fall back to the generic control, unlike the date, bool and
            // number helpers, which keep their own control.
            default:
                Logger.LogError($"Unsupported relationship filter value type {valueType}");
                return new GenericTraitFilterControl(Storage, recordTypeTrait, existingFilter);
        }
    }

    private TraitFilterControlViewModel CreateDateTimeFilterControl(RecordTypeTrait recordTypeTrait, TraitFilter? existingFilter)
    {
        var valueType = (TraitValueTypes.DateTimeValueTypes?)recordTypeTrait.Trait.ValueType;
        switch (valueType)
        {
            case null:
            case TraitValueTypes.DateTimeValueTypes.Default:
            case TraitValueTypes.DateTimeValueTypes.Date:
            case TraitValueTypes.DateTimeValueTypes.Timespan:
            case TraitValueTypes.DateTimeValueTypes.DateAndTime:
                return new DateTraitFilterControl(Storage, recordTypeTrait, existingFilter);

            // Unknown date value types are logged but still get the date control, so the log entry
            // is the only difference from the known cases.
            default:
                Logger.LogError($"Unsupported Date time filter value type {valueType}");
                return new DateTraitFilterControl(Storage, recordTypeTrait, existingFilter);
        }
    }

    private TraitFilterControlViewModel CreateBoolFilterControl(RecordTypeTrait recordTypeTrait, TraitFilter? existingFilter)
    {
        var valueType = (TraitValueTypes.BoolValueTypes?)recordTypeTrait.Trait.ValueType;
        switch (valueType)
        {
            case null:
            case TraitValueTypes.BoolValueTypes.Default:
                return new BoolTraitFilterControl(Storage, recordTypeTrait, existingFilter);

            // Every bool value type ends up with the bool control; only the log entry separates
            // the known case from the unknown ones.
            default:
                Logger.LogError($"Unsupported bool filter value type {valueType}");
                return new BoolTraitFilterControl(Storage, recordTypeTrait, existingFilter);
        }
    }

    /// <summary>
    /// Decimal fields share the number control with integer fields.
    /// </summary>
    private TraitFilterControlViewModel CreateDecimalFilterControl(RecordTypeTrait recordTypeTrait, TraitFilter? existingFilter)
    {
        var valueType = (TraitValueTypes.DecimalValueTypes?)recordTypeTrait.Trait.ValueType;
        switch (valueType)
        {
            case null:
            case TraitValueTypes.DecimalValueTypes.Default:
            case TraitValueTypes.DecimalValueTypes.List:
                return new NumberTraitFilterControl(Storage, recordTypeTrait, existingFilter);

            default:
                Logger.LogError($"Unsupported Decimal trait value type {valueType}");
                return new NumberTraitFilterControl(Storage, recordTypeTrait, existingFilter);
        }
    }

    private TraitFilterControlViewModel CreateNumberFilterControl(RecordTypeTrait recordTypeTrait, TraitFilter? existingFilter)
    {
        var valueType = (TraitValueTypes.NumberValueTypes?)recordTypeTrait.Trait.ValueType;
        switch (valueType)
        {
            case null:
            case TraitValueTypes.NumberValueTypes.Default:
            case TraitValueTypes.NumberValueTypes.Sequence:
            case TraitValueTypes.NumberValueTypes.List:
            case TraitValueTypes.NumberValueTypes.Rating:
            case TraitValueTypes.NumberValueTypes.Slider:
                return new NumberTraitFilterControl(Storage, recordTypeTrait, existingFilter);

            // Unknown number value types are logged and still get the number control.
            default:
                Logger.LogError($"Unsupported number trait value type {valueType}");
                return new NumberTraitFilterControl(Storage, recordTypeTrait, existingFilter);
        }
    }

    private TraitFilterControlViewModel CreateStringFilterControl(RecordTypeTrait recordTypeTrait, TraitFilter? existingFilter)
    {
        var valueType = (TraitValueTypes.StringValueTypes?)recordTypeTrait.Trait.ValueType;
        switch (valueType)
        {
            case null:
            case TraitValueTypes.StringValueTypes.Default:
            case TraitValueTypes.StringValueTypes.MultilineText:
            case TraitValueTypes.StringValueTypes.List:
            case TraitValueTypes.StringValueTypes.Url:
            case TraitValueTypes.StringValueTypes.RichText:
                return new TextTraitFilterControl(Storage, recordTypeTrait, existingFilter);

            case TraitValueTypes.StringValueTypes.PickList:
            case TraitValueTypes.StringValueTypes.Checkboxes:
            case TraitValueTypes.StringValueTypes.SelectList:
                // Choice-style text fields get the selectable control, which also receives
                // TemplateStorage; that may still be null if nothing has set it.
                return new SelectableTextFilterControl(Storage, recordTypeTrait, existingFilter, TemplateStorage)
                {
                    IsDisplayValueFilter = true
                };

            // These string value types get the generic control instead of a text control.
            case TraitValueTypes.StringValueTypes.ImageAssetList:
            case TraitValueTypes.StringValueTypes.NumericText:
                return new GenericTraitFilterControl(Storage, recordTypeTrait, existingFilter);

            default:
                // Unlike the other helpers, an unknown string value type is reported to the user
                // rather than logged, and then falls back to the plain text control.
                UserNotification.ShowWarning(StringResources.Filtering_UnsupportedValueType,
                        StringResources.Filtering_UnsupportedValueTypeTitle)
                    .SafeFireAndForget();
                return new TextTraitFilterControl(Storage, recordTypeTrait, existingFilter);
        }
    }

    /// <summary>
    /// Without a message there is nothing to hide, so an error is logged and a completed task is
    /// returned so that callers such as Apply can still await it.
    /// </summary>
    private Task Close()
    {
        if (Message == null)
        {
            Logger.LogError("No filter message to hide");
            return Task.CompletedTask;
        }

        return Message.Hide();
    }

    #endregion
}
