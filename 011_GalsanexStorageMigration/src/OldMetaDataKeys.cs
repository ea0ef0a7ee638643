/*
 * Reads settings out of the legacy key-value metadata bag and turns them into typed values, mostly
 * the newer Model.MetaData types, during storage migration. A stored string is parsed with
 * ToMetaData, and each getter then pulls one short legacy key through GetData, which round-trips
 * the stored value through JSON into the requested type. The nested classes mirror the old JSON
 * shapes. Their ToNew methods copy fields into the new model types. OldDefaultValueData.ToNew also
 * installs a callback on the migration data, so calling it can change that shared object as well
 * as return a value.
 */
using System;
using System.Buffers;
using System.Buffers.Text;
using System.ComponentModel;
using System.Linq;
using Newtonsoft.Json;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Template;

using RelationshipMetaData = Galsanex.Storage.Model.MetaData.RelationshipMetaData;
using DateTraitDefaultType = Galsanex.Storage.Model.MetaData.DateTraitDefaultType;
using StyleMetaData = Galsanex.Storage.Model.MetaData.StyleMetaData;
using DecimalTraitMetaData = Galsanex.Storage.Model.MetaData.DecimalTraitMetaData;

namespace Galsanex.Storage.Migration
{
    /// <summary>
    /// Extension methods and legacy shapes for reading metadata written in the old format. The
    /// string constants are top-level keys in that metadata's JSON object.
    /// </summary>
    public static class OldMetaDataKeys
    {
        // all constants below are keys for the k-v pairs in the serialized json
        public const string IconKey = "i";
        public const string Units = "u";
        public const string SelectableValues = "sv";
        public const string RecordTypeId = "fid";
        public const string FormMetaId = "ft_meta";
        public const string NumericTraitMeta = "ntm";
        public const string DecimalTraitMeta = "dec";
        public const string DateTraitMeta = "dtm";
        public const string DefaultValueKey = "dv";
        public const string DateInSummary = "date";
        /// <summary>
        /// This is a prefix, not a full key. GetSortOrder appends the trait id to it, so trait "42"
        /// is looked up under "t_42".
        /// </summary>
        public const string TraitSortOrderPrefix = "t_";
        public const string TraitDatasource = "ds";
        public const string InputScope = "is";
        public const string NameOverride = "name";
        public const string DescriptionOverride = "description";
        public const string Frozen = "frz";
        public const string CustomNumericKeys = "cnk";
        public const string ComputedFromFunctionId = "func";
        public const string ShpProjection = ".prj";
        public const string SubSectionRecordTypeId = "sub";
        public const string RecurrancePattern = "rpattern";
        public const string RecurranceEnd = "rend";
        public const string RecurranceSourceId = "rid";
        public const string BulkParent = "bulk";
        public const string BulkParentId = "bulkId";
        public const string DefaultWorkspace = "wrkspc";
        public const string HiddenRelationships = "hideRelation";
        public const string FormDataStyle = "style";
        public const string StyleOverride = "s_o";
        public const string ExportName = "xname";
        public const string LabelOffset = "lblOff";
        public const string ListOptions = "list-opt";
        public const string FormCondition = "condition";
        /// <summary>
        /// This is the same text as the "multi" property name inside ListOptionMetaData, but the
        /// two live at different levels. This one is a top-level key, while the other sits inside
        /// the object stored under "list-opt".
        /// </summary>
        public const string MultiValueKey = "multi";

        /// <summary>
        /// Returns default(T) when the bag is null or lacks the key: null for reference and
        /// nullable types, false for bool. Otherwise it serializes the stored object and
        /// deserializes it as T. This step is needed because values stored as object (for example a
        /// JArray from parsing) only become a string[] or a model class through that second pass. A
        /// value whose JSON cannot be converted to T makes DeserializeObject throw rather than
        /// return a default.
        /// </summary>
        public static T GetData<T>(this MetaData meta, string key)
        {
            if (meta == null)
            {
                return default(T);
            }

            if (!meta.ContainsKey(key))
            {
                return default(T);
            }

            string serialized = JsonConvert.SerializeObject(meta[key]);

            // A key present with a null value serializes to the literal text "null". It is treated
            // the same as a missing key.
            if (serialized == "null")
            {
                return default(T);
            }

            return JsonConvert.DeserializeObject<T>(serialized);
        }

        /// <summary>
        /// Reads metadata JSON stored in an old column.
        /// </summary>
        public static MetaData ToMetaData(this string serialized)
        {
            // Parses the whole stored string into a MetaData using the MetaDataSerializer
            // converter, not the default property mapping.
            return JsonConvert.DeserializeObject<MetaData>(serialized, new MetaDataSerializer());
        }

        public static string[] GetHiddenRelationships(this MetaData form)
        {
            if (form == null)
            {
                return null;
            }

            return form.GetData<string[]>(HiddenRelationships);
        }

        public static string GetNameOverride(this MetaData meta)
        {
            return meta.GetData<string>(NameOverride);
        }

        public static string GetDescriptionOverride(this MetaData formTrait)
        {
            string description = formTrait.GetData<string>(DescriptionOverride);

            // An empty string is reported as null, so callers see a blank override and a missing
            // one alike.
            if (string.IsNullOrEmpty(description))
            {
                return null;
            }

            return description;
        }

        public static string GetExportName(this MetaData trait)
        {
            return trait.GetData<string>(ExportName);
        }

        /// <summary>
        /// Missing keys give null here. The three-state result lets callers tell "not set" apart
        /// from an explicit false.
        /// </summary>
        public static bool? GetDisplayFrozen(this MetaData formTrait)
        {
            return formTrait.GetData<bool?>(Frozen);
        }

        public static Model.MetaData.CustomKey[] GetCustomNumericKeys(this MetaData meta)
        {
            return meta.GetData<Model.MetaData.CustomKey[]>(CustomNumericKeys);
        }

        public static Model.MetaData.LabelOffsetData GetLabelOffset(this MetaData meta)
        {
            return meta.GetData<Model.MetaData.LabelOffsetData>(LabelOffset);
        }

        /// <summary>
        /// Inside this class, the simple name StyleMetaData resolves to the nested legacy class
        /// below before the using alias. So this returns the old shape, and callers need its ToNew
        /// to get the model type.
        /// </summary>
        public static StyleMetaData GetStyleData(this MetaData formData)
        {
            return formData.GetData<StyleMetaData>(FormDataStyle);
        }

        public static bool? GetIsStyleOverrideable(this MetaData form)
        {
            return form.GetData<bool?>(StyleOverride);
        }

        public static bool? GetIsSubSectionForm(this MetaData meta)
        {
            return meta.GetData<bool?>(SubSectionRecordTypeId);
        }

        public static bool? GetIsMultiValue(this MetaData trait)
        {
            return trait.GetData<bool?>(MultiValueKey);
        }

        public static string GetRelationshipRecordTypeId(this MetaData meta)
        {
            return meta.GetData<string>(RecordTypeId);
        }

        public static RelationshipTraitMetaData GetRelationshipMetaData(this MetaData meta)
        {
            return meta.GetData<RelationshipTraitMetaData>(FormMetaId);
        }

        /// <summary>
        /// The icon is kept as a number. A missing key gives null, not 0.
        /// </summary>
        public static int? GetIcon(this MetaData meta)
        {
            return meta.GetData<int?>(IconKey);
        }

        public static string[] GetSelectableValues(this MetaData meta)
        {
            return meta.GetData<string[]>(SelectableValues);
        }

        /// <summary>
        /// Always returns a non-null options object. When "list-opt" is absent, all four flags are
        /// null. Only these four flags and ListItems are carried over. UsesDatabaseTable and
        /// RecentItems are read but not returned.
        /// </summary>
        public static (SelectListOptions, SelectListItem[]) GetListOptions(this MetaData metaData)
        {
            ListOptionMetaData listOptionData = metaData.GetData<ListOptionMetaData>(ListOptions);

            SelectListOptions options = new()
            {
                UserCanAdd = listOptionData?.UserCanAdd,
                IsMultiSelect = listOptionData?.IsMultiSelect,
                SupportsColor = listOptionData?.SupportsColor,
                UserCanDelete = listOptionData?.UserCanDelete
            };

            // The null-forgiving operator only silences nullable warnings. Items is still null at
            // run time when "list-opt" is missing or has no "items".
            SelectListItem[] items = listOptionData?.ListItems!;

            return (options, items);
        }

        public static Model.MetaData.ConditionalActionMetaData GetFormConditionMetaData(this MetaData metaData)
        {
            return metaData.GetData<ConditionalActionMetaData>(FormCondition);
        }
        
        /// <summary>
        /// Reads the legacy date shape and maps it through ToNew. A missing "dtm" key gives null.
        /// </summary>
        public static Model.MetaData.DateTraitMetaData? GetDateMetaData(this MetaData meta)
        {
            OldDateTraitMetaData? oldData = meta.GetData<OldDateTraitMetaData>(DateTraitMeta);

            return oldData?.ToNew();
        }

        /// <summary>
        /// Beyond returning the new default-value data, this may register a sequence-number
        /// callback on the given migration data; see OldDefaultValueData.ToNew.
        /// </summary>
        public static Model.MetaData.DefaultValueMetaData? GetDefaultValueMetaData(this MetaData formTrait, StorageFormatMigration.MigrationData data)
        {
            return formTrait.GetData<OldDefaultValueData>(DefaultValueKey)?.ToNew(data);
        }

        /// <summary>
        /// These getters accept a null bag and return null, matching what GetData would do.
        /// </summary>
        public static string? GetRecurrancePattern(this MetaData? formData)
        {
            if (formData == null)
            {
                return null;
            }

            return formData.GetData<string>(RecurrancePattern);
        }

        public static DateTime? GetRecurranceEnd(this MetaData? formData)
        {
            if (formData == null)
            {
                return null;
            }

            return formData.GetData<DateTime?>(RecurranceEnd);
        }

        /// <summary>
        /// The enum goes through Newtonsoft's normal enum handling, which accepts either the
        /// numeric value or the member name stored under "wrkspc".
        /// </summary>
        public static WorkspaceType? GetDefaultWorkspace(this MetaData? form)
        {
            if (form == null)
            {
                return null;
            }

            return form.GetData<WorkspaceType?>(DefaultWorkspace);
        }

        public static string? GetRecurranceSourceId(this MetaData? formData)
        {
            if (formData == null)
            {
                return null;
            }

            return formData.GetData<string?>(RecurranceSourceId);
        }

        public static Model.MetaData.NumericTraitMetaData? GetNumericMetaData(this MetaData meta)
        {
            if (meta == null)
            {
                return null;
            }

            return meta.GetData<Model.MetaData.NumericTraitMetaData>(NumericTraitMeta);
        }

        public static DecimalTraitMetaData? GetDecimalMetaData(this MetaData meta)
        {
            if (meta == null)
            {
                return null;
            }

            return meta.GetData<DecimalTraitMetaData>(DecimalTraitMeta);
        }

        /// <summary>
        /// The result is a plain bool, so both a missing key and a null bag read as false.
        /// </summary>
        public static bool IsDateInSummary(this MetaData meta)
        {
            if (meta == null)
            {
                return false;
            }

            return meta.GetData<bool>(DateInSummary);
        }

        /// <summary>
        /// For example, traitId "42" reads key "t_42". A null traitId reads the bare prefix "t_".
        /// </summary>
        public static int? GetSortOrder(this MetaData meta, string traitId)
        {

            if (meta == null)
            {
                return null;
            }

            return meta.GetData<int?>(TraitSortOrderPrefix + traitId);
        }

        public static Model.MetaData.InputScope? GetInputScope(this MetaData trait)
        {

            if (trait == null)
            {
                return null;
            }

            return trait.GetData<Model.MetaData.InputScope?>(InputScope);
        }

        /// <summary>
        /// The legacy style shape as stored under "style". It exists separately so that values can
        /// be checked before a model StyleMetaData is built.
        /// </summary>
        public class StyleMetaData
        {

            public string? Color { get; set; }

            public int? Icon { get; set; }
            public int? LineStyle { get; set; }
            public double? Opacity { get; set; }
            public double? Scale { get; set; }

            public string? Stroke { get; set; }
            public double? StrokeThickness { get; set; }

            /// <summary>
            /// Returns null unless both Icon and Color are set, since the model constructor takes
            /// both. The remaining fields are copied as they are, nulls included.
            /// </summary>
            public Model.MetaData.StyleMetaData? ToNew()
            {
                if (!Icon.HasValue || Color == null)
                {
                    return null;
                }

                return new(Icon.Value, Color)
                {
                    Scale = Scale,
                    LineStyle = LineStyle,
                    StrokeThickness = StrokeThickness,
                    Stroke = Stroke,
                    Opacity = Opacity
                };
            }
        }

        /// <summary>
        /// The legacy list settings stored under "list-opt". The JsonProperty names are the short
        /// keys used in that stored object.
        /// </summary>
        internal class ListOptionMetaData
        {
            public const int TableStoreLimit = 50;

            [JsonProperty("multi", NullValueHandling = NullValueHandling.Ignore)]
            public bool? IsMultiSelect { get; set; }

            [JsonProperty("add", NullValueHandling = NullValueHandling.Ignore)]
            public bool? UserCanAdd { get; set; }

            /// <summary>
            /// Indicates if a ListItem supports thee Color key
            /// </summary>
            [JsonProperty("colored", NullValueHandling = NullValueHandling.Ignore)]
            public bool? SupportsColor { get; set; }

            /// <summary>
            /// Indicates if the user can delete items from the list
            /// </summary>
            [JsonProperty("delete", NullValueHandling = NullValueHandling.Ignore)]
            public bool? UserCanDelete { get; set; }

            /// <summary>
            /// Indicates the list should be stored in a table
            /// </summary>
            [JsonProperty("db-table", NullValueHandling = NullValueHandling.Ignore)]
            public bool? UsesDatabaseTable { get; set; }

            /// <summary>
            /// The list of SelectListItem's to fill the SelectList object
            /// </summary>
            [JsonProperty("items", NullValueHandling = NullValueHandling.Ignore)]
            public SelectListItem[]? ListItems { get; set; }

            /// <summary>
            /// The most recently used item in the list
            /// </summary>
            [JsonProperty("recent", NullValueHandling = NullValueHandling.Ignore)]
            public SelectListItem[]? RecentItems { get; set; }
        }

        /// <summary>
        /// The legacy relationship settings under "ft_meta". Without explicit names, the JSON keys
        /// are matched to the property names.
        /// </summary>
        public class RelationshipTraitMetaData
        {
            public string? FormId { get; set; }

            ///<summary>The Specific RecordId that should be used</summary>
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string? ReservedFormName { get; set; }

            ///<summary>This value tells the app it should only show new data points. This is used when creating bulk interactions</summary>
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public bool? NewFormDataOnly { get; set; }

            ///<summary>This value tells the app that when showing existing forms that match the RecordType that they completely match the necessary conditions</summary>
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public bool? ExistingFormDataOnly { get; set; }

            ///<summary>This value tells the app that when the prepop button is selected, the form that is being created should be readonly</summary>
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public bool? IsReadOnlyWhenPrePopulated { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public bool? CompletesTask { get; set; }

            /// <summary>
            /// Copies the four flags and renames the "FormData" ones to "Records". FormId and
            /// ReservedFormName have no counterpart and are dropped.
            /// </summary>
            public Model.MetaData.RelationshipMetaData ToNew()
            {
                return new()
                {
                    CompletesTask = CompletesTask,
                    ExistingRecordsOnly = ExistingFormDataOnly,
                    IsReadOnlyWhenPrePopulated = IsReadOnlyWhenPrePopulated,
                    NewRecordsOnly = NewFormDataOnly
                };
            }
        }

    
        /// <summary>
        /// The legacy date settings stored under "dtm". The property names double as its JSON keys.
        /// </summary>
        internal record OldDateTraitMetaData
        {
            /// <summary>
            /// The minimum date allowed
            /// </summary>
            public DateTimeOffset? MinDate { get; set; }

            /// <summary>
            /// The maximum date allowed
            /// </summary>
            public DateTimeOffset? MaxDate { get; set; }

            /// <summary>
            /// Indicates if a date can be in the future
            /// </summary>
            public bool? AllowFutureDate { get; set; }

            /// <summary>
            /// Indicates if a date can be in the past
            /// </summary>
            public bool? PreventPastDate { get; set; }

            /// <summary>
            /// Indicates if the date widget should display the value in a `x-ago` format
            /// </summary>
            public bool? DisplayAsTimeAgo { get; set; }

            /// <summary>
            /// Indicates the desired default date value
            /// </summary>
            public DateTraitDefaultType? DefaultDateType { get; set; }

            /// <summary>
            /// Indicates if the date used to generate age details should be a date from the Form Data
            /// </summary>
            public bool? IsFormDataDate { get; set; }

            /// <summary>
            /// Always builds an object, even when every field is null. IsFormDataDate maps to
            /// IsRecordDate.
            /// </summary>
            public Model.MetaData.DateTraitMetaData? ToNew()
            {
                return new()
                {
                    MinDate = MinDate,
                    MaxDate = MaxDate,
                    AllowFutureDate = AllowFutureDate,
                    PreventPastDate = PreventPastDate,
                    DisplayAsTimeAgo = DisplayAsTimeAgo,
                    DefaultDateType = DefaultDateType,
                    IsRecordDate = IsFormDataDate
                };
            }
        }

        /// <summary>
        /// The legacy default-value settings under "dv". SequenceNumber holds a stored counter
        /// value.
        /// </summary>
        internal class OldDefaultValueData
        {
            public string? DefaultValue { get; set; }

            public bool? UseSequenceNumber { get; set; }

            public long? SequenceNumber { get; set; }

            /// <summary>
            /// When SequenceNumber is above zero and migration data is given, this assigns
            /// GetCurrentTemplateData, replacing any callback set before. The callback captures
            /// this instance's number. For example, SequenceNumber 5 later yields
            /// SequenceNumberData(5, trait).Data. A null or zero number leaves the migration data
            /// untouched. The number itself does not appear in the returned object; only the flag
            /// and the default text do.
            /// </summary>
            public Model.MetaData.DefaultValueMetaData? ToNew(StorageFormatMigration.MigrationData? migrationData)
            {
                // A lifted comparison with a null SequenceNumber is false, so null behaves like
                // zero here.
                if (SequenceNumber > 0 && migrationData != null)
                {
                    migrationData.GetCurrentTemplateData = ((GalsanexData data) =>
                    {
                        // The callback only handles record-type traits. Any other GalsanexData
                        // passed to it throws InvalidOperationException when the callback runs,
                        // not when ToNew runs.
                        if (data is RecordTypeTrait rtTrait)
                        {
                            // Value is non-null here because the outer check passed only when
                            // SequenceNumber was above zero.
                            return new SequenceNumberData(SequenceNumber.Value, rtTrait).Data;
                        }

                        throw new InvalidOperationException("Expected a RecordTypeTrait object to convert to template data");
                    });
                }

                return new()
                {
                    AutoSequence = UseSequenceNumber,
                    DefaultValue = DefaultValue
                };
            }
        }
    }
}
