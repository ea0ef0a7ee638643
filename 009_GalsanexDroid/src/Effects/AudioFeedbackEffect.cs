/*
 * Copies the tap-audio-feedback attached property from the Forms element onto the native view's
 * SoundEffectsEnabled flag. It does this once on attach and again each time that property changes
 * on the element.
 */
using System.ComponentModel;
using AndroidX.Core.View;
using Galsanex.Views.Effects;
using PlatformEffect = Xamarin.Forms.Platform.Android.PlatformEffect;

namespace Galsanex.Droid.Effects
{
    public class AudioFeedbackEffect : PlatformEffect
    {
        protected override void OnAttached()
        {
            // Without a native control there is nothing to set; later property changes also skip
            // the update while Control is null.
            if (Control == null)
            {
                return;
            }

            Control.SoundEffectsEnabled = Views.Effects.AudioFeedbackEffect.GetPlayAudioFeedbackWhenTapped(Element);
        }

        protected override void OnElementPropertyChanged(PropertyChangedEventArgs args)
        {
            base.OnElementPropertyChanged(args);

            if (args.PropertyName == Views.Effects.AudioFeedbackEffect.PlayAudioFeedbackWhenTappedProperty.PropertyName)
            {
                if (Control != null)
                {
                    Control.SoundEffectsEnabled = Views.Effects.AudioFeedbackEffect.GetPlayAudioFeedbackWhenTapped(Element);
                }
            }
        }

        protected override void OnDetached()
        {
        }
    }
}
