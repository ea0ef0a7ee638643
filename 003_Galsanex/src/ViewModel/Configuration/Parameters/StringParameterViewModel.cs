/*
 * Edits a string parameter. IsValid asks the parameter to validate Value, always using the metric
 * unit system. IsValid is also wired into the data-annotation validation of Value, so errors
 * appear through the validation system. The view reloads its value whenever the parameter reports
 * that a related parameter changed. Commit writes Value back and then re-reads it, because the
 * parameter may adjust the stored string.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using DorneBex.Core.Units;
using GARRINIX.Devices.Configurations;
using GARRINIX.Devices.Hemisphere;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.Properties;

namespace Galsanex.ViewModel.Configuration.Parameters
{
    public class StringParameterViewModel : ReceiverConfigurationParameterViewModel<StringConfigurationParameter>
    {
        private string? _originalValue;

        /// <inheritdoc />
        public StringParameterViewModel(StringConfigurationParameter parameter) : base(parameter)
        {
            // The value and the baseline start equal, so a new view model has no changes.
            Value = _originalValue = Parameter.Value;

            // Each notification calls Refresh, which replaces any pending edit with the
            // parameter's current value.
            parameter.RelatedParameterChanged += OnRelatedParameterChanged;
        }

        private void OnRelatedParameterChanged(object? sender, EventArgs e)
        {
            Refresh();
        }

        /// <inheritdoc />
        public override bool HasChanges => _originalValue != Value;

        /// <inheritdoc />
        public override bool IsValid => !IsValidatable || Parameter.Validate(Value, UnitSystem.Metric);

        /// <summary>
        /// This attribute runs when the setter validates, and reports an error whenever IsValid is
        /// false.
        /// </summary>
        [ValidateStringParameter]
        public string Value
        {
            get => field;
            set
            {
                // Passing true makes SetProperty validate the new value, which runs
                // ValidateStringParameterAttribute.
                if (SetProperty(ref field, value, true))
                {
                    OnPropertyChanged(nameof(IsValid));
                    OnPropertyChanged(nameof(HasChanges));
                }
            }
        }

        /// <inheritdoc />
        public override void CommitChanges(bool updateOriginal = true)
        {
            Parameter.Value = Value;

            if (updateOriginal)
            {
                // The baseline comes from the parameter after the write, so it reflects any change
                // the parameter made.
                _originalValue = Parameter.Value;
            }

            OnPropertyChanged(nameof(HasChanges));
            OnPropertyChanged(nameof(IsValid));

            // Paramter may limit value, refresh value.
            Value = Parameter.Value;
        }

        /// <inheritdoc />
        public override void Refresh()
        {
            // This discards the edit; HasChanges is raised because the setter stays silent when
            // the text is unchanged.
            Value = _originalValue = Parameter.Value;
            OnPropertyChanged(nameof(HasChanges));
        }

        /// <inheritdoc />
        public override void Undo()
        {
            Value = _originalValue;
            OnPropertyChanged(nameof(HasChanges));
        }

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // The handler is removed whether or not disposing is true, after the base has
            // disposed.
            Parameter.RelatedParameterChanged -= OnRelatedParameterChanged;
        }

        /// <summary>
        /// Validates <see cref="Value"/> through the owning view model's <see cref="IsValid"/>.
        /// </summary>
        private class ValidateStringParameterAttribute : ValidationAttribute
        {
            protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
            {
                try
                {
                    // Validation succeeds only when the validated object is this view model type
                    // and its IsValid is true; any other object is reported as invalid.
                    if (validationContext.ObjectInstance is StringParameterViewModel viewModel && viewModel.IsValid)
                    {
                        return ValidationResult.Success;
                    }

                    return validationContext.CreateValidationResult(StringResources.Validation_InvalidInput);
                }
                catch (Exception e)
                {
                     // An exception thrown during validation is logged and turned into a
                     // validation error that carries its message.
                     Console.WriteLine(e);
                     return validationContext.CreateValidationResult(e.Message);
                }
            }
        }
    }
}
