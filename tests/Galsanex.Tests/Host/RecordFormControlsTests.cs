using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.TraitData;
using Galsanex.ViewModel;
using Galsanex.ViewModel.TraitDataValues.Editors;
using Galsanex.ViewModel.Workspaces;
using Galsanex.Views.Controls;
using Galsanex.Views.Pages;
using Xamarin.Forms;
using Xunit;
using TraitValueTypes = Galsanex.Storage.Model.TraitValueTypes;

namespace Galsanex.Tests.Host;

/// <summary>The record form's page shows the fields' editors, moves between them, saves and cancels.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class RecordFormControlsTests(HostedAppFixture app)
{
    [Fact]
    public async Task A_point_typed_and_picked_on_the_form_s_controls_is_saved_and_listed_with_its_values_a_cancelled_one_is_not_saved()
    {
        await using (await app.SignedInWithoutLicence())
        {
            var form = new RecordFormTests(app);
            var (host, database) = await form.OpenNewBasicProject("52 form");

            // + > Point: a name typed, Cancel.
            await form.AddFromWorkspace(host, "Point");
            var page = (EditRecordPage)await app.TopPage();
            await app.OnMainThread(() => Set(() => Field(page, "Name").OfType<Editor>().Single().Text = "Never 52"));
            await app.Tap(Buttons(page).Single(b => b.Text == StringResources.Cancel));
            await app.WaitForScreen<WorkspaceHostViewModel>();
            using (var db = new SQLite.SQLiteConnection(database))
            {
                Assert.Equal(0, db.ExecuteScalar<int>("SELECT COUNT(*) FROM galsanex_record"));
            }

            // + > Point: Next twice, Previous: the selection moves as the view model moves it.
            var edit = await form.AddFromWorkspace(host, "Point");
            page = (EditRecordPage)await app.TopPage();
            var next = Buttons(page).Single(b => b.Text == "Next");
            await app.Tap(next);
            await app.WaitUntil(() => edit.Selected == edit.DisplayedFormFields.ElementAtOrDefault(0), "the first field selected");
            await app.Tap(next);
            await app.WaitUntil(() => edit.Selected == edit.DisplayedFormFields.ElementAtOrDefault(1), "the second field selected");
            await app.Tap(Buttons(page).Single(b => b.Text == "Previous"));
            await app.WaitUntil(() => edit.Selected == edit.DisplayedFormFields.ElementAtOrDefault(0), "the first field selected again");

            // Name and Description typed, Date/Time picked, Save.
            var date = new DateTime(2026, 11, 2, 9, 45, 0);
            await app.OnMainThread(() => Set(() =>
            {
                Field(page, "Name").OfType<Editor>().Single().Text = "Well 52";
                Field(page, "Description").OfType<Editor>().Single().Text = "By the gate";
                Field(page, "Date/Time").OfType<NullableDatePicker>().Single().Date = date.Date;
                Field(page, "Date/Time").OfType<TimePicker>().Single().Time = date.TimeOfDay;
            }));
            await app.Tap(page.FindByName<IconButton>("SaveBtn"));
            await app.WaitUntil(() => Stored(database, "name", "Well 52") != null, "Well 52 saved");
            Assert.Contains("By the gate", Stored(database, "name", "Well 52"));
            await app.Back();
            var list = host.SelectableWorkspaces.OfType<WorkspaceListViewModel>().Single();
            await app.WaitUntil(() => list.FeedItemsSource.Items.Any(i => i.Result.RecordName == "Well 52"), "Well 52 listed");
            Assert.Equal(RecordViewModel.ToDisplayDateString(date), list.FeedItemsSource.Items.Single(i => i.Result.RecordName == "Well 52").DateSubtext);
            Assert.Single(list.FeedItemsSource.Items);
        }
        // Signed out, a project of the signed-out user open (the next job may open again the project it finds open).
        await app.CreateProject("52 form signed out");
    }

    /// <summary>A Point's date range field: its two dates picked, then the range cleared (the number pad's Delete) empties the end picker.</summary>
    [Fact]
    public async Task A_date_range_picked_then_cleared_empties_its_end_picker()
    {
        var template = ReservedTemplates.GetBasicTemplate(out var traits);
        var span = new Trait("Span 61", DataType.Date, (int)TraitValueTypes.DateTimeValueTypes.DateRange);
        template.Traits!.Add(span);
        template.FormTraits!.Add(new RecordTypeTrait(traits.Forms.Point, span) { SortOrder = 50 });
        await using (await app.SignedInWithoutLicence())
        {
            var form = new RecordFormTests(app);
            var (host, _) = await form.OpenNewBasicProject("61 range", template);
            var edit = await form.AddFromWorkspace(host, "Point");
            var page = (EditRecordPage)await app.TopPage();
            var range = (DateRangeTraitDataEditor)edit.RecordTraits!.Single(t => t.Text == "Span 61").TraitData;
            var pickers = Field(page, "Span 61").OfType<NullableDatePicker>().ToArray();
            await app.OnMainThread(() => Set(() => (pickers[0].Date, pickers[1].Date) = (new DateTime(2026, 3, 1), new DateTime(2026, 3, 11))));
            Assert.Equal("10d", range.DisplayValue);

            await app.OnMainThread(() => range.HandleNumPadKey(NumPadKey.Delete));
            Assert.Null(range.EndDate.Value);
            Assert.Null(pickers[1].NullableDate);
            await app.BackToHome();
        }
        // Signed out, a project of the signed-out user open (the next job may open again the project it finds open).
        await app.CreateProject("61 range signed out");
    }

    [Fact]
    public async Task A_choice_a_decimal_and_a_yes_set_on_a_designer_made_type_s_form_are_saved()
    {
        // A new Basic project's designer (+, edit, the template editor): a type "52 Survey" with a Select List, a
        // Decimal and a Yes/No field.
        await using (await app.SignedInWithoutLicence())
        {
            var (host, database) = await new RecordFormTests(app).OpenNewBasicProject("52 designed");
            var designer = await TemplateDesignerTests.OpenDesigner(app, host, "Point");
            var fields = await TemplateDesignerTests.AddRecordType(app, designer, "52 Survey");
            await TemplateDesignerTests.AddField(app, fields, TraitValueTypes.StringValueTypes.SelectList, "Soil", "Clay", "Sand");
            await TemplateDesignerTests.AddField(app, fields, TraitValueTypes.DecimalValueTypes.Default, "Depth");
            await TemplateDesignerTests.AddField(app, fields, TraitValueTypes.BoolValueTypes.Default, "Dry");
            while (await app.OnMainThread(() => Task.FromResult(Top() != host)))
            {
                await app.Back();
            }

            // A record of the type, stored as a licensed user's project holds it (a user without a licence is refused
            // adding one); the List: the record, Details, Edit.
            var storage = ((HomeScreenViewModel)app.Home.BindingContext).ProjectManager.ActiveStorage!;
            var pit = new Galsanex.Storage.Model.Record("Pit 52", (await storage.GetRecordTypes()).Single(t => t.Name == "52 Survey"), new Dictionary<RecordTypeTrait, TraitDataBase>());
            await storage.Insert(pit);
            var list = host.SelectableWorkspaces.OfType<WorkspaceListViewModel>().Single();
            await app.OnMainThread(() => host.SetCurrentWorkspace(list));
            await app.WaitUntil(() => list.FeedItemsSource.Items.Any(i => i.Result.RecordName == "Pit 52"), "Pit 52 in the List");
            await app.OnMainThread(() => list.FeedItemsSource.Items.Single(i => i.Result.RecordName == "Pit 52").SelectCommand.ExecuteAsync(null));
            WorkspaceHostViewModel? details = null;
            await app.WaitUntil(() => (details = Top() as WorkspaceHostViewModel) != host && details?.RecordDetails.Record?.Name == "Pit 52", "the record's details");
            await app.OnMainThread(() => details!.RecordDetails.EditCommand.ExecuteAsync(null));
            var edit = await app.WaitForScreen<EditRecordViewModel>();
            await app.WaitUntil(() => edit.Loaded && edit.DisplayedFormFields.Any(f => f.Text == "Soil"), "the form's fields");

            // Sand tapped, 2.75 typed, Yes tapped, Save.
            var page = (EditRecordPage)await app.TopPage();
            await app.WaitUntil(() => Field(page, "Soil").OfType<IconButton>().Any(b => b.LabelText == "Sand"), "Soil's choices");
            await app.Tap(Field(page, "Soil").OfType<IconButton>().Single(b => b.LabelText == "Sand"));
            await app.WaitUntil(() => edit.Selected != null, "the form moved on from the choice");
            await app.OnMainThread(() => Set(() => Field(page, "Depth").OfType<Entry>().Single().Text = "2.75"));
            await app.Tap(Field(page, "Dry").OfType<IconButton>().Single(b => b.LabelText == "Yes"));
            await app.Tap(page.FindByName<IconButton>("SaveBtn"));

            // The form's own saves (a field left) may store 2.75 before Save stores the yes.
            await app.WaitUntil(() => Stored(database, "id", pit.Id) is { } stored && stored.Contains("2.75") && stored.Contains("\"values\":[true]"), "Pit 52 saved");
            var saved = Stored(database, "id", pit.Id)!;
            Assert.Contains("\"values\":[\"sand\"],\"text\":\"Sand\"", saved);
            Assert.Contains("\"values\":[2.75]", saved);
            Assert.Contains("\"values\":[true]", saved);
        }
        // Signed out, a project of the signed-out user open (the next job may open again the project it finds open).
        await app.CreateProject("52 designed signed out");
    }

    private static IEnumerable<Button> Buttons(Page page) => MenuSheetsAndScreensTests.Descendants(page).OfType<Button>();

    /// <summary>The controls of the field shown under this name.</summary>
    private static IEnumerable<Element> Field(Page page, string name) =>
        MenuSheetsAndScreensTests.Descendants(MenuSheetsAndScreensTests.Descendants(page).OfType<TraitDataInputContentControl>().Single(c => c.ViewModel?.Text == name));

    private static Task Set(Action set)
    {
        set();
        return Task.CompletedTask;
    }

    /// <summary>The stored field values of the record with this name or id, none if there is none.</summary>
    private static string? Stored(string database, string column, string value)
    {
        using var db = new SQLite.SQLiteConnection(database);
        return db.QueryScalars<string>($"SELECT traitData FROM galsanex_record WHERE {column} = ?", value).SingleOrDefault();
    }

    /// <summary>The view model of the topmost page (read on the main thread).</summary>
    private object? Top() => app.Hosted.Services.Ioc.Get<GalsanexNavigator>().GetNavigationStack().LastOrDefault()?.BindingContext;
}
