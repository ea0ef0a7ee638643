/*
 * Shows a numeric trait's list of whole numbers, formatting each value as text in the current
 * culture through the array renderer base.
 */
using DorneBex.DataSync.IO; using Galsanex.ViewModel.Map; using Galsanex.Services;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;

using Microsoft.Extensions.Logging;

using System.Globalization;
using Galsanex.Model;

namespace Galsanex.ViewModel.TraitDataValues.Renderers;

public class NumberListTraitDataRenderer : TraitDataArrayRenderer<NumberTraitData, long>
{
   public NumberListTraitDataRenderer(RecordData<NumberTraitData> recordData, IProjectStorage storage, ILogger logger)
      : base(recordData, storage, logger)
   { }

   protected override string GetDisplayValue(long value, int index)
   {
      // Uses the general format, so 1500 becomes "1500" with no grouping separator.
      return value.ToString(CultureInfo.CurrentCulture);
   }
}
