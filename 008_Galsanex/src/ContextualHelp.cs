using System;
using Xamarin.Forms;

namespace Galsanex
{
    /// <summary>
    /// Provides the attached <see cref="BindableProperty" /> that can be attached to any
    /// <see cref="Xamarin.Forms.View" /> to indicate help text that should be displayed.
    /// <para>
    /// To set the value of the attached property, use the attached property setter,
    /// or the provided <see cref="SetHelpText(Xamarin.Forms.BindableObject, string)" />
    /// method to set the attached value in code behind.
    /// </para>
    /// </summary>
    public static class ContextualHelp
    {
        /// <summary>Bindable property for attached property, <c>HelpText</c>.</summary>
        public static readonly BindableProperty HelpTextProperty = BindableProperty.CreateAttached("HelpText", typeof(string), typeof(ContextualHelp), null);

        /// <summary>Get the HelpText attached property value for the specified <paramref name="bindableObject" />.</summary>
        public static string GetHelpText(BindableObject bindableObject) => bindableObject?.GetValue(HelpTextProperty) as string;

        /// <summary>Set the HelpText attached property value for the specified <paramref name="bindableObject" />.</summary>
        public static void SetHelpText(BindableObject bindableObject, string value)
        {
            // Reading tolerates a null object and returns null, but writing requires one.
            _ = bindableObject ?? throw new ArgumentNullException(nameof(bindableObject));
            // Passing null clears the help text shown for the view.
            bindableObject.SetValue(HelpTextProperty, value);
        }
    }
}
