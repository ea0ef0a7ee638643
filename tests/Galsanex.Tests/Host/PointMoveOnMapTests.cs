using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Map;
using Galsanex.ViewModel.Workspaces;
using GARRINIX.Geometry;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>A saved record's geometry edited on the map, as a user edits it.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class PointMoveOnMapTests(HostedAppFixture app)
{
    [Fact]
    public async Task A_point_moved_on_the_map_is_at_its_new_position_when_the_project_is_opened_again()
    {
        await using var user = await app.SignedInWithoutLicence();
        var forms = new RecordFormTests(app);
        var (host, _) = await forms.OpenNewBasicProject("31 move");
        await forms.SaveAs(await forms.CaptureOnMap(host, "Point", new Point2D(151.20, -33.85)), "Well");
        await app.Back();
        await app.WaitForScreen<WorkspaceHostViewModel>();
        var map = host.MapViewModel!.Map;
        await app.WaitUntil(() => map.AllCurrentSearchGeometry.OfType<RecordScreenGeometry>().Count() == 1, "Well on the map");
        var well = map.AllCurrentSearchGeometry.OfType<RecordScreenGeometry>().Single();

        // A tap on the point (the map's renderer runs its click command) selects it; Move (the record's edit-geometry
        // action, which the record sheet's Move button binds) starts the edit.
        await app.OnMainThread(() => well.ClickCommand!.ExecuteAsync(null));
        await app.WaitUntil(() => map.SelectedRecord == well, "Well selected");
        await app.OnMainThread(() => well.MoveCommand.ExecuteAsync(null));
        await app.WaitUntil(() => map.ActiveMapFeature?.MappingButtons != null, "the edit's buttons");

        // The map panned to the new place, the feature buttons' Move, then Finish.
        var buttons = map.ActiveMapFeature!.MappingButtons!;
        await app.OnMainThread(() =>
        {
            map.CenterPoint = new Point2D(151.23, -33.87);
            return ((IAsyncRelayCommand)buttons.OfType<MovePointButton>().Single().SelectCommand).ExecuteAsync(null);
        });
        await app.OnMainThread(() => ((IAsyncRelayCommand)buttons.OfType<CompleteCaptureButton>().Single().SelectCommand).ExecuteAsync(null));
        await app.WaitUntil(() => map.ActiveMapFeature == null, "the edit finished");

        // Home, the project again (its map has a record, so it asks for no receiver): the point where it was moved to.
        await app.BackToHome();
        var item = ((HomeScreenViewModel)app.Home.BindingContext).Databases!.Single(d => d.Text == "31 move");
        await app.OnMainThread(() => ((IAsyncRelayCommand)item.SelectCommand).ExecuteAsync(null));
        map = (await app.WaitForScreen<WorkspaceHostViewModel>()).MapViewModel!.Map;
        await app.WaitUntil(() => map.AllCurrentSearchGeometry.OfType<RecordScreenGeometry>().Count() == 1 && !map.IsLoading, "Well on the map again");
        var moved = (Point2D)map.AllCurrentSearchGeometry.OfType<RecordScreenGeometry>().Single().Geometry!;
        Assert.Equal((151.23, -33.87), (System.Math.Round(moved.X, 2), System.Math.Round(moved.Y, 2)));
        await app.BackToHome();
    }
}
