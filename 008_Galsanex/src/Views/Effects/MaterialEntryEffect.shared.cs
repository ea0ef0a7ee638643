/*
 * Declares a routing effect and the attached properties that configure it on entry-style controls.
 * Only IsEnabled has a change callback: setting it true on a VisualElement calls GetOrAddEffect
 * for this effect, and false calls RemoveEffect. ClearButtonVisibility, IsDropdownEntry,
 * IsPasswordEntry, StartIcon and SuffixText are plain values stored on the element with no
 * callback, so changing them neither attaches nor detaches the effect. Each property is read and
 * written through its paired static Get and Set accessors.
 */
using System;
using Galsanex.Views;
using Galsanex.Views.Effects;
using Xamarin.Forms;

namespace Galsanex.Views.Effects
{
	public class MaterialEntryEffect : RoutingEffect
	{
		private const string EffectId = "Galsanex.MaterialEntryEffect";

		/// <summary>
		/// Defaults to false, so the callback adds nothing until a true value is set.
		/// </summary>
		public static BindableProperty IsEnabledProperty =
			BindableProperty.CreateAttached ("IsEnabled", typeof (bool), typeof (MaterialEntryEffect), false, propertyChanged: WhenIsEnabledChanges);

		/// <summary>
		/// Elements where this was never set report WhileEditing.
		/// </summary>
		public static readonly BindableProperty ClearButtonVisibilityProperty = BindableProperty.CreateAttached ("ClearButtonVisibility",
			typeof (ClearButtonVisibility), typeof (MaterialEntryEffect), ClearButtonVisibility.WhileEditing);

		public static BindableProperty IsDropdownEntryProperty = BindableProperty.CreateAttached ("IsDropdownEntry", typeof (bool),
			typeof (MaterialEntryEffect), false);

		public static BindableProperty IsPasswordEntryProperty = BindableProperty.CreateAttached ("IsPasswordEntry", typeof (bool),
			typeof (MaterialEntryEffect), false);
		
		/// <summary>
		/// Defaults to MaterialEntryIcon.None; SuffixText below defaults to null.
		/// </summary>
		public static readonly BindableProperty StartIconProperty = BindableProperty.CreateAttached ("StartIcon",
			typeof(MaterialEntryIcon), typeof (MaterialEntryEffect), MaterialEntryIcon.None);
		
		public static readonly BindableProperty SuffixTextProperty = BindableProperty.CreateAttached ("SuffixText",
			typeof (string), typeof (MaterialEntryEffect), default (string));

		public MaterialEntryEffect () : base (EffectId)
		{
		}

		public static ClearButtonVisibility GetClearButtonVisibility (BindableObject bindableObject)
		{
			if (bindableObject == null)
				throw new ArgumentNullException (nameof (bindableObject));

			return (ClearButtonVisibility)bindableObject.GetValue (ClearButtonVisibilityProperty);
		}

		public static bool GetIsDropdownEntry (BindableObject bindableObject)
		{
			if (bindableObject == null)
				throw new ArgumentNullException (nameof (bindableObject));

			return (bool)bindableObject.GetValue (IsDropdownEntryProperty);
		}

		public static bool GetIsEnabled (BindableObject bindableObject)
		{
			// A null target makes the conditional access yield null, which triggers the throw. A
			// non-null target yields a boxed bool, which is false when the value is unset.
			var result = bindableObject?.GetValue (IsEnabledProperty) ?? throw new ArgumentNullException (nameof (bindableObject));
			return (bool)result;
		}

		public static bool GetIsPasswordEntry (BindableObject bindableObject)
		{
			if (bindableObject == null)
				throw new ArgumentNullException (nameof (bindableObject));

			return (bool)bindableObject.GetValue (IsPasswordEntryProperty);
		}

		public static MaterialEntryIcon GetStartIcon (BindableObject bindableObject)
		{
			if (bindableObject == null)
				throw new ArgumentNullException (nameof (bindableObject));

			return (MaterialEntryIcon)bindableObject.GetValue (StartIconProperty);
		}

		/// <summary>
		/// Unlike most accessors here there is no explicit null check, so a null argument fails at
		/// the GetValue call instead of with ArgumentNullException.
		/// </summary>
		public static string GetSuffixText (BindableObject bindableObject)
		{
			return (string)bindableObject.GetValue (SuffixTextProperty);
		}

		public static void SetClearButtonVisibility (BindableObject bindableObject, ClearButtonVisibility value)
		{
			if (bindableObject == null)
				throw new ArgumentNullException (nameof (bindableObject));

			bindableObject.SetValue (ClearButtonVisibilityProperty, value);
		}

		public static void SetIsDropdownEntry (BindableObject bindableObject, bool value)
		{
			if (bindableObject == null)
				throw new ArgumentNullException (nameof (bindableObject));

			bindableObject.SetValue (IsDropdownEntryProperty, value);
		}

		public static void SetIsEnabled (BindableObject bindableObject, bool value)
		{
			if (bindableObject == null)
				throw new ArgumentNullException (nameof (bindableObject));

			bindableObject.SetValue (IsEnabledProperty, value);
		}

		public static void SetIsPasswordEntry (BindableObject bindableObject, bool value)
		{
			if (bindableObject == null)
				throw new ArgumentNullException (nameof (bindableObject));

			bindableObject.SetValue (IsPasswordEntryProperty, value);
		}

		public static void SetStartIcon (BindableObject bindableObject, MaterialEntryIcon value)
		{
			if (bindableObject == null)
				throw new ArgumentNullException (nameof (bindableObject));

			bindableObject.SetValue (StartIconProperty, value);
		}

		/// <summary>
		/// Same as GetSuffixText: no null guard before SetValue.
		/// </summary>
		public static void SetSuffixText (BindableObject bindableObject, string value)
		{
			bindableObject.SetValue (SuffixTextProperty, value);
		}

		private static void WhenIsEnabledChanges (BindableObject bindable, object oldvalue, object newvalue)
		{
			// Targets that are not VisualElements are ignored, so attaching IsEnabled to them only
			// stores the value.
			var ve = bindable as VisualElement;
			if (ve is null)
				return;

			// The property is typed bool, so newvalue arrives as a bool and the cast holds.
			if ((bool)newvalue) {
				ve.GetOrAddEffect<MaterialEntryEffect> ();
			} else {
				ve.RemoveEffect<MaterialEntryEffect> ();
			}
		}
	}
}
