/*
 * Keeps form items in a string-keyed dictionary behind the IDictionary interface, with two Add
 * shortcuts: one keys an item by its own Key, the other wraps text in a label item. The indexer
 * getter checks the top level first and then searches depth-first inside any item that itself
 * enumerates form items, so nested items can be fetched by key. Its setter and the other members
 * see only the top level, and every Add throws on a key already present, as Dictionary.Add does.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Mvvm.Core.ViewModel.FormOverlay
{
    public class FormDictionary : IFormDictionary
    {
        private readonly Dictionary<string, FormItem> _items = new();

        IEnumerator<KeyValuePair<string, FormItem>> IEnumerable<KeyValuePair<string, FormItem>>.GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        void ICollection<KeyValuePair<string, FormItem>>.Add(KeyValuePair<string, FormItem> item)
        {
            _items.Add(item.Key, item.Value);
        }

        public void Clear()
        {
            _items.Clear();
        }

        bool ICollection<KeyValuePair<string, FormItem>>.Contains(KeyValuePair<string, FormItem> item)
        {
            // Matches only when the key exists and the stored item Equals the given one.
            return _items.ContainsKey(item.Key) && _items[item.Key].Equals(item.Value);
        }

        public void CopyTo(KeyValuePair<string, FormItem>[] array, int arrayIndex)
        {
            ((IDictionary<string, FormItem>)_items).CopyTo(array, arrayIndex);
        }

        bool ICollection<KeyValuePair<string, FormItem>>.Remove(KeyValuePair<string, FormItem> item)
        {
            return _items.Remove(item.Key);
        }

        public int Count => _items.Count;

        public bool IsReadOnly => false;

        public bool ContainsKey(string key)
        {
            return _items.ContainsKey(key);
        }

        void IDictionary<string, FormItem>.Add(string key, FormItem value)
        {
            _items.Add(key, value);
        }

        public bool Remove(string key)
        {
            return _items.Remove(key);
        }

        public bool TryGetValue(string key, out FormItem value)
        {
            return _items.TryGetValue(key, out value);
        }

        public FormItem this[string key]
        {
            get => FindKey(key);
            set => _items[key] = value;
        }

        public ICollection<string> Keys => _items.Keys;

        public ICollection<FormItem> Values => _items.Values;

        public IEnumerator GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        public void Add(FormItem formItem)
        {
            _items.Add(formItem.Key, formItem);
        }

        /// <summary>
        /// The label gets a freshly generated key, so repeated texts never collide and the caller
        /// never learns the key.
        /// </summary>
        public void Add(string label, bool isBold = false)
        {
            var formItem = new LabelFormItem(label)
            {
                IsBold = isBold
            };

            _items.Add(formItem.Key, formItem);
        }

        /// <summary>
        /// Example: a key absent at the top level but held inside an item that enumerates form
        /// items is found by the recursive search; a key absent everywhere throws
        /// KeyNotFoundException.
        /// </summary>
        private FormItem FindKey(string key)
        {
            if (_items.ContainsKey(key)) return _items[key];

            return FindKey(key, _items.Values) ?? throw new KeyNotFoundException($"{key} was not found");
        }

        private static FormItem FindKey(string key, IEnumerable<FormItem> values)
        {
            foreach (var value in values)
            {
                if (value.Key.Equals(key)) return value;

                // Items that enumerate form items are searched as sub-forms, so lookup reaches any
                // depth.
                if (value is IEnumerable<FormItem> nested)
                {
                    var found = FindKey(key, nested);

                    if (found != null) return found;
                }
            }

            // A missing key yields null here; the top-level lookup throws when nothing is found.
            return null;
        }
    }
}
