/*
 * Backs one editable numeric setting of a trait (minimum, maximum, increment, default or
 * precision) and seeds it from the record type's or the trait's numeric or decimal metadata. Text
 * typed by the user goes through StringValue, which parses it in the current culture and feeds
 * Value. Every change to Value runs ValidateValue. Validation checks magnitude limits, checks that
 * Min stays below the sibling Max control's value among the parent's edit controls, and requires
 * whole numbers for date-time traits. The increment and decrement commands step Value by one and
 * write the result back as text.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using Galsanex.Properties;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.TraitValueTypes;

namespace Galsanex.ViewModel;

public abstract class NumericMetaDataBase : EditControlViewModel {
    RelayCommand? _decrementCommand = null;
    RelayCommand? _incrementCommand = null;
    double? _value;
    string? _stringValue;

    protected NumericMetaDataBase(MetaType type, ITraitConfiguration parent)
        : base(parent, ToDisplayName(type)) {

        Type = type;
        HeaderSubText = StringResources.NumericMetaData_Optional;

        // Record-type metadata wins over the trait's own. Numeric metadata is checked first, and
        // when it is present the decimal metadata is never read. Under numeric metadata a
        // Precision type has no case and throws.
        var trait = RecordTypeTrait.MetaData?.NumericMetaData ?? Trait.MetaData?.NumericMetaData!;
        if (trait != null) {
            switch (type) {
                case MetaType.Min:
                    Value = trait.MinValue;
                    break;

                case MetaType.Max:
                    Value = trait.MaxValue;
                    break;

                case MetaType.Increment:
                    Value = trait.Increment;
                    break;

                case MetaType.Default:
                    Value = trait.DefaultValue;
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }

            return;
        }

        // When neither source has numeric or decimal metadata, both branches are skipped and Value
        // stays null.
        var decimalTrait = RecordTypeTrait.MetaData?.DecimalMetaData ?? Trait.MetaData?.DecimalMetaData!;
        if (decimalTrait != null) {
            switch (type) {
                case MetaType.Min:
                    Value = decimalTrait.MinValue;
                    break;

                case MetaType.Max:
                    Value = decimalTrait.MaxValue;
                    break;

                case MetaType.Increment:
                    Value = decimalTrait.Increment;
                    break;

                case MetaType.Default:
                    Value = decimalTrait.DefaultValue;
                    break;

                case MetaType.Precision:
                    Value = decimalTrait.Precision;
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }

            return;
        }
    }

    public enum MetaType {
        Min,
        Max,
        Increment,
        Default,
        Precision,
    }

    public MetaType Type { get; }

    public double? Value {
        get => _value;
        set {
            if (SetProperty(ref _value, value)) {
                ValidateValue();
            }
        }
    }

    public string? StringValue {
        // Returns the raw text last entered, even when it is unparseable, so the user's input is
        // not overwritten. It falls back to the formatted Value only until some text has been set.
        get => _stringValue ?? Value?.ToString();

        set {
            var oldValue = _stringValue;
            _stringValue = value;

            if (string.IsNullOrWhiteSpace(value)) {
                Value = null;
                ValidateValue();
            } else if (double.TryParse(value, NumberStyles.Any, CultureInfo.CurrentCulture, out var i)) {
                Value = i;
                ValidateValue();
            } else {
                // Unparseable text leaves Value at its previous number, and only the error state
                // marks the input as bad.
                IsValid = false;
                ErrorMessage = StringResources.NumericMetaData_InvalidNumberFormat;
            }

            // Notifies only when the text really changed. The Value setter raises its own
            // notification separately.
            if (oldValue != value) {
                OnPropertyChanged(nameof(StringValue));
            }
        }
    }

    public RelayCommand IncrementCommand => _incrementCommand ?? (_incrementCommand = new RelayCommand(Increment));
    public RelayCommand DecrementCommand => _decrementCommand ?? (_decrementCommand = new RelayCommand(Decrement));

    public override void ValidateValue() {
        // Without the parent's edit-control list there are no siblings to compare with, so the
        // method returns and ErrorMessage keeps its current value.
        if (Parent?.EditControls == null) {
            return;
        }

        string? validationError = null;
        MetaType? dependentType = null;
        switch (Type) {
            case MetaType.Min:
                dependentType = MetaType.Max;
                break;

            case MetaType.Max:
                dependentType = MetaType.Min;
                break;

            case MetaType.Default:
            case MetaType.Increment:
            case MetaType.Precision:
            default:
                break;
        }

        // The bounds are asymmetric: above 999,999,999,999,999 (15 nines) is too large, and below
        // -99,999,999,999,999 (14 nines) is too small. A null Value skips every check and clears
        // the error.
        if (Value > 999999999999999) {
            validationError = StringResources.NumericMetaData_ValueTooLarge;
        } else if (Value < -99999999999999) {
            validationError = StringResources.NumericMetaData_ValueTooSmall;
        } else if (Value != null) {
            // For Default, Increment and Precision, dependentType is null, so no control's Type
            // equals it and dependent ends up null.
            var dependent = Parent.EditControls.OfType<NumericMetaDataBase>().FirstOrDefault(t => t.Type == dependentType);
            if (dependent != null && dependentType.HasValue) {
                if (dependentType.Value == MetaType.Max) {
                    // A comparison against a null sibling Value is false, so an empty sibling
                    // never causes an error. Equal values fail, e.g. Min 5 against Max 5.
                    if (Value >= dependent.Value) {
                        validationError = StringResources.NumericMetaData_MinMustBeLessThanMax;
                    }
                } else {
                    if (Value <= dependent.Value) {
                        validationError = StringResources.NumericMetaData_MaxMustBeGreaterThanMin;
                    }
                }
            }

            // Because && binds tighter than ||, whole numbers are required for DateTime traits, or
            // for String traits whose ValueType equals DateTimeValueTypes.DateAndTime.
            var mustBeInt = RecordTypeTrait.Trait.DataType == DataType.DateTime || RecordTypeTrait.Trait.DataType == DataType.String && RecordTypeTrait.Trait.ValueType == (int)DateTimeValueTypes.DateAndTime;
            if (validationError == null && mustBeInt) {
                // Any fractional part fails, e.g. 2.5 % 1 gives 0.5. A value of -2.5 gives -0.5,
                // which is why Math.Abs is applied.
                if (Math.Abs(Value.Value % 1) > double.Epsilon) {
                    validationError = StringResources.NumericMetaData_MustBeInteger;
                }
            }

            // When this value is now valid but the sibling still shows an error (e.g. Min was
            // above Max), the sibling is revalidated so its stale message clears. The sibling's
            // pass then finds this control's ErrorMessage null and stops, so the two calls do not
            // recurse endlessly.
            if (validationError == null && dependent?.ErrorMessage != null) {
                ErrorMessage = null;
                dependent.ValidateValue();
                return;
            }
        }

        ErrorMessage = validationError;
    }

    void Increment() {
        try {
            if (Value == null) {
                // On an empty field the first press seeds a start value instead of stepping: 9 for
                // Max, 0 otherwise. The finally block still runs after the early return.
                if (Type == MetaType.Max) {
                    Value = 9;
                } else {
                    Value = 0;
                }

                return;
            }

            Value += 1;
        } finally {
            if (Value != null) {
                // Rewriting StringValue keeps the shown text in step with Value. Without it, the
                // getter would keep returning the older typed text.
                StringValue = Value.Value.ToString(CultureInfo.CurrentCulture);
            }
        }
    }

    void Decrement() {
        try {
            if (Value == null) {
                if (Type == MetaType.Max) {
                    // Decrementing an empty Max starts from 9999, and every other type starts from
                    // 0.
                    Value = 9999;
                } else {
                    Value = 0;
                }

                return;
            }

            Value -= 1;
        } finally {
            if (Value != null) {
                StringValue = Value.Value.ToString(CultureInfo.CurrentCulture);
            }
        }
    }

    /// <summary>
    /// Supplies the localized header passed to the base constructor. Unknown types throw.
    /// </summary>
    static string ToDisplayName(MetaType type) {
        switch (type) {
            case MetaType.Min:
                return StringResources.NumericMetaData_MinValue;

            case MetaType.Max:
                return StringResources.NumericMetaData_MaxValue;

            case MetaType.Increment:
                return StringResources.NumericMetaData_IncrementSize;

            case MetaType.Default:
                return StringResources.NumericMetaData_DefaultValue;

            case MetaType.Precision:
                return StringResources.NumericMetaData_Precision;

            default:
                throw new ArgumentOutOfRangeException(nameof(type), type, null);
        }
    }
}
