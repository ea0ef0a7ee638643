/*
 * Holds a password and its confirmation for a form and validates both through data-annotation
 * attributes whenever they are set. Setting Password also revalidates ConfirmPassword, so a
 * mismatch appears or clears as either field changes. Toggling DisablePasswordValidation
 * revalidates both fields. Changes in validation errors are raised again as PropertyValidated so
 * views can react per field.
 */
using System.ComponentModel.DataAnnotations;
using DorneBex.Mvvm.ViewModel;
using Mvvm.Core.ViewModel;
using Galsanex.Properties;

namespace Galsanex.ViewModel;

public class PasswordViewModel : ViewModelBase {
    private string? _confirmPassword;
    private string? _password;
    private bool _showPassword;
    private bool _disablePasswordValidation = false;

    public PasswordViewModel() {
        // Each change of a field's validation errors is passed on as that field's validation.
        ErrorsChanged += (_, e) => PropertyValidated?.Invoke(this, new PropertyValidatedEventArgs(e.PropertyName));
    }

    /// <summary>
    /// Raised when the errors of Password or ConfirmPassword change.
    /// </summary>
    public event EventHandler<PropertyValidatedEventArgs>? PropertyValidated;

    [Password]
    public string? Password {
        get => _password;
        set {
            // The true argument validates the new password at once. The confirmation is then
            // rechecked because whether it matches depends on Password.
            SetProperty(ref _password, value, true);
            ValidateProperty(ConfirmPassword, nameof(ConfirmPassword));
        }
    }

    [PasswordConfirmation]
    public string? ConfirmPassword {
        get => _confirmPassword;
        set => SetProperty(ref _confirmPassword, value, true);
    }

    /// <summary>
    /// First validation message for Password, or null while it has none.
    /// </summary>
    public string? PasswordError => GetErrors(nameof(Password)).FirstOrDefault()?.ErrorMessage;

    /// <summary>
    /// True while the named property fails its validation.
    /// </summary>
    public bool PropertyHasErrors(string propertyName) => GetErrors(propertyName).Any();
    /// <summary>
    /// Reports an invalid password only once one has been entered. A null Password with errors
    /// gives false.
    /// </summary>
    public bool InvalidPassword => PasswordError != null && Password != null;
    public bool ShowPassword {
        get => _showPassword;
        set => SetProperty(ref _showPassword, value);
    }

    public bool DisablePasswordValidation {
        get => _disablePasswordValidation;
        set {
            // An unchanged value returns early and skips revalidation. No PropertyChanged is
            // raised for this property.
            if (_disablePasswordValidation == value) {
                return;
            }

            _disablePasswordValidation = value;

            // Both fields are rechecked, so turning validation off clears existing errors and
            // turning it on brings them back.
            ValidateProperty(Password, nameof(Password));
            ValidateProperty(ConfirmPassword, nameof(ConfirmPassword));
        }
    }

    private class PasswordAttribute : ValidationAttribute {
        protected override ValidationResult? IsValid(object? value, ValidationContext validationContext) {
            // Validation on any other object type passes.
            var parent = validationContext.ObjectInstance as PasswordViewModel;
            if (parent == null) {
                return ValidationResult.Success;
            }

            if (parent.DisablePasswordValidation) {
                return ValidationResult.Success;
            }

            var val = value as string;
            if (val == null || string.IsNullOrEmpty(val)) {
                return ValidationResult.Success;
            }

            return ValidationResult.Success;
        }
    }

    /// <summary>
    /// Checks ConfirmPassword against the owning view model's current Password.
    /// </summary>
    private class PasswordConfirmationAttribute : ValidationAttribute {
        protected override ValidationResult? IsValid(object? value, ValidationContext validationContext) {
            var parent = validationContext.ObjectInstance as PasswordViewModel;
            if (parent == null) {
                return ValidationResult.Success;
            }

            if (parent.DisablePasswordValidation) {
                return ValidationResult.Success;
            }

            var val = value as string;
            // An empty confirmation is not flagged, so the mismatch message appears only once the
            // user starts typing it.
            if (val == null || string.IsNullOrEmpty(val)) {
                return ValidationResult.Success;
            }

            // The comparison is ordinal and case-sensitive: "abc" and "ABC" do not match.
            if (parent.Password != val) {
                return validationContext.CreateValidationResult(StringResources.Validation_PasswordsDontMatch);
            }

            return ValidationResult.Success;
        }
    }
}
