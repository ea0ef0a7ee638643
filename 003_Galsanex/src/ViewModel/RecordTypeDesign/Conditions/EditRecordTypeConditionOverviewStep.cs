/*
 * Edits and saves one conditional-logic rule of a record type: its filter conditions, its
 * then-actions and its else-actions. Load builds the view-model lists from
 * Host.FormConditionMetaData, and the add commands switch the host to sub-steps. The action button
 * runs Save. For a new rule, Save creates a hidden record-type trait; for an existing one, it
 * edits that trait. It attaches the logic and a generated description as metadata, inserts or
 * updates the trait, and, when the record type already holds records, offers to re-run every
 * form-condition trait over those records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Logic;
using Galsanex.Storage.Model.Mutable;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Properties;
using Galsanex.Data.ConditionalLogic;
using Galsanex.Storage.Model.TraitValueTypes;
using Mvvm.Core;
using ConditionalActionMetaData = Galsanex.Storage.Model.MetaData.ConditionalActionMetaData;
using RecordTypeTraitMetaData = Galsanex.Storage.Model.MetaData.RecordTypeTraitMetaData;

namespace Galsanex.ViewModel.RecordTypeDesign.Conditions
{
    public class EditRecordTypeConditionOverviewStep : EditRecordTypeConditionStep
    {
        /// <summary>
        /// Sub-steps are cached in these fields, so going back to one reuses the same instance and
        /// keeps whatever it held.
        /// </summary>
        private AddRecordTypeConditionStep _addConditionStep;
        private AsyncRelayCommand _addElseActionCommand;
        private AsyncRelayCommand _addFilterConditionCommand;
        private AsyncRelayCommand _addThenActionCommand;
        private IList<AppliedConditionFilterViewModel> _conditions;
        private IList<EditConditionalActionViewModel> _elseActions;
        private EditConditionalActionsStep _elseActionsStep;
        private bool _isBusy;

        private IList<EditConditionalActionViewModel> _thenActions;
        private EditConditionalActionsStep _thenActionsStep;

        /// <summary>
        /// This is the final step: there is no next step, and the action button saves.
        /// </summary>
        public EditRecordTypeConditionOverviewStep(RecordTypeConditionEditorViewModel host) : base(host)
        {
            HeaderText = StringResources.Conditions_Overview;
            HasNextStep = false;
            ActionButtonText = StringResources.Save;
        }

        /// <summary>
        /// The commands are created lazily on first access and then reused, so bindings always get
        /// the same command instance.
        /// </summary>
        public AsyncRelayCommand AddFilterConditionCommand =>
            _addFilterConditionCommand ??= new AsyncRelayCommand(AddIfCondition);

        public AsyncRelayCommand AddThenActionCommand => _addThenActionCommand ??= new AsyncRelayCommand(AddThenAction);

        public AsyncRelayCommand AddElseActionCommand => _addElseActionCommand ??= new AsyncRelayCommand(AddElseAction);

        public bool IsBusy
        {
            get => _isBusy;
            set => SetProperty(ref _isBusy, value);
        }

        public IList<AppliedConditionFilterViewModel> Conditions
        {
            get => _conditions;
            set => SetProperty(ref _conditions, value);
        }

        public IList<EditConditionalActionViewModel> ThenActions
        {
            get => _thenActions;
            set => SetProperty(ref _thenActions, value);
        }

        public IList<EditConditionalActionViewModel> ElseActions
        {
            get => _elseActions;
            set => SetProperty(ref _elseActions, value);
        }

        /// <summary>
        /// The button is always enabled; Save itself rejects a missing condition or a call while
        /// busy.
        /// </summary>
        protected override bool CanExecuteActionButton()
        {
            return true;
        }

        protected override async Task OnActionButtonClick()
        {
            await Save();
        }

        private async Task Save()
        {
            // This returns before IsBusy is set, so the step stays usable.
            if (Host.FormConditionMetaData == null)
            {
                Logger.LogError("No condition data to save");
                return;
            }

            // Guards against a second save starting while the awaits below are still running, for
            // example after a double click.
            if (IsBusy)
            {
                Logger.LogWarning("Step is busy and cannot process request");
                return;
            }

            IsBusy = true;

            // A new rule first creates and stores a fresh Boolean trait, then wraps it in a hidden
            // record-type trait; an existing rule is turned into an editable copy.
            var recordTypeConditionTrait = Host.Message.ConditionToEdit == null
                ? new MutableRecordTypeTrait(
                    Host.RecordType,
                    await CreateConditionTrait()) { Hidden = true }
                : Host.Message.ConditionToEdit.ToEditableObject();

            // Makes sure MetaData is not null, so the with expression below has an object to copy.
            recordTypeConditionTrait.MetaData ??= new RecordTypeTraitMetaData();
            // The with expression copies the metadata and replaces only the logic and the display
            // name, keeping every other metadata value.
            recordTypeConditionTrait.MetaData = recordTypeConditionTrait.MetaData with
            {
                ConditionalLogic = Host.FormConditionMetaData,
                NameOverride = GetConditionDescriptionText()
            };
            var immutable = recordTypeConditionTrait.ToImmutableObject();
            // The same ConditionToEdit check as above decides between insert and update, so a new
            // trait is inserted and an edited one is updated.
            if (Host.Message.ConditionToEdit == null)
            {
                Logger.LogInformation(
                    "Saving new recordType condition logic on recordType " + Host.RecordType.Name);
                await Storage.Insert(immutable);
            }
            else
            {
                Logger.LogInformation("Updating conditional logic");
                await Storage.Update(immutable);
            }

            var dataStorage = Storage.GetDataStorage();

            // The user is asked only when a data storage exists and the record type already has
            // stored data.
            var hasData = await Storage.HasData(Host.RecordType);
            if (hasData && dataStorage != null)
            {
                // if we save successfully, then ask to update existing data, if user chooses yes, then update conditional logic for existing data
                var yesAction = NotificationAction.ForAction(async () => { await Task.Run(async () => await ApplyConditionalLogicToExistingRecords(dataStorage)); },
                    StringResources.Conditions_YesAction, true);
                var notification = await BlockingUserNotification.ShowNormal(
                    StringResources.Conditions_ApplyLogicToExistingRecords,
                    StringResources.Conditions_LogicModifiedTitle,
                    yesAction,
                    NotificationAction.NoOp(StringResources.Conditions_NoAction));
                // Awaits the returned notification, so the user's choice is handled before the
                // editor closes.
                await notification;
            }

            // The result is set before Hide, so whoever shows the message can read the saved trait
            // once it closes.
            Host.Message.Result = immutable;
            await Host.Message.Hide();
            IsBusy = false;
        }

        private async Task ApplyConditionalLogicToExistingRecords(IDataStorage dataStorage)
        {
            // Records are streamed one at a time, while the traits are read once and filtered to
            // form-condition traits; this includes the one just saved.
            var progress = await ProgressMessage.ShowAsync(StringResources.Conditions_UpdatingRecords);
            var records = dataStorage.GetRecords(Host.RecordType);
            var traits = (await dataStorage.GetRecordTypeTraits(Host.RecordType))
                .Where(t => t.IsFormCondition()).ToArray();
            var totalRecordsUpdated = 0;
            await foreach (var record in records)
            {
                // A new executor list is made for each record. Each executor's lambda returns this
                // same list, so it can see every executor made for the record, including ones
                // added after it.
                var conditionalLogicExecutors = new List<EditorlessConditionalLogicExecutor>();
                MutableRecord mutableRecord = null;
                foreach (var trait in traits)
                {
                    // The record is turned into an editable object at most once, lazily, and all
                    // executors share it; with no traits, no conversion happens.
                    mutableRecord ??= await record.ToEditableObject();
                    var conditionalLogicExecutor = new EditorlessConditionalLogicExecutor(() => conditionalLogicExecutors,
                        trait, mutableRecord, new MicrosoftLoggerAdapter(Host.Logger), dataStorage);
                    conditionalLogicExecutors.Add(conditionalLogicExecutor);
                    // Every condition for the record is evaluated in this loop before any executor
                    // acts on its result in the next loop.
                    conditionalLogicExecutor.EvaluateCondition();
                }

                foreach (var executor in conditionalLogicExecutors)
                {
                    await executor.OnAllConditionsMetChanged(executor.ConditionsRequirementMet);
                }

                // The counter is tested before it is incremented, so status is shown at counts 0,
                // 10, 20 and so on; the eleventh record, for example, reports 10.
                if (totalRecordsUpdated % 10 == 0)
                {
                    progress.UpdateStatus(string.Format(StringResources.Conditions_UpdatingRecordsProgress, totalRecordsUpdated));
                }

                totalRecordsUpdated += 1;
            }

            await progress.TryHide();
        }

        /// <summary>
        /// Creates the trait in this step's own storage.
        /// </summary>
        private Task<Trait> CreateConditionTrait()
        {
            return CreateConditionTrait(Storage);
        }
        
        /// <summary>
        /// A Boolean trait with the reserved form-condition name and the conditional-logic value
        /// type is inserted into storage and then returned, so the caller gets an already stored
        /// trait.
        /// </summary>
        public static async Task<Trait> CreateConditionTrait(ITemplateStorage storage)
        {
            storage.Logger.LogInformation("Saving conditional trait");
            var traitToSave = new Trait(ReservedTraits.FormConditionTraitName, DataType.Bool)
            {
                ValueType = (int)LogicValueTypes.ConditionalLogic
            };

            await storage.Insert(traitToSave);
            return traitToSave;
        }

        /// <summary>
        /// Returns a string prefaced with "If" and then the display names of the <seealso cref="AppliedConditionFilterViewModel.TraitFilter"/>'s
        /// of the conditions, then the actions are added after ' then '.
        /// If a part is too long, we truncate it to 40 characters.
        /// </summary>
        /// <returns>The description of the condition.</returns>
        private string GetConditionDescriptionText()
        {
            var stringBuilder = new StringBuilder();
            // Conditions is iterated without a null check, so Load must have filled it.
            foreach (var condition in Conditions)
            {
                if (stringBuilder.Length == 0)
                {
                    stringBuilder.Append("If ");
                }
                else
                {
                    // Each later condition's own ChainLogic picks the joiner, and the first
                    // condition's is not used. For example, A, then B with And, then C with Or
                    // gives "If A and B or C".
                    stringBuilder.Append(condition.TraitFilter.ChainLogic == LogicOperator.And ? " and " : " or ");
                }
                
                stringBuilder.Append(condition.TraitFilter.DisplayName);
            }

            // A condition part of 55 characters, for example, becomes its first 40 characters plus
            // "...", which is 43.
            if (stringBuilder.Length > 40)
            {
                var substring = stringBuilder.ToString(0, 40) + "...";
                stringBuilder.Clear();
                stringBuilder.Append(substring);
            }

            var thenBuilder = new StringBuilder();
            // Null ThenActions give an empty then part. Else actions never appear in the
            // description.
            foreach (var condition in ThenActions ?? Enumerable.Empty<EditConditionalActionViewModel>())
            {
                if (thenBuilder.Length == 0)
                {
                    thenBuilder.Append(" then ");
                }
                else
                {
                    thenBuilder.Append(" and ");
                }
    
                thenBuilder.Append(condition.DescriptionText);
            }

            // The 40-character cut counts the leading " then " and, unlike the condition part,
            // adds no "...".
            if (thenBuilder.Length > 40)
            {
                var substring = thenBuilder.ToString(0, 40);
                stringBuilder.Append(substring);
            }
            else
            {
                stringBuilder.Append(thenBuilder);
            }

            return stringBuilder.ToString();
        }

        private async Task AddIfCondition()
        {
            // The add-condition step is created once and reused on later clicks.
            var addConditionStep = _addConditionStep ??= new AddRecordTypeConditionStep(Host);
            await Host.UpdateCurrentStep(addConditionStep);
        }

        public override async Task Load()
        {
            // Without metadata, nothing is loaded and the lists keep their current values.
            if (Host.FormConditionMetaData == null)
            {
                return;
            }

            Conditions = await AddRecordTypeConditionStep.LoadConditionFilters(
                Host.FormConditionMetaData,
                Logger,
                Storage,
                Host.RecordType);
            // The field options are fetched once and shared by every action view model built
            // below.
            var fields = await Host.GetFieldOptions();
            // When the metadata has no then-actions, ThenActions becomes null rather than empty;
            // the description code above allows for that.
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
            // The then step is built with false and the else step with true, and each is cached
            // separately.
            var addActionStep = _thenActionsStep ??= new EditConditionalActionsStep(Host, false);
            await Host.UpdateCurrentStep(addActionStep);
        }
        
        private async Task AddElseAction()
        {
            var addActionStep = _elseActionsStep ??= new EditConditionalActionsStep(Host, true);
            await Host.UpdateCurrentStep(addActionStep);
        }
    }
}
