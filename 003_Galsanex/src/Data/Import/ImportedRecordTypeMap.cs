/*
 * Collects the traits attached to the form of one record type being imported, and forwards record
 * and trait creation to the shared ImportedDataMap. The record type is held as an editable copy so
 * metadata can be set on it during import. GetOrCreateTrait and GetOrCreateGeoTrait get the trait
 * from the data map and then register it through AddFormTrait, which caches one form trait per
 * trait id. In mapped mode, AddFormTrait reuses a form trait found in storage before it builds a
 * new one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitValueTypes;
using Galsanex.Storage.Template;
using Galsanex.Storage;
using Newtonsoft.Json;
using Galsanex.Storage.Model.Helpers;
using Galsanex.Storage.Model.MetaData;

namespace Galsanex.Data.Import
{
	internal sealed class ImportedRecordTypeMap
	{
		public ImportedRecordTypeMap(RecordType recordType, ImportedDataMap importedDataMap)
		{
			RecordType = recordType?.ToEditableObject() ?? throw new ArgumentNullException(nameof(recordType));
			ImportedData = importedDataMap ?? throw new ArgumentNullException(nameof(importedDataMap));
		}

		internal ImportedDataMap ImportedData { get; }

		internal IDataStorage Storage => ImportedData.Storage;

		public MutableRecordType RecordType { get; }

		public bool MultiGeometryDetected { get; internal set; }

		private readonly Dictionary<string, RecordTypeTrait> _formTraits = new Dictionary<string, RecordTypeTrait>();

		public IEnumerable<RecordTypeTrait> GetFormTraits()
		{
			return _formTraits.Values;
		}

		public async Task<RecordTypeTrait?> GetExistingFormTrait(Trait trait)
		{
			// Unsaved objects may have an empty Id, so the reserved name is used for the lookup;
			// this method always queries storage and ignores the cache.
			var recordTypeId = string.IsNullOrEmpty(RecordType.Id) ? RecordType.ReservedName : RecordType.Id;
			var traitId = string.IsNullOrEmpty(trait.Id) ? trait.ReservedName : trait.Id;

			var existingTraits = await Storage.GetRecordTypeTraits(new RecordTraitQuery(traitId, recordTypeId))
				.ConfigureAwait(false);

			return existingTraits.FirstOrDefault();
		}

		internal async Task<RecordTypeTrait> AddFormTrait(Trait trait, string? id = null)
		{
			var recordTypeId = RecordType.Id;
			var traitId = trait.Id;

			// Repeat calls with the same trait id return the cached instance, even if a different
			// id argument is passed.
			if (!_formTraits.TryGetValue(traitId, out var formTrait))
			{
				if (ImportedData.ImportMode == ImportMode.Mapped)
				{
					var existingTraits = await Storage.GetRecordTypeTraits(new RecordTraitQuery(traitId, recordTypeId))
						.ConfigureAwait(false);

					formTrait = existingTraits.FirstOrDefault();
				}

				if (formTrait is null)
				{
					// Links to the record type's original immutable object when there is one, and
					// otherwise to a snapshot of the current editable state.
					formTrait = new RecordTypeTrait(RecordType.Original ?? RecordType.ToImmutableObject(), trait, id: id);
				}

				_formTraits.Add(traitId, formTrait);
			}

			return formTrait;
		}

		public RecordTypeTrait? GetFormTrait(Trait trait)
		{
			if (!_formTraits.TryGetValue(trait.Id, out var formTrait))
			{
				return null;
			}

			return formTrait;
		}

		public async Task<MutableRecord> GetOrCreateRecord(ImportableRecordDescriptor descriptor)
		{
			return await ImportedData.GetOrCreateRecord(descriptor).ConfigureAwait(false);
		}

		public async Task<Trait> GetOrCreateGeoTrait(ImportableField field, GeoSpatialValueTypes geoType)
		{
			var trait = await ImportedData.GetOrCreateGeoTrait(field, geoType).ConfigureAwait(false);

			await AddFormTrait(trait).ConfigureAwait(false);

			return trait;
		}

		public async Task<Trait> GetOrCreateTrait(ImportableField field)
		{
			var trait = await ImportedData.GetOrCreateTrait(field).ConfigureAwait(false);
			await AddFormTrait(trait).ConfigureAwait(false);

			return trait;
		}

		public MutableRecordType SetMetadata(IReadOnlyDictionary<string, object?>? metadata)
		{
			if (metadata is null)
				return RecordType;

			// The dictionary is round-tripped through JSON to see whether it fits the typed
			// metadata shape.
			var metaDataText = JsonConvert.SerializeObject(metadata, JsonSerializeHelper.MetaDataSerializerSettings);
			var recordTypeMetaData = JsonConvert.DeserializeObject<RecordTypeMetaData>(metaDataText);

			if (recordTypeMetaData != null && recordTypeMetaData != new RecordTypeMetaData())
			{
				RecordType.MetaData = recordTypeMetaData;
			}
			else if (metadata.Count > 0) // Maps or non-formLayout Metadata
			{
				// Content that deserializes to default typed metadata, such as {"foo": 1} with no
				// known keys, is kept whole as CustomMetaData on the existing or a new metadata
				// object; an empty dictionary changes nothing.
				RecordType.MetaData = (RecordType.MetaData ?? new RecordTypeMetaData()) with
				{
					CustomMetaData = metadata
				};
			}

			return RecordType;
		}

		public void UpdateTrait(Trait trait)
		{
			ImportedData.UpdateTrait(trait);
		}
	}
}
