using System.Linq;
using System.Threading.Tasks;
using Galsanex.Storage;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Template;
using Xunit;

namespace Galsanex.Tests.Storage;

/// <summary>
/// The storage rules the template designer screens rest on: select list editing, who may change a
/// template, and which record types a link accepts.
/// </summary>
public class TemplateDesignStorageTests
{
    [Fact]
    public async Task Select_list_values_of_a_trait_are_added_renamed_and_removed_in_the_storage()
    {
        using var temp = new TempProject();
        using var storage = new DataStorage(temp.Logger);
        await storage.Create(temp.Info(), temp.User);
        var species = new Trait("Species", DataType.String) { ValueType = (int)Galsanex.Storage.Model.TraitValueTypes.StringValueTypes.SelectList };
        await storage.Insert(species);
        ITemplateStorage templateStorage = storage;

        var oak = new SelectListItem("Oak");
        var ash = new SelectListItem("Ash");
        await oak.ToSelectListData(species).Insert(templateStorage);
        await ash.ToSelectListData(species).Insert(templateStorage);
        await new SelectListItem(oak.Id, "Red Oak").ToSelectListData(species).Update(templateStorage);
        await ash.ToSelectListData(species).Delete(templateStorage);

        var values = await templateStorage.GetTemplateData(new TemplateDataQuery { TraitId = species.Id, Type = TemplateDataType.SelectableValue });
        var value = Assert.Single(values);
        Assert.Equal("Red Oak", Assert.IsType<SelectListData.ItemMetaData>(value.MetaData).Text);
    }

    [Theory]
    [InlineData(Role.Viewer, false)]
    [InlineData(Role.Writer, false)]
    [InlineData(Role.Editor, false)]
    [InlineData(Role.ProjectAdmin, true)]
    [InlineData(Role.Owner, true)]
    public void Only_the_admin_roles_may_change_a_project_template(Role role, bool canEdit)
    {
        Assert.Equal(canEdit, role.CanEditTemplate());
    }

    [Fact]
    public void A_link_to_a_group_accepts_records_of_its_member_types_and_nothing_else()
    {
        var trees = new RecordType("Trees", 1, "#4CAF50");
        var oak = new RecordType("Oak", 1, "#4CAF50") { GroupParent = trees };
        var pond = new RecordType("Pond", 2, "#2196F3");
        var link = new LinkTraitData(new Trait("Tree", DataType.Link) { RelatedRecordTypeId = trees.Id });

        Assert.True(link.AllowsAnyOfTraitRecordTypesOrDescendants(trees));
        Assert.True(link.AllowsAnyOfTraitRecordTypesOrDescendants(oak));
        Assert.False(link.AllowsAnyOfTraitRecordTypesOrDescendants(pond));
    }
}
