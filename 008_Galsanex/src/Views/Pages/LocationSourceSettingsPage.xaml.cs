/*
 * Animates the configurations list whenever the bound view model changes its current
 * configurations page, and sends the hardware back button to the view model's back command. The
 * page follows its BindingContext, unsubscribing from the old view model and subscribing to the
 * new one. A remembered stack depth, compared with the view model's StackCount, picks whether the
 * list slides in from the right or the left.
 */
using System;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using GalaSoft.MvvmLight;
using Galsanex.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LocationSourceSettingsPage {

        private LocationSourceSettingsViewModel _viewmodel;

        public LocationSourceSettingsPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Last StackCount handled, starting at 0; a higher new count means forward navigation.
        /// </summary>
        private int _stackCount;
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // Detaching first stops a replaced view model from still driving animations.
            if (_viewmodel != null)
                _viewmodel.PropertyChanged -= OnViewModelPropertyChanged;

            _viewmodel = BindingContext as LocationSourceSettingsViewModel;

            if (_viewmodel != null)
                _viewmodel.PropertyChanged += OnViewModelPropertyChanged;
        }

        private async void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(LocationSourceSettingsViewModel.CurrentConfigurationsPage):
                    // The first page after an empty stack is only recorded, with no animation.
                    if (_viewmodel.StackCount == 1 && _stackCount == 0)
                    {
                        _stackCount = _viewmodel.StackCount;
                        break;
                    }

                    // Going Forward
                    if (_viewmodel.StackCount > _stackCount)
                    {
                        // Start off to the right by the larger of 200 or a third of the width
                        // (width 900 gives 297), then slide and fade in together over 250 ms.
                        ConfigurationsListPage.TranslationX = Math.Max(200, Width * 0.33);
                        var t1 = ConfigurationsListPage.TranslateTo(0, 0, 250);
                        var t2 = ConfigurationsListPage.FadeTo(1, 250);
                        await Task.WhenAll(t1, t2);
                    }
                    else // Going Backward
                    {
                        // Mirror of the forward case, starting to the left.
                        ConfigurationsListPage.TranslationX = Math.Min(-200, -Width * 0.33);
                        var t1 = ConfigurationsListPage.TranslateTo(0, 0, 250);
                        var t2 = ConfigurationsListPage.FadeTo(1, 250);
                        await Task.WhenAll(t1, t2);
                    }

                    // Depth is recorded only after the animation finishes.
                    _stackCount = ((LocationSourceSettingsViewModel)sender).StackCount;
                    break;
            }
        }


        protected override bool OnBackButtonPressed()
        {
            // While in-page back is shown, the press is consumed and the command runs unawaited,
            // with failures sent to the logger.
            if (_viewmodel.IsBackVisible)
            {
                _viewmodel.BackCommand.ExecuteAsync(null).SafeFireAndForget(_viewmodel.Logger);
                return true;
            }


            return base.OnBackButtonPressed();
        }
    }
}
