using System;
using Xamarin.CommunityToolkit.Effects;
using Xamarin.Forms;

namespace Galsanex.Views.Behaviors
{
    /// <summary>
    ///     Enables the Behavior functionality of Xamarin.CommunityToolkit while bypassing the support of the
    ///     Command Property that is not available on the X.CT behaviors at this time.
    /// </summary>
    public class BindableBehavior<T> : Behavior<T>
        where T : BindableObject
    {
        /// <summary>
        /// Set only when attached to a View, so OnLoaded and OnUnloaded never run for any other
        /// kind of element.
        /// </summary>
        private LifecycleEffect _lifeCycleEffect;

        #region Public members

        /// <summary>
        ///     Associated object to which this Behavior is attached
        /// </summary>
        public T AssociatedObject { get; private set; }

        /// <summary>
        ///     Performs logic after the associated object is loaded.
        /// </summary>
        /// <remarks>
        ///     The base implementation does nothing.
        /// </remarks>
        protected virtual void OnLoaded()
        {
        }

        /// <summary>
        ///     Performs logic after the associated object is unloaded.
        /// </summary>
        /// <remarks>
        ///     The base implementation does nothing.
        /// </remarks>
        protected virtual void OnUnloaded()
        {
        }

        #endregion

        #region overrides and events

        /// <inheritdoc />
        protected sealed override void OnAttachedTo(BindableObject bindable)
        {
            base.OnAttachedTo(bindable);
        }

        /// <inheritdoc />
        protected override void OnAttachedTo(T bindable)
        {
            // A null element leaves AssociatedObject null and hooks up nothing.
            if (bindable == null)
            {
                return;
            }

            base.OnAttachedTo(bindable);
            AssociatedObject = bindable;
            // Copying the element's BindingContext lets bindings declared on the behavior resolve
            // against the same data as the element.
            BindingContext = bindable.BindingContext;
            bindable.BindingContextChanged += OnBindingContextChanged;
            if (bindable is View view)
            {
                // The effect is only unsubscribed from on detach and never removed from the view,
                // so other users of it on the same view are unaffected.
                _lifeCycleEffect = view.GetOrAddEffect<LifecycleEffect>();
                _lifeCycleEffect.Loaded += WhenViewLoaded;
                _lifeCycleEffect.Unloaded += WhenViewUnloaded;
            }
        }

        /// <inheritdoc />
        protected override void OnBindingContextChanged()
        {
            // Null-conditional because this can run once AssociatedObject is cleared, which then
            // resets the context to null.
            BindingContext = AssociatedObject?.BindingContext;
            base.OnBindingContextChanged();
        }

        /// <inheritdoc />
        protected sealed override void OnDetachingFrom(BindableObject bindable)
        {
            if (bindable != null)
            {
                bindable.BindingContextChanged -= OnBindingContextChanged;
            }

            // Subclass detach logic runs here, while AssociatedObject is still set; it is cleared
            // only afterwards.
            base.OnDetachingFrom(bindable);
            if (_lifeCycleEffect != null)
            {
                _lifeCycleEffect.Loaded -= WhenViewLoaded;
                _lifeCycleEffect.Unloaded -= WhenViewUnloaded;
                _lifeCycleEffect = null;
            }

            AssociatedObject = null;
        }

        /// <inheritdoc />
        protected override void OnDetachingFrom(T bindable)
        {
        }

        private void OnBindingContextChanged(object sender, EventArgs e)
        {
            OnBindingContextChanged();
        }

        private void WhenViewLoaded(object sender, EventArgs e)
        {
            OnLoaded();
        }

        private void WhenViewUnloaded(object sender, EventArgs e)
        {
            OnUnloaded();
        }

        #endregion
    }
}
