/*
 * Edits one string-valued trait of a record, keeping the typed display text and the stored value
 * mirrored, checking numeric text against min/max metadata, and routing keyboard, custom-key and
 * num-pad input. On a new record it fills in the first default value and, when that default is an
 * auto sequence, keeps the sequence state so the commit can advance the stored sequence or ask the
 * user to move it to the number they typed. Committing an existing record can likewise offer to
 * move the sequence when the original value was the one the sequence produced. The static Create
 * picks the editor class for the trait's string type.
 */
#nullable enable

using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using Galsanex.Storage.Model.TraitValueTypes;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using Mvvm.Core.Notification;
using Microsoft.Extensions.Logging;
using Galsanex.Properties;

namespace Galsanex.ViewModel.TraitDataValues.Editors;

public partial class StringTraitDataEditor : TraitDataArrayItemEditor<MutableStringTraitData, StringTraitData, string>, ITextListItemEditor
{
    /// <summary>
    /// Set only by InitializeWithDefaultValue: the stored sequence (null when none is stored), the
    /// default value handed out, and the sequence value or 0. All-default members mean no
    /// auto-sequenced default was used.
    /// </summary>
    private (SequenceNumberData? Sequence, string? Value, long Number) _sequencedValue;

    /// <summary>
    /// Used for an item inside a list editor, which is the only case that shows the command
    /// buttons.
    /// </summary>
    public StringTraitDataEditor(StringTraitDataArrayEditor parent, string value) : base(parent, value)
    {
        Initialize(value);
        CommandButtonsVisible = true;
    }

    public StringTraitDataEditor(IRecordValueEditor parent, MutableStringTraitData traitData) : base(parent, traitData)
    {
        // A trait with no Value falls back to its DisplayText.
        Initialize(traitData.Value ?? traitData.DisplayText);
    }

    private void Initialize(string? value)
    {
        Value = value;
        AllowRawEdit = SupportsRawEdit(ValueType);
    }

    protected override async Task OnLoadAsync()
    {
        // Defaults apply only to a new record whose text is still blank, so existing data is never
        // overwritten; this runs before the base load.
        if (string.IsNullOrWhiteSpace(TraitData!.DisplayText) && !Parent!.RecordEditor.IsEdit)
        {
            await InitializeWithDefaultValue();
        }

        await base.OnLoadAsync();
    }

    protected override Task Clear()
    {
        MarkForDelete(true);
        // Blanking the display text also clears Value through OnDisplayValueChanged.
        DisplayValue = null;

        return base.Clear();
    }

    /// <summary>
    /// A trait without a value type is treated as Default; otherwise its stored number is cast to
    /// the enum.
    /// </summary>
    public StringValueTypes ValueType => Trait.ValueType == null
        ? StringValueTypes.Default
        : (StringValueTypes)Trait.ValueType.Value;

    public override bool IsMultiline => ValueType == StringValueTypes.MultilineText;

    protected override void OnValueChanged(string? oldValue, string? newValue)
    {
        // Paired with OnDisplayValueChanged, which copies the other way, so Value and DisplayValue
        // stay mirrored.
        DisplayValue = newValue;
    }

    private bool _commandButtonsVisible;
    public bool CommandButtonsVisible
    {
        get => _commandButtonsVisible;
        set => SetProperty(ref _commandButtonsVisible, value);
    }

    public bool ResequenceOnEdit { get; internal set; }

    protected override async Task<bool> CommitTraitDataToRecord(MutableStringTraitData traitData)
    {
        // For an existing record the base result is returned; for a new one the method always
        // reports true once the sequence is handled.
        var committed = await base.CommitTraitDataToRecord(traitData);

        if (IsExisting)
        {
            if (ResequenceOnEdit)
            {
                await PromptToMoveSequenceNumberOnEdit();
            }

            return committed;
        }

        await UpdateSequenceNumberIfNecessary();

        return true;
    }

    private async Task UpdateSequenceNumberIfNecessary()
    {
        if (IsSoftSaving || !IsAutoSequenced())
        {
            return;
        }

        // Example: the default "Item 7" came from sequence 7. If the user kept "Item 7" the
        // sequence is incremented; when none was stored, a new one is built from the kept number
        // (0) and incremented.
        if (Value == _sequencedValue.Value)
        {
            Logger.LogInformation($"Incrementing {TraitName} sequence number from {_sequencedValue.Value}");
            await (_sequencedValue.Sequence ?? new SequenceNumberData(_sequencedValue.Number, RecordTypeTrait))
                .Increment(Storage);
        }
        else
        {
            await PromptToMoveSequenceNumber(_sequencedValue.Value, _sequencedValue.Sequence,
                _sequencedValue.Number);
        }
    }

    private async Task PromptToMoveSequenceNumberOnEdit()
    {
        if (IsSoftSaving || !IsAutoSequenced())
        {
            return;
        }

        var sequenceNumber = await RecordTypeTrait.GetSequenceNumber(Storage);
        // The value before this edit. Example: original "Item 12" with stored sequence 12 offers
        // the move; "Item 11" or no stored sequence does not.
        var currentValue = TraitData!.Original?.Value ?? TraitData.Original?.DisplayText;
        if (sequenceNumber == null || !TryGetTrailingNumber(currentValue, out var currentNumber) || currentNumber != sequenceNumber.Value)
        {
            Logger.LogDebug($"Not offering to move the {TraitName} sequence: '{currentValue}' is not the value sequence number {sequenceNumber?.Value} produced");
            return;
        }

        await PromptToMoveSequenceNumber(currentValue, sequenceNumber, sequenceNumber.Value);
    }

    private async Task PromptToMoveSequenceNumber(string? sequencedValue, SequenceNumberData? sequence, long fallbackSequenceNumber)
    {
        // Prompts only when the new value is non-empty, starts with the same character as the
        // sequenced value and ends in a space-separated integer.
        if (string.IsNullOrEmpty(Value) || Value[0] != sequencedValue?.FirstOrDefault() || !TryGetTrailingNumber(Value, out int userSequenceNumber))
        {
            return;
        }

        // Example: current 7 gives next 8. Typing "Item 7" yields 7 + 1 == 8, so no prompt; typing
        // "Item 15" asks to use 16 instead of 8.
        long currentSequenceNumber = sequence?.Value ?? fallbackSequenceNumber;
        long nextSequenceNumber = currentSequenceNumber + 1;
        if (userSequenceNumber + 1 == nextSequenceNumber)
        {
            return;
        }

        var prompt = string.Format(StringResources.Sequence_UpdateNumberBodyFormat, RecordTypeTrait.RecordType.Name, userSequenceNumber + 1, nextSequenceNumber);
        // The notification is shown from a thread-pool task; what it returns is awaited below, so
        // the method finishes only after that result completes.
        var result = await Task.Run(() =>
        {
            return BlockingUserNotification.ShowNormal(prompt, StringResources.Sequence_UpdateNumberTitle,
                new NotificationAction[]
                {
                    NotificationAction.ForAction(async () =>
                    {
                        Logger.LogInformation($"Updating sequence number from {currentSequenceNumber} to {userSequenceNumber}");

                        // Without a stored sequence a new one is inserted; otherwise the existing
                        // one is set to the typed number.
                        if (sequence == null)
                        {
                            await new SequenceNumberData(userSequenceNumber, RecordTypeTrait).Insert(Storage);

                        }
                        else
                        {
                            await sequence.Set(userSequenceNumber);
                        }
                    }, StringResources.Yes, true),
                    NotificationAction.NoOp(StringResources.No)
                });
        });

        await result;
    }

    private static bool TryGetTrailingNumber(string? value, out int number)
    {
        // Needs a space; the last non-empty word must parse as an int. "Item 12" and "Item 12 "
        // give 12; "Item12" and "Item x" give false.
        number = 0;
        if (string.IsNullOrEmpty(value) || !value.Contains(' '))
        {
            return false;
        }

        var lastWord = value.Split(' ').LastOrDefault(s => s.Length > 0);
        return lastWord != null && int.TryParse(lastWord, out number);
    }

    /// <summary>
    /// True when the field's default value is an auto sequence.
    /// </summary>
    private bool IsAutoSequenced() => RecordTypeTrait.GetDefaultValueMetaData()?.AutoSequence == true;

    /// <summary>
    /// Fills the field of a new record with its first default value. For an auto-sequenced field
    /// the stored sequence (null when none is stored yet), the value handed out and the stored
    /// number are kept, so the commit can advance or move the sequence.
    /// </summary>
    private async Task InitializeWithDefaultValue()
    {
        if (RecordTypeTrait.GetDefaultValueMetaData() is not { } defaultValueMetaData)
        {
            return;
        }

        var defaultValues = await RecordTypeTrait.GetDefaultValues(defaultValueMetaData, Storage);
        if (defaultValues.Count == 0)
        {
            return;
        }

        // The sequence is read before Value is set, so the captured number matches what the
        // default was built from.
        if (IsAutoSequenced())
        {
            var sequence = await RecordTypeTrait.GetSequenceNumber(Storage);
            _sequencedValue = (sequence, defaultValues[0], sequence?.Value ?? 0);
        }

        Value = defaultValues[0];
    }

    internal static bool SupportsRawEdit(StringValueTypes valueType)
    {
        // Only these types allow raw editing; every other value type returns false.
        switch (valueType)
        {
            case StringValueTypes.Default:
            case StringValueTypes.List:
            case StringValueTypes.MultilineText:
                return true;

            default:
                return false;
        }
    }

    public override bool OnMovePrevious(string type)
    {
        // Only Tab moves to the previous field; any other key is refused.
        if (type.ToLowerInvariant() != "tab")
        {
            return false;
        }

        return base.OnMovePrevious(type);
    }

    protected override void OnDisplayValueChanged(string? previous, string? value)
    {
        base.OnDisplayValueChanged(previous, value);

        // Value follows the display text first, then numeric text is checked.
        Value = value;

        ValidateNumericText(value);
    }

    private void ValidateNumericText(string? value)
    {
        if (ValueType != StringValueTypes.NumericText)
        {
            return;
        }

        var metaData = GetNumericMetaData();

        // Missing metadata, empty text or text that won't parse in the current culture counts as
        // valid.
        if (metaData == null || string.IsNullOrEmpty(value) || !double.TryParse(value,
                NumberStyles.Float | NumberStyles.AllowLeadingSign, CultureInfo.CurrentCulture, out var parsedValue))
        {
            IsValid = true;
            return;
        }

        // Bounds are inclusive: with min 0 and max 10, "10" is valid and "11" or "-1" is not.
        IsValid = !((metaData.MinValue.HasValue && parsedValue < metaData.MinValue) ||
                    (metaData.MaxValue.HasValue && parsedValue > metaData.MaxValue));
    }

    public override async Task<bool> OnAdvanceInput(string inputKey)
    {
        switch (inputKey.ToLowerInvariant())
        {
            case "tab":
                return await base.OnAdvanceInput(inputKey);

            default:
                // Multiline editors keep Enter and Return for new lines, so only Tab advances.
                if (IsMultiline)
                {
                    return false;
                }

                switch (inputKey.ToLowerInvariant())
                {
                    case "enter":
                    case "return":
                    case "tab":
                        return await base.OnAdvanceInput(inputKey);

                    default:
                        return false;
                }
        }
    }

    public override object? GetRawValue()
    {
        // Reads the trait data, not the editor's current Value, so uncommitted typing is not
        // returned.
        return TraitData?.Value;
    }

    public override bool IsNullOrEmpty(string? value)
    {
        return string.IsNullOrEmpty(value);
    }

    public static TraitDataEditor<MutableStringTraitData> Create(IRecordValueEditor parent, StringTraitData? traitData = null)
    {
        // Without stored data an empty mutable value for the parent's trait is built.
        var mutableTraitData = traitData != null ? new MutableStringTraitData(traitData) : new MutableStringTraitData(parent.Trait, null);
        switch (mutableTraitData.StringType)
        {
            case null:
            case StringValueTypes.Default:
                return new StringTraitDataEditor(parent, mutableTraitData);

            case StringValueTypes.MultilineText:
                return new StringTraitDataEditor(parent, mutableTraitData);

            case StringValueTypes.PickList:
                return new PickListTraitDataEditor(parent, mutableTraitData);

            case StringValueTypes.List:
                return new StringTraitDataArrayEditor(parent, mutableTraitData);

            case StringValueTypes.SelectList:
                return new SelectableListArrayEditor(parent, mutableTraitData);

            case StringValueTypes.Checkboxes:
                return new MultiSelectArrayEditor(parent, mutableTraitData);

            case StringValueTypes.NumericText:
                // Numeric text uses the list editor with a number input scope.
                return new StringTraitDataArrayEditor(parent, mutableTraitData)
                {
                    InputScope = Galsanex.Storage.Model.MetaData.InputScope.Number
                };

            default:
                parent.Logger.LogError($"View model for value type {mutableTraitData.StringType} does not exist");
                // The user is told only when there is data that can't be shown properly.
                if (!string.IsNullOrEmpty(mutableTraitData.Value))
                {
                    UserNotification.ShowError(string.Format(StringResources.StringEditor_UnsupportedValueTypeFormat, mutableTraitData.StringType), StringResources.StringEditor_UnsupportedDataType).SafeFireAndForget(parent.Logger);
                }

                // More than one stored value needs the list editor to keep them all.
                if (mutableTraitData.ValuesCount > 1)
                {
                    return new StringTraitDataArrayEditor(parent, mutableTraitData);
                }

                return new StringTraitDataEditor(parent, mutableTraitData);
        }
    }

    protected internal override bool CommitToTraitData()
    {
        // Select lists skip copying the display text into Value.
        if (ValueType != StringValueTypes.SelectList)
        {
            Value = DisplayValue;
        }

        var result = base.CommitToTraitData();
        var sequencedValue = _sequencedValue;
        // Reports a change even when the base sees none if sequence state was captured, so the
        // commit still runs and updates the sequence.
        return result || sequencedValue.Sequence != null || sequencedValue.Value != null || sequencedValue.Number != 0;
    }

    protected internal override bool HandleCustomKey(CustomKey customKey)
    {
        var result = base.HandleCustomKey(customKey);

        if (result)
        {
            return true;
        }

        // An unhandled custom key appends its display text and is always reported as handled.
        Value += customKey.DisplayKey;
        return true;
    }

    public override async Task<bool> HandleNumPadKey(NumPadKey key)
    {
        var result = await base.HandleNumPadKey(key);

        if (result)
        {
            return true;
        }

        // The key's enum number is used as a digit; 0 through 9 is appended as text, as in "Item
        // 1" plus 5 giving "Item 15", and anything else is left unhandled.
        int numericValue = (int)key;

        if (numericValue >= 0 && numericValue <= 9)
        {
            this.Value += numericValue;
            return true;
        }

        return false;
    }
}
