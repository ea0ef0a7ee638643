/*
 * Shows a list-style string trait in which each stored value serves unchanged as its own display
 * text.
 */
using Galsanex.Model;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.TraitData;
using Microsoft.Extensions.Logging;

namespace Galsanex.ViewModel.TraitDataValues.Renderers;

public class StringListTraitDataRenderer : TraitDataArrayRenderer<StringTraitData, string>
{
	public StringListTraitDataRenderer(
		RecordData<StringTraitData> recordData,
		IProjectStorage storage,
		ILogger logger) : base(recordData, storage, logger)
	{
	}

	/// <summary>
	/// No lookup happens: "abc" shows as "abc".
	/// </summary>
	protected override string GetDisplayValue(string value, int index) => value;
}
