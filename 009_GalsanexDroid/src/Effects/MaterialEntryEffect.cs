/*
 * Styles the Material text input layout behind an Entry. It turns off the hint, error and helper
 * areas, and drives the end icon, start icon and suffix text from attached properties and
 * validation state. OnAttached resolves default and error tint lists from the theme before setting
 * any icon, and the end-icon helpers read those fields. Drawables are created from the control's
 * context the first time an icon needs them. Each property change re-runs only the affected
 * update, and most native calls sit in try blocks whose exceptions are swallowed.
 */
using System;
using System.ComponentModel;
using Android.Content.Res;
using Android.Graphics.Drawables;
using Android.Util;
using Android.Widget;
using AndroidX.Core.Content;
using AndroidX.Core.Graphics.Drawable;
using Google.Android.Material.TextField;
using Galsanex.Views.Effects;
using Xamarin.Forms;
using Xamarin.Forms.Material.Android;
using Xamarin.Forms.Platform.Android;
using PlatformEffect = Xamarin.Forms.Platform.Android.PlatformEffect;

namespace Galsanex.Droid.Effects
{
    public class MaterialEntryEffect : PlatformEffect
    {
        /// <summary>
        /// Each is created on first Value access using Control.Context, so it can only be read once
        /// the effect has a control; later reads return the same instance.
        /// </summary>
        private readonly Lazy<Drawable> _dropDownDrawable;
        private readonly Lazy<Drawable> _errorDrawable;
        private readonly Lazy<Drawable> _searchIconDrawable;

        /// <summary>
        /// Filled by UpdateTintLists only when Control is a Material input layout; otherwise both
        /// stay null.
        /// </summary>
        private ColorStateList _defaultTintList;
        private ColorStateList _errorTintList;

        public MaterialEntryEffect()
        {
            _searchIconDrawable = new Lazy<Drawable>(() => ContextCompat.GetDrawable(Control.Context, 2131165329));
            _dropDownDrawable = new Lazy<Drawable>(() => ContextCompat.GetDrawable(Control.Context, 2131165354));
            _errorDrawable = new Lazy<Drawable>(() => ContextCompat.GetDrawable(Control.Context, 2131165357));
        }

        protected override void OnAttached()
        {
            try
            {
                // Only the Material layout gets the theme tints and has its hint, error and helper
                // areas turned off; the icon and suffix updates below still run and check the
                // control type themselves.
                if (Control is MaterialFormsTextInputLayout inputLayout)
                {
                    UpdateTintLists(Control.Context);

                    inputLayout.EditText.ClearFocus();
                    inputLayout.ErrorEnabled = false;
                    inputLayout.HelperTextEnabled = false;
                    inputLayout.HintEnabled = false;
                    inputLayout.HintAnimationEnabled = false;
                }

                UpdateEndIcon();
                UpdateStartIcon();
                UpdateSuffix();
            }
            catch
            {
                // Just in case
            }
        }

        protected override void OnDetached()
        {
            try
            {
                // On detach, a Material layout loses its error text, helper text and end icon, and
                // a bare EditText has its error cleared.
                switch (Control)
                {
                    case MaterialFormsTextInputLayout inputLayout:
                        inputLayout.Error = null;
                        inputLayout.HelperText = null;
                        inputLayout.EndIconMode = TextInputLayout.EndIconNone;

                        break;

                    case EditText editText:
                        editText.SetError((string) null, null);

                        break;
                }
            }
            catch
            {
                // Just in case
            }
        }

        protected override void OnElementPropertyChanged(PropertyChangedEventArgs args)
        {
            base.OnElementPropertyChanged(args);

            if (args.PropertyName == Validation.HasErrorsProperty.PropertyName)
            {
                UpdateEndIcon();
            }

            // The hint is switched off again after placeholder or text changes. A text change also
            // refreshes the end icon below, because the clear button depends on non-empty text.
            if (args.PropertyName == Entry.PlaceholderProperty.PropertyName || args.PropertyName == Entry.TextProperty.PropertyName)
            {
                DisableHint();
            }

            // Focus is included because the clear button shows only while the field is focused.
            if (args.PropertyName == Views.Effects.MaterialEntryEffect.ClearButtonVisibilityProperty.PropertyName
                     || args.PropertyName == Views.Effects.MaterialEntryEffect.IsPasswordEntryProperty.PropertyName
                     || args.PropertyName == Views.Effects.MaterialEntryEffect.IsDropdownEntryProperty.PropertyName
                     || args.PropertyName == VisualElement.IsFocusedProperty.PropertyName
                     || args.PropertyName == Entry.TextProperty.PropertyName)
            {
                UpdateEndIcon();
            }

            if (args.PropertyName == Views.Effects.MaterialEntryEffect.StartIconProperty.PropertyName)
            {
                UpdateStartIcon();
            }

            if (args.PropertyName == Views.Effects.MaterialEntryEffect.SuffixTextProperty.PropertyName)
            {
                UpdateSuffix();
            }
        }

        /// <summary>
        /// The end icon is picked by priority: dropdown, password toggle, error, clear button, then
        /// none. Example: a password entry with validation errors keeps its toggle but gets the
        /// error tint, while a dropdown entry never shows the error icon.
        /// </summary>
        private void UpdateEndIcon()
        {
            if (Element is not Entry entry)
            {
                return;
            }

            var hasError = Validation.GetHasErrors(Element);

            if (Views.Effects.MaterialEntryEffect.GetIsDropdownEntry(Element))
            {
                SetEndIcon(_dropDownDrawable.Value);
            }
            else if (Views.Effects.MaterialEntryEffect.GetIsPasswordEntry(Element))
            {
                InvalidateEndIcon(TextInputLayout.EndIconPasswordToggle, hasError);
            }
            else if (hasError)
            {
                SetEndIcon(_errorDrawable.Value, _errorTintList);
            }
            else if (Views.Effects.MaterialEntryEffect.GetClearButtonVisibility(Element) == ClearButtonVisibility.WhileEditing &&
                (entry.IsFocused || Control.IsFocused || Control.HasFocus) &&
                !string.IsNullOrEmpty(entry.Text))
            {
                // Reached only with WhileEditing, focus on the Forms entry or native control, and
                // non-empty text; a focused but empty entry falls through to no icon.
                InvalidateEndIcon(TextInputLayout.EndIconClearText);
            }
            else
            {
                InvalidateEndIcon(TextInputLayout.EndIconNone);
            }
        }

        private void UpdateStartIcon()
        {
            if (Element is null)
            {
                return;
            }

            var startIcon = Views.Effects.MaterialEntryEffect.GetStartIcon(Element);

            // Only Search maps to a drawable; any other value gives null, which also hides the
            // start icon.
            Drawable drawable = startIcon switch
            {
                MaterialEntryIcon.Search => _searchIconDrawable.Value,
                _ => null
            };

            try
            {
                if (Control is MaterialFormsTextInputLayout inputLayout)
                {
                    inputLayout.StartIconDrawable = drawable;
                    inputLayout.StartIconVisible = drawable is not null;
                }
            }
            catch
            {
                //Oops.
            }
        }

        private void UpdateSuffix()
        {
            if (!(Element is Entry))
            {
                return;
            }

            try
            {
                if (Control is MaterialFormsTextInputLayout inputLayout)
                {
                    inputLayout.SuffixText = Views.Effects.MaterialEntryEffect.GetSuffixText(Element);
                }
            }
            catch
            {
                //Oops.
            }
        }

        private void DisableHint()
        {
            if (!(Element is Entry))
            {
                return;
            }

            try
            {
                if (Control is MaterialFormsTextInputLayout inputLayout)
                {
                    inputLayout.HintEnabled = false;
                }
            }
            catch
            {
                // Oops.
            }
        }

        /// <summary>
        /// Resolves a theme attribute to a style reference, then reads one color state list from
        /// that style for the default tint and another for the error tint. Each TypedArray is
        /// recycled right after its single read.
        /// </summary>
        private void UpdateTintLists(Android.Content.Context context)
        {
            var typedValue = new TypedValue();
            Resources.Theme theme = context.Theme;

            theme.ResolveAttribute(2130904152, typedValue, true);

            int[] attrs =
            {
                2130903447
            };

            TypedArray ta = context.ObtainStyledAttributes(typedValue.Data, attrs);

            _defaultTintList = ta.GetColorStateList(0);

            ta.Recycle();

            attrs = new[]
            {
                2130903458
            };

            ta = context.ObtainStyledAttributes(typedValue.Data, attrs);

            _errorTintList = ta.GetColorStateList(0);

            ta.Recycle();
        }

        private void InvalidateEndIcon(int iconMode, bool hasError = false)
        {
            try
            {
                if (Control is MaterialFormsTextInputLayout inputLayout)
                {
                    inputLayout.HintEnabled = false;
                    inputLayout.HintAnimationEnabled = false;

                    // When the requested mode is already active, EndIconMode is not set again and
                    // only the tint follows the error state, e.g. a password field gaining errors.
                    // The None mode always falls through and hides the icon.
                    if (inputLayout.EndIconMode == iconMode && iconMode != TextInputLayout.EndIconNone)
                    {
                        inputLayout.SetEndIconTintList(hasError ? _errorTintList : _defaultTintList);
                        return;
                    }

                    inputLayout.EndIconMode = iconMode;
                    inputLayout.EndIconVisible = iconMode != TextInputLayout.EndIconNone;

                    inputLayout.SetEndIconTintList(hasError ? _errorTintList : _defaultTintList);

                    inputLayout.RequestLayout();
                }
            }
            catch
            {
                // Just in case
            }
        }

        private void SetEndIcon(Drawable drawable, ColorStateList tintList = null)
        {
            try
            {
                if (Control is MaterialFormsTextInputLayout inputLayout)
                {
                    // Returns early when the layout already reports the same drawable, so repeated
                    // updates reset neither the mode nor the layout; the tint is not reapplied in
                    // that case.
                    if (inputLayout.EndIconDrawable == drawable)
                    {
                        return;
                    }

                    // Custom mode lets a caller-supplied drawable serve as the end icon.
                    inputLayout.EndIconMode = TextInputLayout.EndIconCustom;
                    inputLayout.EndIconDrawable = drawable;
                    inputLayout.EndIconVisible = drawable is not null;

                    // Without an explicit tint the default tint list is used; only the error icon
                    // passes the error tint.
                    inputLayout.SetEndIconTintList(tintList ?? _defaultTintList);

                    inputLayout.RequestLayout();
                }
            }
            catch
            {
                // Just in case.
            }
        }
    }
}
