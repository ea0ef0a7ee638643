/*
 * Placeholder mapping for a trait that no source field can feed, built over the generated id field
 * instead of real source fields.
 */
using Galsanex.Storage.Model;

namespace Galsanex.Data.Import
{
    internal sealed class NotSupportedMappedField : MappedImportableField
    {
        public NotSupportedMappedField(Trait trait) : base(trait, new ImportableField[] { ImportableField.GeneratedId })
        {
        }
    }
}
