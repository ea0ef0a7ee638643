using System.Text;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using Microsoft.Extensions.Logging;
using Galsanex.Model;

namespace Galsanex.ViewModel.TraitDataValues.Renderers;

/// <summary>
/// Represents a renderer for trait data that contains an array of values.
/// </summary>
/// <typeparam name="TTraitData">The type of the trait data.</typeparam>
/// <typeparam name="TValue">The type of the trait's value.</typeparam>
public abstract class TraitDataArrayRenderer<TTraitData, TValue>(RecordData<TTraitData> recordData, IProjectStorage storage,
    ILogger logger) : TraitDataRenderer<TTraitData>(recordData, storage, logger)
    where TTraitData : TraitData<TValue>
{
    /// <summary>
    /// Cached after the first read of DisplayValues; stays null when there are no values, so an
    /// empty trait rebuilds on each read.
    /// </summary>
    private string?[]? _displayValues;

    /// <inheritdoc />
    public override string? DisplayValue
    {
        get
        {
            // Base display text wins when present; only a null or empty base value falls back to
            // joining the values.
            if (string.IsNullOrEmpty(base.DisplayValue))
                return GetDisplayValue();

            return base.DisplayValue;
        }
    }

    /// <summary>
    /// Gets each display value in the trait's values array
    /// </summary>
    public virtual string?[]? DisplayValues
    {
        get => _displayValues ??= CreateDisplayValues();
        protected set => _displayValues = value;
    }

    /// <summary>
    /// Gets all of the trait's values.
    /// </summary>
    public TValue?[] Values => TraitData.Values;
    
    /// <summary>
    /// Gets all of the trait's values.
    /// </summary>
    /// <returns>Returns the value of this trait's <see cref="TraitData"/>.<see cref="TraitData.Values"/>.</returns>
    public override object GetRawValue() => TraitData.Values;

    /// <summary>
    /// Gets the display values of this item's values concatenated with a line break between each index.
    /// </summary>
    /// <returns>Returns the values of the <see cref="GetDisplayValue(TValue,int)"/> method for each value from this item's <see cref="TraitData"/>.<see cref="TraitData.Values"/>.</returns>
    protected string GetDisplayValue()
    {
        StringBuilder sb = new StringBuilder();
        int index = 0;

        foreach (TValue? value in Values)
        {
            sb.AppendLine(GetDisplayValue(value, index));
            index++;
        }

        var retVal = sb.ToString();
        
        // AppendLine leaves a trailing line break after the last value, which TrimEnd strips; it
        // also strips trailing whitespace from the last value itself. With no values the result is
        // an empty string.
        return retVal.TrimEnd();
    }

    protected abstract string GetDisplayValue(TValue? value, int index);

    protected override Task OnLoad() => Task.CompletedTask;

    private string?[]? CreateDisplayValues()
    {
        // Checks the record's value count rather than Values, so a zero count yields null instead
        // of an empty array.
        if (RecordData.TraitData.ValuesCount > 0)
        {
            int index = 0;
            List<string?> retVal = new List<string?>();

            foreach (TValue? value in Values)
            {
                // A null from the per-value renderer falls back to the stored display text for the
                // same index, so each entry pairs with its own position.
                retVal.Add(GetDisplayValue(value, index) ?? GetDisplayValueFromDisplayText(index));

                index++;
            }

            return retVal.ToArray();

        }

        return null;
    }
}
