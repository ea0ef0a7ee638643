/*
 * Pushes two Forms-side values onto the native Android ProgressBar: the attached IsIndeterminate
 * flag, and the element's ProgressColor as the indeterminate tint. Both are applied on attach and
 * refreshed when the matching property changes.
 */
using System.ComponentModel;
using Android.Content.Res;
using Android.Graphics;
using Android.Widget;
using Xamarin.Forms.Platform.Android;
using ProgressBar = Android.Widget.ProgressBar;

namespace Galsanex.Droid.Effects
{
    public class IndeterminateProgressEffect : PlatformEffect
    {
        protected override void OnAttached()
        {
            UpdateTint();
            UpdateIsIndeterminate();
        }

        protected override void OnDetached()
        {
        }

        protected override void OnElementPropertyChanged(PropertyChangedEventArgs args)
        {
            base.OnElementPropertyChanged(args);

            if (args.PropertyName == Views.Effects.IndeterminateProgressEffect.IsIndeterminateProperty.PropertyName)
            {
                UpdateIsIndeterminate();
            }

            if (args.PropertyName == Xamarin.Forms.ProgressBar.ProgressColorProperty.PropertyName)
            {
                UpdateTint();
            }
        }

        private void UpdateIsIndeterminate()
        {
            if (Element is null)
            {
                return;
            }

            if (Control is ProgressBar progressBar)
            {
                progressBar.Indeterminate = Views.Effects.IndeterminateProgressEffect.GetIsIndeterminate(Element);
            }
        }

        /// <summary>
        /// The tint is applied only when the element is a Forms ProgressBar, because ProgressColor
        /// is read from it.
        /// </summary>
        private void UpdateTint()
        {
            if (Element is not Xamarin.Forms.ProgressBar element)
            {
                return;
            }

            if (Control is ProgressBar progressBar)
            {
                // ValueOf yields one color for every state; SrcIn mode draws that color through
                // the drawable's own alpha, so the bar keeps its shape.
                progressBar.IndeterminateTintList = ColorStateList.ValueOf(element.ProgressColor.ToAndroid());
                progressBar.IndeterminateTintMode = PorterDuff.Mode.SrcIn;
            }
        }
    }
}
