/*
 * Renders a link trait, exposing the linked target record, or null when there is none.
 */
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;

namespace Galsanex.ViewModel.TraitDataValues;

public interface IRelationshipRenderer : ITraitDataRenderer<LinkTraitData>
{
    Record? TargetRecord { get; }
}
