/*
 * Drives one wizard step that edits either the Then actions or the Otherwise actions of a form
 * condition, held as a list of EditConditionalActionViewModel rows. Load rebuilds the rows from
 * the host's FormConditionMetaData or adds one default row. The action button validates the rows,
 * writes them back into FormConditionMetaData and moves the host on. A Then step leads to an
 * Otherwise step it seeds with inverse actions, and an Otherwise step leads to the overview step.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using Galsanex.Storage.Model.Logic;
using Mvvm.Core.Notification;

namespace Galsanex.ViewModel.RecordTypeDesign.Conditions;

public class EditConditionalActionsStep: EditRecordTypeConditionStep
{
	private RelayCommand? _addActionCommand;
	private RelayCommand<EditConditionalActionViewModel>? _deleteActionCommand;
	/// <summary>
	/// Created on the first successful button click and reused afterwards, so a later click moves
	/// to the same step instance instead of building a new one.
	/// </summary>
	private EditRecordTypeConditionStep? _nextStep;

	/// <summary>
	/// Filled by Load; AddAction and InitializeElseActions pass it with a null-forgiving operator,
	/// so they rely on Load having run first.
	/// </summary>
	private IList<ConditionalFilterOption>? _selectableFields;

	public EditConditionalActionsStep(RecordTypeConditionEditorViewModel host, bool isElseCondition = false) : base(host)
	{
		IsElseCondition = isElseCondition;
		if (isElseCondition)
		{
			ActionButtonText = Properties.StringResources.Common_Complete;
			HeaderText = Properties.StringResources.Conditions_OtherwiseActions;
		}
		else
		{
			ActionButtonText = Properties.StringResources.Conditions_OtherwiseButton;
			HeaderText = Properties.StringResources.Conditions_ThenActions;
		}
	}

	public ObservableCollection<EditConditionalActionViewModel> Actions { get; } = [];

	public bool IsElseCondition { get; }

	public RelayCommand AddActionCommand
	{
		get
		{
			return _addActionCommand ??= new RelayCommand(AddAction);
		}
	}

	public RelayCommand<EditConditionalActionViewModel> DeleteActionCommand
	{
		get
		{
			return _deleteActionCommand ??= new RelayCommand<EditConditionalActionViewModel>(DeleteAction);
		}
	}

	public string StepLabel
	{
		get
		{
			if (!IsElseCondition)
			{
				return "Then...";
			}
			return "Otherwise...";
		}
	}

	protected override bool CanExecuteActionButton()
	{
		return true;
	}

	protected override async Task OnActionButtonClick()
	{
		// Only the Then step needs an action; an empty Otherwise step may be completed.
		if (Actions.Count == 0 && !IsElseCondition)
		{
			await UserNotification.ShowWarning(
				message: Properties.StringResources.Conditions_ActionRequired,
				caption: Properties.StringResources.Conditions_NoActionsTitle);
			return;
		}

		foreach (var action in Actions)
		{
			// SetStyle and CompleteForm rows need no trait, so they are skipped; a row with no
			// action type falls through and fails the check below.
			if (action.SelectedAction?.Type is 
				    ConditionalActionType.SetStyle or ConditionalActionType.CompleteForm)
			{
				continue;
			}
			if (action.SelectedAction == null || action.SelectedTrait == null)
			{
				await UserNotification.ShowWarning(
					message: Properties.StringResources.Conditions_IncompleteActions,
					caption: Properties.StringResources.Conditions_InvalidActionsTitle);
				return;
			}
		}

		CommitActionsToMetaData();

		if (_nextStep == null)
		{
			if (IsElseCondition)
			{
				_nextStep = new EditRecordTypeConditionOverviewStep(Host);
			}
			else
			{
				var elseStep = new EditConditionalActionsStep(Host, true);
				InitializeElseActions(elseStep);
				_nextStep = elseStep;
			}
		}
		await Host.UpdateCurrentStep(_nextStep);
	}

	private void CommitActionsToMetaData()
	{
		// Rows without an action type are dropped, and FormConditionMetaData is replaced by a
		// with-copy, so only the Then or the Else list changes.
		var actions = Actions
			.Where(a => a.SelectedAction != null)
			.Select(ConvertToConditionalAction);
		if (IsElseCondition)
		{
			Host.FormConditionMetaData = Host.FormConditionMetaData with
			{
				ElseActions = actions.ToArray()
			};
		}
		else
		{
			Host.FormConditionMetaData = Host.FormConditionMetaData with
			{
				ThenActions = actions.ToArray()
			};
		}
	}

	private static ConditionalAction ConvertToConditionalAction(EditConditionalActionViewModel a)
	{
		// Data and TargetTraitId stay null for rows without a data control or trait, such as
		// CompleteForm; the null-forgiving Type relies on the filter in CommitActionsToMetaData.
		return new ConditionalAction
		{
			Data = a.SelectedActionControl?.GetConditionalActionData(),
			TargetTraitId = a.SelectedTrait?.RecordTypeTrait.TraitId,
			Type = a.SelectedAction!.Type
		};
	}

	private void InitializeElseActions(EditConditionalActionsStep nextStep)
	{
		// Seeds only when no Otherwise actions are stored (null or empty), so previously saved
		// ones are kept.
		if (Host.FormConditionMetaData.ElseActions is not { Length: > 0 })
		{
			foreach (var action in Actions)
			{
				// Mirrors the Then actions: HideFields on a trait becomes ShowFields on the same
				// trait and vice versa, SetStyle becomes CompleteForm, and other types add
				// nothing. For example, Then [Hide A, SetStyle] gives Otherwise [Show A,
				// CompleteForm].
				switch (action.SelectedAction!.Type)
				{
					case ConditionalActionType.HideFields:
					case ConditionalActionType.ShowFields:
					{
						var elseAction = new EditConditionalActionViewModel(this, _selectableFields!, Logger)
						{
							SelectedTrait = action.SelectedTrait
						};
						elseAction.SelectedAction = elseAction.SelectableActions.FirstOrDefault(f =>
							(f.Type == (action.SelectedAction.Type == ConditionalActionType.HideFields
								? ConditionalActionType.ShowFields
								: ConditionalActionType.HideFields)
							));
						nextStep.Actions.Add(elseAction);
						break;
					}
					case ConditionalActionType.SetStyle:
					{
						var defaultAction = new EditConditionalActionViewModel(this, _selectableFields!, Logger);
						defaultAction.SelectedAction = defaultAction.SelectableActions.FirstOrDefault(a => a.Type == ConditionalActionType.CompleteForm);
						nextStep.Actions.Add(defaultAction);
						break;
					}
				}
			}
		}
	}

	public override async Task Load()
	{
		_selectableFields = await Host.GetFieldOptions();

		await Host.InvalidateStyleProperties(); // Reload style properties in case it changed since last edit

		if (Host.FormConditionMetaData != null)
		{
			// Rebuilds the rows from whichever list this step edits; a null list counts as empty.
			foreach (var existingAction in IsElseCondition ? 
				Host.FormConditionMetaData.ElseActions ?? []
				: Host.FormConditionMetaData.ThenActions ?? [])
			{
				var action = new EditConditionalActionViewModel(this, _selectableFields, Logger);
				action.Load(existingAction);
				Actions.Add(action);
			}
		}

		if (Actions.Count == 0)
		{
			// An Otherwise step gets no default row when every Then action is SetStyle, or when
			// ThenActions is empty, since All is then true. A null ThenActions still gets the
			// default row.
			if (!IsElseCondition ||
				Host.FormConditionMetaData?.ThenActions?.All(a => a.Type == ConditionalActionType.SetStyle) != true)
			{
				var defaultAction = new EditConditionalActionViewModel(this, _selectableFields, Logger);
		
				// Default new actions to hiding fields, and else actions to showing them
				if (IsElseCondition)
				{
					defaultAction.SelectedAction = defaultAction.SelectableActions.FirstOrDefault(f =>
						f.Type == ConditionalActionType.ShowFields
					);
				}
				else
				{
					defaultAction.SelectedAction = defaultAction.SelectableActions.FirstOrDefault(f =>
						f.Type == ConditionalActionType.HideFields
					);
				}
		
				await App.InvokeOnUIAsync(() => Actions.Add(defaultAction)).ConfigureAwait(false);
			}
		}
	}

	private void DeleteAction(EditConditionalActionViewModel? actionToRemove)
	{
		// Removes the row only from the list; FormConditionMetaData changes only when the action
		// button commits.
		Actions.Remove(actionToRemove!);
	}

	private void AddAction()
	{
		// New rows start with no action type or trait, so the validation blocks the action button
		// until they are filled in.
		Actions.Add(new EditConditionalActionViewModel(this, _selectableFields!, Logger));
	}
}
