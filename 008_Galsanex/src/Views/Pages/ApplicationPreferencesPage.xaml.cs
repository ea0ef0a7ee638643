/*
 * Animates ConfigurationsListPage each time the bound view model changes its current
 * configurations page. It slides in from the right when the view model's stack count has grown and
 * from the left otherwise, fading in over 250 ms. The hardware back button runs the view model's
 * back command while back is visible. The page keeps the last seen stack count and moves its
 * PropertyChanged subscription whenever the binding context changes.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using Galsanex.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ApplicationPreferencesPage : ContentPage
    {
        private ApplicationPreferencesViewModel _viewmodel;
        /// <summary>
        /// Last stack count seen. It starts at zero so the first page, at count 1, is shown without
        /// animation.
        /// </summary>
        private int _stackCount = 0;

        public ApplicationPreferencesPage()
        {
            InitializeComponent();

        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            
            // Unsubscribing first stops a replaced view model from still driving this page's
            // animations.
            if (_viewmodel != null)
            {
                _viewmodel.PropertyChanged -= OnViewModelPropertyChanged;
            }

            _viewmodel = BindingContext as ApplicationPreferencesViewModel;

            if (_viewmodel != null)
            {
                _viewmodel.PropertyChanged += OnViewModelPropertyChanged;
            }
        }

        private async void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ApplicationPreferencesViewModel.CurrentConfigurationsPage))
            {
                // Only the first page, at view model count 1 with nothing seen yet, skips the
                // slide.
                if (_viewmodel.StackCount != 1 || _stackCount != 0)
                {
                    if (_viewmodel.StackCount > _stackCount)
                    {
                        // The start offset is a third of the width but at least 200, so a width of
                        // 900 gives 297 and a width of 400 gives 200.
                        ConfigurationsListPage.TranslationX = Math.Max(200, Width * 0.33);
                        await Task.WhenAll(ConfigurationsListPage.TranslateTo(0, 0, 250),
                            ConfigurationsListPage.FadeTo(1, 250));
                    }
                    else
                    {
                        ConfigurationsListPage.TranslationX = Math.Min(-200, -Width * 0.33);
                        await Task.WhenAll(ConfigurationsListPage.TranslateTo(0, 0, 250),
                            ConfigurationsListPage.FadeTo(1, 250));
                    }

                    
                }

                // The count is recorded after the awaited animation and is compared against the
                // next page change.
                _stackCount = _viewmodel.StackCount;
            }
        }


        protected override bool OnBackButtonPressed()
        {
            if (_viewmodel.IsBackVisible)
            {

                // Returning true consumes the press. The command is not awaited, and its errors go
                // to the view model's Logger.
                _viewmodel.BackCommand.ExecuteAsync(null).SafeFireAndForget(_viewmodel.Logger);
                return true;
            }

            return base.OnBackButtonPressed();
        }
    }
}
