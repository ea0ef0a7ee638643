/*
 * Exposes an import record's descriptor and loads its style asynchronously.
 */
using System.Threading.Tasks;
using Galsanex.Storage.Model.MetaData;

namespace Galsanex.Data.Import
{
    public interface IImportableRecord
    {
        ImportableRecordDescriptor Descriptor { get; }

        Task<StyleMetaData> GetStyle();
    }
}
