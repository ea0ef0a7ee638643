using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using Galsanex.Storage.Model.TraitValueTypes;
using Microsoft.Extensions.Logging;
using System.Globalization;

namespace Galsanex.ViewModel.TraitDataValues.Editors;

public class DecimalArrayEditor : TraitDataArrayEditor<MutableDecimalTraitData, DecimalTraitData, double>
{
	public DecimalArrayEditor(IRecordValueEditor host, MutableDecimalTraitData traitData)
		: base(host, traitData)
	{
		// Where the decimal separator is a comma, the full numeric input scope is used so the
		// comma can be typed.
		if (CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator == ",")
			InputScope = Galsanex.Storage.Model.MetaData.InputScope.NumbersAndPunctuation;
	}

	public override bool HasDefaultEmptyEditor
	{
		get { return true; }
	}

	protected override async Task OnLoadAsync()
	{
		await base.OnLoadAsync();

		// Keypad setup comes from the first item only; its disabled keys are merged in without
		// duplicates.
		TraitDataArrayItemEditor<MutableDecimalTraitData, DecimalTraitData, double>? value = Values.FirstOrDefault();
		if (value != null)
		{
			LoadCustomKeys(value.CustomKeys);
			foreach (var disabledKey in value.DisabledKeys)
			{
				if (!DisabledKeys.Contains(disabledKey))
					DisabledKeys.Add(disabledKey);
			}
		}
	}

	protected override TraitDataArrayItemEditor<MutableDecimalTraitData, DecimalTraitData, double> CreateEditor(double value, bool isNew)
	{
		return new DecimalTraitDataEditor(this, isNew ? null : value);
	}
}

public class DecimalTraitDataEditor : TraitDataArrayItemEditor<MutableDecimalTraitData, DecimalTraitData, double>
{
	#region Custom Key

	private static CustomKey? _decimalKey;
	private static CustomKey? _negateKey;

	/// <summary>
	/// Built once from the culture current at first use and cached for the process, so a later
	/// culture change does not alter the key.
	/// </summary>
	private static CustomKey DecimalKey => _decimalKey ??= new CustomKey(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);

	#endregion // Custom Key

	#region Construction

	private DecimalTraitMetaData? _metaData;

	public DecimalTraitDataEditor(DecimalArrayEditor parent, double? value)
		: base(parent, value ?? Double.NaN)
	{
		Initialize(value);
	}

	public DecimalTraitDataEditor(IRecordValueEditor host, MutableDecimalTraitData traitData)
		: base(host, traitData)
	{
		double? value = traitData.ValuesCount > 0 ? traitData.Value : null;
		Initialize(value);
	}

	private void Initialize(double? value)
	{
		Value = value;

		_metaData = GetDecimalTraitMetaData();

		if (Max != null || Min != null)
		{
			// Both limits missing leaves Length unset; with only Min set, Max's fallback of 9 wins
			// unless Min's text is longer, e.g. Min -12345678901 gives 12.
			Length = Math.Max(Min?.ToString().Length ?? 0, Max?.ToString().Length ?? 9);
		}

		// A minimum of zero or more makes negative entry pointless, so the negate key is disabled;
		// a null Min compares false and keeps it enabled.
		if (Min >= 0)
			DisabledKeys.Add(NumPadKey.Custom1); // Negate

		if (App.Platform == ApplicationPlatform.Maui)
		{
			// Android OS (BELOW API 30) has a bug where we can't provide keyboard input
			// We use this as a workaround
			var customKeysList = CustomKeys?.ToList() ?? [];
			// Inserting negate after decimal at index 0 puts negate first, then decimal, ahead of
			// any existing custom keys.
			customKeysList.Insert(0, DecimalKey);
			customKeysList.Insert(0, NegateKey);
			LoadCustomKeys(customKeysList.ToArray());
		}

		if (CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator == ",")
			InputScope = Galsanex.Storage.Model.MetaData.InputScope.NumbersAndPunctuation;
	}

	#endregion // Construction

	#region Properties

	public int? Length { get; set; }

	#endregion // Properties

	#region Metadata

	public int? Precision => _metaData?.Precision;

	public double? Min => _metaData?.MinValue;

	public double? Max => _metaData?.MaxValue;

	#endregion // Metadata

	#region Event Handlers

	protected override void OnValueChanged(double oldValue, double newValue)
	{
		base.OnValueChanged(oldValue, newValue);

		// Skip if the values are (or close enough to) the same
		if (Math.Abs(oldValue - newValue) < float.Epsilon)
			return;

		var val = !IsNullOrEmpty(newValue) ? newValue : (double?)null;

		// If the assignment came from outside, we want to update the display as well
		bool succeeded = DecimalInput.TryParse(DisplayValue, out double currDisplayValue);
		// Rewriting the text only when it differs keeps partial input such as "3." intact while
		// typing, since it parses to the value already held.
		if (!succeeded || !Equals(currDisplayValue, val))
			DisplayValue = val is null ? null : val.Value.ToString();

		if (val == null)
		{
			// Deleting data means not valid (if required)
			if (RecordTypeTrait.Required)
				IsValid = false;
			else
			{
				Logger.LogDebug("Empty string is valid for {TraitName} because it is not required", TraitName);
				IsValid = true;
			}
		}
		else if (val < Min || val > Max)
		{
			IsValid = false;
		}
		else
		{
			IsValid = true;
		}
	}

	protected override Task Clear()
	{
		MarkForDelete();

		DisplayValue = null;
		return base.Clear();
	}

	#endregion // Event Handlers

	#region Properties

	public double? Value
	{
		get => IsNullOrEmpty(base.Value) ? null : base.Value;
		// Null is stored as NaN, the marker IsNullOrEmpty treats as empty.
		set => base.Value = value ?? Double.NaN;
	}

	#endregion // Properties

	#region Method Overrides

	/// <summary>
	/// The DisplayValue property holds the internal value of the editor,
	/// while the Value property encapsulates the external, or displayed value.
	/// When the DisplayValue changes, we must sync the internal value
	/// to the external Value property.
	/// </summary>
	/// <param name="previous">Previous string value</param>
	/// <param name="value">New string value</param>
	protected override void OnDisplayValueChanged(string? previous, string? value)
	{
		// If our new input value can be parsed as a double, we assign our value property
		Value = DecimalInput.TryParse(value, out var newValue) ? newValue : null;

		base.OnDisplayValueChanged(previous, value);
	}

	/// <summary>
	/// The value's raw value waits to update the underlying data
	/// until the user is ready (by calling <see cref="TraitDataEditor{TDataView}.CommitToTraitData"/>)
	/// </summary>
	/// <returns>The underlying raw trait value</returns>
	public override object? GetRawValue()
	{
		return TraitData.Value; // Property call to load the value
	}

	public override bool IsNullOrEmpty(double value)
	{
		return double.IsNaN(value);
	}

	public override async Task<bool> HandleNumPadKey(NumPadKey key)
	{
		// Base method handles base keys
		var keyHandled = await base.HandleNumPadKey(key);
		if (keyHandled)
			return true;

		if (key == NumPadKey.Decimal)
		{
			HandleDecimalKey();
			return true;
		}

		var digit = (int)key;
		// Only keys whose numeric value is 0 to 9 are treated as digits and appended as text.
		if (digit >= 0 && digit <= 9)
		{
			DisplayValue += digit.ToString();
			return true;
		}

		return false;
	}

	protected internal override bool HandleCustomKey(CustomKey customKey)
	{
		if (customKey == NegateKey)
		{
			HandleNegateKey();
			return true;
		}
		else if (customKey == DecimalKey)
		{
			HandleDecimalKey();
			return true;
		}
		else
			return base.HandleCustomKey(customKey);
	}
	private static CustomKey NegateKey => _negateKey ??= new CustomKey("-");

	private void HandleDecimalKey()
	{
		if (String.IsNullOrEmpty(DisplayValue))
		{
			// Pressing decimal on empty input yields a leading zero, e.g. "0."; a second decimal
			// press is ignored.
			DisplayValue = "0" + DecimalKey.DisplayKey;
		}
		else if (!DisplayValue.Contains(DecimalKey.DisplayKey))
		{
			DisplayValue += DecimalKey.DisplayKey;
		}
	}

	public void HandleNegateKey()
	{
		// With no value yet, the minus sign is shown as text to start a negative number; otherwise
		// the numeric value is flipped and the display follows through OnValueChanged.
		if (Value == null || String.IsNullOrEmpty(DisplayValue))
		{
			DisplayValue = NegateKey.DisplayKey;
		}
		else
		{
			Value = Value * -1;
		}
	}

	protected override bool? InternalEvaluateCondition(TraitFilter filter)
	{
		// Since this is decimal-specific, try to handle decimal comparisons
		if (string.IsNullOrEmpty(DisplayValue) ||
		    !DecimalInput.TryParse(DisplayValue, out double currentVal) ||
		    !TryGetCompareNumber(filter, out double compareVal))
		{
			// We can't evaluate it as a decimal (invalid display text, null comparison, or filter value not
			// parseable), so we delegate to the parent implementation
			return base.InternalEvaluateCondition(filter);
		}

		return filter.Comparison switch
		{
			Comparison.Equal => currentVal == compareVal,
			Comparison.NotEqual => currentVal != compareVal,
			Comparison.GreaterThan => currentVal > compareVal,
			Comparison.LessThan => currentVal < compareVal,
			Comparison.GreaterThanOrEqual => currentVal >= compareVal,
			Comparison.LessThanOrEqual => currentVal <= compareVal,
			_ => base.InternalEvaluateCondition(filter), // Delegate to the parent implementation for any other comparison types
		};

		static bool TryGetCompareNumber(TraitFilter filter, out double compareValue)
		{
			compareValue = 0;

			var compareObj = filter.GetCompareValue();
			if (compareObj is null)
				return false;

			try
			{
				// Only format, cast and overflow failures are taken as "not a number"; other
				// exceptions propagate.
				compareValue = Convert.ToDouble(compareObj);
				return true;
			}
			catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
			{
				return false;
			}
		}
	}

	#endregion // Method Overrides

	#region Helpers

	public DecimalTraitMetaData? GetDecimalTraitMetaData()
	{
		// Metadata on the record type trait takes precedence over the trait's own.
		return RecordTypeTrait.MetaData?.DecimalMetaData ?? Trait.MetaData?.DecimalMetaData;
	}

	#endregion // Helpers

	#region IRecordValueEditor

	protected internal override bool CommitToTraitData()
	{
		// Without a value, existing data is marked as deleted
		if (Value == null)
		{
			if (ExistsInDatabase)
			{
				TraitData.Deleted = true;
				return true;
			}
			else
			{
				return false;
			}
		}

		TraitData.Value = Value.Value;
		return true;
	}

	#endregion // IRecordValueEditor

	#region Factory

	// For a single decimal value a single row is sufficient
	public static TraitDataEditor<MutableDecimalTraitData> Create(IRecordValueEditor parent, DecimalTraitData existingData)
	{
		// A missing existing record starts a new, empty trait data for the parent's trait.
		var traitData = existingData == null ?
									new MutableDecimalTraitData(parent.Trait, null) :
									new MutableDecimalTraitData(existingData);

		switch ((DecimalValueTypes?)parent.Trait.ValueType)
		{
			case null:
			case DecimalValueTypes.Default:
				return new DecimalTraitDataEditor(parent, traitData);
			case DecimalValueTypes.List:
				return new DecimalArrayEditor(parent, traitData);
			default:
				// Choose by the number of values stored
				parent.Logger.LogError("Unsupported decimal recordType data view model type {ValueType}", parent.Trait.ValueType);
				// An unknown value type still gets an editor, chosen by how many values are
				// stored.
				return traitData.ValuesCount > 1 ?
							new DecimalArrayEditor(parent, traitData) :
							new DecimalTraitDataEditor(parent, traitData);
		}
	}

	#endregion // Factory
}
