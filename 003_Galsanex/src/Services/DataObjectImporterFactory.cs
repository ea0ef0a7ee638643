/*
 * Builds a new DataObjectImporter on each call, passing the given storage and logger to it.
 */
using LorroMex.Logging;
using Galsanex.Data;
using Galsanex.Model;

namespace Galsanex.Services
{
    public sealed class DataObjectImporterFactory : IDataObjectImporterFactory
    {
        public IDataObjectImporter CreateDataObjectImporter(IProjectStorage storage, ILogger logger) => new DataObjectImporter(storage, logger);
    }
}
