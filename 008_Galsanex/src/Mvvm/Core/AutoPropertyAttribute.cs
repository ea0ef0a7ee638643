using System;
using System.Diagnostics;

namespace Mvvm.Core
{
    /// <summary>Applies to fields, generates a property with both a getter and setter.</summary>
    /// <remarks>Conditionally compiled to reduce runtime overhead.</remarks>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false, Inherited = false)]
    [Conditional("AutoPropertyGenerator_DEBUG")]
    internal sealed class AutoPropertyAttribute : Attribute
    {
        /// <summary>
        ///     Sets the name of the generated property
        /// </summary>
        public string PropertyName { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether validation is on or off
        /// </summary>
        public bool Validate { get; set; }

        /// <summary>
        ///     Sets the accessibility of the getter
        /// </summary>
        public AutoPropertyAccessibility Accessibility { get; set; }

        /// <summary>
        ///     Sets the accessibility of the setter
        /// </summary>
        public AutoPropertyAccessibility Setter { get; set; }

        /// <summary>
        ///     Sets the property change notification
        /// </summary>
        public bool Observable { get; set; }

        /// <summary>
        ///     Initializes a new instance of the <see cref="AutoPropertyAttribute" /> class.
        /// </summary>
        public AutoPropertyAttribute()
        {
            // Validation is on by default, so fields opt out explicitly.
            Validate = true;
            // Both accessors default to public; a field can set either one lower on its own.
            Accessibility = AutoPropertyAccessibility.Public;
            Setter = AutoPropertyAccessibility.Public;
        }
    }
}
