/*
 * Renders a subsection trait as a single link renderer fixed to value index 0.
 */
using Galsanex.Model;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.TraitData;
using Microsoft.Extensions.Logging;

namespace Galsanex.ViewModel.TraitDataValues.Renderers;

public sealed class SubsectionTraitDataRenderer : LinkTraitDataRenderer
{
	/// <summary>
	/// Always passes index 0, so only the first stored link is used.
	/// </summary>
	public SubsectionTraitDataRenderer(
		RecordData<LinkTraitData> recordData,
		IProjectStorage storage,
		ILogger logger) : base(recordData, storage, logger,0)
	{
	}
}
