/*
 * Keeps the attached label's Text showing the label's first validation error, or its contextual
 * help text when it has no errors. The text is refreshed whenever the errors or help-text attached
 * properties on the label change, and cleared on detach.
 */
using System.Linq;
using Xamarin.Forms;

namespace Galsanex.Views.Behaviors
{
    /// <summary>
    ///     Will take the attached, Validation errors, or the HelpText attached property and display it within the
    ///     attached label.
    /// </summary>
    public sealed class ErrorHelpDisplayBehavior : BindableBehavior<Label>
    {
        /// <inheritdoc />
        protected override void OnAttachedTo(Label bindable)
        {
            base.OnAttachedTo(bindable);
            bindable.PropertyChanged += WhenPropertyChanges;
            // Fill the text at once so values set before attaching show without waiting for a
            // property change.
            UpdateLabel();
        }

        /// <inheritdoc />
        protected override void OnDetachingFrom(Label bindable)
        {
            bindable.PropertyChanged -= WhenPropertyChanges;
            // Clears the label so a stale error or help message does not stay after the behavior
            // is removed.
            AssociatedObject.Text = string.Empty;
            base.OnDetachingFrom(bindable);
        }
        private void UpdateLabel()
        {
            if (AssociatedObject == null)
            {
                return;
            }

            // Errors take priority over help text; FirstOrDefault yields null if the error list is
            // empty.
            AssociatedObject.Text = Validation.GetHasErrors(AssociatedObject)
                ? Validation.GetErrors(AssociatedObject).FirstOrDefault()
                : ContextualHelp.GetHelpText(AssociatedObject);
        }

        private void WhenPropertyChanges(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only these attached properties affect the text, so other label changes cause no
            // update.
            if (e.PropertyName == Validation.ErrorsProperty.PropertyName ||
                e.PropertyName == ContextualHelp.HelpTextProperty.PropertyName ||
                e.PropertyName == Validation.HasErrorsProperty.PropertyName)
            {
                UpdateLabel();
            }
        }
    }
}
