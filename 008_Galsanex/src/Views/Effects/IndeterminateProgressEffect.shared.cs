/*
 * Lets XAML mark a ProgressBar as indeterminate through the IsIndeterminate attached property. Its
 * change callback adds a new instance of this routing effect when the value becomes true and
 * removes the first instance found when it becomes false. The effect raises Detached when it is
 * removed from its element, so listeners can react.
 */
using System;
using System.Linq;
using Xamarin.Forms;

namespace Galsanex.Views.Effects
{
	public class IndeterminateProgressEffect : RoutingEffect
	{
		public event EventHandler Detached;

		public IndeterminateProgressEffect () : base ("Galsanex.IndeterminateProgressEffect")
		{
		}

		protected override void OnDetached ()
		{
			base.OnDetached ();
			// Raised only after the base detach logic has run.
			Detached?.Invoke (this, EventArgs.Empty);
		}

		public static BindableProperty IsIndeterminateProperty =
			BindableProperty.CreateAttached ("IsIndeterminate", typeof (bool), typeof (IndeterminateProgressEffect), false, propertyChanged: WhenIsIndeterminateChanges);

		private static void WhenIsIndeterminateChanges (BindableObject bindable, object oldvalue, object newvalue)
		{
			// Elements other than ProgressBar are ignored, so the value is only stored.
			var progress = bindable as ProgressBar;
			if (progress is null)
				return;

			var isIndeterminate = (bool)newvalue;
			if (isIndeterminate) {
				progress.Effects.Add (new IndeterminateProgressEffect ());
				return;
			}

			var existingEffect = progress.Effects.FirstOrDefault (e => e is IndeterminateProgressEffect);
			if (existingEffect != null) {
				progress.Effects.Remove (existingEffect);
			}
		}

		public static bool GetIsIndeterminate (BindableObject bindable)
		{
			return (bool)bindable.GetValue (IsIndeterminateProperty);
		}

		public static void SetIsIndeterminate (BindableObject bindable, bool isIndeterminate)
		{
			bindable.SetValue (IsIndeterminateProperty, isIndeterminate);
		}
	}
}
