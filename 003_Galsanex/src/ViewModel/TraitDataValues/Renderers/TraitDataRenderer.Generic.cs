/*
 * Narrows the untyped renderer base to trait type T, so concrete renderers read typed trait and
 * record data through the casts below and look up display text for one entry with "\n" as the
 * separator.
 */
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using Microsoft.Extensions.Logging;
using Galsanex.Model;

namespace Galsanex.ViewModel.TraitDataValues.Renderers;

/// <summary>
/// Represents a renderer for a trait.
/// </summary>
/// <typeparam name="T">The type of the trait.</typeparam>
public abstract class TraitDataRenderer<T> : TraitDataRenderer, ITraitDataRenderer<T> where T : TraitDataBase
{
    protected TraitDataRenderer(RecordData<T> recordData, IProjectStorage storage, ILogger logger) : 
        base(recordData, storage, logger) { }

    /// <summary>
    /// The cast throws InvalidCastException when the base holds trait data that is not a T.
    /// </summary>
    public new T TraitData => (T)base.TraitData;

    public new RecordData<T> RecordData => (RecordData<T>)base.RecordData;

    protected string GetDisplayValueFromDisplayText(int index) =>
        GetDisplayValueFromDisplayText(index, RecordData.TraitData, "\n");

    /// <summary>
    /// Explicit implementation exposes the inherited Logger through the interface.
    /// </summary>
    ILogger ITraitDataRenderer.Logger => Logger;
}
