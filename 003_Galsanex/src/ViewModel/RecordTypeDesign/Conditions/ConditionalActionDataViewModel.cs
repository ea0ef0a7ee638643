using System;
using Galsanex.Storage;
using Galsanex.Storage.Model.Logic;
using Galsanex.Storage.Model.MetaData;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;

namespace Galsanex.ViewModel.RecordTypeDesign.Conditions;

/// <summary>
/// The base class for all conditional action control view models
/// </summary>
public class ConditionalActionDataViewModel<T> : ViewModelBase, IConditionalActionDataViewModel<T>
{
    /// <summary>
    /// The update value of the condition
    /// </summary>
    protected T _value = default!;
    
    /// <summary>
    /// Gets or sets the update value of the action
    /// </summary>
    public virtual T Value
    {
        get => _value;
        // SetProperty raises change notification only when the value actually differs.
        set => SetProperty(ref _value, value);
    }

    /// <inheritdoc />
    public virtual object? GetConditionalActionData() => Value;

    /// <inheritdoc />
    public virtual string? DisplayValue => Value?.ToString();

    /// <inheritdoc />
    object? IConditionalActionDataViewModel.Value => Value;
}

/// <summary>
/// Represents a control that provides a value for a numeric conditional action
/// </summary>
public class NumericConditionalActionControl : ConditionalActionDataViewModel<int>
{
}

/// <summary>
/// Represents a control that provides a value for a decimal conditional action
/// </summary>
public class DecimalConditionalActionControl : ConditionalActionDataViewModel<double>
{
}

/// <summary>
/// Represents a control that provides a value for a yes/no conditional action
/// </summary>
public class BoolConditionalActionControl : ConditionalActionDataViewModel<bool>
{
}

/// <summary>
/// Represents a control that provides a value for a date conditional action
/// </summary>
public class DateConditionalActionControl : ConditionalActionDataViewModel<DateTime>
{
    /// <inheritdoc />
    public override DateTime Value
    {
        // The stored UTC value is returned in local time
        get => _value!.ToLocalTime();
        // Make sure the date is saved in UTC
        set => _value = value.ToUniversalTime();
    }
}

/// <summary>
/// Represents a control that provides a value for a text conditional action
/// </summary>
public class TextConditionalActionControl : ConditionalActionDataViewModel<string>
{
}

/// <summary>
/// Wrapper for the <see cref="ConditionalActionType"/>
/// </summary>
public class ConditionalActionTypeViewModel(ConditionalActionType type) : ViewModelBase
{
    /// <summary>
    /// Gets the wrapped action type
    /// </summary>
    public ConditionalActionType Type { get; } = type;

    /// <summary>
    /// Gets the display name
    /// </summary>
    public string DisplayName => Type switch
    {
        ConditionalActionType.Show => Properties.StringResources.ConditionalActionType_Show,
        ConditionalActionType.Hide => Properties.StringResources.ConditionalActionType_Hide,
        ConditionalActionType.SetValue => Properties.StringResources.ConditionalActionType_SetValue,
        ConditionalActionType.MakeRequired => Properties.StringResources.ConditionalActionType_MakeRequired,
        ConditionalActionType.MakeUnrequired => Properties.StringResources.ConditionalActionType_MakeUnrequired,
        ConditionalActionType.SetStyle => Properties.StringResources.ConditionalActionType_SetStyle,
        ConditionalActionType.ClearStyle => Properties.StringResources.ConditionalActionType_ClearStyle,
        _ => throw new ArgumentOutOfRangeException()
    };
}

/// <summary>
/// The parent view model for managing conditional action meta data
/// </summary>
public class ConditionalActionViewModel : ViewModelBase
{
    /// <summary>
    /// The currently selected action
    /// </summary>
    private ConditionalActionTypeViewModel? _selectedAction;

    /// <summary>
    /// The currently selected action control
    /// </summary>
    private IConditionalActionDataViewModel? _selectedActionControl;
    
    /// <summary>
    /// The currently selected and applicable trait
    /// </summary>
    private ConditionalFilterOption? _selectedTrait;
    
    /// <summary>
    /// The original condition action. null if it was new.
    /// </summary>
    private readonly ConditionalAction? _existingAction;

    /// <summary>
    /// Constructor used by the designer components
    /// </summary>
    /// <param name="logger">The designer logger</param>
    public ConditionalActionViewModel(ILogger logger) : base(logger)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ConditionalActionViewModel"/> class.
    /// </summary>
    /// <param name="action">The condition action to initialize the view model with</param>
    /// <param name="targetTrait">The trait targeted by the <see cref="ConditionalAction"/></param>
    /// <param name="logger">The logger</param>
    /// <param name="actionControl">A pre-defined view model to use for the action</param>
    public ConditionalActionViewModel(ConditionalAction action, ConditionalFilterOption targetTrait, ILogger logger,
        IConditionalActionDataViewModel? actionControl = null) : base(logger)
    {
        // The action and trait are set before the control, so the change hook runs while
        // SelectedActionControl is still unset; the given or derived control is assigned last and
        // is not replaced by the hook.
        SelectedAction = new ConditionalActionTypeViewModel(action.Type);
        SelectedTrait = targetTrait;
        SelectedActionControl = actionControl ??
                                GetActionDataViewModel(action, logger);
        // Stored last, after the setters have run.
        _existingAction = action;
    }

    /// <summary>
    /// Gets or sets the view model for the selected action control.
    /// </summary>
    public IConditionalActionDataViewModel? SelectedActionControl
    {
        get => _selectedActionControl;
        set => SetProperty(ref _selectedActionControl, value);
    }

    /// <summary>
    /// Gets or sets the selected action
    /// </summary>
    public ConditionalActionTypeViewModel? SelectedAction
    {
        get => _selectedAction;
        set
        {
            // The hook runs only on a real change, so setting the same action again does nothing.
            if (SetProperty(ref _selectedAction, value))
            {
                OnSelectedActionOrTraitChanged(value, SelectedTrait);
            }
        }
    }

    /// <summary>
    /// Gets or sets the selected and applicable trait
    /// </summary>
    public ConditionalFilterOption? SelectedTrait
    {
        get => _selectedTrait;
        set
        {
            if (SetProperty(ref _selectedTrait, value))
            {
                OnSelectedActionOrTraitChanged(SelectedAction, value);
            }
        }
    }

    /// <summary>
    /// Gets the description of the selected action.
    /// </summary>
    public string DescriptionText
    {
        get
        {
            if (SelectedAction == null)
            {
                return Properties.StringResources.ConditionalAction_Empty;
            }

            // A selected trait means a field or subsection condition; without one the action
            // applies to the record itself.
            if (SelectedTrait != null)
            {
                // Show and Hide use different wording for subsections than for plain fields.
                var isSubsection = SelectedTrait.RecordTypeTrait.Trait.IsSubsection();
                return SelectedAction.Type switch
                {
                    ConditionalActionType.Show =>
                        string.Format(
                            isSubsection
                                ? Properties.StringResources.ConditionalAction_ShowSubsectionFormat
                                : Properties.StringResources.ConditionalAction_ShowFieldFormat,
                            SelectedTrait.TraitName),
                    ConditionalActionType.Hide =>
                        string.Format(
                            isSubsection
                                ? Properties.StringResources.ConditionalAction_HideSubsectionFormat
                                : Properties.StringResources.ConditionalAction_HideFieldFormat,
                            SelectedTrait.TraitName),
                    ConditionalActionType.SetValue =>
                        string.Format(Properties.StringResources.ConditionalAction_SetValueFormat,
                            SelectedTrait.TraitName, SelectedActionControl?.DisplayValue),
                    ConditionalActionType.MakeRequired =>
                        string.Format(Properties.StringResources.ConditionalAction_MakeRequiredFormat,
                            SelectedTrait.TraitName),
                    ConditionalActionType.MakeUnrequired =>
                        string.Format(Properties.StringResources.ConditionalAction_MakeUnrequiredFormat,
                            SelectedTrait.TraitName),
                    _ => string.Format(Properties.StringResources.ConditionalAction_GenericFieldFormat,
                        SelectedAction.DisplayName, SelectedTrait.TraitName)
                };
            }

            // RecordType conditions
            return SelectedAction.Type switch
            {
                ConditionalActionType.SetStyle => Properties.StringResources.ConditionalAction_SetRecordStyle,
                ConditionalActionType.ClearStyle => Properties.StringResources.ConditionalAction_ClearRecordStyle,
                _ => SelectedAction.DisplayName
            };
        }
    }

    /// <summary>
    /// The style configuration control if that's the selected action
    /// </summary>
    public ConditionalStyleConfigurationControl? Style => SelectedActionControl as ConditionalStyleConfigurationControl;

    /// <summary>
    /// Indicates whether the selected action is the style configuration
    /// </summary>
    public bool IsStyle => SelectedActionControl is ConditionalStyleConfigurationControl;

    /// <summary>
    /// Returns the data view model that best matches the data in the given conditional action.
    /// </summary>
    protected internal static IConditionalActionDataViewModel? GetActionDataViewModel(ConditionalAction? action,
        ILogger logger)
    {
        // Actions with no data, such as Show or Hide, get no data control.
        if (action?.Data == null)
        {
            return null;
        }

        // The control is picked from the runtime type of the data, so an int is never given the
        // decimal control and vice versa.
        return action.Data switch
        {
            string text => new TextConditionalActionControl {Value = text},
            int num => new NumericConditionalActionControl {Value = num},
            long num => new NumericConditionalActionControl {Value = (int)num},
            double dec => new DecimalConditionalActionControl {Value = dec},
            bool yn => new BoolConditionalActionControl {Value = yn},
            DateTime dt => new DateConditionalActionControl {Value = dt},
            _ => LogAndReturnNull<IConditionalActionDataViewModel>($"Unsupported action data type {action.Data}")
        };
        
        T LogAndReturnNull<T>(string message)
        {
            logger.LogWarning(message);
            return default!;
        }
    }

    /// <summary>
    /// Updates the selected action control to match the data of the currently selected action if it changed.
    /// </summary>
    protected virtual void OnSelectedActionOrTraitChanged(ConditionalActionTypeViewModel? action,
        ConditionalFilterOption? selectedTrait)
    {
    }
}
