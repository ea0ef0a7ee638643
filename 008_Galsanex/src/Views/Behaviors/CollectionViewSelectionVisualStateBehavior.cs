using System.Linq;
using Xamarin.Forms;

namespace Galsanex.Views.Behaviors
{
    /// <summary>
    ///     Allows for Setting the "Selected" visual state on a collection view with the SelectionMode set to Single or
    ///     Multiple.
    /// </summary>
    public class CollectionViewSelectionVisualStateBehavior : BindableBehavior<CollectionView>
    {
        /// <summary>
        ///     Bindable Property for Enabling the use of selected items visual state behavior
        /// </summary>
        public static readonly BindableProperty EnableProperty =
            BindableProperty.CreateAttached("Enable", typeof(bool), typeof(CollectionViewSelectionVisualStateBehavior),
                false, propertyChanged: WhenEnableChanges, defaultBindingMode: BindingMode.OneWay);

        /// <summary>
        /// Enable true adds one behavior instance, or none if one is already present; false removes
        /// it. Elements that are not VisualElements are ignored.
        /// </summary>
        private static void WhenEnableChanges(BindableObject bindable, object oldValue, object newValue)
        {
            if (!(bindable is VisualElement element))
            {
                return;
            }

            var behavior = element.Behaviors.OfType<CollectionViewSelectionVisualStateBehavior>().FirstOrDefault();
            if ((bool)newValue)
            {
                if (behavior == null)
                {
                    element.Behaviors.Add(new CollectionViewSelectionVisualStateBehavior());
                }
            }
            else
            {
                if (behavior != null)
                {
                    element.Behaviors.Remove(behavior);
                }
            }
        }

        /// <inheritdoc />
        protected override void OnAttachedTo(CollectionView bindable)
        {
            bindable.ChildAdded += OnChildAdded;
            base.OnAttachedTo(bindable);
        }

        /// <inheritdoc />
        protected override void OnDetachingFrom(CollectionView bindable)
        {
            bindable.ChildAdded -= OnChildAdded;
            base.OnDetachingFrom(bindable);
        }

        /// <summary>
        /// Item views added after a selection was made are not put into the Selected state by
        /// anything else here, so each added child is checked against the current selection.
        /// </summary>
        private void OnChildAdded(object sender, ElementEventArgs e)
        {
            // Any other selection mode leaves added children untouched.
            if (AssociatedObject?.SelectionMode == SelectionMode.Single)
            {
                // if something is already selected and attach the state if necessary.
                var selectedItem = AssociatedObject.SelectedItem;
                if (selectedItem == null)
                {
                    return;
                }

                // Reference comparison: an equal but distinct data object does not match the
                // selected item.
                if (e.Element?.BindingContext == selectedItem)
                {
                    VisualStateManager.GoToState(e.Element as VisualElement, "Selected");
                }
            }
            else if (AssociatedObject?.SelectionMode == SelectionMode.Multiple)
            {
                var selectedItems = AssociatedObject.SelectedItems;

                if (selectedItems == null || selectedItems.Count == 0)
                {
                    return;
                }

                // Contains uses the list's own equality, unlike the single-selection branch.
                if (selectedItems.Contains(e.Element?.BindingContext))
                {
                    VisualStateManager.GoToState(e.Element as VisualElement, "Selected");
                }
            }
        }

        /// <summary>
        ///     Used to set the Enabled attached property
        /// </summary>
        /// <param name="bindable"></param>
        /// <param name="enable"></param>
        public static void SetEnable(BindableObject bindable, bool enable)
        {
            // A null element is ignored.
            bindable?.SetValue(EnableProperty, enable);
        }

        /// <summary>
        ///     Used to get the enabled attached behavior
        /// </summary>
        /// <param name="bindable"></param>
        /// <returns>True if the behavior is enabled. Default false</returns>
        public static bool GetEnable(BindableObject bindable)
        {
            return (bool)bindable.GetValue(EnableProperty);
        }
    }
}
