/*
 * Attached boolean property that rocks a VisualElement back and forth around its center while
 * true. Setting it true starts a repeating animation; setting it false cancels every animation on
 * the element and resets Rotation and TranslationX to 0.
 */
using Xamarin.Forms;

namespace Galsanex.Views.Behaviors
{
	public static class JiggleBehavior
	{
		public static bool GetIsEnabled(BindableObject view)
		{
			return (bool)view.GetValue(IsJigglingProperty);
		}

		public static void SetIsEnabled(BindableObject view, bool value)
		{
			view.SetValue(IsJigglingProperty, value);
		}

		private static void WhenIsJigglingChanges(BindableObject bindable, object oldvalue, object newvalue)
		{
			var isJiggling = (bool)newvalue;

			if (bindable is VisualElement element)
			{
				if (isJiggling)
				{
					element.AnchorX = 0.5;
					element.AnchorY = 0.5;
					var animation = new Animation();
					var clockwiseIncline = new Animation(v => element.Rotation = v, -5, 5);
					var counterclockwiseIncline = new Animation(v => element.Rotation = v, 5, -5);
					animation.Add(0, .5, clockwiseIncline);
					animation.Add(.5, 1, counterclockwiseIncline);
					// One 300 ms cycle rotates from -5 to 5 degrees in the first 150 ms and back
					// to -5 in the next 150 ms. Repeat re-reads the property, so the loop ends
					// after a cycle that sees false, and finished then zeroes the rotation.
					animation.Commit(element, nameof(JiggleBehavior), length: 300u, repeat: () => GetIsEnabled(element), finished: (d, b) =>
					{
						if (b || !GetIsEnabled(element))
						{
							element.Rotation = 0;
							element.TranslationX = 0;
						}
					});
				}
				else
				{
					element.CancelAnimations();
					element.Rotation = 0;
					element.TranslationX = 0;
				}
			}
		}

		public static readonly BindableProperty IsJigglingProperty =
			BindableProperty.CreateAttached
			("IsJiggling",
				typeof(bool),
				typeof(JiggleBehavior),
				false,
				propertyChanged: WhenIsJigglingChanges);
	}
}
