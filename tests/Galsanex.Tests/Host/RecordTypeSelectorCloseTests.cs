using System.Linq;
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.Storage.Model;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Workspaces;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>
/// A record type selector hidden while its list is still being built (closed at once, or hidden
/// by the import it opened as it is shown again) goes without error.
/// </summary>
[Collection(HostedAppCollection.Name)]
public sealed class RecordTypeSelectorCloseTests(HostedAppFixture app)
{
    [Fact]
    public async Task The_record_type_selector_closed_while_it_lists_many_record_types_goes_without_error()
    {
        var template = ReservedTemplates.GetBasicTemplate();
        template.Forms!.AddRange(Enumerable.Range(1, 200).Select(i => new RecordType($"Type {i}", 1, "#69797E")));
        await app.CreateProject("41 many types", template);
        var workspace = await DataImportTests.OpenWorkspace(app, "41 many types");

        // The workspace's +, then Close on the selector before its list of 200 record types is built.
        var add = app.OnMainThread(() => workspace.AddNewDataCommand.ExecuteAsync(null));
        var selector = await app.WaitForScreen<RecordTypeSelectorViewModel>();
        await app.OnMainThread(() => selector.CloseCommand.ExecuteAsync(null));
        await add;

        Assert.Same(workspace, await app.WaitForScreen<WorkspaceHostViewModel>());
    }
}
