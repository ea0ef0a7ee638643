using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Microsoft.Extensions.Logging;
using GARRINIX.CoordinateSystems;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitData;

namespace Galsanex.Model;

/// <summary>
/// Project storage that combines synchronization, template and transactional storage with cloud
/// clients.
/// </summary>
public interface IProjectStorage : ISynchronizableDataStorage, ITemplateStorage, ITransactionalStorage
{
    IApplication App { get; }
    ILogger Logger { get; }
    IBlobStorageClient BlobStorageClient { get; }
    IGeodatabaseConversionClient GeodatabaseConversionClient { get; }

    Task SyncUserTable(CancellationToken token);

    /// <summary>
    /// The vertical datum the project stores its heights in (project setting "project_vertical_datum").
    /// </summary>
    VerticalDatum ProjectVerticalDatum { get; }

    /// <summary>
    /// The geoid model of a <see cref="VerticalDatum.GeoidModel"/> project (project setting "project_geoid_model_name").
    /// </summary>
    GeoidModelReference ProjectGeoidModel { get; }

    Task UpdateProjectVerticalDatumAsync(VerticalDatum datum, GeoidModelReference geoidModel);

    IAsyncEnumerable<T> FetchWhere<T>(Func<T, bool> predicate) where T : GalsanexObject;

    Task<ICollection<T>> GetTraitData<T>(TraitDataQuery queryData) where T : TraitDataBase;

    Task<ICollection<TraitDataBase>> GetTraitData(Trait trait);

    /// <summary>
    /// Whether the record type of <paramref name="record"/> is a descendent of <paramref name="recordTypeId"/>.
    /// </summary>
    Task<bool> IsDescendent(Record record, string recordTypeId);

    Task StartBulkOperation();

    Task CompleteBulkOperation();
}
