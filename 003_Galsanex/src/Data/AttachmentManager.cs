using Galsanex.Model;
using Galsanex.Services;
using Microsoft.Extensions.Logging;

namespace Galsanex.Data;

/// <summary>
/// Responsible for managing the attachments in the attachment store for a project.
/// </summary>
/// <param name="logger">The <see cref="ILogger"/> to use.</param>
/// <param name="dataStorage">The current data storage.</param>
/// <param name="settings">The current app settings.</param>
public class AttachmentManager(ILogger logger, IProjectManager dataStorage, IAppSettings settings) : BlobCacheManager(logger, dataStorage, settings)
{
}
