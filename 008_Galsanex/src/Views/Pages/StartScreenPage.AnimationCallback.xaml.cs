/*
 * Plays a one-time slide-in of the start items list when the view model's Animation property
 * becomes SlideIn, using a local handler attached to the view model's PropertyChanged event.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Galsanex.ViewModel;
using Xamarin.Forms;

namespace Galsanex.Views.Pages
{
    public partial class StartScreenPage : ContentPageWithSearch
    {
        void AssignAnimationCallback()
        {
            async void AnimationUpdated(object o, PropertyChangedEventArgs args)
            {
                if (args.PropertyName != nameof(ViewModel.Animation))
                    return;

                if (ViewModel.Animation != ListAnimationType.SlideIn)
                    return;

                // Unsubscribing before the first await makes the slide-in run only once, even if
                // Animation is set to SlideIn again.
                ViewModel.PropertyChanged -= AnimationUpdated;
                // The list starts transparent and shifted right by half the page width, so the two
                // 250 ms animations fade it in and slide it back together.
                StartItemsList.Opacity = 0;
                StartItemsList.TranslationX = Width / 2;

                var fadeAnimation = StartItemsList.FadeTo(1, 250);
                var translateAnimation = StartItemsList.TranslateTo(0, 0, 250);
                await Task.WhenAll(fadeAnimation, translateAnimation).ConfigureAwait(false);
            }

            // The handler only reacts to changes raised after this subscription.
            ViewModel.PropertyChanged += AnimationUpdated;
        }
    }
}
