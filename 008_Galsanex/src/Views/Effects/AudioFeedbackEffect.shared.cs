/*
 * Declares a routing effect, resolved by its EffectId string, together with the attached
 * PlayAudioFeedbackWhenTapped flag. The flag defaults to true, so reading it from an element where
 * it was never set yields true.
 */
using System;
using Xamarin.Forms;

namespace Galsanex.Views.Effects
{
	public class AudioFeedbackEffect : RoutingEffect
	{
		private const string EffectId = "Galsanex.AudioFeedbackEffect";

		public static BindableProperty PlayAudioFeedbackWhenTappedProperty =
			BindableProperty.CreateAttached ("PlayAudioFeedbackWhenTapped", typeof (bool), typeof (AudioFeedbackEffect), true);

		public AudioFeedbackEffect () : base (EffectId)
		{

		}

		public static bool GetPlayAudioFeedbackWhenTapped (BindableObject bindable)
		{
			if (bindable == null)
				throw new ArgumentNullException (nameof (bindable));

			return (bool)bindable.GetValue (PlayAudioFeedbackWhenTappedProperty);
		}

		public static void SetPlayAudioFeedbackWhenTapped (BindableObject bindable, bool value)
		{
			// A null target is silently ignored here, whereas the getter throws.
			bindable?.SetValue (PlayAudioFeedbackWhenTappedProperty, value);
		}
	}
}
