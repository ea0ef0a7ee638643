/*
 * Opens the save-filter screen the way the filter screen does, by showing a SaveFilterMessage, and
 * drives it through the same members its views bind. The first run types a name and closes, and
 * nothing must be stored under that name. The second run checks that Save is off while the name is
 * empty, then saves, and the name must reach both the message and the project's "filters"
 * settings. Each run ends with the screen gone and the start screen on top again.
 */
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.Storage.Model.Query;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Filtering;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>
/// The save-filter screen through the members its views bind (the desktop's SaveFilterView and the mobile page):
/// HeaderText, FilterName, SaveCommand and CloseCommand.
/// </summary>
[Collection(HostedAppCollection.Name)]
public sealed class SaveFilterTests(HostedAppFixture app)
{
    [Fact]
    public async Task A_typed_filter_name_is_saved_by_Save_and_not_by_Close()
    {
        // The filter is saved into the project that is open, so the project is created and opened
        // first.
        await app.CreateProject("Issue22 filters", ReservedTemplates.GetBasicRelationshipTemplate());
        await app.OpenProject("Issue22 filters");
        // The project storage is taken from the container after opening, so GetSetting reads from
        // this project.
        var storage = app.Hosted.Services.Ioc.Get<IProjectStorage>();

        // An empty RecordQuery is enough: the job tests naming and storing, not the query itself.
        var closed = await Show(new SaveFilterMessage(new QuickFilter { Query = new RecordQuery() }));
        Assert.Equal(StringResources.Filtering_SaveFilter, closed.HeaderText);
        await app.OnMainThread(() =>
        {
            closed.FilterName = "Not kept";
            return closed.CloseCommand.ExecuteAsync(null);
        });
        await app.WaitForScreen<StartScreenViewModel>();
        // Close must discard the typed name, so no setting exists under it.
        Assert.Null(await storage.GetSetting<QuickFilter>("filters", "Not kept"));

        // The message is kept so that SavedFilterName, which Save fills in, can be read
        // afterwards.
        var message = new SaveFilterMessage(new QuickFilter { Query = new RecordQuery() });
        var save = await Show(message);
        // Save is disabled while FilterName is still empty.
        Assert.False(save.SaveCommand.CanExecute(null));
        await app.OnMainThread(() =>
        {
            save.FilterName = "North only";
            return save.SaveCommand.ExecuteAsync(null);
        });
        // SavedFilterName may be set after the command's task ends, so it is polled for.
        await app.WaitUntil(() => message.SavedFilterName == "North only", "the filter saved");
        await app.WaitForScreen<StartScreenViewModel>();
        // The filter is stored under the "filters" settings group by the name typed.
        Assert.NotNull(await storage.GetSetting<QuickFilter>("filters", "North only"));
    }

    /// <summary>As the filter screen's Save filter button shows it.</summary>
    private async Task<SaveFilterViewModel> Show(SaveFilterMessage message)
    {
        // Show is called on the main thread, as a button press would call it, and the screen it
        // opens is then awaited.
        await app.OnMainThread(() => message.Show());
        return await app.WaitForScreen<SaveFilterViewModel>();
    }
}
