/*
 * Wraps an importable record so it carries a set of field mappings and a replacement source
 * descriptor, picking the wrapper type from the record's runtime type through Create. The
 * constructor copies the record's descriptor and changes only its Source. TryGetMappedField finds
 * the mapping for a source field by name, or else by trait, and also writes the mapping's target
 * trait back onto that field. Style lookup is passed through to the wrapped record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.MetaData;

namespace Galsanex.Data.Import
{
	public abstract class MappedImportableRecord : IImportableRecord
	{
		public static MappedImportableRecord Create(IImportableRecord record, ImportableSourceDescriptor importableSourceDescriptor, Dictionary<string, MappedImportableField> mappedFields)
		{
			// Only parsed-field records and record importers can be wrapped; any other record type
			// throws.
			return record switch
			{
				IParsedFieldImportableRecord pfr => new MappedParsedFieldImportableRecord(pfr, importableSourceDescriptor, mappedFields),
				IRecordImporter ri => new MappedRecordImporter(ri, importableSourceDescriptor, mappedFields),
				_ => throw new ArgumentOutOfRangeException(nameof(record), "Unexpected importable record type")
			};
		}

		private readonly Dictionary<string, MappedImportableField> _mappedFields;
		private readonly IImportableRecord _sourceRecord;

		protected MappedImportableRecord(IImportableRecord record, ImportableSourceDescriptor importableSourceDescriptor, Dictionary<string, MappedImportableField> mappedFields)
		{
			_sourceRecord = record ?? throw new ArgumentNullException(nameof(record));
			_mappedFields = mappedFields ?? throw new ArgumentNullException(nameof(mappedFields));
			// The with expression builds a copy, so the wrapped record's own descriptor keeps its
			// original Source.
			Descriptor = record.Descriptor with { Source = importableSourceDescriptor };
		}

		public IReadOnlyDictionary<string, MappedImportableField> MappedFields => _mappedFields;
		public ImportableRecordDescriptor Descriptor { get; }

		public MappedImportableField TryGetMappedField(ImportableField field)
		{
			_mappedFields.TryGetValue(field.Name, out var mf);
			// Fallback takes the first mapping whose target trait equals the field's current
			// trait, in dictionary enumeration order.
			if (mf == null)
				mf = _mappedFields.Values.FirstOrDefault(f => f.TargetTrait == field.Trait);

			// The passed field is changed in place, so later reads of its trait see the mapped
			// target trait.
			if (mf?.TargetTrait != null)
				field.SetTrait(mf.TargetTrait);

			return mf;
		}

		public Task<StyleMetaData> GetStyle()
		{
			return _sourceRecord.GetStyle();
		}
	}
}
