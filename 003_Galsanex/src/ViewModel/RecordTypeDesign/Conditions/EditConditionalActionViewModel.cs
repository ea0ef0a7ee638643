/*
 * Backs one editable row of a condition's action list: its action type, its target trait and the
 * control that edits the action's data. Choosing an action type or trait rebuilds the data
 * control, sets or clears the owning step's error message, and hides the trait picker for style
 * and form-completion actions. Load restores a saved ConditionalAction into the same selections.
 * The SetStyle path builds its style control from the saved style or from the record type's
 * default.
 */
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Logic;
using Galsanex.Storage.Model.MetaData;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Galsanex.ViewModel.RecordTypeDesign.Conditions;

public class EditConditionalActionViewModel : ConditionalActionViewModel
{
	/// <summary>
	/// Style control cached across action-type switches, so returning to SetStyle keeps the edits
	/// made in it rather than building a new one.
	/// </summary>
	private ConditionalStyleConfigurationControl? _setStyleControls;

	private bool _showSelectableTraits = true;

	public EditConditionalActionViewModel(
		EditRecordTypeConditionStep step,
		IList<ConditionalFilterOption> selectableTraits,
		ILogger logger)
		: base(logger)
	{
		Step = step;
		SelectableTraits = selectableTraits;
		SelectableActions = Enum.GetValues(typeof(ConditionalActionType))
			.OfType<ConditionalActionType>()
			.Select(t => new ConditionalActionTypeViewModel(t)).ToList();
	}

	public IList<ConditionalActionTypeViewModel> SelectableActions { get; }

	public EditRecordTypeConditionStep Step { get; }
	public IList<ConditionalFilterOption> SelectableTraits { get; }

	public bool ShowSelectableTraits
	{
		get => _showSelectableTraits;
		set => SetProperty(ref _showSelectableTraits, value);
	}

	protected override void OnSelectedActionOrTraitChanged(ConditionalActionTypeViewModel? selectedActionType, ConditionalFilterOption? selectedTrait)
	{
		// Cleared first so a message about an earlier unsupported trait does not linger after any
		// change.
		Step.ErrorMessage = null;

		if (selectedActionType == null)
		{
			SelectedActionControl = null;
			return;
		}
		switch (selectedActionType.Type)
		{
			case ConditionalActionType.SetValue:
				if (selectedTrait != null)
				{
					SelectedActionControl = GetSelectedActionControl(selectedTrait.RecordTypeTrait);
					// A null control means GetSelectedActionControl has no editor for the trait's
					// data type, for example a type other than String, Number, Decimal, Bool or
					// Date.
					Step.ErrorMessage = SelectedActionControl == null
						? string.Format(Properties.StringResources.ConditionalAction_SetValueNotSupportedFormat, selectedTrait.TraitName)
						: null;
				}
				else
				{
					SelectedActionControl = null;
				}
				ShowSelectableTraits = true;
				break;
			case ConditionalActionType.SetStyle:
				ShowSelectableTraits = false;
				// Built on the first SetStyle selection only; later selections reuse the cached
				// control.
				SelectedActionControl = _setStyleControls ??= CreateConditionalStyleOptions();
				break;
			case ConditionalActionType.CompleteForm:
				ShowSelectableTraits = false;
				SelectedActionControl = null;
				break;
			default:
				SelectedActionControl = null;
				ShowSelectableTraits = true;
				break;
		}
	}

	private ConditionalStyleConfigurationControl CreateConditionalStyleOptions(ConditionalAction? action = null)
	{
		// Returning the already selected style control keeps a style restored by Load when the
		// SetStyle branch later calls this method without an action, instead of replacing it with
		// the record type's default.
		if (SelectedActionControl is ConditionalStyleConfigurationControl s)
		{
			return s;
		}
		var selectedActionControl = new ConditionalStyleConfigurationControl(Step.Storage, Logger, Step.App.GetAnalytics());

		// Saved action data wins; without it the editor starts from the record type's own style.
		StyleMetaData? styleMetaData = action?.Data != null
			? ExtractStyleMetaData(action, Logger)
			: Step.Host.RecordType.Style;
		selectedActionControl.StyleViewModel.Load(Step.Host.StyleProperties, styleMetaData);
		return selectedActionControl;
	}

	internal static StyleMetaData? ExtractStyleMetaData(ConditionalAction action, ILogger logger)
	{
		// Data arrives either as raw JSON (a JObject) or already typed; any other value, including
		// null, is logged and yields null.
		return action.Data switch
		{
			JObject jObject => jObject.ToObject<StyleMetaData>(),
			StyleMetaData styleMetaData => styleMetaData,
			_ => LogError()
		};

		StyleMetaData? LogError()
		{
			logger.LogWarning($"Unexpected format for conditional style: \n{action.Data}");
			logger.LogError("Unable to deserialize conditional style action");
			return null;
		}
	}

	private IConditionalActionDataViewModel? GetSelectedActionControl(RecordTypeTrait? targetField)
	{
		if (targetField?.Trait == null)
		{
			return null;
		}
		switch (targetField.Trait.DataType)
		{
			case DataType.String:
				return new TextConditionalActionControl();
			case DataType.Number:
				return new NumericConditionalActionControl();
			case DataType.Decimal:
				return new DecimalConditionalActionControl();
			case DataType.Bool:
				return new BoolConditionalActionControl();
			case DataType.Date:
				return new DateConditionalActionControl();
			default:
				return null;
		}
	}

	public void Load(ConditionalAction action)
	{
		var selectedActionType = SelectableActions.FirstOrDefault(a => a.Type == action.Type);
		if (action.Type == ConditionalActionType.SetStyle)
		{
			SelectedActionControl = CreateConditionalStyleOptions(action);
			SelectedAction = selectedActionType;
			return;
		}
		SelectedAction = selectedActionType;
		if (action.Type == ConditionalActionType.CompleteForm)
		{
			return;
		}

		// Saved actions refer to their trait by ID only, so the row is matched back to a
		// selectable option; with no match the row keeps its action type but gets no trait or data
		// control.
		var matches = SelectableTraits.Where(t => t.RecordTypeTrait.TraitId == action.TargetTraitId).ToArray();

		if (matches.Length == 0)
		{
			Logger.LogWarning(
				$"Trait ID {action.TargetTraitId} for {action.Type} action is not found among {SelectableTraits.Count} selectable traits");
			Logger.LogError("Failed to find matching trait ID to edit conditional action");
			return;
		}
		// Duplicates are only warned about; the first match is used.
		if (matches.Length > 1)
		{
			Logger.LogWarning($"Multiple Traits found that could match the {action.Type} action");
		}

		SelectedTrait = matches.FirstOrDefault();
		// Assigned after SelectedTrait so the control holding the saved data is the one that
		// remains selected.
		SelectedActionControl = GetActionDataViewModel(action, Logger);
	}
}
