/*
 * Clicking the attached TouchButton copies the behavior's binding context onto every item in
 * Items, then shows an ActionSheetMessage built from this behavior. Items also get the new context
 * whenever the behavior's binding context changes.
 */
using System.Collections.ObjectModel;
using Galsanex.Views.Controls;
using Xamarin.Forms;

namespace Galsanex.Views.Behaviors
{
    /// <summary>
    /// Opens an action sheet of <see cref="Items"/> under <see cref="HeaderText"/> when its button
    /// is clicked. The items share the button's binding context, so their commands bind to the
    /// button's item.
    /// </summary>
    public class ActionSheetBehavior : BindableBehavior<TouchButton>
    {
        public static readonly BindableProperty HeaderTextProperty = BindableProperty.Create(nameof(HeaderText), typeof(string), typeof(ActionSheetBehavior), null);

        public string HeaderText
        {
            get => (string)GetValue(HeaderTextProperty);
            set => SetValue(HeaderTextProperty, value);
        }

        public ObservableCollection<ActionSheetItem> Items { get; } = new ObservableCollection<ActionSheetItem>();

        protected override void OnAttachedTo(TouchButton bindable)
        {
            base.OnAttachedTo(bindable);
            // Subscribed here and removed on detach, so a detached button no longer opens the
            // sheet.
            bindable.Clicked += WhenClicked;
        }

        protected override void OnDetachingFrom(TouchButton bindable)
        {
            bindable.Clicked -= WhenClicked;
            base.OnDetachingFrom(bindable);
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            foreach (var item in Items)
            {
                item.BindingContext = BindingContext;
            }
        }

        private async void WhenClicked(object sender, System.EventArgs e)
        {
            foreach (var item in Items)
            {
                // Assigned again at click time because OnBindingContextChanged only reaches items
                // already in Items; an item added later would otherwise bind to nothing.
                item.BindingContext = BindingContext;
            }

            await new ActionSheetMessage(this).Show().ConfigureAwait(false);
        }
    }
}
