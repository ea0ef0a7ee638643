/*
 * Shows a single numeric trait value in the current culture. Its Create picks between this
 * renderer and the list renderer from the trait data's value type. Numeric metadata comes from the
 * record type's trait settings, or else from the trait's own settings.
 */
using DorneBex.DataSync.IO; using Galsanex.ViewModel.Map; using Galsanex.Services;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using Galsanex.Storage.Model.TraitValueTypes;

using Microsoft.Extensions.Logging;

using System.Globalization;
using System.Threading.Tasks;
using Galsanex.Model;

namespace Galsanex.ViewModel.TraitDataValues.Renderers;

public class NumberTraitDataRenderer : TraitDataRenderer<NumberTraitData>
{
   private NumericTraitMetaData? _numberMetaData;

   public NumberTraitDataRenderer(RecordData<NumberTraitData> traitData, IProjectStorage storage, ILogger logger)
      : base(traitData, storage, logger)
   { }

   /// <summary>
   /// A null result is not stored, so the lookup runs again on each read until metadata exists.
   /// </summary>
   public NumericTraitMetaData? NumericMetaData => _numberMetaData ?? (_numberMetaData = RecordTypeTrait?.MetaData?.NumericMetaData ?? Trait.MetaData?.NumericMetaData);

   /// <summary>
   /// Only the single Value is shown; with no values the base text is used.
   /// </summary>
   public override string? DisplayValue => TraitData.Values.Length > 0 ? TraitData.Value.ToString(CultureInfo.CurrentCulture) : base.DisplayValue;

   public static TraitDataRenderer Create(RecordData<NumberTraitData> recordData, IProjectStorage storage, ILogger logger)
   {
      // Every single-value numeric type shares this renderer; only List gets the list
      // renderer.
      switch (recordData.TraitData.ValueType)
      {
         case NumberValueTypes.Default:
         case NumberValueTypes.Rating:
         case NumberValueTypes.Slider:
         case NumberValueTypes.Sequence:
            return new NumberTraitDataRenderer(recordData, storage, logger);
         case NumberValueTypes.List:
            return new NumberListTraitDataRenderer(recordData, storage, logger);
      }

      // Unknown types are logged and still get the single-value renderer rather than failing.
      logger.LogError($"Unexpected number renderer value type {recordData.TraitData.ValueType}");
      return new NumberTraitDataRenderer(recordData, storage, logger);
   }

   public override object? GetRawValue()
   {
      // Returns the single Value, not the values array.
      return TraitData.Value;
   }

   protected override Task OnLoad()
   {
      // There is nothing to load, because the value is already in the trait data.
      return Task.CompletedTask;
   }
}
