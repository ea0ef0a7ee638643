using System.Threading.Tasks;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using Microsoft.Extensions.Logging;
using Galsanex.Model;

namespace Galsanex.ViewModel.TraitDataValues.Renderers;

/// <summary>
/// This is an object renderer for a blob trait data.
/// </summary>
public sealed class BlobTraitDataRenderer : TraitDataRenderer<BlobTraitData>
{
    #region Construction
    /// <inheritdoc />
    public BlobTraitDataRenderer(RecordData<BlobTraitData> recordData, IProjectStorage storage, ILogger? logger) : base(recordData, storage, logger)
    {
    }

    /// <summary>
    /// create a new <see cref="BlobTraitDataRenderer"/> from a raw <see cref="RecordData{TT}"/>
    /// </summary>
    /// <param name="data">The record data instance</param>
    /// <param name="storage">The project storage instance</param>
    /// <param name="logger">The logger</param>
    /// <returns>an instance of BlobTraitDataRenderer</returns>
    public static BlobTraitDataRenderer Create(RecordData<BlobTraitData> data, IProjectStorage storage, ILogger? logger) => new(data, storage, logger);
    #endregion

    /// <inheritdoc />
    public override string DisplayValue => $"{TraitData.Value.Length:N0} bytes";

    /// <inheritdoc />
    public override object? GetRawValue() => TraitData.Value;

    /// <inheritdoc />
    protected override Task OnLoad() => Task.CompletedTask;
}
