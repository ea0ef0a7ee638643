using System.Globalization;
using System.Threading.Tasks;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitValueTypes;
using Microsoft.Extensions.Logging;
using Galsanex.Model;

namespace Galsanex.ViewModel.TraitDataValues.Renderers;

/// <summary>
/// Renders a single decimal value; list decimals get the <see cref="DecimalListRenderer"/>.
/// </summary>
public class DecimalTraitDataRenderer : TraitDataRenderer<DecimalTraitData>
{
    public DecimalTraitDataRenderer(RecordData<DecimalTraitData> recordData, IProjectStorage storage, ILogger logger)
        : base(recordData, storage, logger)
    { }

    /// <summary>
    /// Same culture formatting as the list renderer, so 1.5 may show as "1,5".
    /// </summary>
    public override string? DisplayValue => TraitData.Values.Length > 0
        ? TraitData.Value.ToString(CultureInfo.CurrentCulture)
        : base.DisplayValue;

    public static TraitDataRenderer Create(RecordData<DecimalTraitData> recordData, IProjectStorage storage, ILogger logger)
    {
        return recordData.TraitData.ValueType == DecimalValueTypes.List
            ? new DecimalListRenderer(recordData, storage, logger)
            : new DecimalTraitDataRenderer(recordData, storage, logger);
    }

    public override object? GetRawValue() => TraitData.Value;

    protected override Task OnLoad() => Task.CompletedTask;
}
