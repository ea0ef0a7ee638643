/*
 * Keeps a TabView's selection in two-way sync with a bindable SelectedItem and forwards
 * IsTabStripVisible to the tab view. A bound item is looked up in TabItemsSource when it is set,
 * or among TabItems otherwise. Its index is applied to SelectedIndex on the main thread. When the
 * user changes the selection, the matching item is written back to SelectedItem. Visibility is
 * applied only after OnLoaded, and the selection is reapplied on load and whenever the items
 * source is replaced.
 */
using System;
using System.ComponentModel;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
namespace Galsanex.Views.Behaviors
{
    public sealed class TabViewSelectedItemBehavior : BindableBehavior<TabView>

    {
        public static readonly BindableProperty SelectedItemProperty =
            BindableProperty.Create(nameof(SelectedItem),
                typeof(object),
                typeof(TabViewSelectedItemBehavior),
                null,
                BindingMode.TwoWay,
                propertyChanged: WhenSelectedItemChanges);

        public static readonly BindableProperty IsTabStripVisibleProperty =
            BindableProperty.Create(nameof(IsTabStripVisible),
                typeof(bool),
                typeof(TabViewSelectedItemBehavior),
                true,
                BindingMode.OneWay,
                propertyChanged: (bindable, _, _) =>
                {
                    (bindable as TabViewSelectedItemBehavior)?.
                        UpdateTabStripVisibility();
                });

        public bool IsTabStripVisible
        {
            get => (bool) GetValue(IsTabStripVisibleProperty);
            set => SetValue(IsTabStripVisibleProperty, value);
        }

        public object SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        private static void WhenSelectedItemChanges(BindableObject bindable,
            object oldvalue,
            object newvalue)
        {
            if (bindable as TabViewSelectedItemBehavior is not {} behavior)
            {
                return;
            }

            behavior.UpdateSelectedItemFromBinding(newvalue);
        }

        /// <summary>
        /// Gates UpdateTabStripVisibility. It is set in OnLoaded and cleared on detach, so
        /// visibility changes made before loading wait until OnLoaded applies them.
        /// </summary>
        private bool _isLoaded;

        protected override void OnAttachedTo(TabView bindable)

        {
            base.OnAttachedTo(bindable);
            bindable.PropertyChanged += WhenPropertyChanges;
            bindable.SelectionChanged += WhenSelectionChanges;
        }

        protected override void OnDetachingFrom(TabView bindable)
        {
            base.OnDetachingFrom(bindable);
            _isLoaded = false;
            bindable.SelectionChanged -= WhenSelectionChanges;
            bindable.PropertyChanged -= WhenPropertyChanges;
        }

        protected override void OnLoaded()
        {
            base.OnLoaded();
            _isLoaded = true;

            // When OnLoaded runs off the main thread, both updates are posted there. Visibility is
            // applied before the pending selection.
            if (Device.IsInvokeRequired)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    UpdateTabStripVisibility();
                    UpdateSelectedItemFromBinding(SelectedItem);
                });

                return;
            }

            UpdateTabStripVisibility();
            UpdateSelectedItemFromBinding(SelectedItem);
        }

        private int GetItemIndex(object item)
        {
            // Returns -1 for a null item, for an item that is not a TabViewItem when no items
            // source is set, or for an item that is absent. The items source takes precedence over
            // TabItems.
            var index = -1;

            if (item != null)
            {
                if (AssociatedObject.TabItemsSource != null)
                {
                    index = AssociatedObject.TabItemsSource.IndexOf(item);
                }
                else if (item is TabViewItem tabViewItem)
                {
                    index = AssociatedObject.TabItems.IndexOf(tabViewItem);
                }
            }

            return index;
        }

        private void UpdateSelectedItemFromBinding(object item)
        {
            // A null binding never clears the tab selection; the current tab stays selected.
            if (item == null)
            {
                return;
            }

            var indexOfItem = GetItemIndex(item);

            // Skipping when the index already matches prevents a feedback loop. Writing
            // SelectedItem back from WhenSelectionChanges re-enters this method and finds the same
            // index.
            if (indexOfItem < 0 || indexOfItem == AssociatedObject.SelectedIndex)
            {
                return;
            }

            App.GetLogger().Debug($"Updating selected tab {indexOfItem}");

            if (!Device.IsInvokeRequired)
            {
                AssociatedObject.SelectedIndex = indexOfItem;
                return;
            }

            Device.BeginInvokeOnMainThread(() => { AssociatedObject.SelectedIndex = indexOfItem; });
        }

        private void UpdateTabStripVisibility()
        {
            if (AssociatedObject == null || !_isLoaded)
            {
                return;
            }

            AssociatedObject.IsTabStripVisible = IsTabStripVisible;
        }

        private void WhenPropertyChanges(
            object sender, PropertyChangedEventArgs e)
        {
            // A replaced items source can put the bound item at a new index, so the selection is
            // recomputed from SelectedItem.
            if (e.PropertyName == TabView.TabItemsSourceProperty.PropertyName)
            {
                UpdateSelectedItemFromBinding(SelectedItem);
            }
        }

        private void WhenSelectionChanges(object sender, TabSelectionChangedEventArgs e)
        {
            object selectedItem = null;

            // A negative position writes null to SelectedItem, while a position past the end of
            // both lists leaves it unchanged. For an items source of 3, position 2 selects its
            // third item, and position 3 falls through to TabItems.
            if (e.NewPosition >= 0)
            {
                if (AssociatedObject.TabItemsSource != null
                    && e.NewPosition <= AssociatedObject.TabItemsSource.Count - 1)
                {
                    selectedItem = AssociatedObject.TabItemsSource[e.NewPosition];
                }
                else if (e.NewPosition <= AssociatedObject.TabItems!.Count - 1)
                {
                    selectedItem = AssociatedObject.TabItems[e.NewPosition];
                }
                else
                {
                    return;
                }
            }

            // The item is set on the two-way property, so the binding carries it back to its
            // source.
            SetValueCore(SelectedItemProperty, selectedItem, SetValueFlags.None);
        }
    }
}
