namespace Galsanex.Views.Pages
{
	using System;
	using System.Threading.Tasks;
	using GalaSoft.MvvmLight;
	using Galsanex.ViewModel;
	using Xamarin.Essentials;
	using Xamarin.Forms;
	using Xamarin.Forms.Xaml;

	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class StartScreenPage : ContentPageWithSearch
	{
		public StartScreenPage()
		{
			InitializeComponent();
		}

		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();

			// Detach from the previous view model before replacing it, so an old context cannot
			// keep driving animations on this page.
			if (this.ViewModel is not null)
				this.ViewModel.PropertyChanged -= OnViewModelPropertyChanged;

			this.ViewModel = BindingContext as StartScreenViewModel;

			if (this.ViewModel is not null)
				this.ViewModel.PropertyChanged += OnViewModelPropertyChanged;
		}

		async void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (e.PropertyName is nameof(ViewModel.Animation))
			{
				switch (this.ViewModel.Animation)
				{
					case ListAnimationType.None:
						break;

					case ListAnimationType.SlideIn:

						// Fade out prior list
						var fadeAnimation = StartItemsList.FadeTo(0, 130);
						// Moves the list left by half the page width over the same 130 ms as the
						// fade.
						var translateAnimation = StartItemsList.TranslateTo(-(Width / 2), 0, 130);

						// One-shot handler: it removes itself on the first Items change, so
						// each slide-out repositions the list only once.
						void viewModelOpacityChange(object sender, System.ComponentModel.PropertyChangedEventArgs e)
						{
							if (e.PropertyName is nameof(ViewModel.Items))
							{
								StartItemsList.TranslationX = Width / 2;
								this.ViewModel.PropertyChanged -= viewModelOpacityChange;
								// The view model sends no second animation once the new items are in, so they
								// fade and slide in from the right here.
								_ = Task.WhenAll(StartItemsList.FadeTo(1, 250), StartItemsList.TranslateTo(0, 0, 250));
							}
						}

						this.ViewModel.PropertyChanged += viewModelOpacityChange;

						await Task.WhenAll(fadeAnimation, translateAnimation).ConfigureAwait(false);
						break;

					case ListAnimationType.SlideBack:
						// Fade in new list
						StartItemsList.Opacity = 0;
						// The new list starts hidden, half a page width to the left, then fades in
						// and slides to zero over 250 ms.
						StartItemsList.TranslationX = -(Width / 2);
						fadeAnimation = StartItemsList.FadeTo(1, 250);
						translateAnimation = StartItemsList.TranslateTo(0, 0, 250);
						await Task.WhenAll(fadeAnimation, translateAnimation).ConfigureAwait(false);

						break;
				}
			}
		}

		public StartScreenViewModel ViewModel { get; private set; }
	}
}
