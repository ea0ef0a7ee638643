using System;
using Xamarin.Forms;

namespace Galsanex.Views.Controls
{
    /// <summary>
    /// Attached settings a page gives its action bar: <c>Tint</c> is the bar colour the navigation
    /// bar takes while the page is current.
    /// </summary>
    public static class ActionBar
    {
        public static readonly BindableProperty TintProperty =
            BindableProperty.CreateAttached("Tint", typeof(Color), typeof(ActionBar), Color.Default);

        public static Color GetTint(BindableObject bindable) => (Color)(bindable ?? throw new ArgumentNullException(nameof(bindable))).GetValue(TintProperty);

        public static void SetTint(BindableObject bindable, Color value) => (bindable ?? throw new ArgumentNullException(nameof(bindable))).SetValue(TintProperty, value);
    }
}
