using System.Linq;
using System.Threading.Tasks;
using Galsanex.Storage;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Template;
using Xunit;

namespace Galsanex.Tests.Storage;

public class TemplateTests
{
    [Fact]
    public async Task A_template_exported_from_a_project_creates_a_project_with_the_same_design_and_select_list_values()
    {
        using var temp = new TempProject();
        var form = new RecordType("Tree", 3, "#00FF00");
        var species = new Trait("Species", DataType.String) { ValueType = (int)Galsanex.Storage.Model.TraitValueTypes.StringValueTypes.SelectList };
        string serialized;
        using (var source = new DataStorage(temp.Logger))
        {
            await source.Create(temp.Info("source"), temp.User);
            await source.Insert(form);
            await source.Insert(species);
            await source.Insert(new RecordTypeTrait(form, species));
            await new SelectListItem("Oak").ToSelectListData(species).Insert(source);
            await source.SaveProjectTemplateInfo(new ProjectTemplateInfo(new TemplateInfo("Trees", 3, "#00FF00"), null));

            ITemplateStorage templateStorage = source;
            serialized = (await templateStorage.ExportTemplate()).Serialize();
        }

        var template = ProjectTemplate.Deserialize(serialized);
        using var target = new DataStorage(temp.Logger);
        await target.Create(temp.Info("target"), temp.User, template);

        var forms = await target.GetForms();
        Assert.Equal("Tree", Assert.Single(forms).Name);
        Assert.Equal(form.Id, forms[0].Id);
        Assert.Equal("Species", Assert.Single(await target.GetTraits(forms[0])).Name);
        Assert.NotNull(template.TemplateInfo);
        Assert.NotNull(target.ProjectTemplateInfo);
        Assert.Equal("Trees", target.ProjectTemplateInfo.TemplateInfo.Name);
        var options = await SelectListOptions.GetListOptions(target, await target.LookupAsync<Trait>(species.Id));
        Assert.Equal("Oak", Assert.Single(options).Text);
    }
}
