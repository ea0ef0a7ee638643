/*
 * Animates each list cell as it appears: its view is made transparent and shifted 64 units right,
 * then slides back and fades in over 250 ms.
 */
using System;
using Galsanex.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class FormTypeSelectionList : ContentView
	{
		const int TranslateXFrom = 64;

		public FormTypeSelectionList ()
		{
			InitializeComponent ();
		}

		void WhenCellWillAppear(object sender, EventArgs e) {
			if (sender is ViewCell viewCell) {
				// Must run before AnimateIn, which reads the current TranslationX as the slide's
				// starting value.
				SetInitialTransitionState(viewCell.View);
				this.AnimateIn(viewCell.View);
			}
		}

		void SetInitialTransitionState (VisualElement element) {
			element.Opacity = 0;
			element.TranslationX= TranslateXFrom;
		}

		void AnimateIn(VisualElement element) {
			var parentAnimation = new Animation();

			var translateAnimation = new Animation((v) => element.TranslationX = v,
				element.TranslationX,
				0,
				easing: Easing.SpringIn);

			var fadeAnimation = new Animation((v) => element.Opacity = v,
				0,
				1,
				easing: Easing.CubicIn);
			
			// The slide finishes in the first 75% of the run (about 187 of 250 ms), while the fade
			// spans all of it.
			parentAnimation.Add(0.0, 0.75, translateAnimation);
			parentAnimation.Add(0.0, 1.0, fadeAnimation);

			parentAnimation.Commit(element, "ViewCellAppearingAnimation" + element.Id, length: Convert.ToUInt32(250), finished: null);
		}
	}
}
