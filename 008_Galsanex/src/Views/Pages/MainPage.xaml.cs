/*
 * A flyout page whose detail area tracks the navigator's current navigation page. OnResume
 * subscribes to the navigator's change event and resyncs Detail, OnSleep unsubscribes, and
 * back-button handling is passed to the navigator.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Galsanex.ViewModel;
using Xamarin.Forms;

namespace Galsanex.Views.Pages
{
	[DesignTimeVisible(false)]
    public partial class MainPage : FlyoutPage
    {
        public MainPage(GalsanexNavigator navigator)
        {
            InitializeComponent();
            Navigator = navigator;
#pragma warning disable CS0618 // Type or member is obsolete
            PageNavigationBehavior.SetNavigator(this, navigator);
#pragma warning restore CS0618 // Type or member is obsolete
        }

        /// <summary>
        /// The cast throws if BindingContext holds another type.
        /// </summary>
        public MainPageViewModel ViewModel => (MainPageViewModel)BindingContext;

        public GalsanexNavigator Navigator { get; }

        private void WhenNavigationPageChanges(object sender, EventArgs e) =>
            Detail = Navigator.NavigationPage;

        internal Task<bool> HandleBackButton() =>
            Navigator.HandleBackButton();

        public void OnSleep()
        {
            Navigator.NavigationPageChanged -= WhenNavigationPageChanges;
        }

        public void OnResume()
        {
            // Removing before adding keeps repeated resumes from attaching the handler twice.
            Navigator.NavigationPageChanged -= WhenNavigationPageChanges;
            Navigator.NavigationPageChanged += WhenNavigationPageChanges;
            // Picks up any page change made while unsubscribed, and the null check leaves Detail
            // in place when there is no navigation page.
            if (Navigator.NavigationPage != null && Detail != Navigator.NavigationPage)
                Detail = Navigator.NavigationPage;
        }
    }
}
