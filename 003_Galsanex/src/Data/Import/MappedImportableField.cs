/*
 * Maps one or more source columns onto a single trait-backed target field and reads typed values
 * for that trait from a parsed record. The constructor builds the target field from the trait and
 * copies metadata from the first source field that has any. Each getter forwards to the record,
 * passing the source fields and the optional warning sink that EnableWarnings installs. Boolean
 * and geometry reads use only the first source field, while the other reads stream values from
 * every source field in turn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Storage.Model;

namespace Galsanex.Data.Import
{
    public class MappedImportableField
    {
        public MappedImportableField(Trait trait, params ImportableField[] sourceFields)
        {
            if (trait is null)
            {
                throw new ArgumentNullException(nameof(trait));
            }

            // The target field copies the trait's name, id, data and value types and description,
            // then is linked back to the trait.
            TargetField = new ImportableField(
                trait.Name,
                trait.Id,
                trait.DataType,
                trait.ValueType,
                trait.Description);
            TargetField.SetTrait(trait);
            
            TargetTrait = trait;

            SourceFields = sourceFields;

            if (sourceFields.Length == 0)
            {
                throw new ArgumentException("Mapped import fields must have at least 1 source field");
            }

            // Takes metadata from the first source field whose metadata is non-null, so for
            // sources (A: null, B: m) the target gets m; with none set it stays null.
            TargetField.MetaData = sourceFields.FirstOrDefault(t => t.MetaData != null)?.MetaData;
        }

        internal ImportableField TargetField { get; }

        internal IReadOnlyList<ImportableField> SourceFields { get; }
        internal Trait TargetTrait { get; }

        /// <summary>
        /// Stays null until EnableWarnings is called, and until then Warn does nothing.
        /// </summary>
        private Action<string>? _warn;

        public void EnableWarnings(Action<string> warn)
        {
            _warn = warn;
        }

        public virtual async Task<ParsedFieldValue<bool>> GetBoolean(IParsedFieldImportableRecord record)
        {
            // A boolean takes only one source, so extra fields are reported and ignored.
            if (SourceFields.Count > 1)
            {
                Warn("Multiple fields were provided for a boolean value, but only the first field was used");
            }

            return await record.GetBoolean(SourceFields[0], Warn)
                .ConfigureAwait(false);
        }

        public virtual async IAsyncEnumerable<ParsedFieldValue<DateTime>> GetDateTime(IParsedFieldImportableRecord record)
        {
            // Streams each field's values in SourceFields order, so two fields yielding one date
            // each give two values, the first field's value first.
            foreach (var sourceField in SourceFields)
            {
                await foreach (var value in record.GetDateTime(sourceField, Warn))
                {
                    yield return value;
                }
            }
        }

        public virtual async IAsyncEnumerable<ParsedFieldValue<double>> GetDecimal(IParsedFieldImportableRecord record)
        {
            foreach (var sourceField in SourceFields)
            {
                await foreach (var value in record.GetDecimal(sourceField, Warn))
                {
                    yield return value;
                }
            }
        }

        public virtual async IAsyncEnumerable<ParsedFieldValue<long>> GetNumber(IParsedFieldImportableRecord record)
        {
            foreach (var sourceField in SourceFields)
            {
                await foreach (var value in record.GetNumber(sourceField, Warn))
                {
                    yield return value;
                }
            }
        }

        public virtual async IAsyncEnumerable<ParsedFieldValue<string>> GetString(IParsedFieldImportableRecord record)
        {
            foreach (var sourceField in SourceFields)
            {
                // String reads pass no warning callback, unlike the other typed reads.
                await foreach (var value in record.GetString(sourceField))
                {
                    yield return value;
                }
            }
        }

        public virtual IAsyncEnumerable<ImportableGeometry?> GetGeometry(IParsedFieldImportableRecord record)
        {
            // Geometry is looked up by the first source field's name rather than by the field
            // object.
            return record.GetGeometry(SourceFields.First().Name);
        }

        protected void Warn(string warning)
        {
            _warn?.Invoke(warning);
        }
    }
}
