using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Storage.Model.Entity;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Template;
using Galsanex.Storage.Model.Helpers;
using Galsanex.Storage.Model.TraitValueTypes;

namespace Galsanex.Storage.Model.TraitData;

/// <summary>
/// The trait data for a trait that links to records in another template.
/// </summary>
public partial record LinkTraitData: TraitData<string>
{
    /// <summary>
    /// Cache of the first linked record; null means it has not been resolved yet.
    /// </summary>
    private Record? _firstTargetRecord;
    /// <summary>
    /// Cache of all linked records; null means they are loaded from Storage on demand.
    /// </summary>
    private IReadOnlyCollection<Record>? _targetRecords;

    public LinkTraitData(Trait trait, params Record[] targetRecords) : this(trait, null, null, targetRecords)
    {
    }

    public LinkTraitData(Trait trait, string? id, params Record[] targetRecords) : this(trait, id, null, targetRecords)
    {
    }

    /// <summary>
    /// Links to <paramref name="targetRecords"/>; the display text defaults to the first record's name.
    /// </summary>
    public LinkTraitData(Trait trait, string? id, string? displayText, params Record[] targetRecords) : base(
        TraitDataEntity.Create(trait.Id, DateTimeOffset.Now, 0, trait.DataType, targetRecords.Select(r => r.Id).ToArray(),
            displayText ?? targetRecords.FirstOrDefault()?.Name, id, false), trait, targetRecords.FirstOrDefault()?.Storage ?? trait.Storage)
    {
        _firstTargetRecord = targetRecords.FirstOrDefault();
        _targetRecords = targetRecords;
    }

    /// <summary>
    /// Only the first-record cache is set here, so GetTargetRecords still reads from Storage.
    /// Storage falls back to the trait's when the record has none.
    /// </summary>
    public LinkTraitData(Trait trait, Record targetRecord, string? id = null) : base(
        TraitDataEntity.Create(trait.Id, DateTimeOffset.Now, 0, trait.DataType, new[] { targetRecord.Id },
            targetRecord.Name, id, false), trait, targetRecord.Storage ?? trait.Storage)
    {
        _firstTargetRecord = targetRecord;
    }

    /// <summary>
    /// Create a new LinkTraitData for data read from the database.
    /// </summary>
    /// <param name="entity">A database record</param>
    /// <param name="trait">The trait for which the data is associated with (Nb: Required)</param>
    /// <param name="storage">The storage engine for the data (Nb: Recommended - But not required - LinkTraitData do not load until they are queried)</param>
    /// <param name="firstTargetRecord">The first target record.</param>
    internal LinkTraitData(TraitDataEntity entity, Trait trait, ICachedDataStorage? storage,
        Record firstTargetRecord) : base(entity, trait, storage)
    {
        _firstTargetRecord = firstTargetRecord;
    }

    /// <summary>
    /// The target record for the trait, that represents a recrod in another template.
    /// </summary>
    public Record? TargetRecord
    {
        get => _firstTargetRecord;
        // Sets both caches and rewrites the stored JSON to the single id. A null value throws.
        init
        {
            _firstTargetRecord = value ?? throw new ArgumentNullException(nameof(TargetRecord),
                "Cannot initialize LinkTraitData with null TargetRecord");
            _targetRecords = new[] { value };
            Entity = Entity with
            {
                DisplayText = value.Name,
                ValuesArrayJson = $"[\"{value.Id}\"]",
                Updated = DateTimeOffset.Now.ToUnixTimeMilliseconds()
            };
        }
    }

    /// <summary>
    /// The id of the first target record.
    /// </summary>
    public string? TargetRecordId => Values?.FirstOrDefault();

    public IReadOnlyCollection<string> TargetRecordIds => Values!;

    public IReadOnlyCollection<Record>? TargetRecords
    {
        // Null stores an empty id list and empty display text. The first record becomes
        // TargetRecord.
        init
        {
            _targetRecords = value;
            _firstTargetRecord = value?.FirstOrDefault();
            Values = value?.Select(v => v.Id).ToArray() ?? Array.Empty<string>();
            Entity = Entity with
            {
                DisplayText = GetDisplayText(value),
                ValuesArrayJson = MetaDataBase.Serialize(value?.Select(r => r.Id).ToArray() ?? Array.Empty<string>()),
                Updated = DateTimeOffset.Now.ToUnixTimeMilliseconds()
            };
        }
    }

    public LinkValueTypes? ValueType => (LinkValueTypes?)Trait.ValueType;

    /// <summary>
    /// True when the link's trait relates to <paramref name="recordType"/> or to one of the groups
    /// it descends from, so a record of that type may be a target of this link.
    /// </summary>
    public bool AllowsAnyOfTraitRecordTypesOrDescendants(RecordType recordType)
    {
        for (var current = recordType; current is not null; current = current.GroupParent)
        {
            if (current.Id == Trait.RelatedRecordTypeId)
                return true;
        }

        return false;
    }

    /// <summary>
    /// True while the records are not loaded. Any loaded inactive record makes it false.
    /// </summary>
    internal override bool AllExistingRelatedObjectsAreActive =>
        _targetRecords?.Any(x => !x.IsActive) is not true && base.AllExistingRelatedObjectsAreActive;

    /// <summary>
    /// The referenced records
    /// </summary>
    /// <returns></returns>
    public async IAsyncEnumerable<Record> GetTargetRecords()
    {
        // Use the value if we have already loaded the references
        if (_targetRecords != null)
        {
            // Loaded records are returned as they are, with no storage access.
            foreach (var record in _targetRecords)
                yield return record;
            yield break;
        }

        // Get from storage.
        foreach (var id in this.TargetRecordIds)
        {
            // Requires Storage when records are not preloaded. Ids that do not resolve are
            // skipped, so fewer records than TargetRecordIds can come back.
            var record = await Storage!.LookupAsync<Record>(id);
            if (record != null)
                yield return record!;
        }
    }

    /// <summary>
    /// The base clears the cached values. Dropping the record list makes the next GetTargetRecords
    /// read from Storage again.
    /// </summary>
    internal override void OnUpdate(TraitDataEntity traitDataEntity, ICachedDataStorage? storage)
    {
        base.OnUpdate(traitDataEntity, storage);
        _targetRecords = null;
        if (_firstTargetRecord?.Id != TargetRecordId)
        {
            // The first record is replaced only from the cache, otherwise it is cleared. Nothing is
            // looked up in storage here.
            if (storage?.Cache != null)
                _firstTargetRecord = storage.TryGetFromCache<Record>(GalsanexDataType.Record, TargetRecordId);
            else
                _firstTargetRecord = null;
        }
    }

    /// <summary>
    /// One name per line, with the trailing newline trimmed. For records "A" and "B" the result is
    /// "A", a newline, then "B".
    /// </summary>
    private static string GetDisplayText(IEnumerable<Record>? targetRecords)
    {
        if (targetRecords == null)
            return string.Empty;

        var builder = new StringBuilder();
        foreach (var record in targetRecords)
        {
            builder.AppendLine(record.Name);
        }

        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// The result is kept in the cache. A lookup that finds nothing is repeated on the next call.
    /// </summary>
    public async Task<Record?> FetchTargetRecord()
    {
        if (_firstTargetRecord != null)
            return _firstTargetRecord;

        // With no stored ids, _firstTargetRecord is null at this point, so null is returned.
        if (Value == null)
            return _firstTargetRecord;

        if (Storage == null)
            return null;
        _firstTargetRecord = await Storage.LookupAsync<Record>(TargetRecordId!);
        return _firstTargetRecord;
    }

    /// <summary>
    /// Keeps the record print layout: "LinkTraitData { members }".
    /// </summary>
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append(nameof(LinkTraitData));
        builder.Append(" { ");
        if (this.PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }

    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
            builder.Append(", ");
        builder.Append("TargetRecord = ");
        builder.Append(TargetRecord);
        builder.Append(", TargetRecordId = ");
        builder.Append(TargetRecordId);
        builder.Append(", TargetRecordIds = ");
        // An array prints its type name here, not its ids.
        builder.Append(TargetRecordIds);
        builder.Append(", ValueType = ");
        builder.Append(ValueType);
        return true;
    }

    /// <summary>
    /// The record caches are part of the hash. Collections hash by reference, so equal ids with
    /// different loaded lists can differ.
    /// </summary>
    public override int GetHashCode()
    {
        return (base.GetHashCode() * -1521134295 +
                EqualityComparer<Record?>.Default.GetHashCode(_firstTargetRecord)) * -1521134295 +
               EqualityComparer<IReadOnlyCollection<Record>?>.Default.GetHashCode(_targetRecords);
    }

    public virtual bool Equals(LinkTraitData? other)
    {
        return ReferenceEquals(this, other) || (base.Equals(other) &&
                                                EqualityComparer<Record?>.Default.Equals(_firstTargetRecord,
                                                    other._firstTargetRecord) && EqualityComparer<
                                                    IReadOnlyCollection<Record>?>.Default.Equals(_targetRecords,
                                                    other._targetRecords));
    }

    /// <summary>
    /// Used by `with`. The copy shares the cached record objects.
    /// </summary>
    protected LinkTraitData(LinkTraitData original) : base(original)
    {
        _firstTargetRecord = original._firstTargetRecord;
        _targetRecords = original._targetRecords;
    }
}
