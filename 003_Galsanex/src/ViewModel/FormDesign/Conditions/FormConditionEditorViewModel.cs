/*
 * View models for editing a form's conditional logic. The editor screen moves through a stack of
 * steps: it starts with an overview step when editing an existing condition or an add step for a
 * new one, loads each step once, and pops back on the back command. It supplies cached field
 * options and fresh style properties built from the record type's traits.
 * FormConditionItemViewModel wraps one existing condition trait instead, turning its stored
 * filters and actions into view models.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AsyncAwaitBestPractices.MVVM;
using JS;
using LorroMex.Logging;
using Mvvm.Core;
using Mvvm.Core.ViewModel;
using Galsanex.Model;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Logic;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Template;

namespace Galsanex.ViewModel.FormDesign.Conditions
{
    public class FormConditionEditorViewModel: ScreenViewModel<FormConditionEditorMessage>, IFormConditionHost
    {
        private AsyncCommand _backCommand;
        private AsyncCommand _closeCommand;
        private EditFormConditionStep _currentStep;
        /// <summary>
        /// Steps visited so far, with the current step on top; the back button shows only while
        /// more than one step is stacked.
        /// </summary>
        protected internal Stack<EditFormConditionStep> StepStack { get; } = new Stack<EditFormConditionStep>();
        private List<ConditionalFilterOption> _fieldOptions;
        private bool _loading;
        private bool _navigatingBack;
        private bool _showBackButton;

        public StyleProperties StyleProperties { get; private set; } = StyleProperties.None;

        public FormConditionEditorViewModel(ITemplateStorage storage, ILogger logger, IApplication app)
        {
            Storage = storage;
            Logger = logger;
            App = app;
        }

        public ITemplateStorage Storage { get; }

        public ILogger Logger { get; }
        
        public AsyncCommand CloseCommand => _closeCommand ?? (_closeCommand = new AsyncCommand(Close));
        public EditFormConditionStep CurrentStep => _currentStep;
        
        public async Task UpdateCurrentStep(EditFormConditionStep value)
        {
            // Nothing happens unless the value differs from the current step, which is when Set
            // returns true.
            if (Set(ref _currentStep, value, nameof(CurrentStep)))
            {
                if (value != null)
                {
                    // A step is pushed unless it is already on top. After GoBack pops and
                    // reselects the previous step, that step is on top, so it is not pushed twice.
                    if (StepStack.Count == 0 || !ReferenceEquals(StepStack.Peek(), value))
                    {
                        StepStack.Push(value);
                    }

                    ShowBackButton = StepStack.Count > 1;
                    // Each step loads only once; returning to an earlier step skips the reload
                    // through its IsLoaded flag.
                    if (!value.IsLoaded)
                    {
                        await LoadStep(value).ConfigureAwait(false);
                    }
                }
            }
        }
        
        public bool Loading
        {
            get => _loading;
            set => Set(ref _loading, value);
        }
        
        public IApplication App { get; }
        public bool ShowBackButton
        {
            get => _showBackButton;
            set => Set(ref _showBackButton, value);
        }
        public AsyncCommand BackCommand => _backCommand ?? (_backCommand = new AsyncCommand(GoBack));
        public bool NavigatingBack
        {
            get => _navigatingBack;
            set => Set(ref _navigatingBack, value);
        }

        public RecordType RecordType => Message?.RecordType;
        public ConditionalActionMetaData FormConditionMetaData { get; set; }

        public override async Task OnAppeared(FormConditionEditorMessage message)
        {
            await base.OnAppeared(message).ConfigureAwait(false);
            if (message.ConditionToEdit != null)
            {
                Logger.Info("Loading existing conditional logic to edit");
                // A condition trait with no stored logic starts from empty metadata rather than
                // null.
                FormConditionMetaData = message.ConditionToEdit.MetaData?.ConditionalLogic ?? new ConditionalActionMetaData();
                await UpdateCurrentStep(new EditFormConditionOverviewStep(this));
            }
            else
            {
                Logger.Info("Showing add new conditional logic step");
                FormConditionMetaData = new ConditionalActionMetaData();
                await UpdateCurrentStep(new AddFormConditionStep(this));
            }
            App.TrackEvent("Edit Condition");
        }

        private async Task LoadStep(EditFormConditionStep step)
        {
            if (!step.IsLoaded)
            {
                // A load that overlaps another is only logged, not prevented; Loading is still set
                // and cleared around this step's load.
                if (Loading)
                {
                    Logger.Error("Condition editor was already loading");
                }
                Loading = true;

                await step.Load().ConfigureAwait(false);
                Loading = false;

                step.IsLoaded = true;
            }
            else
            {
                Logger.Debug($"Step {step} was loaded previously");
            }
        }
        
        /// <summary>
        /// The current step gets the first chance to handle back and reports true if it did.
        /// Otherwise the previous step is popped and shown again, or, with one step left, the
        /// screen is hidden. NavigatingBack stays true for the whole call.
        /// </summary>
        private async Task GoBack()
        {
            NavigatingBack = true;

            // Comparing with != true also sends a null current step down the stack-based path.
            if (CurrentStep?.GoBack() != true)
            {
                if (StepStack.Count > 1)
                {
                    StepStack.Pop();
                    await UpdateCurrentStep(StepStack.Peek());
                }
                else
                {
                    await Message.Hide();
                }
            }

            NavigatingBack = false;
        }

        private async Task Close()
        {
            await Message.TryHide().ConfigureAwait(false);
        }

        public async Task<IList<ConditionalFilterOption>> GetFieldOptions()
        {
            // The list is built on the first call and cached, so later calls return the same
            // instance without reading storage again.
            if (_fieldOptions == null)
            {
                _fieldOptions = new List<ConditionalFilterOption>();
                var traits = await Storage.GetRecordTypeTraits(RecordType);
                foreach (RecordTypeTrait trait in traits)
                {
                    // Traits that are form conditions themselves are left out of the field
                    // options.
                    if (ReservedTraits.IsFormCondition(trait.Trait))
                    {
                        continue;
                    }
                    _fieldOptions.Add(new ConditionalFilterOption(this, trait));
                }
            }

            return _fieldOptions;
        }

        public async Task InvalidateStyleProperties()
        {
            // Unlike GetFieldOptions, this reads the traits again on every call.
            var traits = (await Storage.GetRecordTypeTraits(RecordType)).ToList();
            StyleProperties = EditStyleViewModel.GetStyleProperties(traits);
        }
    }

    public class FormConditionItemViewModel : IFormConditionHost
    {
        public FormConditionItemViewModel(RecordTypeTraitItemViewModel conditionRecordTypeTrait)
        {
            ConditionRecordTypeTrait = conditionRecordTypeTrait;
            // Throws InvalidOperationException unless the wrapped trait is a form condition.
            if (!ConditionRecordTypeTrait.IsFormCondition)
            {
                throw new InvalidOperationException("RecordType Trait must be a recordType condition");
            }

            FormConditionMetaData = ConditionRecordTypeTrait.RecordTypeTrait.MetaData?.ConditionalLogic ?? new ConditionalActionMetaData();

            // Conditions stays null when no filters are stored, and each filter view model also
            // receives the whole filter array.
            Conditions = FormConditionMetaData.ConditionFilters?.Select(f =>
                new AppliedConditionFilterViewModel(ConditionRecordTypeTrait.RecordTypeTrait, f, FormConditionMetaData.ConditionFilters))
                .ToList();

            // ThenActions is built whenever the array exists, even when it is empty.
            if (FormConditionMetaData.ThenActions != null)
            {
                ThenActions = ToViewModels(FormConditionMetaData.ThenActions);
            }

            // ElseActions stays null for an empty array as well as a missing one.
            if (FormConditionMetaData.ElseActions != null && FormConditionMetaData.ElseActions.Length > 0)
            {
                ElseActions = ToViewModels(FormConditionMetaData.ElseActions);
            }
        }

        public RecordTypeTraitItemViewModel ConditionRecordTypeTrait { get; }
        public IList<AppliedConditionFilterViewModel> Conditions { get; }
        public IList<ConditionalActionViewModel> ThenActions { get; }
        public IList<ConditionalActionViewModel> ElseActions { get; }

        public ConditionalActionMetaData FormConditionMetaData { get; set; }

        public RecordType RecordType => ConditionRecordTypeTrait.Parent.RecordType;

        private IList<ConditionalActionViewModel> ToViewModels(IEnumerable<ConditionalAction> actions)
        {
            if (actions == null)
            {
                return null;
            }
            // Actions for which ToViewModel returns null are dropped, so the list can be shorter
            // than the stored array.
            return actions.Select(a => ToViewModel(a, this)).Where(f => f != null).ToList();
        }
        
        /// <summary>
        /// Style actions get a style control loaded with the style properties of all form traits,
        /// and hide actions need no target. Any other action type must find its target trait by
        /// TargetTraitId among AllFormTraits. If no trait matches, the action is logged and skipped
        /// by returning null.
        /// </summary>
        private static ConditionalActionViewModel ToViewModel(ConditionalAction a, FormConditionItemViewModel item)
        {
            ILogger logger = item.ConditionRecordTypeTrait.Parent.Logger;
            ITemplateStorage storage = item.ConditionRecordTypeTrait.Storage;
            IApplication app = item.ConditionRecordTypeTrait.Parent.App;
            List<RecordTypeTraitItemViewModel> traits = item.ConditionRecordTypeTrait.Parent.AllFormTraits;
            if (a.Type == ConditionalActionType.Style)
            {
                ConditionalStyleConfigurationControl styleControl = new ConditionalStyleConfigurationControl(storage, logger, app.GetAnalytics());
                // The action's stored style is read here, then loaded together with the properties
                // available across the form's traits.
                var styleMetaData = EditConditionalActionViewModel.ExtractStyleMetaData(a, logger);
                var traitList = traits.Select(f => f.RecordTypeTrait);
                StyleProperties styleProperties = EditStyleViewModel.GetStyleProperties(traitList);
                styleControl.StyleViewModel.Load(styleProperties, styleMetaData);
                return new ConditionalActionViewModel(a, null, logger, styleControl);
            }

            if (a.Type == ConditionalActionType.Hide)
            {
                return new ConditionalActionViewModel(a, null, logger, null);
            }

            // The lookup matches on trait ID, and the first match wins.
            var trait = traits.FirstOrDefault(f => f.Trait.Id == a.TargetTraitId)?.RecordTypeTrait;
            if (trait == null)
            {
                logger.Warn($"Failed to find recordType trait matching trait ID {a.TargetTraitId} for conditional {a.Type} action on {item.ConditionRecordTypeTrait.Name}");
                logger.Error("Failed to find conditional action target");
                return null;
            }

            // The target trait is wrapped in a filter option hosted by this item, so its
            // RecordType comes from the parent form.
            return new ConditionalActionViewModel(a, new ConditionalFilterOption(item, trait), logger, null);
        }
    }
}
