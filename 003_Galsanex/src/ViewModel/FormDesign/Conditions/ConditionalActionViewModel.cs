/*
 * Describes one conditional action in the form designer: which kind of action, which field it
 * targets and what data it carries. ConditionalActionTypeViewModel gives each action type a
 * lower-case label. ConditionalActionViewModel combines the selected type, target field and data
 * control into a sentence for display. Existing actions get their data control from
 * GetActionDataViewModel, which picks one from the runtime type of the stored data.
 */
using System;
using GalaSoft.MvvmLight;
using LorroMex.Logging;
using Galsanex.Model;
using Galsanex.Storage.Model.Logic;

namespace Galsanex.ViewModel.FormDesign.Conditions
{
    public class ConditionalActionTypeViewModel : ViewModelBase
    {
        public ConditionalActionTypeViewModel(ConditionalActionType type)
        {
            Type = type;
        }

        public ConditionalActionType Type { get; }

        public string DisplayName
        {
            get
            {
                // Any action type without a case here throws when its label is read.
                return Type switch
                {
                    ConditionalActionType.Show => "show",
                    ConditionalActionType.Hide => "hide",
                    ConditionalActionType.SetValue => "set value",
                    ConditionalActionType.MakeRequired => "make required",
                    ConditionalActionType.MakeNotRequired => "make not required",
                    ConditionalActionType.SetStyle => "set style",
                    ConditionalActionType.ResetStyle => "reset style",
                    _ => throw new ArgumentOutOfRangeException()
                };
            }
        }
    }

    public class ConditionalActionViewModel : ViewModelBase
    {
        private ConditionalActionTypeViewModel _selectedAction;
        private IConditionalActionDataViewModel _selectedActionControl;
        private ConditionalFilterOption _selectedTrait;
        private readonly ConditionalAction _existingAction;

        public ConditionalActionViewModel()
        {
        }

        /// <summary>
        /// Sets the action type before the trait, so OnSelectedActionOrTraitChanged runs first with
        /// a null trait and then with both. A passed actionControl takes precedence over one built
        /// from the action's data.
        /// </summary>
        public ConditionalActionViewModel(ConditionalAction action, ConditionalFilterOption targetTrait, ILogger logger, IConditionalActionDataViewModel actionControl = null)
        {
            SelectedAction = new ConditionalActionTypeViewModel(action.Type);
            SelectedTrait = targetTrait;
            SelectedActionControl = actionControl ?? GetActionDataViewModel(action, logger);
            _existingAction = action;
        }

        public IConditionalActionDataViewModel SelectedActionControl
        {
            get => _selectedActionControl;
            set => Set(ref _selectedActionControl, value);
        }

        public ConditionalActionTypeViewModel SelectedAction
        {
            get => _selectedAction;
            set
            {
                // The hook runs only when Set reports a real change, so assigning the same
                // instance again does nothing.
                if (Set(ref _selectedAction, value))
                {
                    OnSelectedActionOrTraitChanged(value, SelectedTrait);
                }
            }
        }

        public ConditionalFilterOption SelectedTrait
        {
            get => _selectedTrait;
            set
            {
                if (Set(ref _selectedTrait, value))
                {
                    OnSelectedActionOrTraitChanged(SelectedAction, value);
                }
            }
        }

        /// <summary>
        /// Builds the summary sentence. With a trait the text names it; for example, Hide on a
        /// non-subsection trait named Notes gives "Hide the 'Notes' field".
        /// </summary>
        public string DescriptionText
        {
            get
            {
                if (SelectedAction == null)
                {
                    return "<empty>";
                }

                if (SelectedTrait != null)
                {
                    switch (SelectedAction.Type)
                    {
                        case ConditionalActionType.Hide:
                        case ConditionalActionType.Show:
                        {
                            string displayText = SelectedAction.Type == ConditionalActionType.Hide
                                ? "Hide"
                                : "Show";

                            return ReservedTraits.IsSubsection(SelectedTrait.RecordTypeTrait.Trait)
                                ? $"{displayText} the '{SelectedTrait.TraitName}' subsection"
                                : $"{displayText} the '{SelectedTrait.TraitName}' field";
                        }
                        case ConditionalActionType.SetValue:
                            // With no data control this renders as empty quotes.
                            return $"Set '{SelectedTrait.TraitName}' to '{SelectedActionControl?.DisplayValue}'";
                        case ConditionalActionType.MakeRequired:
                            return $"Make '{SelectedTrait.TraitName}' a required field";
                        case ConditionalActionType.MakeNotRequired:
                            return $"Do not require '{SelectedTrait.TraitName}'";
                        default:
                            return $"{SelectedAction.DisplayName} field '{SelectedTrait.TraitName}'";
                    }
                }

                // Reached only without a trait; SetStyle and ResetStyle with a trait fall to the
                // default case above instead.
                switch (SelectedAction.Type)
                {
                    case ConditionalActionType.SetStyle:
                        return "Set record style";
                    case ConditionalActionType.ResetStyle:
                        return "Reset style";
                    default:
                        return SelectedAction.DisplayName;
                }
            }
        }

        /// <summary>
        /// Returns null when there is no action or no data. Otherwise it matches on the runtime
        /// type, so an int gives a numeric control and a double a decimal one, while any other type
        /// is logged and yields null.
        /// </summary>
        protected internal static IConditionalActionDataViewModel GetActionDataViewModel(
            ConditionalAction action, ILogger logger)
        {
            if (action?.Data == null)
            {
                return null;
            }

            switch (action.Data)
            {
                case string text:
                    return new TextConditionalActionControl { Value = text };
                case int number:
                    return new NumericConditionalActionControl { Value = number };
                case double decimalValue:
                    return new DecimalConditionalActionControl { Value = decimalValue };
                case bool flag:
                    return new BoolConditionalActionControl { Value = flag };
                case DateTime date:
                    return new DateConditionalActionControl { Value = date };
                default:
                    logger.Warn($"Unsupported action data type {action.Data}");
                    return null;
            }
        }

        /// <summary>
        /// Called from both selection setters with the current pair. It does nothing here;
        /// subclasses can override it.
        /// </summary>
        protected virtual void OnSelectedActionOrTraitChanged(
            ConditionalActionTypeViewModel action, ConditionalFilterOption selectedTrait)
        {
        }
    }
}
