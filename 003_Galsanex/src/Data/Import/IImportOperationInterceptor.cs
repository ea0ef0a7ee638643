using System.Threading.Tasks;

namespace Galsanex.Data.Import
{
    /// <summary>
    /// Called before each source of an import operation is imported; throwing
    /// OperationCanceledException stops the import.
    /// </summary>
    public interface IImportOperationInterceptor
    {
        Task BeforeSourceImport(IImportableSource source, ImportOperationOptions options);
    }
}
