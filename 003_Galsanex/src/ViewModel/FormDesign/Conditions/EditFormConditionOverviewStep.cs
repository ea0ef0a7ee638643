/*
 * The overview step is the last step of the condition editor. Load fills Conditions, ThenActions
 * and ElseActions from Host.FormConditionMetaData. The three add commands switch the shared host
 * to other steps. The action button runs Save, which builds or edits a hidden record-type trait
 * and stamps its metadata with the host's logic and a generated description. Save then inserts or
 * updates the trait and may offer to re-run all conditional logic over existing records. Finally
 * it hands the saved trait back through Host.Message and hides it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AsyncAwaitBestPractices.MVVM;
using Humanizer;
using LorroMex.Logging;
using Mvvm.Core;
using Mvvm.Core.Notification;
using Mvvm.Core.ViewModel;
using Galsanex.Data.ConditionalLogic;
using Galsanex.Model;
using Galsanex.Storage;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Logic;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Template;


namespace Galsanex.ViewModel.FormDesign.Conditions
{
	public class EditFormConditionOverviewStep : EditFormConditionStep
	{
		#region Fields

		/// <summary>
		/// Created on first use and then reused, so each AddFilterConditionCommand returns to the
		/// same step instance.
		/// </summary>
		private AddFormConditionStep _addConditionStep;
		private AsyncCommand _addElseActionCommand;
		private AsyncCommand _addFilterConditionCommand;
		private AsyncCommand _addThenActionCommand;
		private IList<AppliedConditionFilterViewModel> _conditions;

		/// <summary>
		///		<see cref="ElseActions"/>
		/// </summary>
		private IList<EditConditionalActionViewModel> _elseActions;

		/// <summary>
		///		<see cref="ElseActionsStep"/>
		/// </summary>
		private EditConditionalActionsStep _elseActionsStep;

		/// <summary>
		///		<see cref="IsBusy"/>
		/// </summary>
		private bool _isBusy;

		/// <summary>
		///		<see cref="ThenActions"/>
		/// </summary>
		private IList<EditConditionalActionViewModel> _thenActions;

		/// <summary>
		///		<see cref="ThenActionsStep"/>
		/// </summary>
		private EditConditionalActionsStep _thenActionsStep;

		#endregion

		#region Constructors

		public EditFormConditionOverviewStep(FormConditionEditorViewModel host) : base(host)
		{
			HeaderText = "Conditional Logic Overview";
			// The base class defaults HasNextStep to true, so turning it off marks this as the
			// final step.
			HasNextStep = false;
			ActionButtonText = "save";
		}

		#endregion

		#region Properties

		public AsyncCommand AddFilterConditionCommand => _addFilterConditionCommand ??= new AsyncCommand(AddIfCondition);

		public AsyncCommand AddThenActionCommand => _addThenActionCommand ??= new AsyncCommand(AddThenAction);

		public AsyncCommand AddElseActionCommand => _addElseActionCommand ??= new AsyncCommand(AddElseAction);

		/// <summary>
		///		Defines whether the step is engaged in work
		/// </summary>
		public bool IsBusy
		{
			get => _isBusy;
			set => Set(ref _isBusy, value);
		}

		/// <summary>
		///		Filters that need to be met before then
		/// </summary>
		public IList<AppliedConditionFilterViewModel> Conditions
		{
			get => _conditions;
			set => Set(ref _conditions, value);
		}

		/// <summary>
		///		All actions to take when the provided conditions are met
		/// </summary>
		public IList<EditConditionalActionViewModel> ThenActions
		{
			get => _thenActions;
			set => Set(ref _thenActions, value);
		}

		/// <summary>
		///		All actions to take when the provided conditions are NOT met
		/// </summary>
		public IList<EditConditionalActionViewModel> ElseActions
		{
			get => _elseActions;
			set => Set(ref _elseActions, value);
		}

		#endregion

		#region Methods

		/// <summary>
		/// Always returns true, so the save button stays enabled; the base class returns false.
		/// </summary>
		protected override bool CanExecuteActionButton(object arg)
		{
			return true;
		}

		protected override async Task OnActionButtonClick()
		{
			await Save();
		}

		/// <summary>
		///		Saves the condition
		/// </summary>
		private async Task Save()
		{
			// With no logic to store, nothing is written, and Host.Message is neither given a
			// result nor hidden.
			if (Host.FormConditionMetaData == null)
			{
				Logger.Error("No condition data to save");
				return;
			}

			// Guards against a second Save starting while an earlier one is still awaiting storage
			// or the prompt.
			if (IsBusy)
			{
				Logger.Warn("Step is busy and cannot process request");
				return;
			}

			IsBusy = true;

			// A new condition first inserts a fresh trait through CreateConditionTrait and wraps
			// it as a hidden record-type trait. An existing condition is converted to an editable
			// copy instead.
			var condition =
				Host.Message.ConditionToEdit == null
					? new MutableRecordTypeTrait(Host.RecordType, await CreateConditionTrait())
					{
						Hidden = true
					}
					: Host.Message.ConditionToEdit.ToEditableObject();

			// A `with` expression needs a non-null record, so missing metadata is replaced with an
			// empty instance first.
			condition.MetaData ??= new RecordTypeTraitMetaData();

			// Builds a copy of the metadata that carries the host's current logic and a generated
			// display name, leaving its other properties unchanged.
			condition.MetaData = condition.MetaData with
			{
				ConditionalLogic = Host.FormConditionMetaData,
				NameOverride = GetConditionDescriptionText()
			};

			var immutable = condition.ToImmutableObject();

			// This repeats the test that chose between creating and editing, so a new trait is
			// inserted and an edited one is updated.
			if (Host.Message.ConditionToEdit == null)
			{
				Logger.Info($"Saving new recordType condition logic on recordType {Host.RecordType.Name}");
				await Storage.Insert(immutable);
			}
			else
			{
				Logger.Info("Updating conditional logic");
				await Storage.Update(immutable);
			}

			var info = Storage.GetDataStorage();

			// The prompt appears only when this record type already has stored records and a data
			// storage exists. "Yes" starts the update on a thread-pool task, and "No" does
			// nothing.
			if (await Storage.HasData(Host.RecordType) && info != null)
			{
				var notification = NotificationAction.ForAction(
					() => Task.Run(() => ApplyConditionalLogicToExistingRecords(info)),
					"Yes");

				await BlockingUserNotification.ShowNormal(
					"Do you wish to apply the modified logic to all existing records? \n\nIf \"No\" is selected, existing records won't have the modified logic applied until they are individually edited and saved.",
					"Logic condition modified", notification, NotificationAction.NoOp("No"));
			}

			// The result is set before hiding, so whoever awaits the message can read the saved
			// trait.
			Host.Message.Result = immutable;
			await Host.Message.Hide();
			IsBusy = false;
		}

		/// <summary>
		/// Re-evaluates every form-condition trait of the record type, not only the saved one,
		/// against each stored record. A progress message stays up for the whole run.
		/// </summary>
		private async Task ApplyConditionalLogicToExistingRecords(IDataStorage dataStorage)
		{
			var loading =
				await ProgressMessage.ShowAsync("Updating records", true);

			var records = dataStorage.GetRecords(Host.RecordType);
			var formTraits = await dataStorage.GetRecordTypeTraits(Host.RecordType);
			var recordCount = 0;

			await foreach (var record in records)
			{
				// The list is rebuilt for each record. Each executor receives a lambda over it, so
				// it sees every executor for that record, including ones added after it.
				var conditionalLogicExecutors = new List<EditorlessConditionalLogicExecutor>();

				MutableRecord? mutableRecord = null;

				foreach (var conditionalFormTrait in formTraits.Where(x => ReservedTraits.IsFormCondition(x)))
				{
					// The editable record is created once per record, and only if there is at
					// least one condition trait. All executors for that record share it.
					mutableRecord ??= await record.ToEditableObject();

					var executor = new EditorlessConditionalLogicExecutor(() => conditionalLogicExecutors,
						conditionalFormTrait,
						mutableRecord, Host.Logger, dataStorage);

					conditionalLogicExecutors.Add(executor);

					executor.EvaluateCondition();
				}

				// The second pass runs only after every condition for the record has been
				// evaluated. Each executor then acts on a complete set of results.
				foreach (var executor in conditionalLogicExecutors)
				{
					await executor.OnAllConditionsMetChanged(executor.ConditionsRequirementMet);
				}

				// The count is checked before it is incremented, so the status reads 0, 10, 20,
				// and so on.
				if (recordCount % 10 == 0)
				{
					loading.UpdateStatus($"Updating records: {recordCount}");
				}

				recordCount++;
			}

			await loading.TryHide();
		}

		private Task<Trait> CreateConditionTrait()
		{
			return CreateConditionTrait(Storage);
		}

		/// <summary>
		/// Static, so it can be used without a step instance. Every call inserts a new function
		/// trait with the reserved form-condition name and the ConditionalLogic value type.
		/// </summary>
		public static async Task<Trait> CreateConditionTrait(ITemplateStorage storage)
		{
			var logger = storage.Logger;

			logger.Info("Saving conditional trait");

			var conditionTrait = new Trait(ReservedTraits.FormConditionTraitName, DataType.Function)
			{
				ValueType = Trait.FunctionValueType.ConditionalLogic
			};

			await storage.Insert(conditionTrait);

			return conditionTrait;
		}

		/// <summary>
		/// Builds the trait's NameOverride from the filter names and the then-action descriptions.
		/// For example, a 50-character condition part becomes its first 40 characters plus "...",
		/// so 43 characters in total. A 55-character action part is cut to 40 characters with no
		/// "..." added.
		/// </summary>
		private string GetConditionDescriptionText()
		{
			var displayText = new StringBuilder();

			foreach (var condition in Conditions)
			{
				if (displayText.Length == 0)
				{
					displayText.Append("If ");
				}
				else
				{
					// Each filter after the first is joined by its own ChainLogic. And gives " and
					// ", and any other value gives " or ".
					displayText.Append(condition.TraitFilter.ChainLogic == LogicOperator.And ? " and " : " or ");
				}

				displayText.Append(condition.TraitFilter.DisplayName);
			}

			if (displayText.Length > 40)
			{
				var trimmedDisplayText = displayText.ToString(0, 40) + "...";

				displayText.Clear();
				displayText.Append(trimmedDisplayText);
			}

			var actionText = new StringBuilder();

			// ThenActions is null when the metadata had no then actions, so an empty sequence is
			// used instead.
			foreach (var action in ThenActions ?? Enumerable.Empty<EditConditionalActionViewModel>())
			{
				if (actionText.Length == 0)
				{
					actionText.Append(" then ");
				}
				else
				{
					actionText.Append(" and ");
				}

				actionText.Append(action.DescriptionText);
			}

			if (actionText.Length > 40)
			{
				var trimmedActionText = actionText.ToString(0, 40);
				displayText.Append(trimmedActionText);
			}
			else
			{
				displayText.Append(actionText);
			}

			return displayText.ToString();
		}

		private async Task AddIfCondition()
		{
			_addConditionStep ??= new AddFormConditionStep(Host);
			await Host.UpdateCurrentStep(_addConditionStep);
		}

		/// <summary>
		/// Without metadata, the three lists keep their previous values. The field options are
		/// fetched once and shared by every action view model. ThenActions or ElseActions stays
		/// null when the matching metadata list is null.
		/// </summary>
		public override async Task Load()
		{
			if (Host.FormConditionMetaData == null)
			{
				return;
			}

			Conditions = await AddFormConditionStep.LoadConditionFilters(Host.FormConditionMetaData,
				Logger, Storage, Host.RecordType);

			var fields = await Host.GetFieldOptions();

			ThenActions = Host.FormConditionMetaData.ThenActions?.Select(a =>
			{
				var action = new EditConditionalActionViewModel(this, fields, Logger);
				action.Load(a);
				return action;
			}).ToList();

			ElseActions = Host.FormConditionMetaData.ElseActions?.Select(a =>
			{
				var action = new EditConditionalActionViewModel(this, fields, Logger);
				action.Load(a);
				return action;
			}).ToList();
		}

		private async Task AddThenAction()
		{
			_thenActionsStep ??= new EditConditionalActionsStep(Host);
			await Host.UpdateCurrentStep(_thenActionsStep);
		}

		private async Task AddElseAction()
		{
			// A separate instance from _thenActionsStep, constructed with the extra true argument.
			_elseActionsStep ??= new EditConditionalActionsStep(Host, true);
			await Host.UpdateCurrentStep(_elseActionsStep);
		}

		#endregion
	}
}
