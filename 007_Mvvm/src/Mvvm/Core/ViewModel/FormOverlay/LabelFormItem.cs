/*
 * Text shown as a form item: the key is a new GUID per instance, boldness can change with
 * notification, and validation always passes, so it never blocks OK.
 */
using System;
using GalaSoft.MvvmLight;

namespace Mvvm.Core.ViewModel.FormOverlay
{
    public class LabelFormItem : FormItem<string>
    {
        private bool _isBold;

        public LabelFormItem(string text) : base(Guid.NewGuid().ToString())
        {
            Value = text;
        }

        public bool IsBold
        {
            get => _isBold;
            set
            {
                _isBold = value;
                RaisePropertyChanged(nameof(IsBold));
            }
        }

        protected override bool ValidateValue()
        {
            return true;
        }
    }
}
