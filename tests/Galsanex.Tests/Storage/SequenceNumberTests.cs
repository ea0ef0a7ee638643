using System.Threading.Tasks;
using Galsanex.Storage;
using Galsanex.Storage.Model;
using Galsanex.Storage.Template;
using Xunit;

namespace Galsanex.Tests.Storage;

public class SequenceNumberTests
{
    [Fact]
    public async Task An_auto_sequence_is_stored_on_its_first_increment_and_then_advanced_and_moved_in_place()
    {
        using var temp = new TempProject();
        using var storage = new DataStorage(temp.Logger);
        await storage.Create(temp.Info(), temp.User);
        var form = new RecordType("Plot", 3, "#00FF00");
        var label = new Trait("Label", DataType.String);
        var field = new RecordTypeTrait(form, label);
        await storage.Insert(form);
        await storage.Insert(label);
        await storage.Insert(field);

        Assert.Null(await field.GetSequenceNumber(storage));

        await new SequenceNumberData(4, field).Increment(storage);
        var stored = await field.GetSequenceNumber(storage);
        Assert.Equal(5, stored!.Value);

        await stored.Increment(storage);
        await stored.Set(41);
        Assert.Equal(41, (await SequenceNumberData.Get(field, storage))!.Value);
        Assert.Single(await storage.GetTemplateData(new Galsanex.Storage.Model.Query.TemplateDataQuery { Type = TemplateDataType.SequenceNumber }));
    }
}
