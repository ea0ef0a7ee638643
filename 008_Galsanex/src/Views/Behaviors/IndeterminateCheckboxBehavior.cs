/*
 * Keeps a nullable bool and an attached Xamarin.Forms CheckBox in sync both ways. Changes to the
 * bindable IsChecked are pushed into the checkbox. The checkbox's CheckedChanged event writes back
 * through UpdateFromCheckbox.
 */
using Xamarin.Forms;

namespace Galsanex.Views.Behaviors
{
    public class IndeterminateCheckboxBehavior : BindableBehavior<CheckBox>
    {
        public static readonly BindableProperty IsCheckedProperty =
            BindableProperty.Create
            (
                "IsChecked",
                typeof(bool?),
                typeof(IndeterminateCheckboxBehavior),
                default(bool?),
                BindingMode.TwoWay,
                propertyChanged: WhenIsCheckedPropertyChanges
            );

        private static void WhenIsCheckedPropertyChanges(BindableObject bindable, object oldvalue, object newvalue)
        {
            (bindable as IndeterminateCheckboxBehavior)?.UpdateFromBinding((bool?) newvalue);
        }

        public bool? IsChecked
        {
            get => (bool?) GetValue(IsCheckedProperty);
            set => SetValue(IsCheckedProperty, value);
        }

        protected override void OnAttachedTo(CheckBox bindable)
        {
            base.OnAttachedTo(bindable);
            bindable.CheckedChanged += WhenCheckedChanged;
        }

        protected override void OnDetachingFrom(CheckBox bindable)
        {
            // Unsubscribing on detach stops the checkbox from calling back into a behavior it no
            // longer belongs to.
            bindable.CheckedChanged -= WhenCheckedChanged;
            base.OnDetachingFrom(bindable);
        }

        private void UpdateFromBinding(bool? isChecked)
        {
            // A null (indeterminate) value is shown as unchecked, since GetValueOrDefault turns
            // null into false.
            AssociatedObject.IsChecked = isChecked.GetValueOrDefault();
        }

        private void UpdateFromCheckbox(bool isChecked)
        {
            if (isChecked)
            {
                SetValueCore(IsCheckedProperty, true);
                return;
            }

            // Unchecking writes false only when the current value is true. So a null that
            // UpdateFromBinding showed as unchecked stays null instead of being overwritten with
            // false.
            if (IsChecked.GetValueOrDefault())
            {
                SetValueCore(IsCheckedProperty, false);
            }
        }

        private void WhenCheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            UpdateFromCheckbox(e.Value);
        }
    }
}
