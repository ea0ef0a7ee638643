/*
 * Describes a map layer option bound to one record type. It links the option to its filterable
 * map, search and storage. It checks record type ids and resolves other layer options by id.
 */
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.ViewModel.Filtering;
using Galsanex.Model;

namespace Galsanex.ViewModel.Map;

public interface IRecordTypeLayerOption : IMapLayerWithLabels
{
    RecordType RecordType { get; }
    IFilterableMapViewModel MapViewModel { get; }
    ISearchViewModel Search { get; }
    IProjectStorage Storage { get; }

    bool IsFormMatch(string recordTypeId);
    Task<IRecordTypeLayerOption> GetLayerOption(string recordTypeId);
}
