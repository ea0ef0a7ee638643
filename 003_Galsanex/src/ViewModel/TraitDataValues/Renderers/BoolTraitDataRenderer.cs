using System.Threading.Tasks;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.TraitData;
using Microsoft.Extensions.Logging;
using Galsanex.Model;

namespace Galsanex.ViewModel.TraitDataValues.Renderers;

/// <summary>
/// Renders a yes/no value; the stored display text already holds the trait's own wording for it.
/// </summary>
public class BoolTraitDataRenderer : TraitDataRenderer<BoolTraitData>
{
    public BoolTraitDataRenderer(RecordData<BoolTraitData> recordData, IProjectStorage storage, ILogger logger)
        : base(recordData, storage, logger)
    { }

    public static TraitDataRenderer Create(RecordData<BoolTraitData> recordData, IProjectStorage storage, ILogger logger)
    {
        return new BoolTraitDataRenderer(recordData, storage, logger);
    }

    public override object? GetRawValue() => TraitData.Value;

    protected override Task OnLoad() => Task.CompletedTask;
}
