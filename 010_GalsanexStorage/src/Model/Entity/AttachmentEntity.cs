/*
 * Holds one attachment as a row of the galsanex_attachment table, with its JSON keys named by the
 * JsonProperty attributes. The constructor passes the Attachment data type and the id to the base;
 * the properties are init-only, so changes are made as with-copies of the record.
 */
using Microsoft.Datasync.Client;
using Newtonsoft.Json;

namespace Galsanex.Storage.Model.Entity;

/// <summary>
/// An attachment row: the data of one file attached to a record (table galsanex_attachment).
/// </summary>
[DataTable("galsanex_attachment")]
internal record AttachmentEntity : GalsanexEntityBase
{
    public AttachmentEntity(string Id, string RecordId, int Index, byte[] Data, string DisplayName, string MimeType, bool? IsUploaded)
        : base(GalsanexDataType.Attachment, Id)
    {
        // The parameters share the properties' names, so "this." is what makes these assignments
        // set the properties and not the parameters.
        this.RecordId = RecordId;
        this.Index = Index;
        this.Data = Data;
        this.DisplayName = DisplayName;
        this.MimeType = MimeType;
        this.IsUploaded = IsUploaded;
    }

    // The default constructor is used for deserialization.
    internal AttachmentEntity() : this(null, string.Empty, 0, null, string.Empty, null, null) { }

    [JsonProperty("recordId")]
    public string RecordId { get; init; }

    [JsonProperty("index")]
    public int Index { get; init; }

    [JsonProperty("data")]
    public byte[] Data { get; init; }

    /// <summary>
    /// DisplayName is stored under the key "name", not "displayName".
    /// </summary>
    [JsonProperty("name")]
    public string DisplayName { get; init; }

    [JsonProperty("mimeType")]
    public string MimeType { get; init; }

    /// <summary>
    /// Nullable, so a null value stays distinct from false.
    /// </summary>
    [JsonProperty("isUploaded")]
    public bool? IsUploaded { get; init; }
}
