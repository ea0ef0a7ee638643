/*
 * Turns an importable record into a MutableRecord, from either a list of fields or a prepared
 * mapping, using a type map and a message helper.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Galsanex.Storage.Model.Mutable;

namespace Galsanex.Data.Import
{
    internal interface IRecordImporter : IImportableRecord
    {
        Task<MutableRecord> Import(IEnumerable<ImportableField> fields, ImportedRecordTypeMap map, ImportMessageHelper messageHelper);

        Task<MutableRecord> Import(MappedImportableRecord mappings, ImportedRecordTypeMap map, ImportMessageHelper messageHelper);
    }
}
