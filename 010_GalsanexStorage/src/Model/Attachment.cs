using Galsanex.Storage.Model.Entity;
using Galsanex.Storage.Model.MetaData;

namespace Galsanex.Storage.Model;

/// <summary>
///     A file attached to a record; its bytes are kept in the storage until uploaded.
/// </summary>
public record Attachment : GalsanexObject
{
    protected override Type EqualityContract => typeof(Attachment);

    internal Attachment(AttachmentEntity entity, ICachedDataStorage storage) : base(entity, storage)
    {
    }

    public Attachment(AttachmentInfo info, string recordId, int index, byte[] data, string displayName, string? mimeType, bool? isUploaded = null)
        : base(GalsanexDataType.Attachment, info.Id)
    {
        Entity = new AttachmentEntity(info.Id, recordId, index, data, displayName ?? info.Name, mimeType, isUploaded);
    }

    internal AttachmentEntity Entity { get; private set; }

    public string RecordId => Entity.RecordId;

    public int Index => Entity.Index;

    public byte[] Data => Entity.Data;

    public string DisplayName => Entity.DisplayName;

    public string? MimeType => Entity.MimeType;

    public bool? IsUploaded => Entity.IsUploaded;

    /// <summary>
    /// A copy that is marked for upload (or as uploaded).
    /// </summary>
    public Attachment UpdateWith(bool uploadRequired) => this with { Entity = Entity with { IsUploaded = !uploadRequired } };

    /// <summary>
    /// A copy that belongs to the record <paramref name="recordId"/>.
    /// </summary>
    public Attachment UpdateWith(string recordId) => this with { Entity = Entity with { RecordId = recordId } };

    /// <summary>
    /// A copy holding <paramref name="data"/> as its bytes.
    /// </summary>
    public Attachment UpdateWith(byte[] data) => this with { Entity = Entity with { Data = data } };

    /// <summary>
    /// A copy holding <paramref name="data"/> (null leaves it without bytes) that belongs to the record <paramref name="recordId"/>.
    /// </summary>
    public Attachment UpdateWith(byte[]? data, string recordId) => this with { Entity = Entity with { Data = data!, RecordId = recordId } };

    internal override bool AllExistingRelatedObjectsAreActive => true;

    internal override bool OnUpdate(GalsanexEntityBase entity, ICachedDataStorage storage)
    {
        var e = (AttachmentEntity)entity;
        if (Entity == e)
        {
            return false;
        }

        Entity = e;
        return true;
    }

    public override int GetHashCode() => base.GetHashCode();
}
