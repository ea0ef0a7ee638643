/*
 * Holds the state and commands of the text-entry dialog. Text is validated on every set through
 * TextValidationAttribute, which calls the validator passed to the constructor. Any error on Text
 * disables OkCommand and hides the help text. OK copies Text into FinalText, while Cancel restores
 * the starting text. Both then write FinalText onto the owning TextInputMessage and hide it; OK
 * also sets IsOkSelected.
 */
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Windows.Input;
using Galsanex.ViewModel;

namespace Galsanex.ViewModel
{
    public class TextInputViewModel : ScreenViewModel<TextInputMessage>
    {
        private readonly AsyncRelayCommand _okCommand;
        /// <summary>
        /// Returns an error message for a candidate text, where a null or whitespace result means
        /// the text is valid. When it is null, every text is accepted.
        /// </summary>
        private readonly Func<string, string> _validate;
        private string _helpText;
        private string _text;
        private string _title;

        public TextInputViewModel(string placeholder, string startingText, Func<string, string> validate = null)
        {
            _validate = validate;
            Placeholder = placeholder;
            FinalText = startingText;
            Text = startingText;

            // startingText is captured by the closure, so Cancel reverts to the constructor's
            // value even after edits. With no Message attached, only FinalText changes.
            CancelCommand = new AsyncRelayCommand(async () =>
            {
                FinalText = startingText;
                if (Message != null)
                {
                    Message.TextValue = FinalText;
                    await Message.Hide().ConfigureAwait(false);
                }
            });

            // OK can run only while GetErrors reports nothing for Text.
            _okCommand = new AsyncRelayCommand(async () =>
                {
                    FinalText = Text;
                    if (Message != null)
                    {
                        Message.IsOkSelected = true;
                        Message.TextValue = FinalText;
                        await Message.Hide().ConfigureAwait(false);
                    }
                }, () => !GetErrors(nameof(Text)).Cast<object>().Any());
        }

        public ICommand CancelCommand { get; }

        public string FinalText { get; private set; }

        public string HelpText
        {
            get => _helpText;
            set
            {
                if (SetProperty(ref _helpText, value))
                {
                    OnPropertyChanged(nameof(IsHelpTextVisible));
                }
            }
        }

        public bool IsHelpTextVisible
        {
            get
            {
                // Example: with HelpText "Up to 20 characters" and a validator that currently
                // rejects Text, this is false until the error clears.
                if (string.IsNullOrEmpty(HelpText)) return false;
                if (HasErrors) return false;

                return true;
            }
        }

        public ICommand OkCommand => _okCommand;

        public string Placeholder { get; }

        [TextValidation]
        public string Text
        {
            get => _text;
            set
            {
                // The true argument asks for Text to be validated as it is set, which updates the
                // errors the OK command's can-execute reads. The command is then told to query it
                // again.
                SetProperty(ref _text, value, true);
                _okCommand.InvalidateCanExecute();
            }
        }

        public string Title
        {
            get => _title;
            set
            {
                SetProperty(ref _title, value);
            }
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            // Validation can change HasErrors without touching HelpText, so IsHelpTextVisible is
            // raised again here.
            if (nameof(HasErrors) == e.PropertyName)
            {
                OnPropertyChanged(nameof(IsHelpTextVisible));
            }
        }

        private string GetValidationError(string value)
        {
            return _validate?.Invoke(value);
        }

        private sealed class TextValidationAttribute : ValidationAttribute
        {
            protected override ValidationResult IsValid(object value, ValidationContext validationContext)
            {
                if (validationContext.ObjectInstance is not TextInputViewModel viewModel)
                {
                    return ValidationResult.Success;
                }

                var error = viewModel.GetValidationError(value as string);
                if (string.IsNullOrWhiteSpace(error))
                {
                    return ValidationResult.Success;
                }

                // The error is bound to the validated member, so GetErrors(nameof(Text)) returns
                // it. For example, a validator that returns "Required" for an empty string
                // disables OK while Text is empty.
                return new ValidationResult(error, [validationContext.MemberName]);
            }
        }
    }
}
