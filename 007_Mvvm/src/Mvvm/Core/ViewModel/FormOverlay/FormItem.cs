/*
 * Base for form fields: each has a fixed key, an untyped value and a required flag that starts
 * true, and its validity is computed by the subclass on every read. A changed Value also raises
 * IsValidValue so bindings re-check it; the generic subclass casts the same value to its type.
 */
using GalaSoft.MvvmLight;

namespace Mvvm.Core.ViewModel.FormOverlay
{
    public abstract class FormItem : ViewModelBase
    {
        private object _value;

        protected FormItem(string key)
        {
            Key = key;
            IsRequired = true;
        }

        public string Key { get; }

        public virtual object Value
        {
            get => _value;
            set
            {
                if (Set(ref _value, value)) RaisePropertyChanged(nameof(IsValidValue));
            }
        }

        public bool IsRequired { get; set; }

        public bool IsValidValue => ValidateValue();

        protected abstract bool ValidateValue();
    }

    public abstract class FormItem<T> : FormItem
    {
        protected FormItem(string key) : base(key)
        {
        }

        public new T Value
        {
            get => (T)base.Value;
            set => base.Value = value;
        }
    }
}
