/*
 * Takes over taps on the navigation icon of the app-compat toolbar. The toolbar is captured when
 * the base renderer adds it as a child view, and this renderer registers itself as the toolbar's
 * navigation click listener there and again after each layout. A tap goes back through the page's
 * navigator when the navigation stack holds more than one page; otherwise it opens or closes the
 * enclosing flyout.
 */
using Android.Content;
using Android.Runtime;
using Android.Views;
using AndroidX.AppCompat.Widget;
using Xamarin.Forms.Platform.Android.AppCompat;

namespace Galsanex.Droid.Renderers
{
    public class GalsanexNavigationPageRenderer : NavigationPageRenderer, View.IOnClickListener
    {
        private Toolbar _toolbar;

        public GalsanexNavigationPageRenderer(Context context) : base(context)
        {
        }

        public Toolbar Toolbar
        {
            get { return _toolbar; }
        }

        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            base.OnLayout(changed, l, t, r, b);
            _toolbar.SetNavigationOnClickListener(this);
        }

        async void View.IOnClickListener.OnClick(View v)
        {
            var navigator = PageNavigationBehavior.GetNavigator(Element);

            // Example: with a stack of 2 pages a tap goes back; with a stack of 1, the root page,
            // it toggles the flyout instead.
            if (Element.Navigation.NavigationStack.Count > 1)
            {
                await navigator.HandleBackButton().ConfigureAwait(false);
            }
            else
            {
                var master = GetMasterPage();
                if (master != null)
                {
                    master.IsPresented = !master.IsPresented;
                }
            }
        }

        /// <summary>
        /// Prefers the nearest FlyoutPage among the element's ancestors and falls back to its first
        /// internal child; returns null if neither is one.
        /// </summary>
        private Xamarin.Forms.FlyoutPage GetMasterPage()
        {
            Xamarin.Forms.FlyoutPage master = null;
            for (var parent = Element.RealParent; parent != null; parent = parent.RealParent)
            {
                if (parent is Xamarin.Forms.FlyoutPage fp)
                {
                    master = fp;
                    break;
                }
            }

            if (master != null)
            {
                return master;
            }

            if (Element.InternalChildren.Count > 0)
            {
                master = Element.InternalChildren[0] as Xamarin.Forms.FlyoutPage;
            }

            return master;
        }

        public override void AddView(Android.Views.View child)
        {
            base.AddView(child);
            if (child is Toolbar tb)
            {
                _toolbar = tb;
                tb.SetNavigationOnClickListener(this);
            }
        }
    }
}
