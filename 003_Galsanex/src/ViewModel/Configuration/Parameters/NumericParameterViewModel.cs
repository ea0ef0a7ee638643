/*
 * Edits an integer configuration parameter, with step commands that add or subtract the
 * parameter's IncrementAmount. The edited Value is kept apart from the _originalValue baseline.
 * Each real change to Value re-raises HasChanges and validity, and re-evaluates both commands'
 * CanExecute. CommitChanges writes Value to the parameter and reloads both the baseline and Value
 * from it, so any adjustment the parameter makes shows up in the view.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core.Units;
using GARRINIX.Devices.Configurations;
using Galsanex.Model;

namespace Galsanex.ViewModel.Configuration.Parameters
{
    public class NumericParameterViewModel : ConfigurationParameterViewModel
    {
        private readonly IAppSettings _appSettings;

        /// <summary>
        /// The commands stay null until a binding first reads them, so the ?. calls in the Value
        /// setter do nothing before then.
        /// </summary>
        private AsyncRelayCommand? _decrementCommand;

        private AsyncRelayCommand? _incrementCommand;

        /// <summary>
        /// Baseline for HasChanges and Undo.
        /// </summary>
        private int _originalValue;

        private int _value;

        public NumericParameterViewModel(NumericConfigurationParameter item, IAppSettings appSettings) : base(item)
        {
            _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
            NumericParameter = item ?? throw new ArgumentNullException(nameof(item));
            _originalValue = NumericParameter.Value;
            // The setter runs here, but the commands are still null, so only property
            // notifications fire.
            Value = _originalValue;
        }

        /// <summary>
        /// The command is created lazily on first read and then reused.
        /// </summary>
        public ICommand DecrementCommand => _decrementCommand ??= new AsyncRelayCommand(Decrement, CanDecrement);

        /// <inheritdoc />
        public override bool HasChanges => _originalValue != Value;

        public ICommand IncrementCommand => _incrementCommand ??= new AsyncRelayCommand(Increment, CanIncrement);

        public bool IsInvalid => !IsValid;

        /// <inheritdoc />
        public override bool IsValid
        {
            get
            {
                // The bounds are inclusive; a Value equal to MinValue or MaxValue is valid.
                if (Value > NumericParameter!.MaxValue)
                {
                    return false;
                }

                if (Value < NumericParameter.MinValue)
                {
                    return false;
                }

                return true;
            }
        }

        public NumericConfigurationParameter? NumericParameter { get; }

        public string? Units
        {
            get
            {
                // Without metric units the label is null in every unit system, even when imperial
                // units exist.
                if (NumericParameter!.MetricUnits == null)
                {
                    return null;
                }

                switch (_appSettings.UnitSystem)
                {
                    case UnitSystem.Imperial:
                        if (NumericParameter.ImperialUnits != null)
                        {
                            return NumericParameter.ImperialUnits!.ToLongString();
                        }

                        return null;

                    case UnitSystem.Metric:
                        return NumericParameter.MetricUnits!.ToLongString();

                    default:
                        // Any unit system other than Imperial or Metric throws rather than
                        // returning a label.
                        throw new ArgumentOutOfRangeException();
                }
            }
        }
        
        public int Value
        {
            get => _value;
            set
            {
                if(SetProperty(ref _value, value))
                {
                    OnPropertyChanged(nameof(HasChanges));
                    OnPropertyChanged(nameof(IsValid));
                    OnPropertyChanged(nameof(IsInvalid));
                    // The button enabled state is refreshed after each change, because
                    // CanIncrement and CanDecrement depend on Value.
                    _incrementCommand?.InvalidateCanExecute();
                    _decrementCommand?.InvalidateCanExecute();
                }
            }
        }

        public override void CommitChanges(bool updateOriginal = true)
        {
            NumericParameter!.Value = Value;

            if (updateOriginal)
            {
                // The baseline is read back from the parameter instead of from Value, so it
                // matches whatever the parameter stored.
                _originalValue = NumericParameter.Value;
            }

            OnPropertyChanged(nameof(HasChanges));
            OnPropertyChanged(nameof(IsValid));

            // Paramter may limit value, refresh value.
            Value = NumericParameter.Value;
        }

        /// <inheritdoc />
        public override void Refresh()
        {
            // Both the baseline and Value are reloaded from the parameter, discarding any edit;
            // HasChanges becomes false.
            Value = _originalValue = NumericParameter!.Value;
        }

        /// <inheritdoc />
        public override void Undo()
        {
            // HasChanges is raised explicitly because the setter raises nothing when Value already
            // equals the baseline.
            Value = _originalValue;
            OnPropertyChanged(nameof(HasChanges));
        }

        private bool CanDecrement()
        {
            // Decrementing is disabled only when Value equals MinValue exactly.
            return Value != NumericParameter!.MinValue;
        }

        private bool CanIncrement()
        {
            // Incrementing is disabled only when Value equals MaxValue exactly.
            return Value != NumericParameter!.MaxValue;
        }

        private Task Decrement()
        {
            // Value is first set to the raw difference and then to the clamped result. For
            // example, Value 3 with IncrementAmount 5 and MinValue 0 becomes -2, then 0.
            var newValue = Value = Value - NumericParameter!.IncrementAmount;
            if (newValue > NumericParameter.MaxValue)
            {
                newValue = NumericParameter.MaxValue;
            }

            if (newValue < NumericParameter.MinValue)
            {
                newValue = NumericParameter.MinValue;
            }

            Value = newValue;
            return Task.CompletedTask;
        }

        private Task Increment()
        {
            // The same two-step assignment applies here. For example, Value 8 with IncrementAmount
            // 5 and MaxValue 10 becomes 13, then 10.
            var newValue = Value = Value + NumericParameter!.IncrementAmount;
            if (newValue > NumericParameter.MaxValue)
            {
                newValue = NumericParameter.MaxValue;
            }

            if (newValue < NumericParameter.MinValue)
            {
                newValue = NumericParameter.MinValue;
            }

            Value = newValue;
            return Task.CompletedTask;
        }
    }
}
