/*
 * Edits a decimal configuration parameter. The edited Value is kept apart from _originalValue, a
 * snapshot of the parameter. HasChanges compares the two with a tiny tolerance, so float noise
 * does not count as an edit, and IsValid checks the parameter's min/max bounds. CommitChanges
 * writes Value back and then re-reads it, because the parameter may adjust it. The units label
 * follows the app's unit system through a settings subscription that lives as long as this view
 * model.
 */
using System;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core.Units;
using GARRINIX.Devices.Configurations;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.Model;

namespace Galsanex.ViewModel.Configuration.Parameters
{
    public class DecimalParameterViewModel : ConfigurationParameterViewModel
    {
        private readonly IAppSettings _appSettings;

        /// <summary>
        /// Baseline for HasChanges and Undo; it is reset by Refresh and by CommitChanges when
        /// updateOriginal is true.
        /// </summary>
        private double _originalValue;

        public DecimalParameterViewModel(DecimalConfigurationParameter item, IAppSettings appSettings) : base(item)
        {
            _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
            DecimalParameter = item ?? throw new ArgumentNullException(nameof(item));
            _originalValue = DecimalParameter.Value;
            Value = _originalValue;

            // Registering with DisposeWith ties the settings subscription to this view model's
            // disposal, so the Units label is re-raised whenever the unit system changes.
            appSettings.OnSettingChanged(s => s.UnitSystem, OnSettingsUnitSystemChanged).DisposeWith(this);
        }

        public DecimalConfigurationParameter DecimalParameter { get; }

        /// <inheritdoc />
        public override bool HasChanges => Math.Abs(_originalValue - Value) > .00000000001;

        public bool IsInvalid => !IsValid;

        public override bool IsValid
        {
            get
            {
                // Both bounds are inclusive: a value equal to MaxValue or MinValue is valid.
                if (Value > DecimalParameter!.MaxValue)
                {
                    return false;
                }

                if (Value < DecimalParameter.MinValue)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Gets the units.
        /// </summary>
        /// <value>The long name of the units depending on the selected app unit system.</value>
        public string? Units
        {
            get
            {
                // The result is null when the parameter has no units for the active system, and
                // empty for any system other than Imperial or Metric.
                return _appSettings.UnitSystem switch
                {
                    UnitSystem.Imperial => DecimalParameter.ImperialUnits?.ToLongString(),
                    UnitSystem.Metric => DecimalParameter.MetricUnits?.ToLongString(),
                    _ => string.Empty
                };
            }
        }

        public double Value
        {
            get => field;
            set
            {
                // SetProperty returns false for an unchanged value, so the dependent notifications
                // fire only on real edits.
                if(SetProperty(ref field, value))
                {
                    OnPropertyChanged(nameof(HasChanges));
                    OnPropertyChanged(nameof(IsValid));
                    OnPropertyChanged(nameof(IsInvalid));
                }
            }
        }

        public override void CommitChanges(bool updateOriginal = true)
        {
            DecimalParameter!.Value = Value;

            // With updateOriginal false the parameter is written, but the baseline stays, so
            // HasChanges can remain true after the commit.
            if (updateOriginal)
            {
                _originalValue = Value;
            }

            OnPropertyChanged(nameof(HasChanges));
            OnPropertyChanged(nameof(IsValid));

            // Paramter may limit value, refresh value.
            Value = DecimalParameter.Value;
        }

        public override void Refresh()
        {
            _originalValue = DecimalParameter!.Value;

            Value = _originalValue;
        }

        public override void Undo()
        {
            // HasChanges is raised again because the setter stays silent when Value already equals
            // the original.
            Value = _originalValue;
            OnPropertyChanged(nameof(HasChanges));
        }

        private void OnSettingsUnitSystemChanged(UnitSystem unitSystem)
        {
            OnPropertyChanged(nameof(Units));
        }
    }
}
