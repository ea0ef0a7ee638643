/*
 * Edits one whole-number trait value: a standalone value, or one item of a NumberArrayEditor. The
 * backing value is a long where long.MinValue means "no value", and Value turns that into null.
 * Keypad digits are appended to the current number. Stepper commands add or subtract the increment
 * and clamp to the metadata range. On iOS a negate custom key is offered. Other custom keys either
 * replace the whole value or toggle flag bits in its lowest byte. Every value change goes through
 * the private OnValueChanged, which rebuilds DisplayValue, sets IsValid and can auto-advance once
 * enough digits are typed; DisplayValue edits are parsed back into Value.
 */
using Galsanex.Storage.Model.Mutable;
using Microsoft.Extensions.Logging;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using Galsanex.Storage.Model.MetaData;
using GARRINIX;
using EndianAwareBitConverter = GARRINIX.Devices.Ublox.EndianAwareBitConverter;

namespace Galsanex.ViewModel.TraitDataValues.Editors
{
    public class NumberTraitDataEditor : TraitDataArrayItemEditor<
        MutableNumberTraitData,
        Galsanex.Storage.Model.TraitData.NumberTraitData,
        long>
    {
        /// <summary>
        /// Null when the trait has no numeric metadata; the range and increment then fall back to
        /// fixed defaults.
        /// </summary>
        private readonly NumericTraitMetaData? _metaData;
        private AsyncRelayCommand? _decrementCommand;
        private AsyncRelayCommand? _incrementCommand;

        /// <summary>
        /// Set only while Increment or Decrement runs, so stepping into a full-length value does
        /// not jump to the next editor.
        /// </summary>
        private bool _preventAutoAdvance;
        /// <summary>
        /// True while the override of OnValueChanged rebuilds DisplayValue, so
        /// OnDisplayValueChanged does not parse that text back into Value.
        /// </summary>
        private bool _valueChanging;
        /// <summary>
        /// Set when negate is pressed with no value: "-" is shown and the next digit makes the
        /// number negative.
        /// </summary>
        private bool _pendingNegative;

        private static readonly CustomKey _negateKey = new("-");

        /// <summary>
        /// Array-item constructor; a null value is stored as the long.MinValue sentinel.
        /// </summary>
        public NumberTraitDataEditor(NumberArrayEditor parent, long? value) : base(parent, value ?? long.MinValue)
        {
            _metaData = GetNumericMetaData();
            // Length is the widest printed bound, and the auto-advance and digit-entry checks
            // compare against it. With the default range, "-999999999999999" gives 16; with a
            // range of 0..500 it is 3.
            Length = Math.Max(MinValue.ToString().Length, MaxValue.ToString().Length);
            InitializeNegateKey();
        }

        /// <summary>
        /// Standalone constructor: an active original keeps its value, otherwise the metadata
        /// default is used, otherwise the editor starts empty.
        /// </summary>
        public NumberTraitDataEditor(IRecordValueEditor host, MutableNumberTraitData traitData) : base(host, traitData)
        {
            _metaData = GetNumericMetaData();
            Length = Math.Max(MinValue.ToString().Length, MaxValue.ToString().Length);

            // Load set value and metadata
            if (traitData.Original?.IsActive == true)
            {
                Value = traitData.Value; // Existing value
            }
            else if (_metaData?.DefaultValue is not null)
            {
                Value = _metaData.DefaultValue.Value;
            }
            else Value = null;

            // Disable keys
            DisabledKeys.Add(NumPadKey.Add);
            DisabledKeys.Add(NumPadKey.Remove);
            InitializeNegateKey();
        }

        public int Length { get; }

        internal static CustomKey NegateKey => _negateKey;

        /// <summary>
        /// True when at least one custom key is neither a replace key nor the negate key, i.e. the
        /// value carries flag bits in its lowest byte.
        /// </summary>
        private bool HasAppendKeys { get => CustomKeys?.Any(k => k.IsReplace != true && !ReferenceEquals(k, _negateKey)) == true; }

        /// <summary>
        /// On iOS the keypad offers no minus key, so a negate custom key is added
        /// (disabled when the trait does not allow negative numbers).
        /// Elsewhere a numeric input scope is requested when negative numbers are allowed.
        /// </summary>
        private void InitializeNegateKey()
        {
            if (App.Platform == Mvvm.Core.ApplicationPlatform.Ios)
            {
                // make sure custom keys are loaded
                if (CustomKeys?.Length > 0) return; // already setup

                LoadCustomKeys([NegateKey]);

                // Disable key for positive only data
                if (MinValue >= 0) DisabledKeys.Add(NumPadKey.Custom1);

                return;
            }

            // Non-iOS platforms get a numeric input scope only for signed ranges, and an input
            // scope that is already set is kept.
            if (MinValue < 0)
            {
                InputScope ??= Galsanex.Storage.Model.MetaData.InputScope.Number;
            }
        }

        public long MinValue => _metaData?.MinValue ?? -999999999999999;

        public long MaxValue => _metaData?.MaxValue ?? 999999999999999;

        public int IncrementSize => _metaData?.Increment ?? 1;

        /// <summary>
        /// Called when the backing value changes underneath the view model.
        /// </summary>
        protected override void OnValueChanged(long oldValue, long newValue)
        {
            // The order matters: the display and validity are rebuilt, the stepper buttons
            // re-check their limits, and then the base is notified; the flag is cleared last so
            // later user edits are parsed again.
            _valueChanging = true;
            OnValueChanged(newValue);
            DecrementCommand.InvalidateCanExecute();
            IncrementCommand.InvalidateCanExecute();
            base.OnValueChanged(oldValue, newValue);
            _valueChanging = false;
        }

        #region  Properties

        public long? Value
        {
            // Maps the long.MinValue sentinel to null, and null back to it on set, so a real
            // long.MinValue cannot be stored.
            get => base.Value == long.MinValue ? null : base.Value;
            set => base.Value = value ?? long.MinValue;
        }

        public AsyncRelayCommand DecrementCommand =>
            _decrementCommand ??= new(Decrement, CanDecrement);

        public AsyncRelayCommand IncrementCommand =>
            _incrementCommand ??= new(Increment, CanIncrement);

        /// <summary>
        /// Flag byte used by append keys; it is null when there is no value or no append keys
        /// exist.
        /// </summary>
        public byte? CurrentAppendByte
        {
            get
            {
                if (Value is null) return null;
                if (!HasAppendKeys) return null;
                // Only the lowest byte of the value is read.
                return (byte)(Value.Value & 0xFF);
            }
        }

        /// <summary>
        /// The value with its flag byte cleared, used as the digit prefix when typing; for example
        /// 0x1203 becomes 0x1200 when append keys exist.
        /// </summary>
        protected long? ValueNoAppend
        {
            get {
                if (Value is null) return null;
                if (!HasAppendKeys) return Value;
                return Value.Value & ~0xFFL;
            }
        }

        #endregion

        #region Overrides

        protected override void OnDisplayValueChanged(string? previous, string? value)
        {
            base.OnDisplayValueChanged(previous, value);

            // Text written by OnValueChanged is already in sync with Value.
            if (_valueChanging) return;

            // Handle a negative prefix already typed
            if (value == "-")
            {
                // A lone "-" is a negative number still being typed: Value is left as it is, and
                // it counts as valid only if the trait is optional.
                IsValid = !RecordTypeTrait.Required;
                return;
            }

            if (string.IsNullOrWhiteSpace(value))
            {
                _pendingNegative = false;
                Value = null;
                IsValid = !RecordTypeTrait.Required;
                return;
            }
            if (long.TryParse(value, out var longValue))
            {
                IsValid = true;
                Value = longValue;
            }
            else
            {
                // Unparseable text marks the editor invalid but keeps the previous Value.
                IsValid = false;
            }
        }

        public override object? GetRawValue() => TraitData?.Value;

        /// <summary>
        /// The sentinel is the only value treated as empty.
        /// </summary>
        public override bool IsNullOrEmpty(long value) => value == long.MinValue;

        #endregion

        /// <summary>
        /// Picks what to show for a value. A replace key whose alias equals the whole value shows
        /// its display key. Otherwise, when append keys exist, the first append key whose bit is
        /// set in the flag byte shows its display key. Failing both, the number itself is shown and
        /// checked against the range.
        /// </summary>
        private void OnValueChanged(long value)
        {

            if (IsNullOrEmpty(value))
            {
                _pendingNegative = false;
                DisplayValue = null;
                IsValid = !RecordTypeTrait.Required;
                return;
            }
            var withheldkey = CustomKeys?.FirstOrDefault(k => k.IsReplace == true && k.NumericAlias == value);
            if (withheldkey == null && HasAppendKeys)
            {
                byte[] bytes;
                // Values outside the int range use the 8-byte form. The flag byte is still
                // cleared with ToInt32 below, which reads only the first 4 bytes.
                if (value is >= int.MinValue and <= int.MaxValue)
                {
                    bytes = EndianAwareBitConverter.GetBytes(Convert.ToInt32(value));
                }
                else
                {
                    bytes = EndianAwareBitConverter.GetBytes(Convert.ToInt64(value));
                }

                var appendByte = bytes[0];

                // The flag byte is taken from bytes[0] of the converter's output, and the key's
                // NumericAlias selects the bit to test.
                withheldkey = CustomKeys?.FirstOrDefault(k => k.NumericAlias is not null && k.IsReplace != true && appendByte.IsBitSet((byte)k.NumericAlias.Value));
                if (withheldkey != null)
                {
                    bytes[0] = 0;
                    value = EndianAwareBitConverter.ToInt32(bytes, 0);
                }
            }

            if (withheldkey != null)
            {
                if (withheldkey.IsReplace == true)
                {
                    DisplayValue = withheldkey.DisplayKey;

                    // Choosing the reserved MSF key moves the parent array to its next item.
                    if (withheldkey.DisplayKey == ReservedTraits.IxriVanTraits.MSF)
                    {
                        ParentArray?.NextCommand.Execute(null);
                    }
                }
                else
                {
                    DisplayValue = withheldkey.DisplayKey;

                    if (withheldkey.DisplayKey == ReservedTraits.IxriVanTraits.MSF)
                    {
                        ParentArray?.NextCommand.Execute(null);
                    }
                }
            }
            else
            {
                DisplayValue = value.ToString();

                // An out-of-range number is still displayed but marked invalid; it is not clamped
                // here.
                if (value >= MinValue && value <= MaxValue)
                {
                    IsValid = true;

                    // Auto-advance needs the display to be at least Length characters long (e.g.
                    // "500" for a range of 0..500) and this editor to be focused or selected.
                    if (DisplayValue.Length >= Length && !_preventAutoAdvance)
                    {
                        if (IsFocused || IsSelected)
                        {
                            Logger.LogDebug($"Met length criteria to auto advance next from {TraitName}");
                            GoNext().SafeFireAndForget();
                        }
                        else
                        {
                            Logger.LogDebug($"{TraitName} is not focused/selected so it will not auto-advance");
                        }
                    }
                }
                else
                {
                    IsValid = false;
                }
            }
        }

        public override async Task<bool> HandleNumPadKey(NumPadKey key)
        {
            // Inside an array, Add and Remove create or delete items; a pending "-" with no digits
            // is discarded before adding.
            if (ParentArray != null)
            {
                if (key == NumPadKey.Add)
                {
                    if (_pendingNegative && Value is null)
                    {
                        _pendingNegative = false;
                        DisplayValue = null;
                    }

                    if (CanAddNew())
                    {
                        await AddNew();
                    }

                    return true;
                }
                if (key == NumPadKey.Remove)
                {
                    if (CanRemove())
                    {
                        await Remove();
                    }

                    return true;
                }
            }

            // Keys the base class handles take priority over digit entry.
            if (await base.HandleNumPadKey(key))
                return true;

            int keyCode = (int)key;
            // Only NumPadKey values 0-9 are treated as digits.
            if (keyCode is >= 0 and <= 9)
            {
                // A null prefix concatenates as empty, so the first digit gives "4"; with Value 12
                // and key 3 the result is "123".
                var stringValue = ValueNoAppend + keyCode.ToString(); // Previous value + new key to value

                if (_pendingNegative && !stringValue.StartsWith("-"))
                {
                    stringValue = "-" + stringValue;
                }
                _pendingNegative = false;

                // With Length 3 and Value 500, pressing 1 gives "5001", which is too long, so
                // entry restarts at 1.
                if (stringValue.Length > Length)
                {
                    Value = keyCode; // We had a multi stroke entry in progress, refresh and start again with this key
                    return true;
                }
                // The typed number gets the current flag byte ORed back, so digit entry keeps any
                // set flags.
                Value = ReappendCustomKeys(Convert.ToInt64(stringValue));
                return true;
            }

            return false;
        }

        private void HandleNegateKey()
        {
            // With no value, negate only toggles the pending "-" display; with a value, the sign
            // is flipped at once.
            if (Value is null)
            {
                _pendingNegative = !_pendingNegative;
                DisplayValue = _pendingNegative ? "-" : null;
                return;
            }
            Value = -Value;
        }

        private long ReappendCustomKeys(long value)
        {
            if (CurrentAppendByte is null) return value;
            return (value & ~0xFFL) | CurrentAppendByte.Value;
        }

        protected internal override bool HandleCustomKey(CustomKey customKey)
        {
            if (ReferenceEquals(customKey, NegateKey))
            {
                HandleNegateKey();
                return true;
            }

            // Replace keys overwrite the whole value with their alias.
            if (customKey.IsReplace == true)
            {
                Value = customKey.NumericAlias;
                return true;
            }

            int index = Index;
            // An empty array item sends the flag key to the previous item, so flags are applied to
            // the last entered number.
            if (Value is null && ParentArray != null && index > 0)
            {
                return ((NumberTraitDataEditor)ParentArray.Values[index - 1]).HandleCustomKey(customKey);
            }
            // Negative values take no flag keys; returning false reports the key as unhandled.
            if (Value < 0) return false;

            byte[] bytes;
            if (Value is null || Value <= int.MaxValue)
            {
                bytes = EndianAwareBitConverter.GetBytes(Convert.ToInt32(Value.GetValueOrDefault()));
            }
            else { bytes = EndianAwareBitConverter.GetBytes(Convert.ToInt64(Value.Value)); }

            // The alias is clamped to 0..255 before it is used as the bit selector.
            byte aliasByte = Convert.ToByte(Math.Min(Math.Abs(customKey.NumericAlias.GetValueOrDefault()), 255));
            if (bytes[0].IsBitSet(aliasByte))
            {
                bytes[0] = bytes[0].SetBit(aliasByte, false); // turn off
            }
            else
            {
                bytes[0] = bytes[0].SetBit(aliasByte, true); // turn on
            }

            // Only the low byte changes; the higher bytes of the value are kept.
            Value = (Value.GetValueOrDefault() & ~0xFFL) | bytes[0];

            return true;
        }

        /// <summary>
        /// A null Value is not equal to MinValue, so both steppers stay enabled on an empty editor.
        /// </summary>
        private bool CanDecrement() => Value != MinValue;

        private bool CanIncrement() => Value != MaxValue;

        private Task Increment()
        {
            _preventAutoAdvance = true;
            try
            {
                // An empty editor starts at MinValue whichever direction is stepped.
                if (Value is null)
                {
                    Value = MinValue;
                    return Task.CompletedTask;
                }

                // The result is clamped to the range: with range 0..10 and increment 3, 9 + 3 = 12
                // becomes 10.
                Value = Value + IncrementSize;
                if (Value > MaxValue) Value = MaxValue;
                if (Value < MinValue) Value = MinValue;
            }
            finally
            { _preventAutoAdvance = false; }

            return Task.CompletedTask;
        }

        private Task Decrement()
        {
            _preventAutoAdvance = true;

            try
            {
                if (Value is null)
                {
                    Value = MinValue;
                    return Task.CompletedTask;
                }
                Value = Value - IncrementSize;
                if (Value > MaxValue) Value = MaxValue;
                if (Value < MinValue) Value = MinValue;
            }
            finally
            { _preventAutoAdvance = false; }

            return Task.CompletedTask;
        }

        protected internal override bool CommitToTraitData()
        {
            // An empty editor writes nothing and reports that no value was committed.
            if (Value == null) return false;
            TraitData!.Value = Value.Value;
            return true;
        }

        public static TraitDataEditor<MutableNumberTraitData> Create(IRecordValueEditor parent, Galsanex.Storage.Model.TraitData.NumberTraitData? numberTraitData)
        {
            // The trait's ValueType chooses the editor subclass, and a null ValueType is read as
            // 0. An unknown type is logged and falls back to a plain NumberTraitDataEditor.
            var valueType = (Galsanex.Storage.Model.TraitValueTypes.NumberValueTypes)(parent.Trait.ValueType ?? 0);
            // Stored data is wrapped for editing; when there is none, a new empty mutable record
            // is made for the trait.
            var data = numberTraitData is not null ? new MutableNumberTraitData(numberTraitData) : new MutableNumberTraitData(parent.Trait, null, []);

            return valueType switch
            {
                Galsanex.Storage.Model.TraitValueTypes.NumberValueTypes.Default => new NumberTraitDataEditor(parent, data),
                Galsanex.Storage.Model.TraitValueTypes.NumberValueTypes.Rating => new RatingTraitDataEditor(parent, data),
                Galsanex.Storage.Model.TraitValueTypes.NumberValueTypes.List => new NumberArrayEditor(parent, data),
                Galsanex.Storage.Model.TraitValueTypes.NumberValueTypes.Sequence => new SequenceNumberTraitDataEditor(parent, data),
                _ => OnError()
            };

            NumberTraitDataEditor OnError()
            {
                parent.Logger.LogError($"Unsupported numeric recordType data view model type {valueType}");
                return new NumberTraitDataEditor(parent, data);
            }
        }
    }
}
