using CommunityToolkit.Mvvm.Input;
using DorneBex.Mvvm.ViewModel;
using GARRINIX.Geometry;
using Galsanex.Model;
using Galsanex.Storage;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitValueTypes;
using Galsanex.Storage.Template;
using Galsanex.ViewModel.Messaging;
using Galsanex.ViewModel.Workspaces;
using Microsoft.Extensions.Logging;
using Mvvm.Core;
using Mvvm.Core.Notification;
using Galsanex.Properties;
using Galsanex.Storage.Model.MetaData;
using Galsanex.ViewModel.RecordTypeDesign.Conditions;
using Xamarin.Essentials;

namespace Galsanex.ViewModel;

/// <summary>
/// ViewModel to represent a field/screen/login item of a record type.
/// </summary>
public class RecordTypeTraitItemViewModel : RowDataViewModel<RecordTypeTrait>
{
    public static string NameHeader => Galsanex.Properties.StringResources.Name;

    public static string TypeHeader => Galsanex.Properties.StringResources.Type;

    public static string RequiredHeader => Galsanex.Properties.StringResources.Required;

    public static string LabelHeader => Galsanex.Properties.StringResources.Label;

    public static string HiddenHeader => Galsanex.Properties.StringResources.Hidden;

    public static string MoreHeader => Galsanex.Properties.StringResources.More;

    private RecordTypeTrait _recordTypeTrait;
    private readonly MenuItem _toggleHideItem;
    private readonly MenuItem _toggleLabelItem;
    private readonly MenuItem _toggleRequiredItem;

    /// <summary>
    /// A row of <paramref name="parent"/>'s trait list. <paramref name="relatedRecordType"/> is the
    /// record type the row stands for when it is not the trait's own link target (external
    /// relationships).
    /// </summary>
    public RecordTypeTraitItemViewModel(EditRecordTypeViewModel parent, RecordTypeTrait recordTypeTrait, RecordType? relatedRecordType = null)
        : base(recordTypeTrait, parent.Headers, parent.Logger)
    {
        Parent = parent;
        _recordTypeTrait = recordTypeTrait;
        Name = recordTypeTrait.MetaData?.NameOverride ?? recordTypeTrait.Trait?.Name ?? string.Empty;
        RelatedRecordType = relatedRecordType;

        _toggleRequiredItem = new MenuItem(ToggleRequired, StringResources.RecordTypeTrait_MakeRequired, AppIcon.None);
        _toggleLabelItem = new MenuItem(ToggleLabel, StringResources.RecordTypeTrait_AddToLabel, AppIcon.AddRound);
        _toggleHideItem = new MenuItem(ToggleHide, StringResources.Hide, AppIcon.None);

        _menuItems = [new MenuItem(Edit, StringResources.Edit, AppIcon.None), _toggleRequiredItem, _toggleLabelItem, _toggleHideItem];
        if (IsFormCondition)
        {
            _menuItems.Add(new MenuItem(EditCondition, StringResources.Edit, AppIcon.None));
        }
        else if (recordTypeTrait.Trait?.DataType == DataType.Link)
        {
            _menuItems.Add(new MenuItem(EditForm, StringResources.RecordTypeTrait_EditRecordType, AppIcon.None));
        }
        _menuItems.Add(new MenuItem(Delete, StringResources.Delete, AppIcon.None));

        InvalidateRequiredState();
        InvalidateLabelState();
        InvalidateHideState();
    }

    /// <summary>
    /// The help text: a temporary text while one is set, otherwise the record type's own
    /// description of the field, otherwise the trait's.
    /// </summary>
    public string? Description => TemporaryHelpText ?? RecordTypeTrait.MetaData?.DescriptionOverride ?? Trait?.Description;

    /// <summary>
    /// Whether the row is a record type condition rather than a field.
    /// </summary>
    public bool IsFormCondition => RecordTypeTrait.IsFormCondition();

    /// <summary>
    /// Asynchronously loads data for the current instance, including the related record type.
    /// </summary>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async Task Load()
    {
        // Only link fields point to another record type; RelatedRecordTypeId is then that record
        // type's id, and a missing record type fails the assertion.
        if (RecordTypeTrait.Trait.DataType == DataType.Link)
        {
            RelatedRecordType = await Storage.LookupAsync<RecordType>(RecordTypeTrait.Trait.RelatedRecordTypeId!)
                ?? throw new InvalidOperationException($"Related record type {RecordTypeTrait.Trait.RelatedRecordTypeId} was not found");
        }
    }

    /// <summary>
    /// Gets or sets the record type associated with the current tab or selection.
    /// This represents the selected related RecordType if this is a Related RecordType trait.
    /// </summary>
    public RecordType? RelatedRecordType
    {
        get;
        set
        {
            // Color and icon are derived from the related record type, so they are only re-raised
            // when the value actually changes.
            if (SetProperty(ref field, value))
            {
                OnPropertyChanged(nameof(RelatedFormColor));
                OnPropertyChanged(nameof(RelatedFormIcon));
            }
        }
    }

    /// <summary>
    /// Static reference to the current ViewModel.
    /// </summary>
    public static RecordTypeTraitItemViewModel? CurrentViewModel { get; private set; }

    /// <summary>
    /// Gets the parent view model associated with this instance.
    /// </summary>
    public EditRecordTypeViewModel Parent { get; }

    /// <summary>
    /// Gets the storage for this view model.
    /// </summary>
    public ITemplateStorage Storage => Parent.Storage;

    /// <summary>
    /// Gets whether the item is hidden: either Yes or No.
    /// </summary>
    public string Hidden => RecordTypeTrait.Hidden ? "Yes" : "No";

    /// <summary>
    /// Gets whether the item is part of the label: either Yes or No.
    /// </summary>
    public string LabelText => RecordTypeTrait.IsLabel ? "Yes" : "No";

    /// <summary>
    /// Gets whether the item is required: either Yes or No.
    /// </summary>
    public string Required => RecordTypeTrait.Required ? "Yes" : "No";

    /// <summary>
    /// Name of the column.
    /// </summary>
    public string Name
    {
        get;
        protected internal set => SetProperty(ref field, value);
    }

    /// <summary>
    /// Gets the temporary help text for UI elements
    /// </summary>
    public string? TemporaryHelpText { get; private set; }

    /// <summary>
    /// Whether the temporary help text should be shown.
    /// </summary>
    public bool ShowTemporaryText { get; private set => SetProperty(ref field, value); }

    /// <summary>
    /// Whether temporary help text is set.
    /// </summary>
    public bool HasTemporaryText => TemporaryHelpText is not null;

    /// <summary>
    /// Programmatically interchanges the help text.
    /// </summary>
    /// <param name="text">Text to use. When null, reverts to the original text.</param>
    public async Task StartTemporaryTextUpdate(string? text)
    {
        // Cleared first so that Description read on the next line gives the trait's own text, not
        // a leftover temporary text from an earlier call.
        TemporaryHelpText = null;

        var existingDescription = this.Description;

        SetTemporaryText(text);

        if (Parent.AnimateTemporaryText)
        {
            // Blinks the temporary text four times, 1000 ms shown then 500 ms hidden, so the
            // animation takes about 6 seconds before the final state is applied.
            for (var i = 0; i < 4; i++)
            {
                ShowTemporaryText = true;
                await Task.Delay(1000);
                ShowTemporaryText = false;
                await Task.Delay(500);
            }
        }

        // With no stored description the temporary text stays visible as the description;
        // otherwise it is cleared and the stored description shows again.
        if (string.IsNullOrEmpty(existingDescription))
        {
            ShowTemporaryText = true;
        }
        else
        {
            SetTemporaryText(null);
        }
    }

    /// <summary>
    /// Description and IsDescriptionVisible depend on TemporaryHelpText, so they are raised
    /// together with it to keep bindings in step.
    /// </summary>
    private void SetTemporaryText(string? text)
    {
        TemporaryHelpText = text;
        OnPropertyChanged(nameof(TemporaryHelpText));
        OnPropertyChanged(nameof(Description));
        OnPropertyChanged(nameof(IsDescriptionVisible));
        OnPropertyChanged(nameof(HasTemporaryText));
    }

    /// <summary>
    /// Gets the trait associated with this column.
    /// </summary>
    public Trait? Trait => RowKey.Trait;

    /// <summary>
    /// Gets the record type for this column.
    /// </summary>
    public RecordTypeTrait RecordTypeTrait => _recordTypeTrait;

    /// <summary>
    /// Gets the menu items associated with this column.
    /// </summary>
    public IEnumerable<MenuItem> MenuItems => _menuItems;

    /// <summary>
    /// Indicates whether the column was just updated.
    /// </summary>
    public bool JustUpdated
    {
        get;
        set => SetProperty(ref field, value);
    }

    /// <summary>
    /// Indicates whether the column is a subsection.
    /// </summary>
    public bool IsSubsection => Trait.IsSubsection();

    public static IReadOnlyList<string> Headers { get; } = [NameHeader, RequiredHeader, LabelHeader, MoreHeader];

    public static IReadOnlyList<string> ConditionHeaders { get; } = [NameHeader, MoreHeader];

    public AsyncRelayCommand TraitClickCommand => field ??= new AsyncRelayCommand(ClickTrait, CanClickTrait);

    private readonly List<MenuItem> _menuItems;

    private bool CanClickTrait() => true;

    /// <summary>
    /// Command triggered when one of the traits is clicked.
    /// </summary>
    private async Task ClickTrait()
    {
        // The label is toggled on the main thread; UpdateFieldLabel flags the parent's label
        // changes.
        await MainThread.InvokeOnMainThreadAsync(() => ToggleLabel(null)).ConfigureAwait(true);
    }

    /// <summary>
    /// Opens a dialog to edit the trait.
    /// </summary>
    private Task Edit(MenuItem? obj) => EditRecordTypeTrait();

    public Task EditRecordTypeTrait()
    {
        // The label state is captured before the dialog opens, so label changes are flagged only
        // when the edit actually flipped IsLabel.
        var wasLabel = RecordTypeTrait.IsLabel;

        var msg = new EditTraitScreenMessage(RecordTypeTrait);

        msg.Hidden += (_, _) =>
        {
            if (wasLabel != RecordTypeTrait.IsLabel)
            {
                Parent.HasLabelChanges = true;
            }
        };

        return msg.Show();
    }

    /// <summary>
    /// Opens a dialog to edit the related form.
    /// </summary>
    private Task EditForm(MenuItem? obj)
    {
        var msg = new EditRecordTypeMessage(RelatedRecordType);

        return msg.Show();
    }

    /// <summary>
    /// Toggles whether the trait is required.
    /// </summary>
    private async Task ToggleRequired(MenuItem? obj)
    {
        await Task.Run(async () =>
         {
             await UpdateFieldRequired(RecordTypeTrait, !RecordTypeTrait.Required).ConfigureAwait(false);
         }
        ).ConfigureAwait(false);
    }

    private async Task UpdateFieldRequired(RecordTypeTrait field, bool required)
    {
        var recordType = await this.Storage.LookupAsync<RecordType>(field.RecordTypeId);

        if (recordType is null)
            return;

        var fields = await this.Storage.GetChildRecordTypes(recordType, true);

        // Making a field required pushes the same flag to the matching field in every child record
        // type; making it optional leaves child forms unchanged.
        if (required && fields?.Any() is true)
        {
            foreach (var item in fields)
            {
                // Child forms are matched by TraitId; a child form without this field is skipped.
                var itemField = (await this.Storage.GetRecordTypeTraits(item)).FirstOrDefault(t => t.TraitId == field.TraitId);

                if (itemField is null)
                {
                    continue;
                }

                // The child field's metadata is replaced by a new object carrying only Required,
                // so any other metadata on that child field is not kept.
                var data = new RecordTypeTraitMetaData
                {
                    Required = required
                };

                await Storage.Update(itemField with { MetaData = data });
            }
        }

        // The metadata object is reused when present, so Required is set on the existing instance
        // before the updated record is saved.
        var details = field.MetaData is null || field.MetaData is null ?
             new RecordTypeTraitMetaData() : field.MetaData;

        details = details with { Required = required };

        await Storage.Update(_recordTypeTrait = field with { MetaData = details }).ConfigureAwait(false);

        // Runs after the save so the menu text and Required column reflect the value just stored.
        InvalidateRequiredState();

        Parent.HasRequireChanges = true;
    }

    private void InvalidateRequiredState()
    {
        _toggleRequiredItem.Text = RecordTypeTrait.Required
            ? Galsanex.Properties.StringResources.RecordTypeTrait_MakeUnrequired
            : Galsanex.Properties.StringResources.RecordTypeTrait_MakeRequired;

        OnPropertyChanged(nameof(Required));
    }

    private async Task ToggleLabel(MenuItem? obj)
    {
        await Task.Run(async () =>
        {
            await UpdateFieldLabel(RecordTypeTrait, !RecordTypeTrait.IsLabel).ConfigureAwait(false);
        }
        );
    }

    private async Task UpdateFieldLabel(RecordTypeTrait field, bool label)
    {
        // Missing metadata is replaced by a fresh default before Label is set, so a field with no
        // metadata can still be toggled.
        await Storage.Update(_recordTypeTrait = field with { MetaData = (field.MetaData ?? new RecordTypeTraitMetaData()) with { Label = label } }
        ).ConfigureAwait(false);

        InvalidateLabelState();

        Parent.HasLabelChanges = true;
    }

    private void InvalidateLabelState()
    {
        _toggleLabelItem.Text = RecordTypeTrait.IsLabel ? Galsanex.Properties.StringResources.RecordTypeTrait_RemoveFromLabel : Galsanex.Properties.StringResources.RecordTypeTrait_AddToLabel;
        _toggleLabelItem.Icon = RecordTypeTrait.IsLabel ? AppIcon.MinusCircle : AppIcon.AddRound;

        OnPropertyChanged(nameof(LabelText));
    }

    private async Task ToggleHide(MenuItem? obj)
    {
        // The new Hidden value is the inverse of the current one; other metadata values are copied
        // through the with expression.
        var update = this.RecordTypeTrait with
        {
            MetaData = (this.RecordTypeTrait.MetaData ?? new RecordTypeTraitMetaData())
            with
            {
                Hidden = !this.RecordTypeTrait.Hidden
            }
        };

        await this.Storage.Update(update).ConfigureAwait(false);
        _recordTypeTrait = update;

        InvalidateHideState();
    }

    private void InvalidateHideState()
    {
        _toggleHideItem.Text = RecordTypeTrait.Hidden ? Galsanex.Properties.StringResources.RecordTypeTrait_Unhide : Galsanex.Properties.StringResources.Hide;

        OnPropertyChanged(nameof(this.Hidden));
        // Raised by name because IsHidden is not declared here; bindings to it refresh together
        // with Hidden.
        OnPropertyChanged("IsHidden");
    }

    public Task MoveUp() => MoveUp(null);

    public Task MoveTop() => MoveTop(null);

    public Task MoveDown() => MoveDown(null);

    public Task MoveBottom() => MoveBottom(null);

    /// <summary>
    /// Invalidates the sort order of the column.
    /// </summary>
    public int? SavedSortOrder
    {
        get;
        internal set => SetProperty(ref field, value);
    }

    /// <summary>
    /// After saving, the parent re-sorts its rows, then JustUpdated is set for 500 ms so the moved
    /// row can be highlighted.
    /// </summary>
    private async Task UpdateSortOrder(int order)
    {
        await SetSortOrder(order);

        await Parent.SortRecordTypeTraits();

        JustUpdated = true;
        await Task.Delay(500);
        JustUpdated = false;
    }

    internal async Task SetSortOrder(int order)
    {
        await Parent.Storage.Update(RecordTypeTrait with { SortOrder = order });
    }

    /// <summary>
    /// Double the last row's sort order lands past every row; with no sort order the row count is
    /// used, e.g. 5 rows gives 10.
    /// </summary>
    private Task MoveBottom(MenuItem? obj) => UpdateSortOrder((Parent.AllRecordTypeTraits.LastOrDefault()?.RecordTypeTrait.SortOrder ?? Parent.AllRecordTypeTraits.Count) * 2);

    /// <summary>
    /// -1 sorts before every row whose order is zero or more.
    /// </summary>
    private Task MoveTop(MenuItem? obj) => UpdateSortOrder(-1);

    /// <summary>
    /// Steps of 3 jump over the neighbor, e.g. order 6 becomes 3, which lands before a neighbor at
    /// 4 or 5.
    /// </summary>
    private Task MoveUp(MenuItem? obj) => UpdateSortOrder((RecordTypeTrait.SortOrder ?? 0) - 3);

    private Task MoveDown(MenuItem? obj) => UpdateSortOrder((RecordTypeTrait.SortOrder ?? 0) + 3);

    /// <summary>
    /// Order is target plus one and MoveBelow is target minus one, so the resulting position
    /// depends on the direction the parent sorts in.
    /// </summary>
    public Task MoveAbove(RecordTypeTraitItemViewModel target) => UpdateSortOrder((target.RecordTypeTrait.SortOrder ?? 0) + 1);

    public Task MoveBelow(RecordTypeTraitItemViewModel target) => UpdateSortOrder((target.RecordTypeTrait.SortOrder ?? 0) - 1);

    /// <summary>
    /// Black and no icon are the defaults when there is no related record type.
    /// </summary>
    public string RelatedFormColor => RelatedRecordType?.Color ?? "#000000";

    public AppIcon RelatedFormIcon => RelatedRecordType?.GetIcon() ?? AppIcon.None;

    /// <summary>
    /// Returns a user friendly name for the trait's data type. Expected value to be used in the DataType column. Will
    /// either return the display type name of <see cref="Trait.DataType"/> or if <see cref="Trait.DataType"/> is
    /// <see cref="DataType.Value"/> <see cref="Trait.ValueType"/>'s display value.
    /// </summary>
    public virtual string? DataTypeName => Trait?.DataType.ToDisplayTypeName(Trait?.ValueType);

    public bool IsIconVisible => RelatedFormIcon != AppIcon.None;

    public bool IsDescriptionVisible => !string.IsNullOrEmpty(Description);

    public bool IsChecked
    {
        get;
        set
        {
            // The selected tab is told to re-evaluate HasCheckedItems only when the value really
            // changed.
            if (SetProperty(ref field, value) && Parent.SelectedTab is { })
            {
                Parent.SelectedTab.RaisePropertyChanged("HasCheckedItems");
            }
        }
    }

    /// <summary>
    /// Opens the conditional logic editor for this trait.
    /// </summary>
    private Task EditCondition(MenuItem? obj)
    {
        var msg = new RecordTypeConditionEditorMessage(Parent.RecordType, RecordTypeTrait);

        // Only a dialog that produced a result triggers propagation; the work runs inside the hide
        // handler's async handling.
        msg.Hidden += async (_, args) =>
        {
            if (msg.Result is not null)
            {

                await args.HandleAsync(async () =>
                {
                    await HandleEditedConditionalLogic(msg.Result);
                }
                );
            }
        };

        return msg.Show();
    }

    /// <summary>
    /// Scenarios: if this is a new form, and the user adds conditional logic, we need to propagate that logic across all
    /// forms to their child forms. The same holds true if you adjust things afterwards. In the case of a subform & edit,
    /// we do not allow editing this from the child but would need to propagate those changes as well.
    ///
    /// We need to reload, because changes are not tracked in model instances unless tracked by the database.
    /// To avoid saving immediately before seeing the result.
    /// </summary>
    private async Task HandleEditedConditionalLogic(RecordTypeTrait updatedTrait)
    {
        await PropagateConditionalLogicEditToChildren(updatedTrait);

        Parent.Logger.LogInformation("Re-loading after editing conditional logic");

        // Reloads the parent so the view reflects propagated changes, since model instances are
        // not updated in place.
        await Parent.Load();
    }

    /// <summary>
    /// Propagate changes to this trait into it's associated child properties for the current instance's related
    /// record type. Will also remove things (populate list of things to remove, but do not actually execute the removal).
    ///
    /// Will also setup the new logic for child traits of this property if needed. Moving 1 level at a time becuase the
    /// model instance will be stale after the update goes through.
    /// </summary>
    private async Task PropagateConditionalLogicEditToChildren(RecordTypeTrait updatedTrait)
    {
        var metaData = updatedTrait.MetaData?.ConditionalLogic;

        foreach (var childFormItem in MenuItems.OfType<MenuItem<RecordType>>())
        {
            // Only child forms whose menu entry is checked receive the propagated logic.
            if (childFormItem.IsSelected is false) continue;

            var associatedTraits = await Storage.GetRecordTypeTraits(childFormItem.Key!);

            // Null logic means the user cleared it: dependent conditional actions targeting this
            // field are removed and the method returns after the first checked child form.
            if (metaData is null)
            {
                // clear the child form's copy of this condition if the user cleared their logic
                foreach (var trait in associatedTraits)
                {
                    if (trait.TraitId == updatedTrait.TraitId && trait.MetaData?.ConditionalLogic is not null)
                    {
                        await Storage.Update(trait with
                        {
                            MetaData = trait.MetaData with
                            {
                                ConditionalLogic = null
                            }
                        });
                    }
                }

                return;
            }

            var existingItem = associatedTraits.FirstOrDefault(t => t.TraitId == updatedTrait.TraitId);

            if (existingItem is null)
            {
                continue;
            }

            // The child form's copy of the condition takes the same logic; fields are shared
            // between forms, so the actions' target fields stay valid there.
            existingItem = existingItem with
            {
                MetaData = (existingItem.MetaData ?? new RecordTypeTraitMetaData()) with
                {
                    ConditionalLogic = metaData
                }
            };

            await Storage.Update(existingItem);
        }
    }

    /// <summary>
    /// Deletes the trait after confirmation.
    /// </summary>
    private async Task Delete(MenuItem? obj)
    {
        await ConfirmDelete().ConfigureAwait(false);
    }

    internal async Task ConfirmDelete()
    {
        var trait = this.Trait ?? throw new InvalidOperationException("The row has no trait");

        var children = (await Storage.GetChildRecordTypes(Parent.RecordType, true).ConfigureAwait(false)).ToArray();

        if (children.Length > 0)
        {
            // The field is removed from the parent form first; if that is cancelled, no child form
            // is touched.
            var toRemove = await DeleteFieldFromForms(trait, [Parent.RecordType], Parent.Storage, false).ConfigureAwait(true);

            if (toRemove is false)
            {
                return;
            }

            foreach (var child in children)
            {
                var field = await RecordTypeTraitItemViewModel.GetRecordTypeTrait(trait, Storage, child).ConfigureAwait(false);

                if (field is null) continue;

                var userCancelled = false;

                bool? deleteFromChildren = null;

                var notification = await BlockingUserNotification.ShowWarning(
                    string.Format(Galsanex.Properties.StringResources.RecordTypeTrait_RetainDataFormat, child.Name),
                    Galsanex.Properties.StringResources.Documentation_DeleteColumnTitle,
                    NotificationPriority.Critical,
                    NotificationAction.ForAction(() => { userCancelled = true; }, Galsanex.Properties.StringResources.Yes),
                    NotificationAction.ForAction(() =>
                    {
                        userCancelled = false;
                        deleteFromChildren = false;
                    }, string.Format(Galsanex.Properties.StringResources.RecordTypeTrait_KeepDataInFormFormat, Parent.RecordType.Name)),
                    NotificationAction.ForAction(() =>
                    {
                        userCancelled = false;
                        deleteFromChildren = true;
                    }, Galsanex.Properties.StringResources.RecordTypeTrait_RemoveDataFormat)).ConfigureAwait(false);

                await notification;

                // Cancelling on any child stops the loop, so children already handled stay handled
                // and the rest are left.
                if (userCancelled)
                {
                    break;
                }

                // Non-link fields always lose their data in child forms; the keep-data choice
                // applies only to link fields.
                if (trait.DataType != DataType.Link)
                {
                    deleteFromChildren = true;
                }

                //Doesn't care if comparing with true or null here.
                if (deleteFromChildren is false) continue;

                var hasTraitsAfterFormCheck = await DeleteFieldFromForms(trait, [child], Parent.Storage, false).ConfigureAwait(false);

                if (hasTraitsAfterFormCheck is false)
                {
                    break;
                }

                // True whenever the user picked keep or remove, since those are the only choices
                // that set the flag.
                var shouldForceDelete = deleteFromChildren is not null;

                var data = await DeleteRecordTypeTrait(Parent.Storage, field, (await Storage.GetChildRecordTypes(child, true)).ToArray(), deleteFromChildren: shouldForceDelete).ConfigureAwait(false);

                if (data is false)
                {
                    break;
                }
            }
        }
        else
        {
            // Without child forms the field is removed only from the current form, with
            // conditional logic prompts enabled by default; DeleteRecordTypeTrait also removes the
            // conditions that refer to it.
            await DeleteFieldFromForms(trait, [Parent.RecordType], Parent.Storage).ConfigureAwait(false);
        }

        Parent.HasFormRemovals = true;

        // The parent reloads its rows from storage.
        await Parent.Load();
    }

    /// <summary>
    /// Delete trait and propagate deletion to related child forms and traits. Will remove field
    /// from child forms, but ideally this should not be allowed in the UI. When deleting from sub-forms, only
    /// pass in the planned child forms to execute delete on.
    /// </summary>
    /// <param name="storage">Current template storage</param>
    /// <param name="recordTypeTrait">Trait to delete</param>
    /// <param name="children">Array of children.</param>
    /// <param name="deleteFromChildren">Whether to delete from the child forms</param>
    /// <param name="deleteRelatedConditionalLogic">Whether to force deletion of related conditional logic</param>
    /// <returns>False if the user cancelled.</returns>
    public static async Task<bool> DeleteRecordTypeTrait(ITemplateStorage storage, RecordTypeTrait recordTypeTrait, RecordType[]? children = null, bool? deleteFromChildren = null, bool? deleteRelatedConditionalLogic = null)
    {
        var delete = true;

        var trait = recordTypeTrait.Trait ?? await storage.LookupAsync<Trait>(recordTypeTrait.TraitId);

        // A field with stored data asks first: keeping the data skips the data delete but still
        // processes dependent conditional logic; cancelling stops the delete.
        if (await storage.HasData(recordTypeTrait))
        {
            bool? removeData = null;
            var notification = await BlockingUserNotification.ShowWarning(
                string.Format(Galsanex.Properties.StringResources.RecordTypeTrait_HasExistingDataFormat, trait.Name),
                string.Format(Galsanex.Properties.StringResources.RecordTypeTrait_HasExistingDataTitleFormat, trait.Name),
                NotificationAction.ForAction(() => { removeData = true; }, Galsanex.Properties.StringResources.RecordTypeTrait_DeleteAll),
                NotificationAction.ForAction(() => { removeData = false; }, string.Format(Galsanex.Properties.StringResources.RecordTypeTrait_KeepDataInFormFormat, recordTypeTrait.RecordType?.Name)),
                NotificationAction.NoOp(Galsanex.Properties.StringResources.Cancel));
            await notification;

            if (removeData is null)
            {
                return false;
            }

            if (removeData is false)
            {
                delete = false;
            }
        }

        // Null here means the user cancelled the conditional logic prompt, which aborts the whole
        // delete with false.
        deleteRelatedConditionalLogic = await DeleteRelatedConditionalRecordTypeTraits(storage, recordTypeTrait, deleteRelatedConditionalLogic, name: trait.Name);

        if (deleteRelatedConditionalLogic is null)
        {
            return false;
        }

        if (deleteRelatedConditionalLogic is false)
        {
            delete = false;
        }

        if (delete)
        {
            await RunForceDeleteField(storage, recordTypeTrait, children, trait.Name);
        }

        return true;
    }

    /// <summary>
    /// Removes conditional logic of other traits that refers to the given trait.
    /// </summary>
    /// <returns>null if the user cancelled out</returns>
    private static async Task<bool?> DeleteRelatedConditionalRecordTypeTraits(ITemplateStorage storage, RecordTypeTrait recordTypeTrait, bool? deleteConditionalFilters, string name)
    {
        var deleteConditionalActions = new List<RecordTypeTrait>();

        // Only the conditions of the field's own record type are searched for filters and
        // conditional actions that refer to this field.
        var allTraits = await storage.GetRecordTypeTraits(new RecordTraitQuery(RecordTypeId: recordTypeTrait.RecordTypeId));

        foreach (var item in allTraits.Where(t => t.MetaData?.ConditionalLogic?.ConditionFilters is not null))
        {
            if (item.MetaData?.ConditionalLogic?.ConditionFilters?.Any(x => x.TraitId == recordTypeTrait.TraitId) is true)
            {
                deleteConditionalActions.Add(item);
            }
        }

        if (deleteConditionalActions.Count > 0)
        {
            // When a decision was passed in, these filters are removed without asking, as the
            // actions are in the pass below.
            if (deleteConditionalFilters is null)
            {
                var notification = await BlockingUserNotification.ShowWarning(
                    string.Format(Galsanex.Properties.StringResources.ConditionalLogic_DeleteTraitFilterFormat, name),
                    string.Format(Galsanex.Properties.StringResources.ConditionalLogic_DeleteTraitFilterTitleFormat, deleteConditionalActions.Count),
                    NotificationPriority.Critical,
                    NotificationAction.ForAction(() => { deleteConditionalFilters = false; }, Galsanex.Properties.StringResources.Cancel),
                    NotificationAction.ForAction(() => { deleteConditionalFilters = true; }, Galsanex.Properties.StringResources.ConditionalLogic_DeleteTraitFilterAction)).ConfigureAwait(true);

                await notification;

                // Cancel maps to null so callers can tell a cancel from a decision.
                if (deleteConditionalFilters is false)
                {
                    return null;
                }
            }

            foreach (var trait in deleteConditionalActions)
            {
                var result = trait with
                {
                    MetaData = trait.MetaData! with
                    {
                        ConditionalLogic = trait.MetaData.ConditionalLogic! with
                        {
                            ConditionFilters = trait.MetaData.ConditionalLogic.ConditionFilters.Where(x => x.TraitId != recordTypeTrait.TraitId).ToArray()
                        }
                    }
                };

                await storage.Update(result).ConfigureAwait(false);
            }
        }

        var testTraits = allTraits.Where(t => t.MetaData?.ConditionalLogic is not null && TargetsTrait(t.MetaData.ConditionalLogic, recordTypeTrait.TraitId)).ToList();

        if (testTraits.Count > 0)
        {
            // With a decision already known, actions targeting this field are cleared without
            // asking, even if that decision was false.
            if (deleteConditionalFilters is not null)
            {
                // Then perform the removal if deleteConditionalActions is true.
                foreach (var rtTrait in testTraits)
                {
                    if (TargetsTrait(rtTrait.MetaData!.ConditionalLogic!, recordTypeTrait.TraitId))
                    {
                        await storage.Update(rtTrait with
                        {
                            MetaData = rtTrait.MetaData with
                            {
                                ConditionalLogic = WithoutActionsOn(rtTrait.MetaData.ConditionalLogic!, recordTypeTrait.TraitId)
                            }
                        });
                    }
                }

                return true;
            }

            var notification = await BlockingUserNotification.ShowWarning(
                string.Format(Galsanex.Properties.StringResources.ConditionalLogic_DeleteTraitFilterFormat, name),
                string.Format(Galsanex.Properties.StringResources.ConditionalLogic_DeleteTraitFilterTitleFormat, testTraits.Count),
                NotificationPriority.Critical,
                NotificationAction.ForAction(() => { deleteConditionalFilters = false; }, Galsanex.Properties.StringResources.Cancel),
                NotificationAction.ForAction(() => { deleteConditionalFilters = true; }, Galsanex.Properties.StringResources.ConditionalLogic_DeleteTraitFilterAction)).ConfigureAwait(true);

            await notification;

            if (deleteConditionalFilters is false)
            {
                return null;
            }
            else
            {
                // Then perform the removal if deleteConditionalActions is true.
                foreach (var rtTrait in testTraits)
                {
                    if (TargetsTrait(rtTrait.MetaData!.ConditionalLogic!, recordTypeTrait.TraitId))
                    {
                        await storage.Update(rtTrait with
                        {
                            MetaData = rtTrait.MetaData with
                            {
                                ConditionalLogic = WithoutActionsOn(rtTrait.MetaData.ConditionalLogic!, recordTypeTrait.TraitId)
                            }
                        });
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// True when a then or else action of <paramref name="logic"/> acts on the trait.
    /// </summary>
    private static bool TargetsTrait(ConditionalActionMetaData logic, string traitId)
        => (logic.ThenActions ?? []).Concat(logic.ElseActions ?? []).Any(a => a.TargetTraitId == traitId);

    /// <summary>
    /// The logic without the actions that act on the trait.
    /// </summary>
    private static ConditionalActionMetaData WithoutActionsOn(ConditionalActionMetaData logic, string traitId) => logic with
    {
        ThenActions = logic.ThenActions?.Where(a => a.TargetTraitId != traitId).ToArray(),
        ElseActions = logic.ElseActions?.Where(a => a.TargetTraitId != traitId).ToArray()
    };

    private static async Task RunForceDeleteField(ITemplateStorage storage, RecordTypeTrait recordTypeTrait, RecordType[]? children, string? name)
    {
        storage.Logger.LogInformation($"Executing for delete on recordType field {name}");

        // The progress message receives the token source so it can cancel the background delete.
        var cancelToken = new CancellationTokenSource();

        await using var msg = await ProgressMessage.ShowAsync(string.Format(Galsanex.Properties.StringResources.RecordTypeTrait_ForceDeleteFormat, name), null, true, cancelToken).ConfigureAwait(false);

        // Data rows are removed first and the field last; progress advances once per data row and
        // once for the field.
        await Task.Run(() => ConfirmForceDelete(storage.GetDataStorage(), recordTypeTrait, children, msg, cancelToken.Token), cancelToken.Token);
    }

    private static async Task ConfirmForceDelete(IDataStorage storage, RecordTypeTrait recordTypeTrait, RecordType[]? children, ProgressMessage msg, CancellationToken token)
    {
        var entries = await storage.GetTraitDatas(recordTypeTrait);
        var steps = entries.Count + 1;
        var done = 0;

        foreach (var entry in entries)
        {
            await ForceDeleteTraitData(storage, recordTypeTrait, children, entry).ConfigureAwait(false);
            msg.UpdateProgress(Progress.FromRatio(++done, steps));
        }

        await storage.Delete(recordTypeTrait).ConfigureAwait(false);
        msg.UpdateProgress(Progress.FromRatio(++done, steps));
    }

    private static async Task ForceDeleteTraitData(IDataStorage storage, RecordTypeTrait recordTypeTrait, RecordType[]? children, TraitDataBase traitData)
    {
        // The data row holds the field's value, link targets included, so deleting it removes the
        // value and the links together.
        await storage.Delete(traitData);
    }

    /// <summary>
    /// Removes the field from all forms.
    /// </summary>
    /// <param name="trait">Trait to delete</param>
    /// <param name="forms">List of recordTypes to delete from</param>
    /// <returns>False if the deletion was cancelled for any form.</returns>
    private static async Task<bool> DeleteFieldFromForms(Trait trait, RecordType[] forms, ITemplateStorage storage, bool? deleteConditionalFilters = null)
    {
        // Stays null until a form is cancelled, so the result is true when every form succeeded or
        // none had the field.
        bool? result = null;

        storage.Logger.LogInformation($"Deleting {trait.Name} from {forms.Length} recordTypes");

        foreach (var form in forms)
        {
            var recordTypeTrait = await RecordTypeTraitItemViewModel.GetRecordTypeTrait(trait, storage, form);

            if (recordTypeTrait is not null)
            {
                // Data deletion from child forms is always forced here; the conditional logic
                // choice is passed through from the caller.
                var data = await DeleteRecordTypeTrait(storage, recordTypeTrait, (await storage.GetChildRecordTypes(form, false)).ToArray(), true, deleteRelatedConditionalLogic: deleteConditionalFilters);

                if (data is false)
                {
                    result = false;
                }
            }
        }

        return result ?? true;
    }

    private static async Task<RecordTypeTrait?> GetRecordTypeTrait(Trait trait, ITemplateStorage storage, RecordType child)
    {
        var columns = await storage.GetRecordTypeTraits(child);

        // Forms are matched by trait id; null means the form does not contain this field.
        return columns.FirstOrDefault(t => t.TraitId == trait.Id);
    }
}
