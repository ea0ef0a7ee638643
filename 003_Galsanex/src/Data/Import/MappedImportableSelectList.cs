/*
 * Turns text values from one or more source fields into select-list item ids for a single trait.
 * GetString streams the values of each source field in order and looks each text up in storage.
 * Exactly one match yields that item's id and text. Otherwise a new item is inserted and its id
 * returned if users may add items; if not, the raw value passes through and a message is logged.
 * Without list options or storage, every value passes through unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using Galsanex.Storage;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Helpers;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Template;

namespace Galsanex.Data.Import {
	internal class MappedImportableSelectList : MappedImportableField
	{
		private SelectListOptions _listOptions;

		public MappedImportableSelectList(Trait trait, ImportableField[] sourceFields, IDataStorage storage)
			: base(trait, sourceFields)
		{
			SelectListTrait = trait;
			Storage = storage;
			// SourceFields is filled by the base constructor, so the check runs after base has
			// stored the array.
			if (SourceFields.Count == 0)
				throw new System.ArgumentException("At least one source field should be provided for a mapping");
		}

		public Trait SelectListTrait { get; }
		public IDataStorage Storage { get; }

		/// <summary>
		/// The result is cached only when non-null, so a trait without options is read again on
		/// every access.
		/// </summary>
		public SelectListOptions ListOptions => _listOptions ??= SelectListTrait.MetaData?.SelectListOptions;

		public override async IAsyncEnumerable<ParsedFieldValue<string>> GetString(IParsedFieldImportableRecord record)
		{
			foreach (var field in SourceFields)
			{
				await foreach (var str in record.GetString(field))
				{
					if (ListOptions != null && Storage != null)
					{
						var listItems = (await SelectListOptions.FindListItems(Storage, str.SimpleTextValue, SelectListTrait)).ToArray();

						// No match and several matches are handled the same way: create the item
						// if allowed, otherwise pass the value through.
						if (listItems.Length == 1)
							yield return new ParsedFieldValue<string>(listItems[0].Id, listItems[0].Text);
						else if (ListOptions.UserCanAdd ?? false)
						{
							var newItem = new SelectListItem(GalsanexId.New(), str.SimpleTextValue);

							Storage.Logger.Info("Inserting new " + SelectListTrait.Name + " select list item '" + str.SimpleTextValue + "'");

							await SelectListOptions.InsertListItem(newItem, Storage, SelectListTrait);

							// Only Value changes to the new item's id; every other member of the
							// parsed value is copied from the source.
							yield return str with { Value = newItem.Id };
						}
						else
						{
							Storage?.Logger.Info("No matching select list item '" + str.SimpleTextValue + "' to import " + TargetTrait.Name + " from " + record.Descriptor?.Name);
							yield return str;
						}
					}
					else
					{
						yield return str;
					}
				}
			}
		}
	}
}
