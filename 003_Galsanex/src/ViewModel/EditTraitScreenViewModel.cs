/*
 * View model for a screen that edits one field (trait) as it sits on one form (record type), and
 * writes the result back through ITemplateStorage. OnAppeared makes editable copies of the
 * incoming link and its trait, seeds the bound properties from them, loads the edit controls and
 * then looks up every form that uses the same trait. HasChanges compares the bound properties and
 * the controls against those copies. Save commits the controls, writes the trait, writes the form
 * link, calls AfterSave on the controls and hides the screen; back navigation with unsaved changes
 * runs Save as well. The ITraitConfiguration members ask whether a change to a shared trait
 * applies to all forms, or copy the trait so it belongs only to this form, and _saveAborted ties
 * that prompt to back navigation.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Helpers;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.TraitValueTypes;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Properties;
using Galsanex.Services;
using Galsanex.ViewModel.RecordTypeDesign;

namespace Galsanex.ViewModel;

public partial class EditTraitScreenViewModel : ScreenViewModel<EditTraitScreenMessage>, ITraitConfiguration
{
	/// <summary>
	/// Nothing is loaded here; every bound value stays empty until OnAppeared receives the message.
	/// </summary>
	public EditTraitScreenViewModel(ITemplateStorage storage, ILogger logger, IApplication app) : base(logger)
	{
		Storage = storage;
		App = app;
	}

	public bool IsSummaryField
	{
		get => _isSummaryField;
		set => SetProperty(ref _isSummaryField, value);
	}

	/// <summary>
	/// Null until Trait is set; compared with SelectedTypeName to detect a change of value type.
	/// </summary>
	public string? TypeName => Trait?.DataType.ToDisplayTypeName(Trait.ValueType);

	public string? FormName => RecordType?.Name;

	public AsyncRelayCommand SaveCommand => _saveCommand ??= new AsyncRelayCommand(Save, CanSave);

	public AsyncRelayCommand CancelCommand => _cancelCommand ??= new AsyncRelayCommand(Cancel);

	public AsyncRelayCommand DeleteTraitCommand => _deleteCommand ??= new AsyncRelayCommand(ConfirmDelete);

	/// <summary>
	/// The first non-null error among the controls, in enumeration order; null when there are no
	/// controls. It is computed, so InvalidateCommands raises its change.
	/// </summary>
	public string? ErrorMessage => EditControls?
		.Where(static c => c.ErrorMessage != null)
		.Select(static c => c.ErrorMessage)
		.FirstOrDefault();

	public string? SelectedTypeName
	{
		get => _selectedTypeName;
		set => SetProperty(ref _selectedTypeName, value);
	}

	/// <summary>
	/// Each int value type maps through ToDisplayTypeName, which reads Trait.DataType, hence the
	/// Trait check; the order follows SelectableValueTypes, and UpdateTrait maps the chosen name
	/// back.
	/// </summary>
	public IReadOnlyList<string>? SelectableTypeNames
	{
		get
		{
			if (SelectableValueTypes is not null && Trait != null)
			{
				return SelectableValueTypes.Select(ToDisplayTypeName).ToArray();
			}

			return null;
		}
	}

	public bool IsTypeFixed
	{
		get => _isTypeFixed;
		set => SetProperty(ref _isTypeFixed, value);
	}

	private bool _isTypeFixed = true;

	/// <summary>
	/// Two or more choices unlock the type picker; for example, {0, 2} sets IsTypeFixed to false,
	/// while null or a single entry sets it to true.
	/// </summary>
	internal IReadOnlyCollection<int>? SelectableValueTypes
	{
		get => _selectableValueTypes;
		set
		{
			if (SetProperty(ref _selectableValueTypes, value))
			{
				if (value != null && value.Count > 1)
				{
					IsTypeFixed = false;
				}
				else
				{
					IsTypeFixed = true;
				}
				OnPropertyChanged(nameof(SelectableTypeNames));
			}
		}
	}

	public int? SharedFormCount => SharedForms?.Count;

	public List<RecordTypeItem>? DistinctFormIcons
	{
		get => _distinctFormIcons;
		set => SetProperty(ref _distinctFormIcons, value);
	}

	/// <summary>
	/// A changed list rebuilds DistinctFormIcons with one item per form, deduplicated by
	/// RecordTypeIconCompare, and raises the computed count and shared flag.
	/// </summary>
	public List<RecordType>? SharedForms
	{
		get => _sharedForms;
		private set
		{
			if (SetProperty(ref _sharedForms, value))
			{
				OnPropertyChanged(nameof(IsSharedTrait));
				OnPropertyChanged(nameof(SharedFormCount));
				DistinctFormIcons = SharedForms.Select(static f => new RecordTypeItem(f)).Distinct(new RecordTypeIconCompare()).ToList();
			}
		}
	}

	public bool HasEditControls => EditControls?.Any() == true;

	public string? Title => TypeName is not null ? $"Edit {TypeName} Field" : StringResources.EditTrait_EditField;

	public string FieldTypeOptionsButtonText => $"{TypeName} options";

	public AsyncRelayCommand ShowFieldTypeOptionsCommand => _showFieldTypeOptionsCommand ??= new AsyncRelayCommand(ShowFieldOptions);

	/// <summary>
	/// Number and Decimal share an icon, as do Blob and Attachment; a null Trait falls through to
	/// the default icon.
	/// </summary>
	public AppIcon FieldTypeIcon => Trait?.DataType switch
	{
		DataType.String => AppIcon.TemplateAppcontrol,
		DataType.Number => AppIcon.NumberAppcontrol,
		DataType.Decimal => AppIcon.NumberAppcontrol,
		DataType.Bool => AppIcon.ControlCheckboxChecked,
		DataType.DateTime => AppIcon.ControlDatetime,
		DataType.Logic => AppIcon.ControlHiddenPage,
		DataType.Link => AppIcon.EditDatasheetLink,
		DataType.Blob or DataType.Attachment => AppIcon.SupportingfilesAppcontrol,
		_ => AppIcon.EditField
	};

	public bool IsFieldTypeOptionsVisible
	{
		get => _isFieldTypeOptionsVisible;
		set => SetProperty(ref _isFieldTypeOptionsVisible, value);
	}

	/// <summary>
	/// Enabled only while the options are visible; ShowFieldOptions and HideFieldOptions re-query
	/// it after flipping the flag.
	/// </summary>
	public AsyncRelayCommand HideFieldTypeOptionsCommand => _hideFieldTypeOptionsCommand ??=
		new AsyncRelayCommand(HideFieldOptions, CanHideFieldOptions);

	private bool CanHideFieldOptions() => IsFieldTypeOptionsVisible;

	public ITemplateStorage Storage { get; }

	public IApplication App { get; }

	public RecordType? RecordType => RecordTypeTrait?.RecordType;

	/// <summary>
	/// CanSave depends on Name being non-empty, so each change re-evaluates the commands.
	/// </summary>
	public string? Name
	{
		get => _name;
		set
		{
			if (SetProperty(ref _name, value))
			{
				InvalidateCommands();
			}
		}
	}

	public string? Description
	{
		get => _description;
		set => SetProperty(ref _description, value);
	}

	public string? Abbreviation
	{
		get => _abbreviation;
		set => SetProperty(ref _abbreviation, value);
	}

	public MutableRecordTypeTrait? RecordTypeTrait { get; private set; }

	public MutableTrait? Trait
	{
		get => _trait;
		private set => SetProperty(ref _trait, value);
	}

	public IEnumerable<EditControlViewModel>? EditControls
	{
		get => _editControls;
		set
		{
			if (SetProperty(ref _editControls, value))
			{
				OnPropertyChanged(nameof(HasEditControls));
			}
		}
	}

	/// <summary>
	/// ErrorMessage and IsValid are computed from the controls and raise no change by themselves,
	/// so they are raised here together with Save's can-execute and back-navigation state.
	/// </summary>
	public void InvalidateCommands()
	{
		InvalidateBackNavigation();
		_saveCommand?.InvalidateCanExecute();
		OnPropertyChanged(nameof(ErrorMessage));
		OnPropertyChanged(nameof(IsValid));
	}

	public TraitEditMode EditMode
	{
		get => _editMode;
		set => SetProperty(ref _editMode, value);
	}

	/// <summary>
	/// A null count compares as false, so the trait counts as shared only once two or more forms
	/// are known to use it.
	/// </summary>
	public bool IsSharedTrait => SharedFormCount > 1;

	public bool ShowAdvancedDesignFeatures => TemplateDesignerViewModel.AllowAdvancedFormFeatures;

	public bool Required
	{
		get => _required;
		set => SetProperty(ref _required, value);
	}

	public string? ExportName
	{
		get => _exportName;
		set => SetProperty(ref _exportName, value);
	}

	/// <summary>
	/// Every property change clears the flag, including ones raised by this class's own setters,
	/// not only user edits.
	/// </summary>
	protected override void OnPropertyChanged(PropertyChangedEventArgs e)
	{
		base.OnPropertyChanged(e);

		// User had begun saving the record trait, decided to go back and change things, and we want it to save attempt again, so reset this.
		if (_saveAborted)
		{
			_saveAborted = false;
		}
	}

	public override bool CanNavigateBack() => true;

	public override Task OnNavigateBack(BackNavigationArgs args)
	{
		// Back navigation while the screen is showing, with unsaved changes, turns into a save and
		// is marked handled; while Save is off (no name or an invalid option) nothing is saved and
		// the screen stays, so the input can be corrected or cancelled. After the user cancels the
		// shared-field prompt, _saveAborted makes the next back press fall through to normal
		// navigation, so the user is not trapped on this screen.
		if (HasChanges && Message.IsShowing && !_saveAborted)
		{
			args.Handled = true;
			return CanSave() ? Save() : Task.CompletedTask;
		}

		return base.OnNavigateBack(args);
	}

	private Task HideFieldOptions()
	{
		IsFieldTypeOptionsVisible = false;
		_hideFieldTypeOptionsCommand?.InvalidateCanExecute();
		return Task.CompletedTask;
	}

	private Task ShowFieldOptions()
	{
		IsFieldTypeOptionsVisible = true;
		_hideFieldTypeOptionsCommand?.InvalidateCanExecute();
		return Task.CompletedTask;
	}

	/// <summary>
	/// The int is read as a member of the value-type enum for the current DataType; for example,
	/// with DataType.Number, 1 is cast to NumberValueTypes with value 1. An unlisted DataType gives
	/// "unknown".
	/// </summary>
	private string ToDisplayTypeName(int valueIndex) => Trait.DataType switch
	{
		DataType.String => ((StringValueTypes)valueIndex).ToDisplayTypeName(),
		DataType.Number => ((NumberValueTypes)valueIndex).ToDisplayTypeName(),
		DataType.Decimal => ((DecimalValueTypes)valueIndex).ToDisplayTypeName(),
		DataType.Bool => ((BoolValueTypes)valueIndex).ToDisplayTypeName(),
		DataType.DateTime => ((DateTimeValueTypes)valueIndex).ToDisplayTypeName(),
		DataType.Logic => ((LogicValueTypes)valueIndex).ToDisplayTypeName(),
		DataType.Link => ((LinkValueTypes)valueIndex).ToDisplayTypeName(),
		DataType.Blob => ((BlobValueTypes)valueIndex).ToDisplayTypeName(),
		DataType.Attachment => ((AttachmentValueTypes)valueIndex).ToDisplayTypeName(),
		_ => "unknown"
	};

	/// <summary>
	/// Delete runs only if the user picks the delete action; the texts use the stored name, not the
	/// edited Name.
	/// </summary>
	private async Task ConfirmDelete()
	{
		await UserNotification.ShowWarning(
			message: string.Format(StringResources.RecordTypeTrait_DeleteConfirmFormat, OriginalName, FormName),
			caption: string.Format(StringResources.Link_DeleteTitleFormat, OriginalName),
			NotificationAction.ForAction(Delete, StringResources.Delete),
			NotificationAction.NoOp(StringResources.Cancel));
	}

	private async Task Delete()
	{
		// Only CascadeApplied or HandledLocally go on; any other outcome leaves the trait and the
		// screen untouched.
		var cascadeOutcome = await TemplateItemCascadeDeleteFlow.TryRunAsync(TemplateItemType.Trait, RecordTypeTrait.Original.Id, Logger);
		if (cascadeOutcome is TemplateItemCascadeDeleteFlow.CascadeFlowOutcome.CascadeApplied or TemplateItemCascadeDeleteFlow.CascadeFlowOutcome.HandledLocally)
		{
			// Child record types of this form are handed to DeleteRecordTypeTrait along with the
			// original link, and the screen is then hidden.
			var childRecordTypes = await Storage.GetChildRecordTypes(RecordType);
			await RecordTypeTraitItemViewModel.DeleteRecordTypeTrait(Storage, RecordTypeTrait.Original, childRecordTypes.ToArray());
			await Cancel();
		}
	}

	private Task Cancel()
	{
		return Message.Hide();
	}

	/// <summary>
	/// A null EditControls counts as valid, so only an empty Name blocks Save in that case.
	/// </summary>
	private bool CanSave()
	{
		if (string.IsNullOrEmpty(Name))
		{
			return false;
		}

		if (EditControls is not null)
		{
			foreach (var control in EditControls)
			{
				if (!control.IsValid)
				{
					return false;
				}
			}
		}

		return true;
	}

	/// <summary>
	/// Checks trait values first, then form flags, then each control, and returns at the first
	/// difference.
	/// </summary>
	public bool HasChanges
	{
		get
		{
			// An invalid edit control counts as a change, so back navigation keeps the screen
			// instead of silently discarding input that cannot be saved.
			if (HasTraitAttributeChanges())
			{
				return true;
			}

			if (HasRecordTypeTraitAttributeChanges())
			{
				return true;
			}

			if (EditControls != null)
			{
				foreach (var control in EditControls)
				{
					if (!control.IsValid)
					{
						return true;
					}

					if (control.HasChanges)
					{
						return true;
					}
				}
			}

			return false;
		}
	}

	/// <summary>
	/// The trait-level values that UpdateTrait writes: name, description, abbreviation, export name
	/// and value type.
	/// </summary>
	private bool HasTraitAttributeChanges()
	{
		if (Trait is null)
		{
			return false;
		}

		// NullIfEmpty makes "" and null equal; for example, an edited Description "" against a
		// stored null is no change. Name is compared as it stands.
		return Name != Trait.Name
			|| NullIfEmpty(Description) != NullIfEmpty(Trait.Description)
			|| NullIfEmpty(Abbreviation) != Trait.MetaData?.Abbreviation
			|| NullIfEmpty(ExportName) != Trait.MetaData?.ExportName
			|| TypeName != SelectedTypeName;
	}

	/// <summary>
	/// Read from the original link, so the prompts show the saved name even after Name has been
	/// edited.
	/// </summary>
	private string? OriginalName => RecordTypeTrait.Original.Trait?.Name;

	/// <summary>
	/// Compared against RecordTypeTrait, which Save updates, so after a save these flags match
	/// again.
	/// </summary>
	private bool HasRecordTypeTraitAttributeChanges()
	{
		if (RecordTypeTrait.Required != Required)
		{
			return true;
		}

		if (RecordTypeTrait.IsLabel != IsSummaryField)
		{
			return true;
		}

		return false;
	}

	private static string? NullIfEmpty(string? value) => !String.IsNullOrEmpty(value) ? value : null;

	/// <summary>
	/// The order is: controls commit, then the trait is written, then the form flags and link, then
	/// AfterSave, then the screen hides. A failure at any step logs, shows an error and keeps the
	/// screen open; steps already written stay written.
	/// </summary>
	private async Task Save()
	{
		try
		{
			// A null control list becomes an empty collection, so the loop simply does nothing.
			foreach (var control in EditControls ?? [])
			{
				await control.CommitChanges();
			}

			await UpdateTrait();
			// The form-level values the screen edits (and HasChanges compares) go with the link.
			if (HasRecordTypeTraitAttributeChanges())
			{
				RecordTypeTrait.Required = Required;
				RecordTypeTrait.IsLabel = IsSummaryField;
			}
			await Storage.Update(RecordTypeTrait.ToImmutableObject());
			foreach (var control in EditControls ?? [])
			{
				await control.AfterSave();
			}

			await Cancel();
		}
		catch (Exception ex)
		{
			Logger.LogError(ex, "Update '{Name}'", Trait?.Name);
			await UserNotification.ShowError(StringResources.Operation_IsFailed, StringResources.Operation_UpdateFailed);
		}
	}

	/// <summary>
	/// True when there are no controls.
	/// </summary>
	public bool IsValid => EditControls?.All(static f => f.IsValid) ?? true;

	/// <summary>
	/// Waits until one of three actions completes the task source. The two apply choices store the
	/// decision in EditMode. Cancel faults the task with AbortSaveException, so the await below
	/// rethrows it to whoever asked.
	/// </summary>
	async Task ITraitConfiguration.PromptUserForEditModeSaveDecision()
	{
		var tcs = new TaskCompletionSource<bool>();
		// Not the current form
		var otherForm = SharedForms?.FirstOrDefault(f => f != RecordType);
		await UserNotification.ShowWarning(
			message: string.Format(StringResources.EditTrait_MultipleRecordTypesMessageFormat, SharedFormCount, otherForm?.Name),
			caption: string.Format(StringResources.EditTrait_MultipleRecordTypesCaptionFormat, Trait!.Name),
			NotificationAction.ForAction(
				() =>
				{
					EditMode = TraitEditMode.ApplyToAllForms;
					tcs.TrySetResult(true);
				},
				StringResources.EditTrait_ApplyToAll),
			NotificationAction.ForAction(
				() =>
				{
					EditMode = TraitEditMode.CurrentFormOnly;
					tcs.TrySetResult(false);
				},
				string.Format(StringResources.EditTrait_OnlyOnFormat, RecordType!.Name)),
			NotificationAction.ForAction(async () =>
			{
				tcs.SetException(new AbortSaveException());
				// Only move backward once
				if (_saveAborted)
				{
					await Message.Hide().ConfigureAwait(false);
				}

				// The first cancel only sets the flag. A second cancel while the flag is still set
				// also hides the screen. Any property change in between clears the flag again.
				_saveAborted = true;
			},
			StringResources.Cancel));
		await tcs.Task;
	}

	/// <summary>
	/// Acts only when two or more forms share the trait; otherwise it only logs a warning.
	/// </summary>
	async Task ITraitConfiguration.UnshareTrait()
	{
		if (IsSharedTrait)
		{
			Logger.LogInformation("Copying {Name} as a new trait", Trait!.Name);
			// Prefers a copy of the stored original; without one, the editable trait is cloned
			// with a new id and a reserved name normalized from its current name.
			Trait = Trait.Original?.Copy().ToEditableObject() ?? Trait with
			{
				Id = GalsanexId.New(),
				ReservedName = ReservedDatabase.NormalizeIdentifier(Trait.Name)
			};

			// The link points at the new trait before it is inserted; the link itself is written
			// by Save's Storage.Update.
			RecordTypeTrait.Trait = Trait.ToImmutableObject();
			await Storage.Insert(RecordTypeTrait.Trait);

			// After unsharing, this form is the only user, so IsSharedTrait becomes false.
			SharedForms = [RecordType];
			SharedRecordTypeTraits = [RecordTypeTrait.ToImmutableObject()];
			OnPropertyChanged(nameof(SharedFormCount));
			OnPropertyChanged(nameof(IsSharedTrait));
		}
		else
		{
			Logger.LogWarning("{Name} is already an unshared trait", Trait!.Name);
		}
	}

	/// <summary>
	/// Name is non-empty here whenever Save was reached through CanSave, which both the command and
	/// back navigation check.
	/// </summary>
	private async Task UpdateTrait()
	{
		Trait.Name = Name!;
		Trait.Description = Description;
		Trait.MetaData = (Trait.MetaData ?? new TraitMetaData()) with
		{
			Abbreviation = String.IsNullOrEmpty(Abbreviation) ? null : Abbreviation
		};
		ApplyExportName();
		if (TypeName != SelectedTypeName)
		{
			Logger.LogInformation("Changing trait from {TypeName} to {SelectedTypeName}", TypeName, SelectedTypeName);
			// Maps the chosen display name back to its int; for example, with {0, 3} and a name
			// matching entry 3, ValueType becomes 3. If nothing matches, FirstOrDefault yields 0.
			var index = SelectableValueTypes!.FirstOrDefault(v => ToDisplayTypeName(v) == SelectedTypeName);
			Trait.ValueType = index;
		}

		Logger.LogInformation("Updating Trait '{TraitName}' on {FormName}", Trait.Name, FormName);
		RecordTypeTrait.Trait = Trait.ToImmutableObject();
		await Storage.Update(RecordTypeTrait.Trait);
	}

	/// <summary>
	/// An empty ExportName clears an existing value but creates no metadata; a non-empty one
	/// creates metadata when it is missing.
	/// </summary>
	private void ApplyExportName()
	{
		if (String.IsNullOrEmpty(ExportName))
		{
			if (Trait.MetaData?.ExportName is not null)
			{
				Trait.MetaData = Trait.MetaData with { ExportName = null };
			}
		}
		else
		{
			Trait.MetaData = (Trait.MetaData ?? new TraitMetaData()) with { ExportName = ExportName };
		}
	}

	/// <summary>
	/// The link and trait must be set before the fields are seeded, because TypeName reads Trait;
	/// seeding SelectedTypeName from TypeName means no type change is seen at first.
	/// </summary>
	public override async Task OnAppeared(EditTraitScreenMessage message)
	{
		await base.OnAppeared(message).ConfigureAwait(false);

		RecordTypeTrait = message.RecordTypeTrait.ToEditableObject();
		Trait = RecordTypeTrait.Trait.ToEditableObject();
		Name = Trait.Name;
		Description = Trait.Description;
		Abbreviation = Trait.MetaData?.Abbreviation;
		ExportName = Trait.MetaData?.ExportName;
		Required = RecordTypeTrait.Required;
		IsSummaryField = RecordTypeTrait.IsLabel;
		SelectedTypeName = TypeName;
		// An empty property name signals that all properties changed, so computed values such as
		// Title and FieldTypeIcon refresh.
		OnPropertyChanged(string.Empty);

		await LoadEditControls().ConfigureAwait(false);
		// Every link with the same trait id is fetched; their forms make up SharedForms, which
		// drives IsSharedTrait.
		SharedRecordTypeTraits = await Storage.GetRecordTypeTraits(new RecordTraitQuery(message.RecordTypeTrait.TraitId)).ConfigureAwait(false);
		SharedForms = SharedRecordTypeTraits.Select(static recordTypeTrait => recordTypeTrait.RecordType).ToList();
	}

	public IReadOnlyCollection<RecordTypeTrait>? SharedRecordTypeTraits
	{
		get => _sharedRecordTypeTraits;
		private set => SetProperty(ref _sharedRecordTypeTraits, value);
	}

	/// <summary>
	/// Handlers are detached from the previous controls so that appearing again does not subscribe
	/// twice.
	/// </summary>
	private async Task LoadEditControls()
	{
		if (EditControls != null)
		{
			foreach (var control in EditControls)
			{
				control.PropertyChanged -= OnEditControlPropertyChanged;
			}
		}

		var controlViewModels = EditControlViewModel.Load(this);
		EditControls = controlViewModels;
		if (controlViewModels != null)
		{
			foreach (var control in controlViewModels)
			{
				if (control is SelectableListConfigurationControl selectableListConfigurationControl)
				{
					selectableListConfigurationControl.InvalidateDefaultItems();
					selectableListConfigurationControl.InvalidateDefaultText();
				}
				await control.OnLoadForEdit();
				// Subscribing only after OnLoadForEdit keeps changes made during loading from
				// being forwarded.
				control.PropertyChanged += OnEditControlPropertyChanged;
			}
		}
	}

	/// <summary>
	/// Any control change clears _saveAborted, so the next back press tries to save again; only
	/// HasChanges is forwarded.
	/// </summary>
	private void OnEditControlPropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		_saveAborted = false;
		if (e.PropertyName == nameof(HasChanges))
		{
			OnPropertyChanged(nameof(HasChanges));
		}
	}

	private string? _name;
	private string? _description;
	private string? _abbreviation;
	private MutableTrait? _trait;
	private IEnumerable<EditControlViewModel>? _editControls;
	private string? _selectedTypeName;
	private IReadOnlyCollection<int>? _selectableValueTypes;
	private TraitEditMode _editMode;
	private List<RecordType>? _sharedForms;
	private List<RecordTypeItem>? _distinctFormIcons;
	private IReadOnlyCollection<RecordTypeTrait>? _sharedRecordTypeTraits;
	private CommunityToolkit.Mvvm.Input.AsyncRelayCommand? _saveCommand;
	private CommunityToolkit.Mvvm.Input.AsyncRelayCommand? _cancelCommand;
	private CommunityToolkit.Mvvm.Input.AsyncRelayCommand? _deleteCommand;
	/// <summary>
	/// Set by cancelling the shared-field prompt and cleared by any property change; while set,
	/// back navigation skips the automatic save.
	/// </summary>
	private bool _saveAborted;
	private bool _required;
	private string? _exportName;
	private bool _isSummaryField;
	private CommunityToolkit.Mvvm.Input.AsyncRelayCommand? _showFieldTypeOptionsCommand;
	private bool _isFieldTypeOptionsVisible;
	private CommunityToolkit.Mvvm.Input.AsyncRelayCommand? _hideFieldTypeOptionsCommand;
}
