using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Storage;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Template;
using Xunit;

namespace Galsanex.Tests.Storage;

public class ProjectStorageTests
{
    [Fact]
    public async Task A_project_created_empty_can_be_closed_and_reopened_with_its_project_id_and_user()
    {
        using var temp = new TempProject();
        var info = temp.Info();

        var created = new DataStorage(temp.Logger);
        await created.Create(info, temp.User);
        Assert.True(created.IsInitialized);
        created.Close();
        Assert.False(created.IsInitialized);
        Assert.Null(created.ActiveDatabasePath);

        using var reopened = new DataStorage(temp.Logger);
        await reopened.Open(info, temp.User);
        Assert.Equal(info.ProjectId, await reopened.GetSetting<string>("cloud_project_id", null, SettingType.LocalProject));
        Assert.Equal(temp.User.Id, (await reopened.GetUser(temp.User.Id)).Id);
        Assert.Empty(await reopened.GetForms());
    }

    [Fact]
    public async Task A_project_created_from_a_template_holds_its_record_types_traits_and_template_info()
    {
        using var temp = new TempProject();
        var form = new RecordType("Tree", 3, "#00FF00");
        var trait = new Trait("Height", DataType.Number);
        var template = new ProjectTemplate(new TemplateInfo("Trees", 3, "#00FF00"), new List<RecordType> { form }, new List<Trait> { trait },
            new List<RecordTypeTrait> { new(form, trait) });

        using (var storage = new DataStorage(temp.Logger))
        {
            await storage.Create(temp.Info(), temp.User, template);
            Assert.Equal("Trees", storage.ProjectTemplateInfo.TemplateInfo.Name);
        }

        using var reopened = new DataStorage(temp.Logger);
        await reopened.Open(temp.Info(), temp.User);
        var forms = await reopened.GetForms();
        Assert.Equal("Tree", Assert.Single(forms).Name);
        Assert.Equal("Height", Assert.Single(await reopened.GetTraits(forms[0])).Name);
        Assert.Equal("Trees", reopened.ProjectTemplateInfo.TemplateInfo.Name);
    }
}
