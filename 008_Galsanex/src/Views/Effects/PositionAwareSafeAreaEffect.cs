/*
 * Exposes two attached properties that turn a routed safe-area effect on or off for a View.
 * Changing either property removes any PositionAwareSafeAreaEffectRouter already in the view's
 * Effects and then adds a fresh one, so the platform side is attached anew after each change. A
 * SafeArea whose IsEmpty is true leaves the view without the effect. A change to
 * ApplyInsetsAsymmetrically adds the effect again whatever the SafeArea holds.
 */
using System.Linq;
using Xamarin.CommunityToolkit.Helpers;
using Xamarin.Forms;

namespace Galsanex.Views.Effects
{
    public static class PositionAwareSafeAreaEffect
    {
        /// <summary>
        /// Defaults to default(SafeArea), so no effect is added until a value is set and the change
        /// callback runs.
        /// </summary>
        public static readonly BindableProperty SafeAreaProperty =
            BindableProperty.CreateAttached("SafeArea",
                                            typeof(SafeArea),
                                            typeof(PositionAwareSafeAreaEffect),
                                            default(SafeArea),
                                            propertyChanged: OnSafeAreaChanged);

        public static SafeArea GetSafeArea(BindableObject view) =>
            (SafeArea)view.GetValue(SafeAreaProperty);

        public static void SetSafeArea(BindableObject view,
                                       SafeArea value) =>
            view.SetValue(SafeAreaProperty, value);

        public static readonly BindableProperty ApplyInsetsAsymmetricallyProperty =
            BindableProperty.CreateAttached("ApplyInsetsAsymmetrically",
                                            typeof(bool),
                                            typeof(PositionAwareSafeAreaEffect),
                                            default(bool),
                                            propertyChanged: ApplyInsetsAsymmetricallyChanged);

        public static bool GetApplyInsetsAsymmetrically(BindableObject view) =>
            (bool)view.GetValue(ApplyInsetsAsymmetricallyProperty);

        public static void SetApplyInsetsAsymmetrically(BindableObject view,
                                                        bool value) =>
            view.SetValue(ApplyInsetsAsymmetricallyProperty, value);

        #region Property Bindings

        static void OnSafeAreaChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // On a bindable that is not a View the value is still stored, but no effect is added.
            if (!(bindable is View view))
                return;

            // Removing the existing router before adding a new one keeps repeated changes from
            // stacking several routers on the view.
            var safeAreaEffect = view.Effects.FirstOrDefault(e => e is PositionAwareSafeAreaEffectRouter);

            if (safeAreaEffect != null)
                view.Effects.Remove(safeAreaEffect);

            // The cast relies on the property being typed SafeArea. An empty value leaves the view
            // with the router removed and none added.
            if (((SafeArea)newValue).IsEmpty)
                return;

            view.Effects.Add(new PositionAwareSafeAreaEffectRouter());
        }

        static void ApplyInsetsAsymmetricallyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (!(bindable is View view))
                return;

            var safeAreaEffect = view.Effects.FirstOrDefault(e => e is PositionAwareSafeAreaEffectRouter);

            if (safeAreaEffect != null)
                view.Effects.Remove(safeAreaEffect);

            // This handler has no emptiness check, so the router is added even while SafeArea is
            // empty or unset.
            view.Effects.Add(new PositionAwareSafeAreaEffectRouter());
        }

        #endregion
    }

    /// <summary>
    /// Carries no logic of its own. Xamarin.Forms resolves EffectId to the platform effect
    /// registered under the same resolution group and effect name.
    /// </summary>
    public class PositionAwareSafeAreaEffectRouter : RoutingEffect
    {
        /// <summary>
        /// Must equal the resolution group name and exported effect name of the platform
        /// implementations joined by a dot. Otherwise no platform effect is found.
        /// </summary>
        const string EffectId = "Galsanex.PositionAwareSafeAreaEffectRouter";

        public PositionAwareSafeAreaEffectRouter() : base(EffectId)
        {
        }
    }
}
