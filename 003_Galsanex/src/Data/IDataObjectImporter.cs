/*
 * Contract for an importer that writes bulk data objects into storage, reports progress through an
 * event and counts imported records, plus a factory that builds it from project storage and a
 * logger.
 */
using GARRINIX.CoordinateSystems;
using System.Threading.Tasks;
using System;
using System.Runtime;
using LorroMex.Logging;
using Galsanex.Storage;

namespace Galsanex.Data
{
    public interface IDataObjectImporter
    {
        int ImportedRecordCount { get; }
        event EventHandler<ImportProgressEventArgs> ProgressChanged;
        IDataStorage Storage { get; }
        Task ImportToDatabase(BulkDataObjectImport bulkData);
        bool RequiredBatchInsert { get; }
    }

    public interface IDataObjectImporterFactory
    { 
        IDataObjectImporter CreateDataObjectImporter(Galsanex.Model.IProjectStorage storage, LorroMex.Logging.ILogger logger);
    }
}
