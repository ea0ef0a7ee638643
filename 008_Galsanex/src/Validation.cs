/*
 * Declares three attached properties: Errors and HasErrors, which outside code can only read, and
 * Source, which it can write. Setting Source to a property path adds a ValidationBehavior to the
 * visual element, or reuses the one it has, and binds that behavior to the element's
 * BindingContext or to an object further along the path. Clearing Source removes both the binding
 * and the behavior. Errors and HasErrors can only be written through the internal setters, and
 * their OneWayToSource mode pushes each value out to whatever is bound to them.
 */
using System;
using System.Collections.Generic;
using Galsanex.Views.Behaviors;
using Xamarin.Forms;

namespace Galsanex
{
    public static class Validation
    {
        /// <summary>
        /// Only code that holds this key can write Errors, so the public API offers a getter and
        /// the setter stays internal.
        /// </summary>
        private static readonly BindablePropertyKey ErrorsPropertyKey = BindableProperty.CreateAttachedReadOnly(
            "Errors",
            typeof(IEnumerable<String>),
            typeof(Validation),
            null,
            BindingMode.OneWayToSource);

        public static readonly BindableProperty ErrorsProperty = ErrorsPropertyKey.BindableProperty;

        private static readonly BindablePropertyKey HasErrorsPropertyKey = BindableProperty.CreateAttachedReadOnly(
            "HasErrors",
            typeof(Boolean),
            typeof(Validation),
            null,
            BindingMode.OneWayToSource);

        public static readonly BindableProperty HasErrorsProperty = HasErrorsPropertyKey.BindableProperty;

        public static readonly BindableProperty SourceProperty = BindableProperty.CreateAttached(
            "Source",
            typeof(String),
            typeof(Validation),
            null,
            propertyChanged: WhenSourceChanges);

        /// <summary>
        /// Returns null when either the object or the value is missing.
        /// </summary>
        public static IEnumerable<String> GetErrors(BindableObject bindableObject)
        {
            return (IEnumerable<String>)bindableObject?.GetValue(ErrorsProperty);
        }

        /// <summary>
        /// The nullable cast lets a null object give false instead of throwing.
        /// </summary>
        public static Boolean GetHasErrors(BindableObject bindableObject)
        {
            return ((Boolean?)bindableObject?.GetValue(HasErrorsProperty)).GetValueOrDefault();
        }

        public static String GetSource(BindableObject bindableObject)
        {
            return (String)bindableObject?.GetValue(SourceProperty);
        }

        public static void SetSource(BindableObject bindableObject, String value)
        {
            if (bindableObject == null)
            {
                throw new ArgumentNullException(nameof(bindableObject));
            }

            bindableObject.SetValue(SourceProperty, value);
        }

        internal static void SetErrors(BindableObject bindableObject, IEnumerable<String> value)
        {
            if (bindableObject == null)
            {
                throw new ArgumentNullException(nameof(bindableObject));
            }

            bindableObject.SetValue(ErrorsPropertyKey, value);
        }

        internal static void SetHasErrors(BindableObject bindableObject, Boolean value)
        {
            if (bindableObject == null)
            {
                throw new ArgumentNullException(nameof(bindableObject));
            }

            bindableObject.SetValue(HasErrorsPropertyKey, value);
        }

        /// <summary>
        /// Runs each time Source changes. It adds or rebinds the validation behavior for a
        /// non-empty path, and tears it down for null, empty or non-string values.
        /// </summary>
        private static void WhenSourceChanges(BindableObject bindable, object oldvalue, object newvalue)
        {
            // Behaviors exist only on visual elements, so any other bindable is ignored.
            var element = bindable as VisualElement;
            if (element == null)
            {
                return;
            }

            var propertyName = newvalue as String;
            if (String.IsNullOrEmpty(propertyName) == false)
            {
                // Reuses an existing ValidationBehavior, so setting Source again rebinds the same
                // behavior instead of stacking another one.
                var behavior = element.GetOrAddBehavior<ValidationBehavior>();
                behavior.PropertyName = propertyName;

                // The path is split at its last dot. For example "Address.Street" binds to
                // "BindingContext.Address" and validates "Street", while "Name" binds to the whole
                // BindingContext and validates "Name".
                var index = propertyName.LastIndexOf('.');
                if (index == -1)
                {
                    // The element itself is the binding source, so the behavior follows later
                    // changes to the element's BindingContext.
                    behavior.SetBinding(ValidationBehavior.ValidationSourceProperty, new Binding("BindingContext", source: bindable));
                    behavior.PropertyName = propertyName;
                }
                else
                {
                    behavior.SetBinding(ValidationBehavior.ValidationSourceProperty, new Binding("BindingContext." + propertyName.Substring(0, index), source: bindable));
                    behavior.PropertyName = propertyName.Substring(index + 1);
                }
            }
            else
            {
                // The binding is removed before the behavior is detached, so the detached behavior
                // keeps no link to the element's context.
                var oldBehavior = element.GetBehavior<ValidationBehavior>();
                oldBehavior?.RemoveBinding(ValidationBehavior.ValidationSourceProperty);
                element.RemoveBehavior<ValidationBehavior>();
            }
        }
    }
}
