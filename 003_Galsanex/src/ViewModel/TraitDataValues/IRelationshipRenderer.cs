using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.TraitData;

namespace Galsanex.ViewModel.TraitDataValues;

/// <summary>
/// TargetRecord is null when there is no linked record.
/// </summary>
public interface IRelationshipRenderer : ITraitDataRenderer<LinkTraitData>
{
    Record? TargetRecord { get; }
}
