/*
 * Maps one source field onto a target without transforming it. Each typed read is handed to the
 * record with the original field, and the parsed number, decimal, date and boolean reads pass this
 * mapping's Warn callback so parse problems surface as warnings.
 */
using Galsanex.Storage.Model;

namespace Galsanex.Data.Import
{
    public sealed class PassThroughMappedImportableField : MappedImportableField
    {
        /// <summary>
        /// The source column that every read is forwarded to.
        /// </summary>
        private readonly ImportableField _originalField;

        /// <summary>
        /// Keeps the source field's own trait, as MapFieldAsPassthrough does when mapping a field
        /// onto itself.
        /// </summary>
        public PassThroughMappedImportableField(ImportableField originalField) :
            base(originalField.Trait, originalField)
        {
            _originalField = originalField;
        }

        /// <summary>
        /// Exposes the source field under a different trait, as the geospatial and link cases do
        /// when the field already has the trait's type.
        /// </summary>
        public PassThroughMappedImportableField(ImportableField originalField, Trait trait) :
            base(trait, originalField)
        {
            _originalField = originalField ?? throw new ArgumentNullException(nameof(originalField));
        }

        public override Task<ParsedFieldValue<bool>?> GetBoolean(IParsedFieldImportableRecord record)
        {
            return record.GetBoolean(_originalField, Warn);
        }

        public override IAsyncEnumerable<ParsedFieldValue<DateTime>?> GetDateTime(IParsedFieldImportableRecord record)
        {
            return record.GetDateTime(_originalField, Warn);
        }

        public override IAsyncEnumerable<ParsedFieldValue<double>?> GetDecimal(IParsedFieldImportableRecord record)
        {
            return record.GetDecimal(_originalField, Warn);
        }

        public override IAsyncEnumerable<ImportableGeometry?> GetGeometry(IParsedFieldImportableRecord record)
        {
            // Geometry is looked up by the field's name alone and no warning callback is passed.
            return record.GetGeometry(_originalField.Name);
        }

        public override IAsyncEnumerable<ParsedFieldValue<long>?> GetNumber(IParsedFieldImportableRecord record)
        {
            return record.GetNumber(_originalField, Warn);
        }

        public override IAsyncEnumerable<ParsedFieldValue<string>?> GetString(IParsedFieldImportableRecord record)
        {
            // Strings are read without a warning callback, since no conversion can fail here.
            return record.GetString(_originalField);
        }
    }
}
