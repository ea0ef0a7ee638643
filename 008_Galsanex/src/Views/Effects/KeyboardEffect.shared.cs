/*
 * Attached InputScope property whose change callback manages an InputScopeEffect on the target
 * View.
 */
using System.Linq;
using Galsanex.Storage.Model.MetaData;
using Xamarin.Forms;

namespace Galsanex.Views.Effects
{
	public static class KeyboardEffect
	{
		public static readonly BindableProperty InputScopeProperty =
			BindableProperty.CreateAttached ("InputScope", typeof (InputScope?), typeof (KeyboardEffect), default (InputScope?), BindingMode.OneWay,
				null, OnInputScopePropertyChanged);

		private static void OnInputScopePropertyChanged (BindableObject bindable, object oldvalue, object newvalue)
		{
			// Targets that are not Views are ignored.
			var view = bindable as View;
			if (view == null)
				return;

			// Null or InputScope.Default removes the first InputScopeEffect found and stops. Any
			// other value adds a new InputScopeEffect without first removing one already present.
			if (newvalue == null || (InputScope?) newvalue == InputScope.Default) {
				var effect = view.Effects.FirstOrDefault (e => e is InputScopeEffect);
				if (effect != null) {
					view.Effects.Remove (effect);
				}

				return;
			}

			view.Effects.Add (new InputScopeEffect ());
		}

		public static InputScope? GetInputScope (BindableObject view)
		{
			return (InputScope?) view.GetValue (InputScopeProperty);
		}

		public static void SetInputScope (BindableObject view, InputScope? value)
		{
			view.SetValue (InputScopeProperty, value);
		}
	}
}
