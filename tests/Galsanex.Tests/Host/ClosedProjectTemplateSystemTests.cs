using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.ViewModel;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>A project that is not the open one, picked as template, gives its coordinate system.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class ClosedProjectTemplateSystemTests(HostedAppFixture app)
{
    private HomeScreenViewModel Home => (HomeScreenViewModel)app.Home.BindingContext;

    [Fact]
    public async Task Projects_made_from_closed_nad83_and_wgs84_projects_keep_their_systems()
    {
        await app.BackToHome();
        var open = Home.ProjectManager.ActiveStorage?.StorageInfo;
        var template = ReservedTemplates.GetBasicTemplate();
        template.TemplateInfo = template.TemplateInfo with { Name = "41 nad83 template" };
        template.Srid = 4269;
        Directory.CreateDirectory(app.Hosted.Services.Locations.TemplatesDirectory);
        await template.SaveFile(Path.Combine(app.Hosted.Services.Locations.TemplatesDirectory, "41 nad83 template.json"));

        await CreateFrom("41 wgs84", ("Basic", 4326));
        await CreateFrom("41 nad83", ("41 nad83 template", 4269));
        // "41 wgs84" is closed now, then "41 nad83": each, picked after a NAD83 template or alone, shows and makes its own system.
        await CreateFrom("41 from wgs84", ("41 nad83 template", 4269), ("41 wgs84", 4326));
        await CreateFrom("41 from nad83", ("41 nad83", 4269));

        // The project open before, or none, is open again where the account signed in is its own, the home screen shown.
        if (open == null || open.UserId == Home.ProjectManager.ActiveStorage?.StorageInfo.UserId)
        {
            await app.OnMainThread(() => Home.ProjectManager.SetActiveProject(open!));
        }
    }

    /// <summary>
    /// Home: New project, Create a new project; on the setup screen: each template picked in turn in its list,
    /// which preselects its system; the name, OK. The project is made in the last one's system.
    /// </summary>
    private async Task CreateFrom(string name, params (string Template, int Srid)[] picks)
    {
        await app.BackToHome();
        await app.OnMainThread(() => Home.NewDatabaseCommand.ExecuteAsync(null));
        var add = await app.WaitForScreen<AddDatabaseViewModel>();
        await app.OnMainThread(() => add.CreateProjectCommand.ExecuteAsync(null));
        var setup = await app.WaitForScreen<NewDatabaseSetupViewModel>();
        foreach (var (template, srid) in picks)
        {
            await app.WaitUntil(() => setup.CoordinateSystemSelector.CoordinateSystemOptions?.Any() == true && setup.SelectableTemplates?.Any(t => t.Text == template) == true, $"{template} listed");
            await app.OnMainThread(() =>
            {
                setup.SelectedTemplate = setup.SelectableTemplates!.Single(t => t.Text == template);
                return Task.CompletedTask;
            });
            await app.WaitUntil(() => setup.CoordinateSystemSelector.SelectedCoordinateSystemOption?.Srid == srid, $"{srid} shown for {template}");
        }
        await app.OnMainThread(() =>
        {
            setup.DatabaseName = name;
            return setup.SelectOkCommand.ExecuteAsync(null);
        });
        await app.WaitForScreen<HomeScreenViewModel>();
        Assert.Equal(picks[^1].Srid, Home.ProjectManager.ActiveStorage?.ProjectSrid);
        await app.OnMainThread(() => Home.RefreshProjectsCommand.ExecuteAsync(null));
        await app.WaitUntil(() => Home.Databases?.Any(d => d.Text == name) == true, $"{name} in the project list");
    }
}
