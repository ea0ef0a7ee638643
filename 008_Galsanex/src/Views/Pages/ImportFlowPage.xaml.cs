/*
 * Animates three panels of a popup page (ModeView, QuickSelectView, SelectFileButton) whenever the
 * bound view model's PresentedView changes. OnBindingContextChanged moves the PropertyChanged
 * subscription to the current view model. Each change runs on the main thread: the chosen panel
 * slides to its rest position and fades in, while the others slide aside, fade out and stop taking
 * input.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using AsyncAwaitBestPractices.MVVM;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Galsanex.ViewModel;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ImportFlowPage : PopupPage
    {
        public ImportFlowViewModel ViewModel { get; private set; }
        
        public ImportFlowPage()
        {
            InitializeComponent();

            // Before layout Width is not yet known (-1 in Xamarin.Forms), so Math.Max still starts
            // the panel at least 200 units to the right; a width of -1 gives 200.
            QuickSelectView.TranslationX = Math.Max(200, QuickSelectView.Width);
            QuickSelectView.Opacity = 0;
            
            SelectFileButton.TranslationX = Math.Max(200, SelectFileButton.Width);
            SelectFileButton.Opacity = 0;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            
            // Detaching from the previous view model stops it from driving this page's animations
            // after the binding context is replaced.
            if (ViewModel != null)
            {
                ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
            }
            
            // A binding context of another type yields null, so no handler is attached and no
            // animation runs.
            ViewModel = BindingContext as ImportFlowViewModel;
            if (ViewModel != null)
            {
                ViewModel.PropertyChanged += OnViewModelPropertyChanged;
            }
        }

        async void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ViewModel.PresentedView))
            {
                // The value is read before switching threads, so the animation targets the view
                // that raised this change.
                var view = ViewModel.PresentedView;
                await MainThread.InvokeOnMainThreadAsync(() => AnimatePresentedViewAsync(view));
            }
        }

        async Task AnimatePresentedViewAsync(ImportFlowSelectionView view)
        {
            // Panels earlier in the order exit left and later ones exit right; any other enum
            // value animates nothing.
            switch (view)
            {
                case ImportFlowSelectionView.Mode:
                    await Task.WhenAll(
                        FadeInAsync(ModeView),
                        FadeOutRightAsync(QuickSelectView),
                        FadeOutRightAsync(SelectFileButton)
                    );
                    break;
                
                case ImportFlowSelectionView.QuickSelect:
                    await Task.WhenAll(
                        FadeOutLeftAsync(ModeView),
                        FadeInAsync(QuickSelectView),
                        FadeOutRightAsync(SelectFileButton)
                    );
                    break;
                
                case ImportFlowSelectionView.SelectFile:
                    await Task.WhenAll(
                        FadeOutLeftAsync(ModeView),
                        FadeOutLeftAsync(QuickSelectView),
                        FadeInAsync(SelectFileButton)
                    );
                    break;
            }
        }

        Task FadeInAsync(VisualElement view)
        {
            // Input is toggled before animating, so a panel that is leaving ignores taps at once.
            view.InputTransparent = false;
            return Task.WhenAll(
                view.TranslateTo(0, 0),
                view.FadeTo(1)
            );
        }
        
        Task FadeOutRightAsync(VisualElement view)
        {
            view.InputTransparent = true;
            return Task.WhenAll(
                view.TranslateTo(view.Width, 0),
                view.FadeTo(0)
            );
        }
        
        Task FadeOutLeftAsync(VisualElement view)
        {
            view.InputTransparent = true;
            return Task.WhenAll(
                view.TranslateTo(-view.Width, 0),
                view.FadeTo(0)
            );
        }
    }
}
