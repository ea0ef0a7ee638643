using System.Threading.Tasks;
using DorneBex.Core.IO;
using Galsanex.Data.Import;

namespace Galsanex.Data.IO.Imports
{
    /// <summary>
    /// Opens import files and creates the orchestrator that writes their records into a project.
    /// </summary>
    public interface IImportFactory
    {
        /// <summary>
        /// Picks the provider for the file by its extension. The flag marks an import that runs
        /// without the user mapping fields.
        /// </summary>
        Task<IImportableSourceProvider> GetImporter(FilePath filePath, bool isAutoImport);

        Task<ImportOrchestrator> GetOrchestrator();
    }
}
