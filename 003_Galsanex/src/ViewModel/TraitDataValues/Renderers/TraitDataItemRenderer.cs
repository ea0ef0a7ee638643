using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using Microsoft.Extensions.Logging;
using Galsanex.Model;

namespace Galsanex.ViewModel.TraitDataValues.Renderers;

/// <summary>
/// Represents a renderer for a particular trait item at a specific index of the trait's values array.
/// </summary>
/// <typeparam name="TData">The type of the trait data</typeparam>
/// <typeparam name="TValue">The type of the trait's value.</typeparam>
public abstract class TraitDataItemRenderer<TData, TValue> : TraitDataRenderer<TData>
    where TData : TraitData<TValue>
{
    /// <summary>
    /// Fixed at construction; Value throws if it is outside the bounds of the trait's values array.
    /// </summary>
    public int Index { get; }

    protected TraitDataItemRenderer(RecordData<TData> recordData, IProjectStorage storage, ILogger logger,
        int index) : base(recordData, storage, logger)
    {
        Index = index;
    }

    /// <summary>
    /// Gets the value of this item at this <see cref="Index"/>.
    /// </summary>
    public TValue? Value => TraitData.Values[Index];

    /// <summary>
    /// Gets the display text of this item at the <see cref="Index"/>.
    /// </summary>
    public override string? DisplayValue => GetDisplayValueFromDisplayText(Index);

    /// <summary>
    /// Gets the value of this item.
    /// </summary>
    /// <returns>Returns the value of this trait's <see cref="TraitData"/>.<see cref="TraitData.Values"/> at the <see cref="Index"/>.</returns>
    public override object? GetRawValue() => Value;
}
