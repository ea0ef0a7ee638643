/*
 * Backs a dialog that creates a new record type or edits an existing one, chosen by the message's
 * IsEdit flag. OnAppeared fills the form from the record being edited, or for a new record from
 * fixed defaults, then the group parent looked up by GroupParentId, then any subsection parent,
 * and loads a nested EditStyleViewModel with the same icon and color. Icon changes pass both ways
 * between the form and the style editor, and the private _advancedIconEdit flag records whether
 * the icon was set by number or as a custom value. SelectOk saves on a background task behind a
 * progress indicator: CommitFormChanges copies form values into a mutable record type, which is
 * stored with Update or Insert, and then the screen is hidden.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.Query;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel.Workspaces;
using Galsanex.Models;

namespace Galsanex.ViewModel;

/// <summary>
/// Each WorkspaceTypeViewModel is built with this instance as its ISelectableWorkspace;
/// SetCurrentWorkspace stores the choice in CurrentWorkspace, which CommitFormChanges writes into
/// the record's metadata.
/// </summary>
public class NewRecordTypeViewModel : ScreenViewModel<NewRecordTypeMessage>, ISelectableWorkspace
{
    private AsyncRelayCommand? _closeCommand;
    private WorkspaceTypeViewModel? _currentWorkspace;
    private string? _formColor;
    private string? _formDescription;
    private AppIcon _formIcon;
    private IEnumerable<RecordTypeLayout>? _formLayouts;
    private string? _formName;
    /// <summary>
    /// Numeric twin of _formIcon; OnStylePropertyChanged writes this field directly so the
    /// IconNumber setter and its side effects are skipped.
    /// </summary>
    private int _iconNumber;
    private bool _isSubSectionForm;
    private bool _isTaskForm;
    private string? _parentTypeName;
    private RecordTypeLayout _selectedLayout;
    private AsyncRelayCommand? _selectOkCommand;
    private bool _advancedIconEdit = false; // allows customization or reset of icon to null
    private bool _allowStyleOverride = true; // must allow for style overrides or traits will not load

    /// <summary>
    /// The workspace list is built once here, so changing AllowAdvancedFormFeatures later does not
    /// change it. With the gate on, every WorkspaceType except its default value is offered; with
    /// it off, only FieldTools, Manage and Map.
    /// </summary>
    public NewRecordTypeViewModel(IAnalytics analytics, ITemplateStorage storage, ILogger logger) : base(logger)
    {
        Storage = storage;
        // Restrict selectable workspaces up to the advanced feature gate:
        SelectableWorkspaces = Enum.GetValues(typeof(WorkspaceType))
            .Cast<WorkspaceType>()
            .Where(t => TemplateDesignerViewModel.AllowAdvancedFormFeatures
                ? t != default(WorkspaceType)
                : t is WorkspaceType.FieldTools or WorkspaceType.Manage or WorkspaceType.Map)
            .Select(t => new WorkspaceTypeViewModel(t, this))
            .ToList();

        // ShowReset is off so the nested style editor offers no reset; the subscription below
        // keeps FormIcon in step with the icon chosen there.
        StyleViewModel = new EditStyleViewModel(analytics, storage.GetDataStorage(), logger) {ShowReset = false};
        StyleViewModel.PropertyChanged += OnStylePropertyChanged;
    }

    /// <summary>
    /// Mirrors an icon picked in the style editor into FormIcon and _iconNumber. A pick counts as
    /// an ordinary choice, so _advancedIconEdit is cleared first, though setting FormIcon may set
    /// it again when the icon is not among SelectableIcons. Example: IconNumber is 5 and icon 7 is
    /// picked, so FormIcon and _iconNumber become 7 and IconNumber is raised; picking 5 again
    /// changes nothing.
    /// </summary>
    private void OnStylePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "SelectedIcon")
        {
            _advancedIconEdit = false;
            if (StyleViewModel.SelectedIcon?.HasIcon == true &&
                IconNumber != (int) StyleViewModel.SelectedIcon.Icon)
            {
                FormIcon = StyleViewModel.SelectedIcon.Icon;
                _iconNumber = (int) StyleViewModel.SelectedIcon.Icon;
                // NOTE: This prevents two-way data binding, but will not trigger the secondary icon update procedure
                OnPropertyChanged(nameof(IconNumber));
            }
        }
    }

    public ITemplateStorage Storage { get; }

    public string? FormName
    {
        get => _formName;
        set
        {
            // CanSelectOk is re-evaluated only when the name really changes, so the OK command
            // enables once the name is non-empty; the null-conditional skips this until
            // SelectOkCommand has first been read.
            if (SetProperty(ref _formName,
                    value))
                _selectOkCommand?.InvalidateCanExecute();
        }
    }

    /// <summary>
    /// Set in OnAppeared from GroupParentId. When non-null it seeds a new record's fields, becomes
    /// its GroupParentId, fills an empty style color or icon, and has its record type traits copied
    /// to the new record.
    /// </summary>
    public RecordType? Parent { get; private set; }
    public AsyncRelayCommand CloseCommand => _closeCommand ??= new AsyncRelayCommand(Close);

    /// <summary>
    /// Created on first read with CanSelectOk as its guard, so the FormName setter can only refresh
    /// it after this getter has run once.
    /// </summary>
    public AsyncRelayCommand SelectOkCommand => _selectOkCommand ??= new AsyncRelayCommand(SelectOk, CanSelectOk);

    public string? ParentTypeName
    {
        get => _parentTypeName;
        set { SetProperty(ref _parentTypeName, value); }
    }

    public string? FormDescription
    {
        get => _formDescription;
        set { SetProperty(ref _formDescription, value); }
    }

    /// <summary>
    /// Computed from Message rather than stored, so OnAppeared raises change notifications for it
    /// and EditType by hand.
    /// </summary>
    public bool IsEdit => Message.IsEdit;
    public string EditType => IsEdit ? "Edit" : "New";

    public string? FormColor
    {
        get => _formColor;
        set
        {
            // A non-empty color that matches none of the selectable colors by exact string
            // comparison is added as a custom color and selected; a color already in the list is
            // not selected here.
            if (SetProperty(ref _formColor, value) && !string.IsNullOrEmpty(value))
            {
                // If the color doesn't match an existing one then add it to the set:
                if (!StyleViewModel.SelectableColors
                        .Select(c => c.Color)
                        .Contains(value))
                    StyleViewModel.SelectedColor = StyleViewModel.AddCustomColor(value);
            }
        }
    }

    /// <summary>
    /// Lazily caches every RecordTypeLayout value for the layout picker.
    /// </summary>
    public IEnumerable<RecordTypeLayout> FormLayouts =>
        _formLayouts ??= Enum.GetValues(typeof(RecordTypeLayout)).Cast<RecordTypeLayout>();

    public RecordTypeLayout SelectedLayout
    {
        get => _selectedLayout;
        set { SetProperty(ref _selectedLayout, value); }
    }

    public bool IsTaskForm
    {
        get => _isTaskForm;
        set { SetProperty(ref _isTaskForm, value); }
    }

    public AppIcon FormIcon
    {
        get => _formIcon;
        set
        {
            // Only a changed icon is examined. An icon absent from the style editor's list is
            // added there as custom and selected, and _advancedIconEdit is set so
            // CommitFormChanges writes FormIcon over the style icon.
            if (SetProperty(ref _formIcon, value))
            {
                if (!StyleViewModel.SelectableIcons
                        .Select(c => c.Icon)
                        .Contains(value))
                {
                    StyleViewModel.SelectedIcon = StyleViewModel.AddCustomIcon((int)value);
                    // NOTE: Allow custom or reset icon to None
                    _advancedIconEdit = true;
                }
            }
        }
    }

    public int IconNumber
    {
        get => _iconNumber;
        set
        {
            // The number is cast to AppIcon with no range check, so any int is accepted; for
            // example 42 becomes (AppIcon)42, which the FormIcon setter adds as a custom icon when
            // it is not listed.
            if (SetProperty(ref _iconNumber, value))
            {
                FormIcon = (AppIcon)value;
                // NOTE: Allow custom or reset icon to None
                _advancedIconEdit = true;
            }
        }
    }

    /// <summary>
    /// Reads and writes the static gate on TemplateDesignerViewModel, so a change here reaches
    /// every reader of AllowAdvancedFormFeatures, including ShowAdvancedFeatures, which raises no
    /// change event of its own.
    /// </summary>
    public bool ShowAdvancedIconOptions
    {
        get => TemplateDesignerViewModel.AllowAdvancedFormFeatures;
        set
        {
            TemplateDesignerViewModel.AllowAdvancedFormFeatures = value;
            OnPropertyChanged(nameof(ShowAdvancedIconOptions));
        }
    }

    public bool IsSubSectionForm
    {
        get => _isSubSectionForm;
        set { SetProperty(ref _isSubSectionForm, value); }
    }

    public bool ShowAdvancedFeatures => TemplateDesignerViewModel.AllowAdvancedFormFeatures;

    public IList<WorkspaceTypeViewModel> SelectableWorkspaces { get; }

    public EditStyleViewModel StyleViewModel { get; }

    public bool AllowStyleOverride
    {
        get => _allowStyleOverride;
        set { SetProperty(ref _allowStyleOverride, value); }
    }

    public WorkspaceTypeViewModel? CurrentWorkspace
    {
        get => _currentWorkspace;
        set { SetProperty(ref _currentWorkspace, value); }
    }

    public int WorkspaceCount => SelectableWorkspaces?.Count ?? 0;

    /// <summary>
    /// Returns an already completed task, so a caller that awaits it continues at once.
    /// </summary>
    public Task SetCurrentWorkspace(WorkspaceTypeViewModel workspace)
    {
        CurrentWorkspace = workspace;

        return Task.CompletedTask;
    }

    /// <summary>
    /// Shared by CloseCommand and the end of SelectOk; hiding goes through the message that opened
    /// the screen.
    /// </summary>
    private Task Close()
    {
        return Message.Hide();
    }

    /// <summary>
    /// Order matters here: the parent lookup precedes the new-record branch that reads Parent, and
    /// the field setters run before StyleViewModel.Load so a default StyleMetaData uses the final
    /// IconNumber and FormColor. Later assignments overwrite earlier ones, so for a new record the
    /// subsection parent wins over the group parent, which wins over the fixed defaults.
    /// </summary>
    public override async Task OnAppeared(NewRecordTypeMessage message)
    {
        await base.OnAppeared(message).ConfigureAwait(false);

        OnPropertyChanged(nameof(IsEdit));
        OnPropertyChanged(nameof(EditType));

        if (Message.GroupParentId != null)
        {
            // As a group it can only have one parent. The parent that this new record type
            // is being assigned to.
            Parent = await Storage.LookupAsync<RecordType>(Message.GroupParentId);
            // Stays null when the lookup finds no record type.
            ParentTypeName = Parent?.Name;
        }

        if (TemplateDesignerViewModel.AllowAdvancedFormFeatures)
        {
            // Writes the same true value back to the static gate; the visible effect is the
            // ShowAdvancedIconOptions change notification.
            ShowAdvancedIconOptions = true; // Default to advanced if allowed
        }

        // Default for new records: the style editor shows only icon and color. An edit replaces
        // this with the properties its traits call for.
        var styleProps = StyleProperties.Icon
                         | StyleProperties.Color;

        if (IsEdit)
        {
            if (Message.RecordTypeToEdit == null)
            {
                // Eh... failed to find. Things shouldn't have been displayed for this
                // if the user doesn't have named items to edit...

                await ToastNotification
                    .ShowWarning($"{StringResources.NewRecordType_FailedToFindRecordTypeToEdit}")
                    .ConfigureAwait(false);

                // Hides and stops before any field or style editor state is loaded.
                await Message.Hide().ConfigureAwait(false);
                return;
            }

            FormName = Message.RecordTypeToEdit.Name;
            FormDescription = Message.RecordTypeToEdit.Description;
            FormColor = Message.RecordTypeToEdit.Color;
            IsSubSectionForm = Message.RecordTypeToEdit.IsSubsection;
            ParentTypeName = FormName;
            // A stored layout of null is read as Default, which matches the default that
            // CommitFormChanges does not write back.
            SelectedLayout = (RecordTypeLayout)(Message.RecordTypeToEdit.MetaData?.Layout ??
                                                (int)RecordTypeLayout.Default);
            IsTaskForm = Message.RecordTypeToEdit.IsTask;
            // The IconNumber setter marks _advancedIconEdit here; the flag is cleared again at the
            // end of OnAppeared.
            IconNumber = Message.RecordTypeToEdit.Icon;

            // Does it have a default workspace?
            var defaultWorkspace = Message.RecordTypeToEdit.MetaData?.Workspace;
            // A stored workspace is preselected only when it is in SelectableWorkspaces, so with
            // the gate off a stored value other than FieldTools, Manage or Map is not preselected.
            if (defaultWorkspace != null)
            {
                var selectedWorkspace =
                    SelectableWorkspaces.FirstOrDefault(w => w.Type == defaultWorkspace.Value);
                if (selectedWorkspace != null)
                    selectedWorkspace.Select();
            }

            // Missing metadata and a null flag both count as overrideable; only an explicit false
            // turns overrides off.
            AllowStyleOverride = Message.RecordTypeToEdit.MetaData?.StyleOverrideable != false;

            var traits = await Storage.GetTraits(Message.RecordTypeToEdit).ConfigureAwait(false);
            styleProps = EditStyleViewModel.GetStyleProperties(traits);
        }
        else
        {
            // Fixed starting values for a new record; the parent blocks below overwrite them.
            FormColor = "#3F51B5";
            IconNumber = (int)AppIcon.File;
            if (Parent != null)
            {
                FormColor = Parent.Color;
                SelectedLayout = (RecordTypeLayout)(Parent.MetaData?.Layout ?? (int)RecordTypeLayout.Default);
                IsTaskForm = Parent.IsTask;
                IsSubSectionForm = Parent.IsSubsection;
                IconNumber = Parent.Icon;
            }

            if (Message.SubSectionParent != null)
            {
                IsSubSectionForm = true;
                FormColor = Message.SubSectionParent.Color;
                SelectedLayout = (RecordTypeLayout)(Message.SubSectionParent.MetaData?.Layout ??
                                                    (int)RecordTypeLayout.Default);
                IsTaskForm = Message.SubSectionParent.IsTask;
                IconNumber = Message.SubSectionParent.Icon;
            }
        }

        // An edited record's own Style is passed in; otherwise a StyleMetaData is built from the
        // icon and color settled above.
        StyleViewModel.Load(styleProps,
            Message.RecordTypeToEdit?.Style ??
            new StyleMetaData(IconNumber, FormColor),
            false);

        // For edits the style editor also receives the full edit message built from the record's
        // traits, with reset disabled.
        if (Message.RecordTypeToEdit != null)
        {
            var traits = await Storage.GetTraits(Message.RecordTypeToEdit).ConfigureAwait(false);
            var style = EditStyleMessage.Create(traits, Message.RecordTypeToEdit);
            style.AllowReset = false;

            await StyleViewModel.OnAppeared(style).ConfigureAwait(false);
        }

        // Clears the flag the IconNumber and FormIcon setters raised while loading, so only later
        // user edits make CommitFormChanges write FormIcon.
        _advancedIconEdit = false; // reset to load
    }

    private bool CanSelectOk()
    {
        return !string.IsNullOrEmpty(FormName);
    }

    /// <summary>
    /// Runs the whole save on the thread pool. The progress indicator stays up until the using
    /// block ends, and the screen is hidden after that.
    /// </summary>
    private async Task SelectOk()
    {
        await Task.Run(async () =>
        {
            var asyncOperation = await ProgressMessage.ShowAsync().ConfigureAwait(false);
            await using (asyncOperation)
            {
                Logger.LogInformation($"Saving {(IsEdit ? "edit" : "new")} recordType '{FormName}' parent: '{ParentTypeName}'");

                if (IsEdit)
                {
                    // An edit works on a mutable copy that is turned back into an immutable record
                    // before Update.
                    var recordType = Message.RecordTypeToEdit.ToEditableObject();
                    await CommitFormChanges(recordType).ConfigureAwait(false);

                    var updatedRecordType = recordType.ToImmutableObject();
                    await Storage.Update(updatedRecordType).ConfigureAwait(false);
                }
                else
                {
                    // The constructor takes name, icon number and color; CommitFormChanges then
                    // sets description, name, metadata and style.
                    var recordType = new MutableRecordType(FormName!, (int)FormIcon!, FormColor!)
                    {
                        Description = FormDescription,
                        GroupParentId = Parent?.Id
                    };
                    await CommitFormChanges(recordType).ConfigureAwait(false);

                    var updatedRecordType = recordType.ToImmutableObject();
                    await Storage.Insert(updatedRecordType).ConfigureAwait(false);

                    // If needed, also copy the various dropdown collections:
                    if (Parent != null)
                    {
                        Logger.LogDebug($"Copying RecordTypeTraits from {Parent.Name} to {FormName}");

                        // Copies target updatedRecordType, the immutable record just inserted, so
                        // each trait copy refers to the stored new record.
                        var traits = await Storage.GetRecordTypeTraits(Parent).ConfigureAwait(false);
                        foreach (var recordTypeTrait in traits)
                        {
                            var copy = recordTypeTrait.CopyToForm(updatedRecordType);
                            await Storage.Insert(copy).ConfigureAwait(false);
                        }
                    }

                    // Must be done in here (or binding needs to be bi-directional) in order to
                    // expose the resulting instance for post-selection operations in the workspace form
                    // designer (e.g. Add RecordType => Add designer UI).
                    Message.Result = updatedRecordType;
                }
            }

            // Called after the using block has disposed the progress operation.
            await Close().ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Puts the current form values back into the passed in record type. Most properties are expected to be loaded
    /// prior to calling this.
    /// </summary>
    private async Task CommitFormChanges(MutableRecordType recordType)
    {
        // The description is written even when null or empty, so clearing the field clears the
        // stored description.
        recordType.Description = FormDescription;
        // A null name keeps the stored one.
        recordType.Name = FormName ?? recordType.Name;

        // Layout metadata is written only when it departs from Default or was already stored, so a
        // new form left on Default keeps MetaData null and later steps can tell untouched records
        // apart.
        if (SelectedLayout != RecordTypeLayout.Default || recordType.MetaData?.Layout != null)
            recordType.MetaData = (recordType.MetaData ?? new RecordTypeMetaData())
                with
                { Layout = (int)SelectedLayout };

        // Apply style - bother clearing out the color if the user hasn't actually changed it:
        if (!string.IsNullOrEmpty(FormColor) && !FormColor.Contains("00000"))
            recordType.Style = recordType.Style with { Color = FormColor };

        // Apply inheritance to style as needed
        if (string.IsNullOrEmpty(recordType.Style.Color) && Parent != null)
            recordType.Style = recordType.Style with { Color = Parent.Color };

        // Commits the style editor's pending data. When it yields StyleData, that value replaces
        // the whole Style built above, including the color just set.
        StyleViewModel.CommitStyleData();
        var styleData = StyleViewModel.StyleData;
        if (styleData != null) // Edge case scenario 
            recordType.Style = styleData;

        // An icon equal to the default value inherits the parent's icon.
        if (recordType.Style.Icon == default && Parent != null)
            recordType.Style = recordType.Style with { Icon = Parent.Icon };

        // Only with advanced options shown and an icon set by number or custom value does FormIcon
        // override the style editor's icon.
        if (ShowAdvancedIconOptions && _advancedIconEdit)
            recordType.Style = recordType.Style with { Icon = (int)FormIcon! };

        // Apply subsection -- note: only record type groups can be subsections, there are no other requirements for this:
        if (IsSubSectionForm)
        {
            // A known subsection parent is used directly; otherwise one is searched for in trait
            // data.
            if (Message.SubSectionParent != null)
                recordType.SubsectionParentId = Message.SubSectionParent.Id;
            else
                await TryToFindSubsectionParent(recordType).ConfigureAwait(false);
        }
        else
        {
            // Update to record type was to remove subsection designation:
            if (recordType.Original?.SubsectionParentId != null)
                Logger.LogWarning($"Removing subsection designation from {recordType.Name}");

            // Clearing runs whether or not a parent was set; the warning above is logged only when
            // the original had one.
            recordType.SubsectionParentId = null;
        }

        if (IsTaskForm)
        {
            // True is written whenever the box is checked; false is written only when the original
            // was a task, so untouched records gain no metadata for it.
            recordType.MetaData = (recordType.MetaData ?? new RecordTypeMetaData()) with {IsTask = true};
        }
        else
        {
            bool isTaskForm = recordType.Original?.IsTask ?? false;
            if (isTaskForm) // Unset on an edit
                recordType.MetaData = (recordType.MetaData ?? new RecordTypeMetaData()) with { IsTask = false };
        }

        // Set form overrides:
        if (!AllowStyleOverride)
        {
            // Example: null metadata becomes new metadata with StyleOverrideable false, while
            // metadata already false is left as it is.
            if (recordType.MetaData?.StyleOverrideable != false) // Not overriden or already characterized false
                recordType.MetaData = (recordType.MetaData ?? new RecordTypeMetaData())
                    with
                    { StyleOverrideable = false }; // false
        }
        else
        {
            // Set to true for existing records
            if (recordType.MetaData != null)
                recordType.MetaData = (recordType.MetaData ?? new RecordTypeMetaData())
                    with
                    { StyleOverrideable = true }; // true
        }

        // Change to current workspace if set:
        if (CurrentWorkspace != null && recordType.MetaData?.Workspace != CurrentWorkspace.Type)
            recordType.MetaData = (recordType.MetaData ?? new RecordTypeMetaData())
                with
                { Workspace = CurrentWorkspace.Type };
    }

    // NOTE: This is only for backwards compatibility issues... before the advanced property % method-based arrangement
    private async Task TryToFindSubsectionParent(MutableRecordType recordType)
    {
        // start with class definition association
        var subsectionDesignations =
            await Storage.GetTraits(new TraitQuery { ValueType = TraitValueType.Value,
                RelatedRecordTypeId = recordType.Id, DataType = DataType.Link }).ConfigureAwait(false);

        // Method-valued link traits are searched only when no value-valued link trait relates to
        // this record type.
        if (subsectionDesignations.Count == 0)
        {
            subsectionDesignations =
                await Storage.GetTraits(new TraitQuery { ValueType = TraitValueType.Method,
                    RelatedRecordTypeId = recordType.Id, DataType = DataType.Link }).ConfigureAwait(false);
        }

        // Go from trait => traitdef = 1 result
        if (subsectionDesignations.Count == 1)
        {
            // Needs exactly one designating trait and then exactly one record type association for
            // it; zero or several of either falls through to the error below.
            var traitDefinitionAssociations = await Storage.GetRecordTypeTraits(
                new RecordTraitQuery(subsectionDesignations.First().Id)).ConfigureAwait(false);

            if (traitDefinitionAssociations.Count == 1)
            {
                // The single association's record type becomes the subsection parent.
                recordType.SubsectionParentId = traitDefinitionAssociations.First().RecordType.Id;
                return;
            }
        }

        // Reached when the search is empty or ambiguous; the error is shown, but the save
        // continues with whatever SubsectionParentId the record already had.
        Logger.LogWarning($"Cannot designate as a subsection without a subsection parent");
        await ToastNotification.ShowError($"{StringResources.NewRecordType_SubsectionDesignationError}");
    }
}
