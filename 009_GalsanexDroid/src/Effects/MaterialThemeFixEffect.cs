/*
 * Applies the Forms element's text color to the Material input layout's theme for Entry and Picker
 * elements, on attach and whenever TextColor changes. Other element types get no theme call. On
 * API level Q and later, the inner field's text cursor drawable is also set from a fixed id.
 */
using Android.OS;
using Android.Widget;
using Google.Android.Material.TextField;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms.Material.Android;
using PlatformEffect = Xamarin.Forms.Platform.Android.PlatformEffect;

namespace Galsanex.Droid.Effects
{
    public class MaterialThemeFixEffect : PlatformEffect
    {
        protected override void OnAttached()
        {
            try
            {
                FixMaterial();
            }
            catch
            {
                // Just in case
            }
        }

        protected override void OnDetached()
        {
        }

        protected override void OnElementPropertyChanged(System.ComponentModel.PropertyChangedEventArgs args)
        {
            base.OnElementPropertyChanged(args);

            if (args.PropertyName == InputView.TextColorProperty.PropertyName)
            {
                FixMaterial();
            }
        }

        private void FixMaterial()
        {
            if (Control is not MaterialFormsTextInputLayoutBase inputLayout)
            {
                return;
            }

            if (Element is Entry entry)
            {
                // The same text color is passed for both ApplyTheme arguments.
                inputLayout.ApplyTheme(entry.TextColor, entry.TextColor);
            }
            else if (Element is Picker picker)
            {
                inputLayout.ApplyTheme(picker.TextColor, picker.TextColor);
            }

            // SetTextCursorDrawable is available only from API level Q, so older devices keep
            // their default cursor.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Q)
            {
                ((TextView) inputLayout.EditText)?.SetTextCursorDrawable(2131165305);
            }
        }
    }
}
