/*
 * Holds the typed value a conditional action carries, such as the number or text for a set-value
 * action. Value raises change notification, and IConditionalActionDataViewModel gives an untyped
 * view of it. The small subclasses only fix the type; the date one stores UTC and returns local
 * time.
 */
using System;
using GalaSoft.MvvmLight;

namespace Galsanex.ViewModel.FormDesign.Conditions
{
    public class ConditionalActionDataViewModel<T> : ViewModelBase, IConditionalActionDataViewModel<T>
    {
        protected T _value;

        public virtual T Value
        {
            get => _value;
            set => Set(ref _value, value);
        }

        /// <summary>
        /// Subclasses override this when the stored value is not what should be saved as action
        /// data.
        /// </summary>
        public virtual object GetConditionalActionData()
        {
            return Value;
        }

        #region IConditionalActionDataViewModel Implementation

        public virtual string DisplayValue => Value?.ToString();
        object IConditionalActionDataViewModel.Value => Value;

        #endregion IConditionalActionDataViewModel Implementation
    }


    public class NumericConditionalActionControl : ConditionalActionDataViewModel<int>
    {
    }

    public class DecimalConditionalActionControl : ConditionalActionDataViewModel<double>
    {
    }

    public class BoolConditionalActionControl : ConditionalActionDataViewModel<bool>
    {
    }

    public class DateConditionalActionControl : ConditionalActionDataViewModel<DateTime>
    {
        public override DateTime Value
        {
            get => _value.ToLocalTime();
            set => _value = value.ToUniversalTime();
        }
    }

    public class TextConditionalActionControl : ConditionalActionDataViewModel<string>
    {
    }
}
