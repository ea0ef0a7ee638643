/*
 * Renders each number in a decimal trait's value list as text for display, registered at selection
 * priority 1 for DecimalTraitData.
 */
using System.Globalization;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using Microsoft.Extensions.Logging;
using Galsanex.Model;

namespace Galsanex.ViewModel.TraitDataValues.Renderers;

[TraitDataValueRenderer(AssociatedTypes = [typeof(DecimalTraitData)], SelectionPriority = 1)]
public class DecimalListRenderer : TraitDataArrayRenderer<DecimalTraitData, double>
{
    public DecimalListRenderer(RecordData<DecimalTraitData> recordData, IProjectStorage storage, ILogger logger) : base(recordData, storage, logger)
    {
    }

    protected override string GetDisplayValue(double value, int index)
    {
        // Uses the current culture, so 1234.5 reads as "1234,5" under a culture whose decimal
        // separator is a comma.
        return value.ToString(CultureInfo.CurrentCulture);
    }
}
