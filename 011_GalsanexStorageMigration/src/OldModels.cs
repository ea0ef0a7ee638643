/*
 * Reads legacy TenantSetting rows and turns each into a new Setting, reshaping the JSON payload
 * along the way. ToSetting parses StringValue. For the Filter and ReportTemplate keys it converts
 * the parsed object into a QuickFilter or a migrated OldReportTemplate, using MigrateQuickFilter,
 * MigrateReportTemplateSetting and the recursive MigratedRelatedForms to move old form ids into
 * record type ids. The old key is then renamed by ConvertToNewSettingKey. The other classes are
 * Json.NET shapes of the old payloads. Properties marked to ignore nulls are left out of JSON
 * written from them, so clearing a migrated id drops it from the output.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

using SQLite;

using Galsanex.Storage.Migration;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Helpers;
using Galsanex.Storage.Model.Query;


#nullable enable

namespace Galsanex.Storage.Migration
{
    [Table("TenantSetting")]
    public record class OldSetting : OldBaseModel
    {
        public const string TableName = "TenantSetting";

        public string PrimaryKey { get; set; }
        public string SecondaryKey { get; set; }
        public string StringValue { get; set; }
        public string TenantId { get; set; }

        /// <summary>
        /// Returns null, so the row is skipped, when the key is missing, the value is null or
        /// empty, the key is already "geo_tmp", the JSON parses to null, or a Filter or
        /// ReportTemplate payload cannot be converted.
        /// </summary>
        public Setting? ToSetting()
        {
            if (PrimaryKey == null || String.IsNullOrEmpty(StringValue) || PrimaryKey == "geo_tmp")
            {
                return null;
            }

            // Without a target type, Json.NET yields a JObject for a JSON object and other token
            // or value types otherwise. Only JObject payloads under the two special keys are
            // reshaped; everything else is passed to the Setting unchanged.
            var deserialized = JsonConvert.DeserializeObject(StringValue);
            if (deserialized == null) { return null; }
            if (deserialized is JObject jo)
            {
                if (PrimaryKey == "Filter")
                {
                    var filter = jo.ToObject<OldQuickFilter>();
                    if (filter != null)
                    {
                        deserialized = MigrateQuickFilter(filter);
                    }
                    else
                    {
                        return null;
                    }
                }
                else if (PrimaryKey == "ReportTemplate")
                {
                    if (!MigrateReportTemplateSetting(jo, ref deserialized))
                    {
                        return null;
                    }
                }
            }

            // The last argument falls back to Id when ReservedName is null. UserId and the local
            // timestamps come from the base model as they are.
            return new Setting(ConvertToNewSettingKey(PrimaryKey), SecondaryKey, deserialized, UserId, SettingType.GlobalSetting, ReservedName ?? Id)
            {
                LocalCreated = LocalCreate,
                LocalUpdated = LocalUpdate,
            };
        }

        /// <summary>
        /// The filter's name comes from the row's SecondaryKey, not from the payload, and the old
        /// query is rebuilt through FormDataQuery.ToNewQuery.
        /// </summary>
        private QuickFilter MigrateQuickFilter(OldQuickFilter oldFilter)
        {
            var filter = new QuickFilter
            {
                Name = SecondaryKey,
                Query = oldFilter.Query.ToNewQuery(),
                VisibleColumns = oldFilter.VisibleColumns
            };

            return filter;
        }

        /// <summary>
        /// Walks the template tree depth first, handling nested RelatedForms at any depth through
        /// recursion.
        /// </summary>
        internal static void MigratedRelatedForms(IEnumerable<ReportFormTemplate> reportFormTemplates)
        {
            foreach (var template in reportFormTemplates)
            {
                template.RecordTypeId = template.FormId!.NormalizeId();
                // Clearing FormId after copying it means the ignore-null attribute leaves it out
                // of any JSON written later, so only RecordTypeId remains.
                template.FormId = null;
                if (template.RelatedForms != null)
                {
                    MigratedRelatedForms(template.RelatedForms);
                }
            }
        }

        /// <summary>
        /// Replaces the caller's deserialized value with the typed template and returns false only
        /// when no template could be produced. On false, ToSetting drops the row.
        /// </summary>
        private bool MigrateReportTemplateSetting(JObject j, ref object? deserialized)
        {
            OldReportTemplate? oldTemplate;
            try
            {
                oldTemplate = j.ToObject<OldReportTemplate>();
                if (oldTemplate != null)
                {
                    deserialized = oldTemplate;
                }
            }
            catch (Exception e)
            {
                // If converting from the already parsed JObject throws, the message is traced and
                // the raw StringValue is parsed again directly. An exception from that second
                // attempt is not caught here.
                System.Diagnostics.Trace.TraceError(e.Message);
                oldTemplate = JsonConvert.DeserializeObject<OldReportTemplate>(StringValue!);
                if (oldTemplate == null) { return false; }
                deserialized = oldTemplate;
            }

            if (oldTemplate == null) { return false; }
            // The same id move as for related forms: the normalized filter form id becomes
            // FilterRecordTypeId and the old property is cleared.
            oldTemplate.FilterRecordTypeId = oldTemplate.FilterFormId?.NormalizeId();
            oldTemplate.FilterFormId = null;
            if (oldTemplate.Path != null)
            {
                oldTemplate.Path.FilterRecordTypeId = oldTemplate.Path.FilterForm?.Id?.NormalizeId();
                oldTemplate.Path.FilterForm = null;
                // Filter is typed as object, so Json.NET leaves a nested JSON object as a JObject.
                // That is converted to OldQuickFilter and replaced by the new QuickFilter shape.
                if (oldTemplate.Path.Filter is JObject jObject)
                {
                    oldTemplate.Path.Filter = MigrateQuickFilter(jObject.ToObject<OldQuickFilter>()!);
                }
            }

            if (oldTemplate.RelatedForms != null)
            {
                MigratedRelatedForms(oldTemplate.RelatedForms);
            }

            return true;
        }

        /// <summary>
        /// Maps legacy key spellings to the new snake-case names. For example, "minCapture" becomes
        /// "capture_seconds" and "Geo.tmp" becomes "geo_tmp".
        /// </summary>
        private string ConvertToNewSettingKey(string primaryKey)
        {
            switch (primaryKey)
            {
                case "CaptureMethod":
                    return "capture_method";
                case "minCapture":
                    return "capture_seconds";
                case "minDistance":
                    return "capture_meters";
                case "Geo.tmp":
                    return "geo_tmp";
                case "ReportTemplate":
                    return "report_template";
                case "Filter":
                    return "filters";
            }
            // Keys not listed are kept exactly as they were.
            return primaryKey;
        }
    }

    record class QuickFilter
    {
        public Galsanex.Storage.Model.Query.RecordQuery Query { get; init; }
        /// <summary>
        /// Pairs of column header type and optional name. The order of the array is the order the
        /// columns are kept in.
        /// </summary>
        public (FormDataColumnHeaderType Type, string? Name)[] VisibleColumns { get; init; }
        public string Name { get; init; }
    }

    class OldQuickFilter
    {
        /// <summary>
        /// Being a struct, a missing Query in the JSON leaves a default value whose nullable fields
        /// are all null.
        /// </summary>
        public FormDataQuery Query { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public (FormDataColumnHeaderType Type, string? Name)[]? VisibleColumns { get; set; }
    }

    class OldReportTemplate
    {
        public ReportFormTemplate[]? RelatedForms { get; set; }
        public ReportGenerationPath? Path { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, object?>[]? RelatedData { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string[]? ReportItemIds { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string? FilterFormId { get; set; }

        public string? FilterRecordTypeId { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public (FormDataColumnHeaderType Type, string? Name)[]? IncludedRecordDetails { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsRecordDetail { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(JsonStringConverter))]
        public string? CoordinateSystem { get; set; }
    }

    class ReportGenerationPath
    {
        public object? Filter { get; set; }

        public bool IncludeUserColumn { get; set; }

        public bool AllSearchFormTraits { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public FormDataColumnPath? FilterColumnPath { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public FormFilter? FilterForm { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string? FilterRecordTypeId { get; set; }

        public string ReportName { get; set; }

        public DateTimeOffset? StartDate { get; set; }
        public DateTimeOffset? EndDate { get; set; }
    }

    class FormDataColumnPath
    {
        public FormDataColumnPath? Next { get; set; }
        public FormDataColumnPath? Previous { get; set; }
        public OldTrait Trait { get; set; }
        public int? ParentIcon { get; set; }
        public string? ParentColor { get; set; }
    }

    class ReportFormTemplate
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string? FormId { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public (FormDataColumnHeaderType Type, string? Name)[]? SelectedColumns { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public ReportFormTemplate[]? RelatedForms { get; set; }
        public string? RecordTypeId { get; set; }
    }

    struct FormDataQuery
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string SearchString { get; set; }
        public SortOption? SortOption { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string? FormDataId { get; set; }
        public bool? Descending { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? Limit { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public DateTimeOffset? StartDate { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public DateTimeOffset? EndDate { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public DateTimeOffset? RelativeDate { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public FormFilter[]? FormFilters { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public OldUser[]? UserFilters { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public TraitFilter[]? TraitFilters { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? IncludeCompletedTasks { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? ExcludeSubsections { get; set; }
        public bool FormDataNameSearch { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsTask { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsComplete { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string[]? MetaDataKeys { get; set; }

        /// <summary>
        /// Copies the old query field by field into RecordQuery. A null Descending becomes false.
        /// Form filters shrink to their normalized ids, trait filters go through AdjustIds, and
        /// user filters keep only users whose Id is not null. For example, users with ids "a", null
        /// and "b" give ["a","b"].
        /// </summary>
        public Galsanex.Storage.Model.Query.RecordQuery ToNewQuery()
        {
            return new Galsanex.Storage.Model.Query.RecordQuery
            {
                IsTask = IsTask,
                Descending = Descending ?? false,
                EndDate = EndDate,
                ExcludeSubsections = ExcludeSubsections,
                RecordTypeFilters = FormFilters?.Select(f => f.Id).ToArray(),
                IncludeCompletedTasks = IncludeCompletedTasks,
                Limit = Limit,
                IsComplete = IsComplete,
                MetaDataKeys = MetaDataKeys,
                RecordId = FormDataId,
                RecordNameSearch = FormDataNameSearch,
                RelativeDate = RelativeDate,
                SearchString = SearchString,
                SortOption = SortOption,
                StartDate = StartDate,
                TraitFilters = TraitFilters?.Select(t => t.AdjustIds()).ToArray(),
                UserFilters = UserFilters?.Where(u => u.Id is not null).Select(u => u.Id).ToArray()
            };
        }
    }

    /// <summary>
    /// The raw id is stored as read from the "id" JSON property. It is normalized on every read, so
    /// any later value read through Id comes back normalized.
    /// </summary>
    class FormFilter
    {
        string? _id;

        [JsonProperty("id")]
        public string? Id
        {
            get
            {
                return _id?.NormalizeId();
            }
            set
            {
                _id = value;
            }
        }

    }
}
