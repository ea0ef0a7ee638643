/*
 * Edits a yes/no trait value held as a nullable flag, where null means unanswered. The two labels
 * come from the selectable values of the record type's trait metadata, then the trait's own, then
 * Yes/No. Buttons, num pad keys and the false-side property all funnel into IsTrue, which
 * refreshes the display text and calls GoNext when that text changes to something non-empty.
 * Filters are evaluated against the same flag.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using Microsoft.Extensions.Logging;
using System.Windows.Input;

namespace Galsanex.ViewModel.TraitDataValues.Editors;

/// <summary>
///     Editor for a yes/no value associated with a trait.
/// </summary>
public class BoolTraitDataEditor : TraitDataEditor<MutableBoolTraitData>
{
    private AsyncRelayCommand _falseCommand;
    private string _falseName;
    private bool? _isTrue;
    private bool _showCustomOptions;
    private AsyncRelayCommand _trueCommand;
    private string _trueName;

    /// <summary>
    /// A null existing value starts a fresh value for the host's trait set to false, but the
    /// editor's flag stays unset because the constructor only copies the value from data whose
    /// original is active.
    /// </summary>
    public static TraitDataEditor<MutableBoolTraitData> Create(IRecordValueEditor editor,
        BoolTraitData existing = null)
    {
        if (existing == null)
            return new BoolTraitDataEditor(editor, new MutableBoolTraitData(editor.Trait, null, false));

        return new BoolTraitDataEditor(editor, new MutableBoolTraitData(existing));
    }

    public BoolTraitDataEditor(IRecordValueEditor host, MutableBoolTraitData traitData) : base(host, traitData)
    {
        // Record-type metadata takes precedence over the trait's own; fewer than two values falls
        // back to Yes/No with a warning.
        var values = RecordTypeTrait.MetaData?.SelectableValues ?? Trait.MetaData?.SelectableValues;
        if (values == null || values.Length < 2)
        {
            Logger.LogWarning("No selectable values found for bool trait name " + TraitName);
            TrueName = "Yes";
            FalseName = "No";
        }
        else
        {
            // Index 0 is the false label and index 1 the true label; any label other than no/yes,
            // ignoring case, switches to custom options, e.g. Off/On.
            FalseName = values[0];
            TrueName = values[1];

            if (FalseName.ToLowerInvariant() != "no" || TrueName.ToLowerInvariant() != "yes")
                ShowCustomOptions = true;
        }

        // With the standard labels only the listed keys stay enabled and every other num pad key
        // is disabled; custom options leave the key set unchanged.
        if (!ShowCustomOptions)
            foreach (var key in Enum.GetValues(typeof(NumPadKey)).OfType<NumPadKey>())
                switch (key)
                {
                    case NumPadKey.Skip:
                    case NumPadKey.Enter:
                    case NumPadKey.Delete:
                    case NumPadKey.Yes:
                    case NumPadKey.No:
                    case NumPadKey.Custom1:
                    case NumPadKey.Custom2:
                        DisabledKeys.Remove(key);
                        break;

                    default:
                        DisabledKeys.Add(key);
                        break;
                }

        // Only a value whose original record is active is loaded into the flag, so an inactive one
        // shows as unanswered.
        if (TraitData.Original?.IsActive == true)
        {
            _isTrue = TraitData.Value;
            InvalidateDisplayName();
        }
    }

    public string TrueName
    {
        get => _trueName;
        set => SetProperty(ref _trueName, value);
    }

    public string FalseName
    {
        get => _falseName;
        set => SetProperty(ref _falseName, value);
    }

    public override bool HasValue => IsTrue == true || IsFalse == true;

    public bool Value
    {
        get => IsTrue == true;
        set => IsTrue = value;
    }

    /// <summary>
    ///     Getter/setter for the false checkbox value
    /// </summary>
    public bool? IsFalse
    {
        get
        {
            if (IsTrue == false) return true; // Check false if value was false
            if (IsTrue == true) return false; // Uncheck false if value was true
            return null;
        }
        set
        {
            // Setting null only clears the flag when it is currently false; otherwise true maps to
            // IsTrue false and false to IsTrue true.
            if (!value.HasValue && IsTrue != false) return; // Don't clear a true value if clearing false
            IsTrue = !value;
        }
    }

    public bool? IsTrue
    {
        get => _isTrue;
        set
        {
            // Returning early on an unchanged value stops repeated presses from re-raising
            // notifications or advancing again.
            if (_isTrue == value) return;
            _isTrue = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsFalse));
            OnPropertyChanged(nameof(Value));

            // GoNext runs only when the display text actually changed and is non-empty, so
            // clearing to null stays on this editor while choosing a label, or the skipped marker,
            // moves on; it is fired without awaiting.
            if (InvalidateDisplayName() && Parent != null && !string.IsNullOrEmpty(DisplayValue))
                GoNext().SafeFireAndForget(Logger);
        }
    }

    public bool ShowCustomOptions
    {
        get => _showCustomOptions;
        set => SetProperty(ref _showCustomOptions, value);
    }

    public AsyncRelayCommand FalseCommand => _falseCommand ??= new AsyncRelayCommand(SetFalse);

    public AsyncRelayCommand TrueCommand => _trueCommand ??= new AsyncRelayCommand(SetTrue);

    public override object GetRawValue() => TraitData?.Value;

    protected override Task Clear()
    {
        IsTrue = null;
        MarkForDelete(true);
        return Task.CompletedTask;
    }

    public override async Task<bool> HandleNumPadKey(NumPadKey key)
    {
        // Base handling wins, so the Yes and No keys here only act when the base editor does not
        // consume them.
        var result = await base.HandleNumPadKey(key);
        if (result)
            return true;

        switch (key)
        {
            case NumPadKey.Yes:
                IsTrue = true;
                return true;

            case NumPadKey.No:
                IsFalse = true;
                return true;
        }

        return false;
    }

    private async Task SetFalse()
    {
        // Tapping a button on an unselected editor first selects it; pressing the side already
        // chosen toggles the flag back to null.
        if (!IsSelected && SelectedCommand != null) await SelectedCommand.ExecuteAsync();

        if (IsFalse == true)
            IsTrue = null;
        else
            IsTrue = false;
    }

    private async Task SetTrue()
    {
        if (!IsSelected && SelectedCommand != null) await SelectedCommand.ExecuteAsync();
        if (IsTrue == true)
            IsTrue = null;
        else
            IsTrue = true;
    }

    private bool InvalidateDisplayName()
    {
        // True and false map to their labels, an unset flag shows the skipped marker when skipped
        // and null otherwise; the return value reports whether DisplayValue changed.
        var displayName =
            IsTrue.HasValue ? IsTrue.GetValueOrDefault() ? TrueName : FalseName
            : IsSkipped ? "Ø"
            : null;

        if (displayName != DisplayValue)
        {
            DisplayValue = displayName;
            return true;
        }

        return false;
    }

    protected internal override bool CommitToTraitData()
    {
        // Nothing is written while unanswered, and false tells the caller there is no value to
        // commit.
        if (IsTrue == null)
            return false;

        TraitData.Value = IsTrue.Value;
        return true;
    }

    /// <inheritdoc />
    protected override bool? InternalEvaluateCondition(TraitFilter filter)
    {
        try
        {
            // Filter values are normalised to a nullable bool: ints 1 and 0, the strings 1/true/t
            // and 0/false/f, other values through Convert.ToBoolean, and null stays null; a string
            // such as yes makes Convert throw and lands in the catch, which falls back to the base
            // evaluation.
            var filterValue = filter.Value is bool ? (bool)filter.Value : filter.Value is int
                ? (int)filter.Value switch
                {
                    1 => true,
                    0 => false,
                    _ => Convert.ToBoolean(filter.Value)
                }
                : filter.Value is string stringValue
                    ? stringValue switch
                    {
                        "1" or "true" or "t" => true,
                        "0" or "false" or "f" => false,
                        _ => Convert.ToBoolean(filter.Value)
                    }
                    : filter.Value != null ? Convert.ToBoolean(filter.Value) : (bool?)null;

            // Equality uses lifted nullable comparison, so a null filter value matches an
            // unanswered editor; other comparisons go to the base.
            return filter.Comparison switch
            {
                Comparison.Equal
                    => filterValue == IsTrue,
                Comparison.NotEqual
                    => filterValue != IsTrue,
                Comparison.IsNotNullOrEmpty => IsTrue == true || IsFalse == true,
                Comparison.IsNullOrEmpty => IsTrue == null && IsFalse == null,
                _ => base.InternalEvaluateCondition(filter)
            };
        }
        catch (Exception ex)
        {
            Logger.LogWarning(
                $"Failed to convert filter {filter.DisplayName} value {filter.Value} to bool{Environment.NewLine}{ex.Message}");
        }

        return base.InternalEvaluateCondition(filter);
    }
}
