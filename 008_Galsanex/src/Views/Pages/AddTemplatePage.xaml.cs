/*
 * Shows a two-step popup that swaps its two step layouts when the bound view model's
 * IsTemplateSelectorVisible property changes. The page follows one view model at a time through
 * its BindingContext and subscribes to that model's PropertyChanged. Each change of the flag fades
 * and slides one layout out and the other in over 250 ms, and makes only the incoming layout take
 * input.
 */
using System;
using System.Threading.Tasks;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Rg.Plugins.Popup.Pages;
using Galsanex.ViewModel;
using Xamarin.Essentials;
using Galsanex.Model;


namespace Galsanex.Views.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddTemplatePage : PopupPage
    {
        public AddTemplatePage()
        {
            InitializeComponent();
        }

        public AddTemplateViewModel? ViewModel { get; private set; }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // Unsubscribe from the previous view model first, so its later changes no longer
            // animate this page.
            if(ViewModel != null)
            {
                ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
            }

            ViewModel = BindingContext as AddTemplateViewModel;

            if (ViewModel != null)
            {
                ViewModel.PropertyChanged += OnViewModelPropertyChanged;

                // Width is -1 before layout, so Math.Max parks step 2 at least 300 units off to
                // the right; for example, a Width of -1 gives 300.
                Step2Layout.TranslationX = Math.Max(Width, 300);
            }
        }

        async void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(AddTemplateViewModel.IsTemplateSelectorVisible))
            {
                //Wrap these animations in Tasks
                //Task.WhenAll won't complete until all animations are complete
                if (ViewModel!.IsTemplateSelectorVisible)
                {
                    // Input is switched before animating, so taps during the transition reach only
                    // the incoming step.
                    Step1Layout.InputTransparent = true;
                    Step2Layout.InputTransparent = false;

                    await MainThread.InvokeOnMainThreadAsync(async () => await Task.WhenAll(
                            Step1Layout.FadeTo(0, 250),
                            Step1Layout.TranslateTo(-Step1Layout.Width, 0, 250),
                            Step2Layout.FadeTo(1, 250),
                            Step2Layout.TranslateTo(0, 0, 250)).ConfigureAwait(false)).ConfigureAwait(false);
                    
                }
                else
                {
                    Step1Layout.InputTransparent = false;
                    Step2Layout.InputTransparent = true;

                    // Step 2 leaves to the right by its own width, while step 1 slides back from
                    // the left.
                    await MainThread.InvokeOnMainThreadAsync(async () => await Task.WhenAll(
                            Step1Layout.FadeTo(1, 250),
                            Step1Layout.TranslateTo(0, 0, 250),
                            Step2Layout.FadeTo(0, 250),
                            Step2Layout.TranslateTo(Step2Layout.Width, 0, 250)).ConfigureAwait(false)).ConfigureAwait(false);
                }
            }
        }
    }
}
