/*
 * Copies the errors an INotifyDataErrorInfo reports for one named property onto the Validation
 * attached properties of the associated element. The error source is ValidationSource when that
 * implements the interface, otherwise the binding context. The source is resolved again on attach,
 * on a binding context change and when ValidationSource changes, and the ErrorsChanged
 * subscription moves each time. Detaching unsubscribes and clears the element's errors.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using System.Linq;
using Xamarin.Forms;
namespace Galsanex.Views.Behaviors
{
    [SuppressMessage("ReSharper", "InvertIf")]
    public class ValidationBehavior : BindableBehavior<VisualElement>
    {
        public static readonly BindableProperty PropertyNameProperty =
            BindableProperty.Create(nameof(PropertyName),
                typeof(string),
                typeof(ValidationBehavior),
                null,
                BindingMode.OneWay,
                propertyChanged: (b, _, _) =>
                {
                    (b as ValidationBehavior)?.UpdateValidationErrors();
                });

        public static readonly BindableProperty ValidationSourceProperty =
            BindableProperty.Create(nameof(ValidationSource),
                typeof(object),
                typeof(ValidationBehavior),
                null,
                BindingMode.OneWay,
                propertyChanged: WhenValidationSourceChanges);

        /// <summary>
        /// The currently subscribed error source; null when neither candidate implements
        /// INotifyDataErrorInfo.
        /// </summary>
        private INotifyDataErrorInfo _notifyDataErrorInfo;

        public string PropertyName
        {
            get => (string) GetValue(PropertyNameProperty);
            set => SetValue(PropertyNameProperty, value);
        }

        public object ValidationSource
        {
            get => GetValue(ValidationSourceProperty);
            set => SetValue(ValidationSourceProperty, value);
        }

        private static void WhenValidationSourceChanges(BindableObject bindable,
            object oldvalue,
            object newvalue)
        {
            if (bindable as ValidationBehavior is not {} behavior)
            {
                return;
            }

            behavior.UpdateValidationSource();
        }

        protected override void OnAttachedTo(VisualElement bindable)
        {
            base.OnAttachedTo(bindable);
            UpdateValidationSource();
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            UpdateValidationSource();
        }

        protected override void OnDetachingFrom(VisualElement bindable)
        {
            // Clearing both flags on detach leaves no stale error state on the element after the
            // behavior is removed.
            if (_notifyDataErrorInfo != null)
            {
                _notifyDataErrorInfo.ErrorsChanged -= WhenErrorsChanged;
            }

            Validation.SetHasErrors(AssociatedObject, false);
            Validation.SetErrors(AssociatedObject, Array.Empty<string>());

            base.OnDetachingFrom(bindable);
        }

        private void UpdateValidationErrors()
        {
            if (AssociatedObject == null)
            {
                return;
            }

            // No source, a blank property name, or a source with no errors at all clears the
            // element's state without calling GetErrors.
            if (_notifyDataErrorInfo == null || string.IsNullOrWhiteSpace(PropertyName) || !_notifyDataErrorInfo.HasErrors)
            {
                Validation.SetHasErrors(AssociatedObject, false);
                Validation.SetErrors(AssociatedObject, Array.Empty<string>());

                return;
            }

            // Only string errors are kept. If GetErrors returns "Required" and an error object,
            // Errors gets just "Required" and HasErrors is true. If no strings remain, HasErrors
            // becomes false.
            var errors = _notifyDataErrorInfo.GetErrors(PropertyName)
                .OfType<string>()
                .ToList();

            var hasErrors = errors.Count > 0;
            Validation.SetHasErrors(AssociatedObject, hasErrors);
            Validation.SetErrors(AssociatedObject, errors);
        }

        private void UpdateValidationSource()
        {
            // The old source is unsubscribed first so that a replaced source no longer drives this
            // element.
            if (_notifyDataErrorInfo != null)
            {
                _notifyDataErrorInfo.ErrorsChanged -= WhenErrorsChanged;
            }

            // A ValidationSource that does not implement the interface is ignored, and the binding
            // context is used instead.
            _notifyDataErrorInfo = ValidationSource as INotifyDataErrorInfo ?? BindingContext as INotifyDataErrorInfo;

            if (_notifyDataErrorInfo != null)
            {
                _notifyDataErrorInfo.ErrorsChanged += WhenErrorsChanged;
            }

            UpdateValidationErrors();
        }

        private void WhenErrorsChanged(object sender, DataErrorsChangedEventArgs e)
        {
            // Events for other properties are ignored. Names are compared exactly, so casing must
            // match.
            if (e.PropertyName == PropertyName)
            {
                UpdateValidationErrors();
            }
        }
    }
}
