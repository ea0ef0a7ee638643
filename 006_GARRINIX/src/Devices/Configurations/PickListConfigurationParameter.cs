/*
 * Holds a selected item and the list of items a user may choose from, and raises an event when
 * that list is replaced through SetAvailableItems. PickListItem pairs an underlying value with
 * display text and compares by that value alone. The generic PickListItem<T> exposes the value
 * with its type.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GARRINIX.Devices.Configurations
{
    public class PickListConfigurationParameter : ConfigurationParameter
    {
        public PickListConfigurationParameter(PickListItem selectedItem, IEnumerable<PickListItem> selectableItems) : base(ConfigurationParameterType.PickList)
        {
            SelectedItem = selectedItem;
            // A null source becomes an empty list, and a given source is copied, so later changes
            // to the source do not reach this parameter.
            AvailableItems = selectableItems?.ToList() ?? new List<PickListItem>();
        }

        /// <summary>
        /// For subclasses that provide AvailableItems themselves.
        /// </summary>
        protected PickListConfigurationParameter() : base(ConfigurationParameterType.PickList)
        {
        }

        public PickListItem SelectedItem { get; set; }

        /// <summary>
        /// Backing store for subclasses that override AvailableItems; the auto-property here does
        /// not use it.
        /// </summary>
        protected IList<PickListItem> _availableItems;
        public virtual IList<PickListItem> AvailableItems { get; protected set; }
        /// <summary>
        /// Assigning AvailableItems directly raises no event; this method does.
        /// </summary>
        public void SetAvailableItems(IList<PickListItem> newAvailableItems)
        {
            AvailableItems = newAvailableItems;
            RaiseAvailableItemsChanged();
        }

        public event EventHandler AvailableItemsChanged;
        protected internal virtual void RaiseAvailableItemsChanged()
        {
            EventHandler handler = AvailableItemsChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }
    }

    public class PickListItem
    {
        public PickListItem(object item, string displayName)
        {
            Item = item;
            DisplayName = displayName;
            IsSelectable = true;
        }

        public string DisplayName { get; }
        public object Item { get; }
        public string Description { get; set; }
        public bool IsSelectable { get; protected set; }

        /// <summary>
        /// Equality depends only on Item, so two items with different display text but the same
        /// value are equal.
        /// </summary>
        protected bool Equals(PickListItem other)
        {
            return object.Equals(Item, other.Item);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            // The types must match exactly, so a PickListItem<T> never equals a plain
            // PickListItem.
            if (obj.GetType() != GetType())
                return false;
            return Equals((PickListItem) obj);
        }

        public override int GetHashCode()
        {
            // A null Item hashes to 0.
            return Item?.GetHashCode() ?? 0;
        }
    }

    public class PickListItem<T> : PickListItem
    {
        public PickListItem(T item, string displayName) : base(item, displayName)
        {
            Item = item;
        }

        /// <summary>
        /// Hides the base Item with the typed value. Both hold the same object, and code that holds
        /// the base type reads the untyped one.
        /// </summary>
        public new T Item { get; }
    }
}
