using System;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using Microsoft.Extensions.Logging;
using Galsanex.Model;

namespace Galsanex.ViewModel.TraitDataValues.Renderers;

[TraitDataValueRenderer(AssociatedTypes = [typeof(DateTimeTraitData)], SelectionPriority = 1)]
public class DateTimeListRenderer : TraitDataArrayRenderer<DateTimeTraitData, DateTimeOffset>
{
    public DateTimeListRenderer(RecordData<DateTimeTraitData> recordData, IProjectStorage storage, ILogger logger) : base(recordData, storage, logger)
    {
    }

    /// <summary>
    /// The "g" format is the current culture's short date with short time, so the text depends on
    /// the user's locale; stored values carry a zero offset and are shown in local time.
    /// </summary>
    protected override string GetDisplayValue(DateTimeOffset value, int index)
    {
        return value.ToLocalTime().ToString("g");
    }
}
