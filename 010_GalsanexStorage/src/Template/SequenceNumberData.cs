using System.Linq;
using System.Threading.Tasks;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Query;

namespace Galsanex.Storage.Template;

/// <summary>
/// The last number handed out by the auto sequence of a record-type trait (<see cref="Value"/>) and
/// the template data it is stored as (<see cref="Data"/>): type SequenceNumber, the trait's and
/// record type's ids and the number in the index.
/// </summary>
public record SequenceNumberData
{
    private ITemplateStorage? _storage;

    public SequenceNumberData(long value, RecordTypeTrait recordTypeTrait)
    {
        Data = new TemplateData(TemplateDataType.SequenceNumber, traitId: recordTypeTrait.TraitId, recordTypeId: recordTypeTrait.RecordTypeId, index: value);
    }

    private SequenceNumberData(TemplateData data, ITemplateStorage storage)
    {
        Data = data;
        _storage = storage;
    }

    public TemplateData Data { get; private set; }

    public long Value => Data.Index ?? 0;

    /// <summary>
    /// The stored sequence of the record-type trait, or null when none is stored.
    /// </summary>
    public static async Task<SequenceNumberData?> Get(RecordTypeTrait recordTypeTrait, ITemplateStorage storage)
    {
        var data = await storage.GetTemplateData(new TemplateDataQuery
        {
            Type = TemplateDataType.SequenceNumber,
            TraitId = recordTypeTrait.TraitId,
            RecordTypeId = recordTypeTrait.RecordTypeId,
            Limit = 1
        }).ConfigureAwait(false);
        var stored = data.FirstOrDefault();
        return stored is null ? null : new SequenceNumberData(stored, storage);
    }

    /// <summary>
    /// Stores the sequence; later changes go to the same storage.
    /// </summary>
    public async Task Insert(ITemplateStorage storage)
    {
        await storage.Insert(Data).ConfigureAwait(false);
        _storage = storage;
    }

    /// <summary>
    /// Moves the stored sequence to <paramref name="value"/>.
    /// </summary>
    public Task Set(long value)
    {
        Data = Data with { Index = value };
        return _storage!.Update(Data);
    }

    /// <summary>
    /// Advances the sequence by one, storing it first when it is not stored yet.
    /// </summary>
    public Task Increment(ITemplateStorage storage)
    {
        if (_storage is not null)
        {
            return Set(Value + 1);
        }

        Data = Data with { Index = Value + 1 };
        return Insert(storage);
    }
}

public static class SequenceNumberDataExtensions
{
    /// <summary>
    /// The stored auto sequence of the record-type trait, or null when none is stored.
    /// </summary>
    public static Task<SequenceNumberData?> GetSequenceNumber(this RecordTypeTrait recordTypeTrait, ITemplateStorage storage)
        => SequenceNumberData.Get(recordTypeTrait, storage);
}
