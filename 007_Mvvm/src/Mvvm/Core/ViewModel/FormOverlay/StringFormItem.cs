/*
 * Describes a single text field of a form, with display settings that each raise a property change
 * when set. Validation combines the inherited required check with an optional predicate, supplied
 * by the caller, over the current text.
 */
using System;

namespace Mvvm.Core.ViewModel.FormOverlay
{
    public class StringFormItem : FormItem<string>
    {
        private readonly Func<string, bool> _validator;
        private string _displayName;
        /// <summary>
        /// No limit by default; ValidateValue does not check this value.
        /// </summary>
        private int _maxLength = int.MaxValue;
        private bool _readOnly;
        private bool _showHeader = true;

        public StringFormItem(string key)
            : this(key, null)
        {
        }

        public StringFormItem(string key, string displayName)
            : this(key, displayName, null)
        {
        }

        /// <summary>
        /// A null validator accepts any text that passes the required check.
        /// </summary>
        public StringFormItem(string key, string displayName, Func<string, bool> validator)
            : base(key)
        {
            DisplayName = displayName;
            _validator = validator;
            if (!string.IsNullOrEmpty(displayName))
                ShowHeader = true;
        }

        public string DisplayName
        {
            get => _displayName;
            set
            {
                _displayName = value;
                RaisePropertyChanged(nameof(DisplayName));
            }
        }

        public int MaxLength
        {
            get => _maxLength;
            set
            {
                _maxLength = value;
                RaisePropertyChanged(nameof(MaxLength));
            }
        }

        public bool ReadOnly
        {
            get => _readOnly;
            set
            {
                _readOnly = value;
                RaisePropertyChanged(nameof(ReadOnly));
            }
        }

        public bool ShowHeader
        {
            get => _showHeader;
            set
            {
                _showHeader = value;
                RaisePropertyChanged(nameof(ShowHeader));
            }
        }

        protected override bool ValidateValue()
        {
            // A required field fails on null or empty text before the validator runs; text made
            // only of whitespace passes this check.
            if (IsRequired && string.IsNullOrEmpty(Value))
                return false;

            // For example, a field that is not required, with empty text and no validator, gives
            // true; with the validator s => s.Length <= 5, the text abcdef gives false.
            return _validator == null || _validator(Value);
        }
    }
}
