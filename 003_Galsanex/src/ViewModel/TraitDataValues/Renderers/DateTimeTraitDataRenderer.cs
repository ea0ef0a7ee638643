using System.Threading.Tasks;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitValueTypes;
using Microsoft.Extensions.Logging;
using Galsanex.Model;

namespace Galsanex.ViewModel.TraitDataValues.Renderers;

/// <summary>
/// Renders a single date/time value; list dates get the <see cref="DateTimeListRenderer"/>.
/// </summary>
public class DateTimeTraitDataRenderer : TraitDataRenderer<DateTimeTraitData>
{
    public DateTimeTraitDataRenderer(RecordData<DateTimeTraitData> recordData, IProjectStorage storage, ILogger logger)
        : base(recordData, storage, logger)
    { }

    /// <summary>
    /// Same "g" format as the list renderer (short date and time of the user's culture), in local
    /// time, as the date editor reads it; without a value the stored display text is shown.
    /// </summary>
    public override string? DisplayValue => TraitData.Values.Length > 0
        ? TraitData.Value.ToLocalTime().ToString("g")
        : base.DisplayValue;

    public static TraitDataRenderer Create(RecordData<DateTimeTraitData> recordData, IProjectStorage storage, ILogger logger)
    {
        return recordData.TraitData.ValueType == DateTimeValueTypes.List
            ? new DateTimeListRenderer(recordData, storage, logger)
            : new DateTimeTraitDataRenderer(recordData, storage, logger);
    }

    public override object? GetRawValue() => TraitData.Value;

    protected override Task OnLoad() => Task.CompletedTask;
}
