using System.Linq;
using System.Threading.Tasks;
using Galsanex.Properties;
using Galsanex.ViewModel;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>The home screen's bar of the open project after that project is deleted.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class HomeBarTests(HostedAppFixture app)
{
    [Fact]
    public async Task The_open_project_deleted_from_its_menu_leaves_the_home_bar()
    {
        // A new project is the open one: the bar shows its name.
        await app.CreateProject("57 open");
        await app.BackToHome();
        var page = await app.TopPage();
        var home = (HomeScreenViewModel)app.Home.BindingContext;
        await app.WaitUntil(() => HomeScreenTests.Shown<HomeScreenViewModel>(page, "57 open") != null, "the open project in the bar");

        // Its ⋮, Delete, confirmed.
        app.Hosted.Services.AnswerPrompt = () => StringResources.Delete;
        try
        {
            await new HomeScreenTests(app).ChooseFromMenu(page, "57 open", StringResources.Delete);
            await app.WaitUntil(() => home.Databases?.Any(d => d.Text == "57 open") == false, "the project deleted");
        }
        finally
        {
            app.Hosted.Services.AnswerPrompt = () => null;
        }
        await app.WaitUntil(() => HomeScreenTests.Shown<HomeScreenViewModel>(page, "57 open") == null, "the bar without the deleted project");
    }
}
