/*
 * Renders plain string traits and chooses the renderer for any string trait by its value type.
 * Single-text types get this class, list types get StringListTraitDataRenderer and select lists
 * get SelectListRenderer. Unknown types are logged and fall back to this class. The display text
 * and raw value are read straight from the stored data, so loading does nothing.
 */
using Galsanex.Storage.Model.TraitValueTypes;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using Galsanex.Model;
using Microsoft.Extensions.Logging;

namespace Galsanex.ViewModel.TraitDataValues.Renderers;

public class StringTraitDataRenderer : TraitDataRenderer<StringTraitData>
{
	public StringTraitDataRenderer(
		RecordData<StringTraitData> recordData,
		IProjectStorage storage,
		ILogger logger) : base(recordData, storage, logger)
	{
	}

	public static TraitDataRenderer Create(
		RecordData<StringTraitData> recordData,
		IProjectStorage storage,
		ILogger logger)
	{
		// The choice is made on the trait data's own value type.
		switch (recordData.TraitData.ValueType)
		{
			case StringValueTypes.Default:
			case StringValueTypes.Url:
				return new StringTraitDataRenderer(recordData, storage, logger);

			//list values
			case StringValueTypes.List:
			case StringValueTypes.PickList:
			case StringValueTypes.ImageAssetList:
			case StringValueTypes.Checkboxes:
			case StringValueTypes.NumericText:
				return new StringListTraitDataRenderer(recordData, storage, logger);

			//string values
			case StringValueTypes.MultilineText:
			case StringValueTypes.RichText:
			case StringValueTypes.ReadonlyText:
				return new StringTraitDataRenderer(recordData, storage, logger);


			//select lists
			case StringValueTypes.SelectList:
				return new SelectListRenderer(recordData, storage, logger);

			default:
				// Unknown types still render as plain text, so the trait is shown rather than
				// dropped.
				logger.LogError($"Unexpected string renderer value type {recordData.Trait.ValueType}");
				return new StringTraitDataRenderer(recordData, storage, logger);
		}
	}

	public override string DisplayValue => TraitData.DisplayText;

	public override object GetRawValue() => TraitData.Value;

	protected override Task OnLoad() => Task.CompletedTask;
}
