using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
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
