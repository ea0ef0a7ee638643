/*
 * Import field mapping that ignores the row being imported and always yields a link to one fixed
 * origin record.
 */
using System;
using System.Collections.Generic;
using Galsanex.Data.Import;
using Galsanex.Storage.Model;

namespace Galsanex.ViewModel
{
    public class MappedOriginField : MappedImportableField
    {
        private readonly Record _originRecord;
        public Record OriginRecord
        {
            get => _originRecord;
        }
        /// <summary>
        /// Reuses the trait of the given importable field; a null origin throws
        /// ArgumentNullException.
        /// </summary>
        public MappedOriginField(Record originForm, ImportableField field) : base(field.Trait, field) 
        {
            _originRecord = originForm ?? throw new ArgumentNullException(nameof(originForm));
        }

        /// <summary>
        /// Builds a relationship field from the trait's name, id, related record type id and
        /// description, so no separate importable field is needed.
        /// </summary>
        public MappedOriginField(Record originForm, Trait trait) 
            : base(trait, new ImportableRelationshipField(trait.Name, trait.Id, trait.RelatedRecordTypeId, trait.Description))
        {
            _originRecord = originForm ?? throw new ArgumentNullException(nameof(originForm));
        }

        /// <summary>
        /// The record argument is never read: each call returns a one-item sequence holding the
        /// origin's Id and Name.
        /// </summary>
        public override IAsyncEnumerable<ParsedFieldValue<string>> GetString(IParsedFieldImportableRecord record)
            => System.Linq.AsyncEnumerable.ToAsyncEnumerable(new ParsedFieldValue<string>[]
            {
                new ParsedFieldValue<string>(_originRecord.Id, _originRecord.Name)
            });
    }
}
