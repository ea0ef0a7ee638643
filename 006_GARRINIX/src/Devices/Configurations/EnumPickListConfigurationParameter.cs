/*
 * Builds a pick list from every value of the enum type T, pairing each value with display text
 * from the subclass's GetDisplayValue. The map of display texts is built once and cached. The
 * offered items are recomputed on each read of AvailableItems, after optional sorting, eligibility
 * filtering and per-value descriptions from overridable hooks. Conversion helpers translate
 * between enum values, their display text, their names and integers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GARRINIX.Devices.Configurations
{
    public abstract class EnumPickListConfigurationParameter<T> : PickListConfigurationParameter where T : struct
    {
        /// <summary>
        /// Creates a fresh list on each read, in the order Enum.GetValues returns.
        /// </summary>
        protected IReadOnlyList<T> Types => Enum.GetValues(typeof(T)).Cast<T>().ToList();

        private IReadOnlyDictionary<string, T> _displayValues;

        protected abstract string GetDisplayValue(T type);

        public sealed override IList<PickListItem> AvailableItems
        {
            get
            {
                var availableItems = new List<PickListItem>();
                var sortedList = DisplayValues.ToList();
                SortItems(sortedList);

                foreach (var item in sortedList)
                {
                    var pickListItem = new PickListItem(item.Value, item.Key) { Description = this.GetDescription(item.Value) };
                    if (IsEligible(pickListItem, item.Value))
                        availableItems.Add(pickListItem);
                }

                // The previous list instance is kept when it already holds the same items, where
                // items compare by their enum value. Repeated reads therefore return the same
                // reference unless the set of items changes.
                if (!(availableItems.Count == _availableItems?.Count && availableItems.All(x => _availableItems.Contains(x))))
                    _availableItems = availableItems;

                return _availableItems;
            }
            protected set
            {
                _availableItems = value;
            }
        }

        public IReadOnlyDictionary<string, T> DisplayValues
        {
            get
            {
                return _displayValues ?? (_displayValues = CreateDisplayValues());
            }
        }

        /// <summary>
        /// Reads AvailableItems during construction, so the overridden hooks run before the
        /// subclass constructor body. When selectedItem is filtered out, SelectedItem stays null.
        /// </summary>
        protected EnumPickListConfigurationParameter(ReceiverConfiguration parent, T selectedItem)
        {
            foreach (var item in AvailableItems)
            {
                if (item.Item.Equals(selectedItem))
                {
                    SelectedItem = item;
                    break;
                }
            }
        }

        protected EnumPickListConfigurationParameter(ReceiverConfiguration parent)
        {
        }

        public override List<Tuple<string, string>> GetAdditionalDescriptions()
        {
            return AvailableItems.Where(item => !string.IsNullOrEmpty(item.Description)).Select(item => new Tuple<string, string>(item.DisplayName, item.Description)).ToList();
        }

        public PickListItem GetItem(T enumValue)
        {
            return AvailableItems.FirstOrDefault(item => enumValue.Equals(item.Item));
        }

        public void Select(T enumValue)
        {
            SelectedItem = GetItem(enumValue);
        }

        protected virtual void SortItems(List<KeyValuePair<string, T>> displayValues)
        {
        }

        protected virtual bool IsEligible(PickListItem value, T enumValue)
        {
            return true;
        }

        protected virtual string GetDescription(T value)
        {
            return null;
        }

        protected virtual IReadOnlyDictionary<string, T> CreateDisplayValues()
        {
            var dictionary = new Dictionary<string, T>();
            // Dictionary.Add throws ArgumentException if two enum values produce the same display
            // text, so display texts must be unique.
            foreach (T item in Types)
            {
                var displayValue = GetDisplayValue(item);
                dictionary.Add(displayValue, item);
            }

            return dictionary;
        }

        public int? GetValueAsInt(object value)
        {
            // Examples: 3 or "3" gives 3; a display text or enum name gives that value's integer;
            // empty text gives null. Any other object goes through Convert.ToInt32 and gives null
            // if that throws.
            if (value is int)
                return (int)value;
            if (value is string)
            {
                string str = (string)value;
                if (string.IsNullOrEmpty(str))
                    return null;
                int number;
                if (int.TryParse(str, out number))
                    return number;
                // A null result here means the text matched nothing.
                object valueFromString = GetValueFromString(str);
                if (valueFromString == null)
                    return null;
                return Convert.ToInt32((T)valueFromString);
            }
            try
            {
                return Convert.ToInt32(value);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public string GetValueAsString(object value)
        {
            switch (value)
            {
                case T _:
                    return ConvertToDisplay((T)value);
                case int _:
                    return ConvertToDisplay((T)value);
                // Any other type, including null, goes through as a string and yields null when it
                // is not one.
                default:
                    return value as string;
            }
        }

        public string ConvertToDisplay(T type)
        {
            // Linear search over the map; a value with no display text falls back to its ToString.
            foreach (var item in DisplayValues)
            {
                if (type.Equals(item.Value))
                    return item.Key;
            }

            return type.ToString();
        }

        /// <summary>
        /// Tries, in order, the exact display text, then an enum name or number ignoring case, then
        /// a plain integer, and returns null when all fail. The value must not be null, because the
        /// dictionary lookup rejects a null key.
        /// </summary>
        public object GetValueFromString(string value)
        {
            if (DisplayValues.ContainsKey(value))
                return DisplayValues[value];

            T result;
            if (Enum.TryParse(value, true, out result))
                return result;

            int number;
            if (int.TryParse(value, out number))
                return (T)(object)number;

            return null;
        }

        /// <summary>
        /// Accepts any integer, including one that names no defined value.
        /// </summary>
        public object GetValueFromInt(int value)
        {
            return (T)(object)value;
        }
    }
}
