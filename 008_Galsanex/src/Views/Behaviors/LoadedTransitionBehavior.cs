/*
 * Slides and fades a VisualElement into view once it is loaded. Attaching hides it by setting
 * Opacity to 0 and shifting it 64 units right, OnLoaded animates it back, and detaching cancels
 * any animation still running on the element.
 */
using System;
using Xamarin.Forms;

namespace Galsanex.Views.Behaviors
{
    public class LoadedTransitionBehavior : BindableBehavior<VisualElement>
    {
        private const string RecordTypeSelectionTransitionInAnimationName = "LoadedTransitionBehaviorShow";
        private const int TranslateXFrom = 64;

        public static readonly BindableProperty ShowDurationProperty =
            BindableProperty.Create
            (nameof(ShowDuration),
                typeof(string),
                typeof(LoadedTransitionBehavior),
                defaultValue: "400",
                defaultBindingMode: BindingMode.TwoWay);

        public string ShowDuration
        {
            get => (string)GetValue(ShowDurationProperty);
            set => SetValue(ShowDurationProperty, value);
        }

      

        protected override void OnAttachedTo(VisualElement bindable)
        {
            base.OnAttachedTo(bindable);
            SetInitialTransitionState(bindable);
        }

        protected override void OnDetachingFrom(VisualElement bindable)
        {
            AssociatedObject.CancelAnimations();
            base.OnDetachingFrom(bindable);
        }

        protected override void OnLoaded()
        {
            AnimateIn(AssociatedObject);
            base.OnLoaded();
        }

        private void AnimateIn(VisualElement element)
        {
            var animation = new Animation();
            var translate =
                new Animation(v => element.TranslationX = v, element.TranslationX,
                    0,
                    Easing.SpringIn);
            var fade = new Animation(v => element.Opacity = v, 0,
                1, Easing.CubicIn);
            animation.Add(0, .75, translate);
            animation.Add(0, 1, fade);
            // With the default ShowDuration of "400", the slide from the current TranslationX to 0
            // takes the first 300 ms and the fade from 0 to 1 takes all 400 ms. Convert.ToUInt32
            // parses the string, so non-numeric text throws and null gives zero length. Appending
            // the element Id keeps the animation name distinct per element.
            animation.Commit(element, RecordTypeSelectionTransitionInAnimationName + element.Id,
                length: Convert.ToUInt32(ShowDuration));
        }

        private void SetInitialTransitionState(VisualElement element)
        {
            element.Opacity = 0;
            element.TranslationX = 64;
        }
    }
}
