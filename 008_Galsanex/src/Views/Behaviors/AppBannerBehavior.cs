/*
 * Setting the page-level IsEnabled flag adds or removes an AppBannerBehavior instance, and that
 * instance owns the banner wiring for its page. On attach it subscribes to the page's descendant
 * events and binds the flagged children already present. Every banner it binds is recorded in
 * _banners, which prevents double binding and tells detach and removal which elements to unbind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace Galsanex.Views.Behaviors
{
    /// <summary>
    /// Shows the app-wide banner on a page: while IsEnabled is set on the page, every descendant
    /// marked with SyncBanner is bound to the application's BannerViewModel; when the behavior
    /// leaves the page the banners are unbound again.
    /// </summary>
    public sealed class AppBannerBehavior : BindableBehavior<Page>
    {
        /// <summary>
        /// Marker read only when the behavior attaches and when a descendant is added; with no
        /// change callback, later changes to it are not reacted to.
        /// </summary>
        public static readonly BindableProperty SyncBannerProperty =
           BindableProperty.CreateAttached(propertyName: "SyncBanner",
                                           returnType: typeof(bool),
                                           declaringType: typeof(AppBannerBehavior),
                                           defaultValue: false);

        /// <summary>
        /// Meant for a Page; its change callback adds or removes the behavior, so a page can opt in
        /// by setting this flag alone.
        /// </summary>
        public static readonly BindableProperty IsEnabledProperty =
           BindableProperty.CreateAttached(propertyName: "IsEnabled",
                                           returnType: typeof(bool),
                                           declaringType: typeof(AppBannerBehavior),
                                           defaultValue: false,
                                           propertyChanged: WhenIsEnabledChanges);

        /// <summary>
        /// Banners this instance has bound; cleared on detach so a later attach starts empty.
        /// </summary>
        readonly List<BindableObject> _banners = new List<BindableObject>();

        /// <summary>
        /// The four accessors throw ArgumentNullException for a null target instead of calling
        /// GetValue or SetValue on it.
        /// </summary>
        public static bool GetIsEnabled(BindableObject bindable) => (bool)(bindable ?? throw new ArgumentNullException(nameof(bindable))).GetValue(IsEnabledProperty);

        public static void SetIsEnabled(BindableObject bindable, bool value) => (bindable ?? throw new ArgumentNullException(nameof(bindable))).SetValue(IsEnabledProperty, value);

        public static bool GetSyncBanner(BindableObject bindable) => (bool)(bindable ?? throw new ArgumentNullException(nameof(bindable))).GetValue(SyncBannerProperty);

        public static void SetSyncBanner(BindableObject bindable, bool value) => (bindable ?? throw new ArgumentNullException(nameof(bindable))).SetValue(SyncBannerProperty, value);

        static void WhenIsEnabledChanges(BindableObject bindable, object oldvalue, object newvalue)
        {
            // On anything other than a Page the flag is stored but changes nothing.
            if (!(bindable is Page page))
            {
                return;
            }

            if ((bool)newvalue)
            {
                page.GetOrAddBehavior<AppBannerBehavior>();
            }
            else
            {
                page.RemoveBehavior<AppBannerBehavior>();
            }
        }

        protected override void OnAttachedTo(Page bindable)
        {
            base.OnAttachedTo(bindable);

            bindable.DescendantAdded += WhenDescendantIsAdded;
            bindable.DescendantRemoved += WhenDescendantIsRemoved;
            // Where(GetSyncBanner) keeps only children whose SyncBanner is true; banners added
            // later reach Bind through WhenDescendantIsAdded.
            foreach (var banner in bindable.LogicalChildren.OfType<BindableObject>().Where(GetSyncBanner))
            {
                Bind(banner);
            }
        }

        protected override void OnDetachingFrom(Page bindable)
        {
            base.OnDetachingFrom(bindable);

            bindable.DescendantAdded -= WhenDescendantIsAdded;
            bindable.DescendantRemoved -= WhenDescendantIsRemoved;
            foreach (var banner in _banners)
            {
                banner.RemoveBinding(BindingContextProperty);
                // Clearing the context after removing the binding leaves the banner without the
                // shared view model once the behavior is gone.
                banner.BindingContext = null;
            }

            _banners.Clear();
        }

        void Bind(BindableObject banner)
        {
            // The same element can arrive from the attach scan and from DescendantAdded; this
            // check keeps it bound once and listed once.
            if (_banners.Contains(banner))
            {
                return;
            }

            // The application holds the one BannerViewModel every page shares.
            banner.SetBinding(BindingContextProperty, new Binding("BannerViewModel", BindingMode.OneWay, source: Application.Current));
            _banners.Add(banner);
        }

        void WhenDescendantIsAdded(object sender, ElementEventArgs e)
        {
            if (GetSyncBanner(e.Element))
            {
                Bind(e.Element);
            }
        }

        void WhenDescendantIsRemoved(object sender, ElementEventArgs e)
        {
            // Remove returns false for elements this behavior never bound, so only tracked banners
            // lose their binding.
            if (_banners.Remove(e.Element))
            {
                e.Element.RemoveBinding(BindingContextProperty);
            }
        }
    }
}
