/*
 * Keeps a page's toolbar in step with a bound collection of action bar items. Setting ItemsSource
 * or attaching to a page runs UpdateSource, which unhooks and unbinds the previous collection,
 * binds each ActionBarItem in the new one, then calls SyncToolbar. Bound items share the page's
 * BindingContext and report property changes, so a change to command, can-execute state or
 * visibility, or a collection change notification, triggers another sync. SyncToolbar drops
 * ActionBarItems that should not show and reorders the rest to match the collection.
 */
using JetBrains.Annotations;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Galsanex.Views.Controls;
using Xamarin.Forms;

namespace Galsanex.Views.Behaviors
{
    public class ActionBarBehavior : BindableBehavior<Page>
    {
        /// <summary>
        /// Every new value, null included, goes through UpdateSource; the cast targets the behavior
        /// itself, so any other bindable object is ignored.
        /// </summary>
        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create(
                nameof(ItemsSource),
                typeof(IEnumerable),
                typeof(ActionBarBehavior),
                propertyChanged: (b, o, n) =>
                {
                    (b as ActionBarBehavior)?.UpdateSource(n as IEnumerable);
                });

        /// <summary>
        /// Held apart from ItemsSource because the property already holds the new value by the time
        /// UpdateSource runs, and the old collection is still needed to unsubscribe; null while no
        /// source is set.
        /// </summary>
        private IEnumerable _boundCollection;

        /// <summary>
        /// Items that currently carry the binding and property handler; Reset relies on this list
        /// because the collection's old contents are already gone by then.
        /// </summary>
        private readonly List<BindableObject> _boundItems = new List<BindableObject>();

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        protected override void OnAttachedTo(Page bindable)
        {
            base.OnAttachedTo(bindable);
            // Applies a value that was set before the behavior was attached.
            UpdateSource(ItemsSource);
        }

        protected override void OnDetachingFrom(Page bindable)
        {
            // Cleared before the base detach runs, so the items leave the toolbar while the page
            // is still associated.
            UpdateSource(null);
            base.OnDetachingFrom(bindable);
        }

        private void Bind(BindableObject item)
        {
            // One-way binding to the page's BindingContext, so bindings on the item resolve
            // against the same context as the page.
            item.SetBinding(BindingContextProperty, new Binding("BindingContext", BindingMode.OneWay, source: AssociatedObject));
            item.PropertyChanged += WhenActionBarItemPropertyChanged;
            _boundItems.Add(item);
        }

        private void RemoveFromToolbar(ToolbarItem item)
        {
            if (AssociatedObject == null)
            {
                return;
            }
            if (AssociatedObject.ToolbarItems.Contains(item))
            {
                AssociatedObject.ToolbarItems.Remove(item);
            }
        }

        private void SyncToolbar()
        {
            if (AssociatedObject == null || _boundCollection == null)
            {
                return;
            }

            // Always shows regardless; HasCommandAndCanExecute shows only while CanCommandExecute
            // is true; any other visibility shows whenever a Command is set. Entries that are not
            // ActionBarItems are ignored.
            var boundItems =
                _boundCollection.OfType<ActionBarItem>().Where(a =>
                {
                    return a.Visibility switch
                    {
                        ButtonVisibility.Always => true,
                        ButtonVisibility.HasCommandAndCanExecute => a.CanCommandExecute,
                        _ => a.Command != null
                    };
                }).ToList();

            // ActionBarItems on the toolbar but not in the visible list, including ones hidden by
            // the filter, are removed, while plain ToolbarItems are left alone; ToList takes a
            // copy so the toolbar is not changed while being enumerated.
            var extraToolbarItems = AssociatedObject.ToolbarItems.OfType<ActionBarItem>().Except(boundItems).ToList();
            extraToolbarItems.ForEach(a =>
            {
                AssociatedObject.ToolbarItems.Remove(a);
            });

            var i = 0;
            foreach (var item in boundItems)
            {
                // Toolbar [B, A] and visible [A, B]: A sits at 1, not 0, so it moves to 0, giving
                // [A, B]; B is then at 1 and stays. An item not yet on the toolbar has index -1,
                // so the Remove does nothing and it is inserted. Visible items end up first, and
                // other toolbar items follow them.
                if (AssociatedObject.ToolbarItems.IndexOf(item) != i)
                {
                    AssociatedObject.ToolbarItems.Remove(item);
                    AssociatedObject.ToolbarItems.Insert(i, item);
                }
                ++i;
            }
        }

        private void Unbind(ActionBarItem item)
        {
            item.RemoveBinding(BindingContextProperty);
            item.PropertyChanged -= WhenActionBarItemPropertyChanged;
            _boundItems.Remove(item);
        }

        private void UpdateSource([CanBeNull] IEnumerable newValue)
        {
            if (_boundCollection != null)
            {
                if (_boundCollection is INotifyCollectionChanged observableCollection)
                {
                    observableCollection.CollectionChanged -= WhenCollectionChanges;
                }

                // Old items are unbound and taken off the toolbar before the field is cleared.
                foreach (var item in _boundCollection.OfType<ActionBarItem>())
                {
                    Unbind(item);
                    RemoveFromToolbar(item);
                }

                _boundCollection = null;
            }

            if (newValue != null)
            {
                _boundCollection = newValue;
                if (newValue is INotifyCollectionChanged observableCollection)
                {
                    observableCollection.CollectionChanged += WhenCollectionChanges;
                }

                foreach (var item in _boundCollection.OfType<ActionBarItem>())
                {
                    Bind(item);
                }
            }

            SyncToolbar();
        }

        private void WhenActionBarItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only these three properties feed the visibility filter, so other changes skip the
            // resync.
            if (e.PropertyName == ActionBarItem.CanCommandExecuteProperty.PropertyName
                || e.PropertyName == ActionBarItem.VisibilityProperty.PropertyName
                || e.PropertyName == ToolbarItem.CommandProperty.PropertyName)
            {
                SyncToolbar();
            }
        }

        private void WhenCollectionChanges(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // New items are bound before syncing, so they join the toolbar at their
                    // position in the collection.
                    foreach (var item in e.NewItems.OfType<ActionBarItem>())
                    {
                        Bind(item);
                    }
                    SyncToolbar();
                    break;
                case NotifyCollectionChangedAction.Remove:
                    // Removing items leaves the relative order of the rest unchanged.
                    foreach (var item in e.OldItems.OfType<ActionBarItem>())
                    {
                        Unbind(item);
                        RemoveFromToolbar(item);
                    }
                    break;
                case NotifyCollectionChangedAction.Replace:
                    foreach (var item in e.OldItems.OfType<ActionBarItem>())
                    {
                        Unbind(item);
                        RemoveFromToolbar(item);
                    }
                    foreach (var item in e.NewItems.OfType<ActionBarItem>())
                    {
                        Bind(item);
                    }
                    SyncToolbar();
                    break;
                case NotifyCollectionChangedAction.Reset:
                    // ToList copies the list because Unbind removes from _boundItems inside the
                    // loop; whatever the collection holds after the reset is then bound afresh.
                    foreach (var item in _boundItems.OfType<ActionBarItem>().ToList())
                    {
                        Unbind(item);
                        RemoveFromToolbar(item);
                    }
                    foreach (var item in _boundCollection.OfType<ActionBarItem>())
                    {
                        Bind(item);
                    }
                    SyncToolbar();
                    break;
                // Move falls through to a full resync of order and visibility.
                default:
                    SyncToolbar();
                    break;
            }
        }
    }
}
