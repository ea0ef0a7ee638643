using Galsanex.Storage.Model.Entity;

namespace Galsanex.Storage.Model;

/// <summary>
///     A link from a record, through one of its record type's traits, to another record.
/// </summary>
public record Link : GalsanexObject
{
    protected override Type EqualityContract => typeof(Link);

    internal Link(LinkEntity entity, ICachedDataStorage storage) : base(entity, storage)
    {
    }

    public Link(RecordTypeTrait recordTypeTrait, Record record, Record targetRecord, int? index = null, string? id = null)
        : base(GalsanexDataType.Link, id ?? GenerateLinkId(recordTypeTrait.Id, record.Id, targetRecord.Id, index ?? 0))
    {
        RecordTypeTraitId = recordTypeTrait.Id;
        RecordId = record.Id;
        TargetRecordId = targetRecord.Id;
        Index = index;
    }

    /// <summary>
    /// The id of the link from <paramref name="recordId"/> through a record type trait to the target at <paramref name="index"/>.
    /// </summary>
    public static string GenerateLinkId(string recordTypeTraitId, string recordId, string targetRecordId, int index) =>
        $"{recordId}_{recordTypeTraitId}_{index}_{targetRecordId}";

    public string RecordTypeTraitId { get; private set; }

    public string RecordId { get; private set; }

    public string TargetRecordId { get; private set; }

    public int? Index { get; private set; }

    internal override bool AllExistingRelatedObjectsAreActive => true;

    internal override bool OnUpdate(GalsanexEntityBase entity, ICachedDataStorage storage)
    {
        var e = (LinkEntity)entity;
        if (RecordTypeTraitId == e.RecordTypeTraitId && RecordId == e.RecordId && TargetRecordId == e.TargetRecordId && Index == e.Index)
        {
            return false;
        }

        RecordTypeTraitId = e.RecordTypeTraitId;
        RecordId = e.RecordId;
        TargetRecordId = e.TargetRecordId;
        Index = e.Index;
        return true;
    }

    public override int GetHashCode() => base.GetHashCode();
}
