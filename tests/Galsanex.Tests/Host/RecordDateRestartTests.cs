/*
 * Checks that record dates survive closing and reopening a project. The test sets a Point's
 * Date/Time on the form, then imports three CSV rows in Mapped mode with the surveyed column
 * mapped to Date/Time. It then edits the point to a new name and date. Creating another project
 * closes this one; reopening it must yield a new storage object, and each record's list subtext
 * must equal RecordViewModel.ToDisplayDateString of the date it was given. The Save helper fills a
 * form's Name and Date/Time, saves, and backs out to the workspace host.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Galsanex.Data.Import;
using Galsanex.Model;
using Galsanex.Services;
using Galsanex.ViewModel;
using Galsanex.ViewModel.TraitDataValues.Editors;
using Galsanex.ViewModel.Workspaces;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>The dates an edit or a mapped import writes are read back when the project is opened again from its files.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class RecordDateRestartTests(HostedAppFixture app)
{
    [Fact]
    public async Task An_edited_point_and_imported_records_list_with_their_dates_once_the_project_is_opened_again()
    {
        var manager = app.Hosted.Services.Ioc.Get<IProjectManager>();
        // Disposed through await using when the test ends.
        await using var user = await app.SignedInWithoutLicence();
        var (host, _) = await new RecordFormTests(app).OpenNewBasicProject("48 dates");
        var list = host.SelectableWorkspaces.OfType<WorkspaceListViewModel>().Single();
        await app.OnMainThread(() => host.SetCurrentWorkspace(list));
        // + > Point: Name, Date/Time 11/01/2026 10:30, Save.
        await app.OnMainThread(() => host.AddNewDataCommand.ExecuteAsync(null));
        var selector = await app.WaitForScreen<RecordTypeSelectorViewModel>();
        await app.WaitUntil(() => selector.SelectableForms?.Any(f => f.Key.Name == "Point") == true, "Point offered");
        await app.OnMainThread(() => ((IAsyncRelayCommand)selector.SelectableForms!.First(f => f.Key.Name == "Point").SelectCommand).ExecuteAsync(null));
        await Save(await app.WaitForScreen<EditRecordViewModel>(), "Well 48", new DateTime(2026, 11, 1, 10, 30, 0));

        // + > Import > Mapped onto Point, the surveyed column on the Date/Time row.
        await DataImportTests.Import(app, host, DataImportTests.Write("48-surveys.csv",
            "name,species,surveyed,lat,lon\nOak 48,Oak,2026-10-05 09:15,45.50,-73.60\nElm 48,Elm,2026-10-06 14:40,45.51,-73.61\nAsh 48,Ash,2026-10-07 08:05,45.52,-73.62\n"),
            ImportMode.Mapped, map: source =>
            {
                // Single throws unless exactly one mapping row targets Date/Time; only that row's
                // source field is set here.
                var row = source.TraitMaps.Single(m => m.TraitName == "Date/Time");
                row.SelectedField = row.SourceFields.Single(f => f.Name == "surveyed");
            });

        // The List's point > its Details' Edit: a new name and 09/15/2026 08:00, Save.
        await app.WaitForScreen<WorkspaceHostViewModel>();
        await app.OnMainThread(() => host.SetCurrentWorkspace(list));
        await app.WaitUntil(() => list.FeedItemsSource.Items.Any(i => i.Result.RecordName == "Well 48"), "Well 48 listed");
        await app.OnMainThread(() => list.FeedItemsSource.Items.Single(i => i.Result.RecordName == "Well 48").SelectCommand.ExecuteAsync(null));
        var navigator = app.Hosted.Services.Ioc.Get<GalsanexNavigator>();
        WorkspaceHostViewModel? point = null;
        // The assignment inside the lambda keeps the top page's view model on each poll, so after
        // the wait point holds the details workspace of Well 48.
        await app.WaitUntil(() => (point = navigator.GetNavigationStack().Last().BindingContext as WorkspaceHostViewModel)?.RecordDetails.Record?.Name == "Well 48", "the point's workspace");
        await app.OnMainThread(() => point!.RecordDetails.EditCommand.ExecuteAsync(null));
        await Save(await app.WaitForScreen<EditRecordViewModel>(), "Well 48 renamed", new DateTime(2026, 9, 15, 8, 0, 0));
        // Captured after the last edit, so the reopened project can be shown to use a different
        // storage instance.
        var written = manager.ActiveStorage;

        // Another project made (this one closes), then this one opened again from its files; the List.
        await app.CreateProject("48 other");
        var reopened = await DataImportTests.OpenWorkspace(app, "48 dates");
        // A different storage object means the dates asserted below were read from the project's
        // files, not from what the edits left in memory.
        Assert.NotSame(written, manager.ActiveStorage);
        var again = reopened.SelectableWorkspaces.OfType<WorkspaceListViewModel>().Single();
        await app.OnMainThread(() => reopened.SetCurrentWorkspace(again));
        foreach (var (name, date) in new[] { ("Well 48 renamed", new DateTime(2026, 9, 15, 8, 0, 0)), ("Oak 48", new DateTime(2026, 10, 5, 9, 15, 0)),
                     ("Elm 48", new DateTime(2026, 10, 6, 14, 40, 0)), ("Ash 48", new DateTime(2026, 10, 7, 8, 5, 0)) })
        {
            await app.WaitUntil(() => again.FeedItemsSource.Items.Any(i => i.Result.RecordName == name), name + " listed");
            // The expected text comes from RecordViewModel.ToDisplayDateString rather than being
            // written out, so it follows the current culture's format.
            Assert.Equal(RecordViewModel.ToDisplayDateString(date), again.FeedItemsSource.Items.Single(i => i.Result.RecordName == name).DateSubtext);
        }
    }

    /// <summary>On the form: the name and the Date/Time, Save, back.</summary>
    private async Task Save(EditRecordViewModel edit, string name, DateTime date)
    {
        // Waits for the form to load and its Date/Time editor to exist; the casts below throw if
        // Name or Date/Time use other editor types.
        await app.WaitUntil(() => edit.Loaded && edit.RecordTraits?.FirstOrDefault(e => e.Text == "Date/Time")?.TraitData != null, "the Date/Time field");
        await app.OnMainThread(() =>
        {
            ((StringTraitDataEditor)edit.RecordTraits!.First(e => e.Text == "Name").TraitData).Value = name;
            ((DateTimeTraitDataEditor)edit.RecordTraits!.First(e => e.Text == "Date/Time").TraitData).SetValue(date);
            return ((IAsyncRelayCommand)edit.SaveCommand).ExecuteAsync(null);
        });
        // After the save, Back leaves the form, and the wait confirms a workspace host is on top
        // again before the caller goes on.
        await app.Back();
        await app.WaitForScreen<WorkspaceHostViewModel>();
    }
}
