using Newtonsoft.Json;
using SQLite;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.MetaData;

namespace Galsanex.Storage.Migration
{
    /// <summary>
    /// Maps rows of the old "Trait" table; ToTrait turns each row into the current Trait model.
    /// </summary>
    [Table("Trait")]
    internal partial record OldTrait : OldBaseModel
    {
        /// <summary>
        /// The abbreviation for the trait.
        /// </summary>
        public string? Abbreviation { get; set; }

        /// <summary>
        /// The type of data contained in the value.
        /// </summary>
        public string? DataType { get; set; }

        /// <summary>
        /// The description of the trait.
        /// </summary>
        public string? Description { get; set; }

        /// <summary>
        /// Meta-data that defines additional information about the trait.
        /// </summary>
        public string? MetaData { get; set; }
        /// <summary>
        /// The friendly name of the trait. 
        /// </summary>
        public string? Name { get; set; }
        /// <summary>
        /// The utility type of the trait when it is a member of a template designed for reporting.
        /// </summary>
        public int? ValueType { get; set; }

        /// <summary>
        /// Converts an <see cref="OldTrait"/> to a <see cref="Trait"/> object.
        /// </summary>
        /// <param name="sqLiteAsyncConnection">The <see cref="SQLiteAsyncConnection"/> to use for data access.</param>
        /// <returns>A task whose result is the <see cref="Trait"/> and an <see cref="IList{TemplateData}"/> of the data that was converted.</returns>
        public async Task<(Trait trait, IList<TemplateData> data)> ToTrait(SQLiteAsyncConnection sqLiteAsyncConnection)
        {
            // Convert the MetaData
            (TraitMetaData? metaData, List<TemplateData>? selectableValues, MetaData? oldMeta) = await ConvertMetaData(MetaData, sqLiteAsyncConnection);

            // Get the data type
            DataType dataType = ToDataType(DataType);

            // Build the trait
            var trait = new Trait(Name!, dataType, null, null, Id)
            {
                Description = Description,
                LocalCreated = LocalCreate,
                LocalUpdated = LocalUpdate,
                MetaData = metaData,
                ValueType = dataType == Model.DataType.SelectList ? 0 : ValueType,
                ReservedName = ReservedName,
                RelatedRecordTypeId = ((oldMeta != null ? OldMetaDataKeys.GetRelationshipRecordTypeId(oldMeta) : null)
                                   ?? (oldMeta != null ? OldMetaDataKeys.GetRelationshipMetaData(oldMeta)?.FormId : null)).NormalizeId(),
                OwnedById = string.IsNullOrWhiteSpace(UserId) ? null : UserId
            };

            // selectableValues is null when the stored meta-data was empty or an empty object, so
            // callers must allow for null.
            return (trait, selectableValues!);
        }

        /// <summary>
        /// Converts the meta-data from the old system to the new system.
        /// </summary>
        /// <param name="metaData">The meta-data to convert.</param>
        /// <param name="oldDb">The database to use for data access</param>
        /// <returns>A task whose result is the new meta-data and selectable values list.</returns>
        private async Task<(TraitMetaData? metaData, List<TemplateData>? selectableValues, MetaData? oldMeta)> ConvertMetaData(string? metaData, SQLiteAsyncConnection oldDb)
        {
            // Stays null on the early returns, which leaves RelatedRecordTypeId null in ToTrait.
            MetaData? oldMeta = null;

            if (string.IsNullOrEmpty(metaData))
            {
                // With no meta-data, a TraitMetaData is created only to carry the abbreviation;
                // otherwise all three results are null.
                return Abbreviation != null ? (new TraitMetaData { Abbreviation = Abbreviation }, null, oldMeta) : default;
            }

            // Sometimes, metadata is an empty object serialized.
            var test = JsonConvert.DeserializeObject<Dictionary<string, object>>(metaData);
            // Checking a plain dictionary first means "{}" or "null" is treated like missing
            // meta-data rather than an empty MetaData.
            if (test == null || test.Count == 0)
            {
                return Abbreviation != null ? (new TraitMetaData { Abbreviation = Abbreviation }, null, oldMeta) : default;
            }

            // Deserialize the meta-data
            oldMeta = JsonConvert.DeserializeObject<MetaData>(metaData, new MetaDataSerializer());

            // Keyed by the new data Id, so duplicate items collapse and the last one read wins.
            var templateData = new Dictionary<string, TemplateData>();
            SelectListOptions? listOptions = null;
            // Selectable values are only collected when "list-opt" exists; otherwise the returned
            // list is empty, not null.
            if (oldMeta?.ContainsKey("list-opt") == true)
            {
                var (options, listItems) = OldMetaDataKeys.GetListOptions(oldMeta);
                listOptions = options;

                // Get the different values that can be in the list
                var trait = new Trait(Name, ToDataType(DataType), null, null, Id);
                // Items stored in the list options take precedence; only without them are values
                // rebuilt from existing string data rows.
                if (listItems != null)
                {
                    foreach (var item in listItems)
                    {
                        TemplateData data = item.ToSelectListData(trait).Data;
                        templateData[data.Id] = data;
                    }
                }
                else
                {
                    // Get all of the data element values from the database
                    var templateDataValues = await oldDb.Table<OldStringTraitData>().Where(t => !string.IsNullOrEmpty(t.DisplayValue) && t.TraitId == Id).ToListAsync();
                    // Each row is a value already recorded for this trait with a non-empty
                    // DisplayValue.
                    foreach (var oldData in templateDataValues)
                    {
                        SelectListItem? selectable = null;
                        if (!string.IsNullOrEmpty(oldData.Value))
                        {
                            try
                            {
                                // Value may hold a serialized SelectListItem; a parse failure is
                                // only logged, and the row falls back to building one from its
                                // columns.
                                selectable = JsonConvert.DeserializeObject<SelectListItem>(oldData.Value, new MetaDataSerializer());
                            }
                            catch (Exception serializationException)
                            {
                                Trace.WriteLine("ERROR: " + serializationException.Message);
                            }
                        }

                        if (selectable == null && oldData.DisplayValue != null)
                        {
                            // The item key falls back from ReservedName to Value to the row Id;
                            // the text is always DisplayValue.
                            selectable = new SelectListItem(oldData.ReservedName ?? oldData.Value ?? oldData.Id, oldData.DisplayValue);
                        }

                        // Items without text are dropped, so they never become selectable values.
                        if (selectable != null && !string.IsNullOrEmpty(selectable.Text))
                        {
                            TemplateData data = selectable.ToSelectListData(trait).Data;
                            templateData[data.Id] = data;
                        }
                    }
                }
            }

            // Every section is read from the old meta-data; SelectListOptions is set only when
            // "list-opt" was present.
            return (new TraitMetaData
            {
                Abbreviation = Abbreviation,
                CustomKeys = OldMetaDataKeys.GetCustomNumericKeys(oldMeta),
                Icon = OldMetaDataKeys.GetIcon(oldMeta),
                RelationshipMetaData = OldMetaDataKeys.GetRelationshipMetaData(oldMeta)?.ToNew(),
                SelectableValues = OldMetaDataKeys.GetSelectableValues(oldMeta),
                DefaultValue = OldMetaDataKeys.GetDefaultValueMetaData(oldMeta!, null),
                DateMetaData = OldMetaDataKeys.GetDateMetaData(oldMeta),
                DecimalMetaData = OldMetaDataKeys.GetDecimalMetaData(oldMeta),
                ExportName = OldMetaDataKeys.GetExportName(oldMeta),
                InputScope = OldMetaDataKeys.GetInputScope(oldMeta),
                IsMultiValue = OldMetaDataKeys.GetIsMultiValue(oldMeta),
                NumericMetaData = OldMetaDataKeys.GetNumericMetaData(oldMeta),
                SelectListOptions = listOptions
            }, templateData.Values.ToList(), oldMeta);
        }

        /// <summary>
        /// Converts a string that represents a data type to an enum type.
        /// </summary>
        /// <param name="dataType">The data type string.</param>
        /// <returns><see cref="DataType"/> that corresponds to the string.</returns>
        private DataType ToDataType(string? dataType)
        {
            // The match ignores case, and the old "List" type becomes SelectList.
            if (Enum.TryParse(dataType, ignoreCase: true, out DataType result))
            {
                if (result == Model.DataType.List) return Model.DataType.SelectList;
                return result;
            }

            // Handles old names that are not enum members; null gives the default type, and any
            // other unknown name throws and stops this trait's conversion.
            return dataType switch
            {
                null => default,
                "FormDataTraitData" => Model.DataType.FormData,
                "FormData" => Model.DataType.FormData,
                "Form" => Model.DataType.Form,
                _ => throw new ArgumentException($"Failed to convert DataType: {dataType}", nameof(dataType))
            };
        }
    }
}
