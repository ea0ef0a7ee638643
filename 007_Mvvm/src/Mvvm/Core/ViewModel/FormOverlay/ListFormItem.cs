/*
 * A form item picking one string from a list, with a notifying title and an optional validator;
 * the given items are copied into a new list.
 */
using System;
using System.Collections.Generic;
using GalaSoft.MvvmLight;

namespace Mvvm.Core.ViewModel.FormOverlay
{
    public class ListFormItem : FormItem<string>
    {
        private readonly Func<string, bool> _validator;
        private string _title;

        public ListFormItem(string key, string title, IEnumerable<string> items) : this(key, title, items, null)
        {
        }

        public ListFormItem(string key, string title, IEnumerable<string> items, Func<string, bool> validator) :
            base(key)
        {
            Items = new List<string>(items);
            Title = title;
            _validator = validator;
        }

        public IReadOnlyList<string> Items { get; set; }
        public bool ShowHeader { get; set; }

        public string Title
        {
            get => _title;
            set
            {
                _title = value;
                RaisePropertyChanged(nameof(Title));
            }
        }

        /// <summary>
        /// Optional items are judged by the validator alone; required ones must be non-empty first.
        /// Example: required with Value "" is invalid, while optional with no validator is valid
        /// even when empty.
        /// </summary>
        protected override bool ValidateValue()
        {
            if (!IsRequired) return _validator is null || _validator(Value);

            if (string.IsNullOrEmpty(Value)) return false;

            return _validator is null || _validator(Value);
        }
    }
}
