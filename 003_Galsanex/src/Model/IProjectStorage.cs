using DorneBex.DataSync;
using DorneBex.DataSync.Template;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;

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
}
