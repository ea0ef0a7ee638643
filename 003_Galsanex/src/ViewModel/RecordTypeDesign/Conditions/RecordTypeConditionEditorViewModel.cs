using CommunityToolkit.Mvvm.Input;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;

namespace Galsanex.ViewModel.RecordTypeDesign.Conditions;

/// <summary>
/// Runs the multi-step condition editor. Steps sit on StepStack, whose top is CurrentStep.
/// UpdateCurrentStep pushes a new step, shows the back button when more than one step is stacked,
/// and loads the step on first use. OnAppeared picks the first step from the message. Back asks the
/// current step first, then pops to the previous step, or hides the screen at the root. It also
/// caches the field choices offered to conditions and computes style properties from the record
/// type's traits.
/// </summary>
public class RecordTypeConditionEditorViewModel : ScreenViewModel<RecordTypeConditionEditorMessage>,
    IRecordTypeConditionHost
{
    private AsyncRelayCommand _backCommand;
    private AsyncRelayCommand _closeCommand;

    private EditRecordTypeConditionStep _currentStep;

    /// <summary>
    /// Filled on the first GetFieldOptions call and reused afterwards; nothing here resets it.
    /// </summary>
    private List<ConditionalFilterOption> _fieldOptions;

    private bool _loading;

    private bool _navigatingBack;

    private bool _showBackButton;

    protected internal Stack<EditRecordTypeConditionStep> StepStack { get; } = new();

    public StyleProperties StyleProperties { get; private set; } = StyleProperties.Default;

    public RecordTypeConditionEditorViewModel(ITemplateStorage storage, ILogger logger, IApplication app) : base(
        logger)
    {
        Storage = storage;
        App = app;
    }


    public ITemplateStorage Storage { get; }

    #region Commands

    public AsyncRelayCommand CloseCommand => _closeCommand ??= new AsyncRelayCommand(Close);

    #endregion

    #region Bindable Properties

    public EditRecordTypeConditionStep CurrentStep => _currentStep;

    public async Task UpdateCurrentStep(EditRecordTypeConditionStep value)
    {
        // SetProperty returns false for the same instance, so re-selecting the current step
        // neither pushes nor loads. Null clears CurrentStep but leaves the stack as it is.
        if (SetProperty(ref _currentStep, value, nameof(CurrentStep)) && value != null)
        {
            // Prevents a double push on back: with stack [A, B], GoBack pops B and passes A, which
            // is already on top, so the count stays 1 and the back button hides.
            if (StepStack.Count == 0 || StepStack.Peek() != value)
            {
                StepStack.Push(value);
            }

            ShowBackButton = StepStack.Count > 1;

            // A step reached again by going back is already loaded and is not reloaded.
            if (!value.IsLoaded)
            {
                await LoadStep(value).ConfigureAwait(false);
            }
        }
    }


    public bool Loading
    {
        get => _loading;
        set => SetProperty(ref _loading, value);
    }

    public IApplication App { get; }

    public bool ShowBackButton
    {
        get => _showBackButton;
        set => SetProperty(ref _showBackButton, value);
    }

    #endregion

    public AsyncRelayCommand BackCommand => _backCommand ??= new AsyncRelayCommand(GoBack);

    public bool NavigatingBack
    {
        get => _navigatingBack;
        set => SetProperty(ref _navigatingBack, value);
    }

    #region Tree Models

    /// <summary>
    ///     The record type that this condition is going to be implemented on
    /// </summary>
    public RecordType RecordType => Message?.RecordType;


    public ConditionalActionMetaData FormConditionMetaData { get; set; }

    #endregion

    public override async Task OnAppeared(RecordTypeConditionEditorMessage message)
    {
        await base.OnAppeared(message).ConfigureAwait(false);

        if (message.ConditionToEdit != null)
        {
            Logger.LogInformation("Loading existing conditional logic to edit");

            // Falls back to empty metadata when the trait has no MetaData or no ConditionalLogic.
            FormConditionMetaData = message.ConditionToEdit.MetaData?.ConditionalLogic ??
                                    new ConditionalActionMetaData();
            await UpdateCurrentStep(new EditRecordTypeConditionOverviewStep(this));
        }
        else
        {
            Logger.LogInformation("Showing add new conditional logic step");

            FormConditionMetaData = new ConditionalActionMetaData();
            await UpdateCurrentStep(new AddRecordTypeConditionStep(this));
        }

        App.TrackEvent("Edit Condition");
    }

    private async Task LoadStep(EditRecordTypeConditionStep step)
    {
        if (step.IsLoaded)
        {
            Logger.LogDebug($"Step {step} was loaded previously");
            return;
        }

        // Only logs; loading continues and overwrites the flag.
        if (Loading)
        {
            Logger.LogError("Condition editor was already loading");
        }

        Loading = true;

        await step.Load().ConfigureAwait(false);
        Loading = false;

        // Set only after Load completes.
        step.IsLoaded = true;
    }

    private async Task GoBack()
    {
        // True during all of the back handling, including the step change made by
        // UpdateCurrentStep.
        NavigatingBack = true;
        // A null CurrentStep counts as not handled.
        if (CurrentStep?.GoBack() != true)
        {
            if (StepStack.Count > 1)
            {
                StepStack.Pop();
                await UpdateCurrentStep(StepStack.Peek());
            }
            else
            {
                // At the root step, back closes the editor with Hide, while CloseCommand uses
                // TryHide.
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
        if (_fieldOptions != null)
        {
            return _fieldOptions;
        }

        var dataFields =
            await Storage.GetRecordTypeTraits(RecordType);
        IReadOnlyCollection<RecordTypeTrait> all = dataFields.ToList();

        var choices = new List<ConditionalFilterOption>();

        // Only traits with one of these four value types are offered; traits with no Trait or no
        // ValueType are skipped.
        var validDataTypes = new[] { TraitType.Date, TraitType.Barcode, TraitType.String, TraitType.Integer };

        foreach (var trait in all)
        {
            if (trait.Trait?.ValueType is not { } valueType || !validDataTypes.Contains(valueType))
            {
                continue;
            }

            // The label is the description when it is non-blank, otherwise the name; a description
            // of "  " falls back to the name.
            if (!string.IsNullOrWhiteSpace(trait.Trait.Description))
            {
                choices.Add(new ConditionalFilterOption(trait, RecordType, trait.Trait.Description, this));
            }
            else
            {
                choices.Add(new ConditionalFilterOption(trait, RecordType, trait.Trait.Name, this));
            }
        }

        _fieldOptions = choices;

        return _fieldOptions;
    }

    /// <summary>
    /// Re-queries the traits on every call, unlike the cached field options.
    /// </summary>
    public async Task InvalidateStyleProperties()
    {
        var recordTypeTraits =
            await Storage.GetRecordTypeTraits(RecordType);

        StyleProperties =
            EditStyleViewModel.GetStyleProperties(recordTypeTraits.ToList());
    }
}
