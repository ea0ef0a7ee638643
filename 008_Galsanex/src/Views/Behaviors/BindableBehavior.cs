/*
 * Base behavior that remembers the element it is attached to and keeps its own BindingContext
 * equal to that element's, so bindings on the behavior resolve against the same data. For a View,
 * it also adds a LifecycleEffect and forwards the effect's Loaded and Unloaded events to the
 * virtual OnLoaded and OnUnloaded hooks.
 */
using Xamarin.Forms;
using Xamarin.CommunityToolkit.Effects;
using System;

namespace Galsanex.Views.Behaviors
{    
    public class BindableBehavior : Behavior
    {
        LifecycleEffect _lifeCycleEffect;

        public BindableObject AssociatedObject { get; private set; }

        protected override void OnAttachedTo(BindableObject bindable)
        {
            // A null target is ignored without calling the base, so AssociatedObject stays unset.
            if (bindable is null)
            {
                return;
            }

            base.OnAttachedTo(bindable);

            AssociatedObject = bindable;
            BindingContext = bindable.BindingContext;
            bindable.BindingContextChanged += OnBindingContextChanged;

            if (bindable is View view)
            {
                _lifeCycleEffect = view.GetOrAddEffect<LifecycleEffect>();
                _lifeCycleEffect.Loaded += WhenViewLoaded;
                _lifeCycleEffect.Unloaded += WhenViewUnloaded;
            }
        }

        protected override void OnBindingContextChanged()
        {
            // Takes the element's current context; after detach AssociatedObject is null, so the
            // context becomes null.
            BindingContext = AssociatedObject?.BindingContext;
            base.OnBindingContextChanged();
        }

        protected override void OnDetachingFrom(BindableObject bindable)
        {
            if (bindable != null)
            {
                bindable.BindingContextChanged -= OnBindingContextChanged;
            }

            base.OnDetachingFrom(bindable);

            // Only the handlers are removed and the effect stays on the view; clearing the field
            // keeps a later detach from touching it.
            if (_lifeCycleEffect != null)
            {
                _lifeCycleEffect.Loaded -= WhenViewLoaded;
                _lifeCycleEffect.Unloaded -= WhenViewUnloaded;
                _lifeCycleEffect = null;
            }

            AssociatedObject = null;
        }

        protected virtual void OnLoaded()
        {
        }
        protected virtual void OnUnloaded()
        {
        }

        void OnBindingContextChanged(object sender, EventArgs e)
        {
            OnBindingContextChanged();
        }

        void WhenViewLoaded(object sender, EventArgs e)
        {
            OnLoaded();
        }

        void WhenViewUnloaded(object sender, EventArgs e)
        {
            OnUnloaded();
        }
    }
}
