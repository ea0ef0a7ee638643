using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Galsanex.Storage.CloudSync
{
    /// <summary>
    /// The service's table names of the synchronised data types.
    /// </summary>
    internal static class CloudDataTypes
    {
        public const string ProjectUser = "galsanex_user";
        public const string RecordType = "galsanex_record_type";
        public const string Trait = "galsanex_trait";
        public const string RecordTypeTrait = "galsanex_record_type_trait";
        public const string TemplateData = "galsanex_template_data";
        public const string Record = "galsanex_record";
        public const string Link = "galsanex_link";
        public const string Setting = "galsanex_setting";
        public const string Attachment = "galsanex_attachment";
    }

    /// <summary>
    /// The problem details the service answers a refused change with.
    /// </summary>
    internal record ObjectResult
    {
        [JsonProperty("title")]
        public string Title { get; init; }

        [JsonProperty("detail")]
        public string Detail { get; init; }

        [JsonProperty("status")]
        public int? Status { get; init; }
    }

    /// <summary>
    /// The bookkeeping fields of an item on both sides of a push conflict.
    /// </summary>
    internal record PushConflictDataObject
    {
        [JsonProperty("id")]
        public string Id { get; init; }

        [JsonProperty("version")]
        public string Version { get; init; }

        [JsonProperty("localCreated")]
        public DateTimeOffset LocalCreated { get; init; }

        [JsonProperty("localUpdated")]
        public DateTimeOffset LocalUpdated { get; init; }
    }

    /// <summary>
    /// Merges the trait data JSON of two versions of a record: every entry of either is kept, and for an
    /// entry both hold the one changed last wins (the primary's on equal times).
    /// </summary>
    internal static class TraitDataStringMerger
    {
        public static string MergeTraitData(string primary, string tiebreaker)
        {
            var merged = string.IsNullOrEmpty(tiebreaker) ? new JObject() : JObject.Parse(tiebreaker);
            var primaryData = string.IsNullOrEmpty(primary) ? new JObject() : JObject.Parse(primary);
            foreach (var (key, value) in primaryData)
            {
                if (merged[key] is JObject other && value is JObject mine &&
                    (other.Value<long?>("time") ?? 0) > (mine.Value<long?>("time") ?? 0))
                {
                    continue;
                }

                merged[key] = value;
            }

            return merged.ToString(Formatting.None);
        }
    }
}

namespace Galsanex.Storage
{
    /// <summary>
    /// Pushing an attachment failed repeatedly, so the attachment push was stopped.
    /// </summary>
    public class AttachmentPushFailedException : Exception
    {
        public AttachmentPushFailedException(string attachmentId, string recordId, string displayName, int failures, int attempts, long pending, Exception innerException)
            : base($"Pushing attachment {displayName} ({attachmentId}) of record {recordId} failed {failures} times in {attempts} attempts; {pending} attachments are pending", innerException)
        {
            AttachmentId = attachmentId;
            RecordId = recordId;
            DisplayName = displayName;
            Failures = failures;
            Attempts = attempts;
            Pending = pending;
        }

        public string AttachmentId { get; }
        public string RecordId { get; }
        public string DisplayName { get; }
        public int Failures { get; }
        public int Attempts { get; }
        public long Pending { get; }
    }
}
