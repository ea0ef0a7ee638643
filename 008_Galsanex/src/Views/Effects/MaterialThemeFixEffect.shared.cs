/*
 * Routing effect switched on and off by its IsEnabled attached property. When a VisualElement's
 * value becomes true, the callback calls GetOrAddEffect for this effect, and false calls
 * RemoveEffect; non-visual targets only store the value. The property defaults to false, and
 * GetIsEnabled throws ArgumentNullException for a null target through the null-conditional throw
 * expression.
 */
using System;
using Xamarin.Forms;

namespace Galsanex.Views.Effects
{
	public class MaterialThemeFixEffect : RoutingEffect
	{
		private const string EffectId = "Galsanex.MaterialThemeFixEffect";

		public static BindableProperty IsEnabledProperty =
			BindableProperty.CreateAttached ("IsEnabled", typeof (bool), typeof (MaterialThemeFixEffect), false, propertyChanged: WhenIsEnabledChanges);

		public MaterialThemeFixEffect () : base (EffectId)
		{
		}

		public static bool GetIsEnabled (BindableObject bindableObject)
		{
			var result = bindableObject?.GetValue (IsEnabledProperty) ?? throw new ArgumentNullException (nameof (bindableObject));
			return (bool)result;
		}

		public static void SetIsEnabled (BindableObject bindableObject, bool value)
		{
			if (bindableObject == null)
				throw new ArgumentNullException (nameof (bindableObject));

			bindableObject.SetValue (IsEnabledProperty, value);
		}

		private static void WhenIsEnabledChanges (BindableObject bindable, object oldvalue, object newvalue)
		{
			var ve = bindable as VisualElement;
			if (ve is null)
				return;

			if ((bool)newvalue) {
				ve.GetOrAddEffect<MaterialThemeFixEffect> ();
			} else {
				ve.RemoveEffect<MaterialThemeFixEffect> ();
			}
		}
	}
}
