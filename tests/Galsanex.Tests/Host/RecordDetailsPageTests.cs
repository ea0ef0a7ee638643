/*
 * Tests the record details screens and the map's record sheet by driving their pages: rows,
 * buttons and labels are found in the Xamarin.Forms element tree and tapped. Records are created
 * both through the form and directly through storage. Links are chosen in the search dialog and
 * checked in the database file with SQLite, and a linked point's details are read back field by
 * field. Template, Fields, Row and Shown are internal for reuse. Row climbs from a label to its
 * tappable ancestor, and Fields pairs each field's name label with its displayed value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Galsanex.Host;
using Galsanex.Model;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitValueTypes;
using Galsanex.Storage.Template;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Map;
using Galsanex.ViewModel.TraitDataValues.Editors;
using Galsanex.Views;
using Galsanex.Views.Controls;
using GARRINIX.Geometry;
using Xamarin.Forms;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>The record details page shows a record's fields, attachments, related and linkable records; the map's record sheet.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class RecordDetailsPageTests(HostedAppFixture app)
{
    [Fact]
    public async Task A_job_s_details_link_its_points_list_them_and_a_point_s_details_show_its_fields_and_attachments()
    {
        await using var user = await app.SignedInWithoutLicence();
        // A sub-projects project whose jobs hold a Points list and whose points a Condition choice; Job South stored as a
        // licensed user's project holds it. The start screen: the job, then its points.
        await app.CreateProject("52 details", Template());
        var start = await app.OpenProject("52 details");
        var storage = start.Storage;
        var jobType = (await storage.GetRecordTypes()).Single(t => t.Name == "Job");
        // Inserted directly into storage with no field values, so the job exists without going
        // through the form.
        await storage.Insert(new Galsanex.Storage.Model.Record("Job South", jobType, new Dictionary<RecordTypeTrait, TraitDataBase>()));
        await app.WaitUntil(() => start.Items.Any(i => i.RecordName == "Job South"), "Job South listed");
        await app.OnMainThread(() => start.SelectItemCommand!.ExecuteAsync(start.Items.Single(i => i.RecordName == "Job South")));

        // +: the form: name, description, a hand-set Date/Time, a choice, two files; Save. Then Post B.
        await app.OnMainThread(() => start.AddButtonCommand.ExecuteAsync(null));
        var edit = await app.WaitForScreen<EditRecordViewModel>();
        // The two selectable items are the Good and Poor options added by Template, so the form is
        // fully loaded once they appear.
        await app.WaitUntil(() => edit.Loaded && edit.RecordTraits?.FirstOrDefault(e => e.Text == "Condition")?.TraitData is SelectableListArrayEditor { SelectableItems.Count: 2 }, "the form's fields");
        // The cast gives access to PickPath. Each file is written to the temp folder with its own
        // name as content, then the attachment editor's pick command attaches it.
        var picker = (HostPlatformServices.HostFilePicker)app.Hosted.Services.FilePicker;
        foreach (var name in new[] { "52-post-photo.txt", "52-post-notes.txt" })
        {
            picker.PickPath = Path.Combine(Path.GetTempPath(), name);
            File.WriteAllText(picker.PickPath, name);
            await app.OnMainThread(() => ((IAsyncRelayCommand)((AttachmentArrayEditor)edit.RecordTraits!.Single(t => t.TraitData is AttachmentArrayEditor).TraitData).PickFileCommand).ExecuteAsync(null));
            await app.WaitForScreen<EditRecordViewModel>();
        }
        // Cleared so that later picks in the shared app do not reuse the last file.
        picker.PickPath = null;
        var date = new DateTime(2026, 11, 1, 10, 30, 0);
        await app.OnMainThread(() =>
        {
            // Casting through object lets one local helper return any editor type; a wrong type
            // throws InvalidCastException.
            T Field<T>(string field) => (T)(object)edit.RecordTraits!.First(e => e.Text == field).TraitData;
            Field<StringTraitDataEditor>("Name").Value = "Post A";
            Field<StringTraitDataEditor>("Description").Value = "Leaning gate post";
            Field<DateTimeTraitDataEditor>("Date/Time").SetValue(date);
            Field<SelectableListArrayEditor>("Condition").SelectableItems.Single(i => i.DisplayText == "Poor").IsChecked = true;
            return ((IAsyncRelayCommand)edit.SaveCommand).ExecuteAsync(null);
        });
        await app.Back();
        await app.WaitForScreen<StartScreenViewModel>();
        await app.AddRecord(start, "Post B");

        // The selected job's info: its details offer to link Points; +, Post A and Post B picked in the search, OK.
        await app.OnMainThread(() => start.ShowMoreInfoCommand!.ExecuteAsync(null));
        var job = await app.WaitForScreen<RecordDetailsScreenViewModel>();
        var page = await app.TopPage();
        View? row = null;
        // Row returns the tappable ancestor of the Points label; the wait holds until that
        // ancestor is a Grid, the link card.
        await app.WaitUntil(() => (row = Row(page, "Points")) is Grid, "the Points link card");
        await app.Tap(Descendants(row!).OfType<Button>().Single(b => b.Text == "+"));
        var search = await app.WaitForScreen<SearchDialogViewModel>();
        // Exactly two results are expected, the two points just saved.
        await app.WaitUntil(() => search.Search?.SearchResults?.Count == 2, "the two points to pick");
        // Sorted by name and kept for Job North, which is stored later holding the same two
        // records.
        var picked = search.Search!.SearchResults.Select(r => r.Record).OrderBy(r => r.Name).ToArray();
        foreach (var point in search.Search.SearchResults.ToArray())
        {
            // What a result's tap sets.
            await app.OnMainThread(() => Task.FromResult(search.Search.Selected = point));
        }
        await app.WaitUntil(() => search.SelectOkCommand.CanExecute(null), "OK");
        await app.OnMainThread(() => ((IAsyncRelayCommand)search.SelectOkCommand).ExecuteAsync(null));
        // OK must return to the same job details view model, not a new one.
        Assert.Same(job, await app.WaitForScreen<RecordDetailsScreenViewModel>());
        var database = ((HomeScreenViewModel)app.Home.BindingContext).Databases!.Single(d => d.Text == "52 details").DbFilePath;
        using (var db = new SQLite.SQLiteConnection(database))
        {
            // Reads the link table directly: rows whose source record is Job South, joined to
            // their target records, give the linked names in name order.
            Assert.Equal(["Post A", "Post B"], db.QueryScalars<string>(
                "SELECT t.name FROM galsanex_link l JOIN galsanex_record r ON r.id = l.recordId JOIN galsanex_record t ON t.id = l.targetRecordId WHERE r.name = 'Job South' ORDER BY t.name"));
        }

        // ✕; Job North stored holding both points; the device's back: the jobs; Job North, its info: its Points field
        // lists them; a tap lists each point; a tap on Post A opens its details.
        await app.Tap(Descendants(page).OfType<Button>().Single(b => b.Text == "✕"));
        await app.WaitForScreen<StartScreenViewModel>();
        var points = (await storage.GetRecordTypeTraits(jobType.Id)).Single(t => t.Trait.Name == "Points");
        // Stored with its Points field already holding both picked records, so its details show a
        // filled list field without using the search dialog.
        await storage.Insert(new Galsanex.Storage.Model.Record("Job North", jobType, new Dictionary<RecordTypeTrait, TraitDataBase> { [points] = new LinkTraitData(points.Trait, picked) }));
        // The navigator's back handling plays the device back button; the wait below confirms that
        // the selection was cleared.
        await app.OnMainThread(() => app.Hosted.Services.Ioc.Get<GalsanexNavigator>().HandleBackButton());
        await app.WaitUntil(() => start.SelectedItem == null && start.Items.Any(i => i.RecordName == "Job North"), "the jobs");
        await app.OnMainThread(() => start.SelectItemCommand!.ExecuteAsync(start.Items.Single(i => i.RecordName == "Job North")));
        await app.WaitUntil(() => start.SelectedItem != null, "Job North selected");
        await app.OnMainThread(() => start.ShowMoreInfoCommand!.ExecuteAsync(null));
        job = await app.WaitForScreen<RecordDetailsScreenViewModel>();
        page = await app.TopPage();
        // (A list field shows its first record's name.)
        await app.WaitUntil(() => Fields(page).TryGetValue("Points", out var shown) && shown == "Post A" && (row = Row(page, "Points")) != null, "the job's Points field");
        await app.Tap(row!);
        // The new top view model must be a different details screen with related data, namely the
        // list of the job's points.
        await app.WaitUntil(() => Top() is RecordDetailsScreenViewModel { HasRelatedData: true } listed && listed != job, "the job's points");
        page = await app.TopPage();
        await app.WaitUntil(() => Row(page, "Post B") is Grid && (row = Row(page, "Post A")) is Grid, "Post A and Post B listed");
        await app.Tap(row!);
        await app.WaitUntil(() => Top() is RecordDetailsScreenViewModel { RecordName: "Post A", Loaded: true }, "Post A's details");
        page = await app.TopPage();
        // At least five fields plus the notes file among the visible labels means both the fields
        // and the attachments have been rendered.
        await app.WaitUntil(() => Fields(page).Count >= 5 && Shown(page).Contains("52-post-notes.txt"), "Post A's fields and attachments");
        // The element tree is read on the main thread.
        var (fields, shown) = await app.OnMainThread(() => Task.FromResult((Fields(page), Shown(page))));
        // ToString("g") renders the current culture's short date and short time. Job shows Job
        // South, the job selected when Post A was added.
        Assert.Equal(("Post A", "Leaning gate post", date.ToString("g"), "Poor", "Job South"),
            (fields["Name"], fields["Description"], fields["Date/Time"], fields["Condition"], fields["Job"]));
        // Assert.Subset checks that all three texts appear among the shown labels; other labels
        // may also be present.
        Assert.Subset(shown.ToHashSet(), new[] { "Attachments", "52-post-photo.txt", "52-post-notes.txt" }.ToHashSet());
        await app.BackToHome();
    }

    [Fact]
    public async Task The_map_record_sheet_s_Label_toggles_the_record_s_label_and_Style_opens_its_style()
    {
        var forms = new RecordFormTests(app);
        var (host, _) = await forms.OpenNewBasicProject("52 sheet");
        // Point2D takes the longitude first, then the latitude.
        await forms.SaveAs(await forms.CaptureOnMap(host, "Point", new Point2D(151.20, -33.85)), "Gate");
        await app.Back();
        var map = host.MapViewModel!.Map;
        await app.WaitUntil(() => map.AllCurrentSearchGeometry.OfType<RecordScreenGeometry>().Any(), "Gate on the map");
        // Single holds because Gate is the only record in the new project.
        var gate = map.AllCurrentSearchGeometry.OfType<RecordScreenGeometry>().Single();

        // The sheet for the record on the map (nothing in the tree asks for it; shown as its message asks).
        await app.OnMainThread(() => new RecordDetailsSheetMessage(gate).Show());
        await app.WaitForScreen<RecordDetailsSheetViewModel>();
        var sheet = await app.TopPage();
        // The starting state is recorded, so the test works whichever way the label starts.
        var shown = gate.IsLabelVisible;
        await app.Tap(Descendants(sheet).OfType<Button>().Single(b => b.Text == "Label"));
        await app.WaitUntil(() => gate.IsLabelVisible != shown, "the label toggled");
        await app.Tap(Descendants(sheet).OfType<Button>().Single(b => b.Text == "Style"));
        await app.WaitForScreen<EditStyleViewModel>();
        await app.BackToHome();
    }

    /// <summary>Sub-projects with levels Job, Point; a job's Points (a list of points), a point's Description and Condition (Good, Poor).</summary>
    internal static ProjectTemplate Template()
    {
        // Starts from the basic relationship template and extends its Job and Point types.
        var (template, traits) = ReservedTemplates.GetBasicRelationshipTemplateData();
        // A list-valued link whose related type is Point, so one job can hold several points.
        var points = new Trait("Points", DataType.Link, (int)LinkValueTypes.List) { RelatedRecordTypeId = traits.Forms.Point.Id };
        var condition = new Trait("Condition", DataType.String, (int)StringValueTypes.SelectList) { MetaData = new TraitMetaData { SelectListOptions = new SelectListOptions() } };
        var description = new Trait("Description", DataType.String, (int)StringValueTypes.MultilineText);
        template.Traits!.AddRange([points, condition, description]);
        template.FormTraits!.AddRange([new RecordTypeTrait(traits.Forms.Job, points) { SortOrder = 50 }, new RecordTypeTrait(traits.Forms.Point, condition) { SortOrder = 50 },
            new RecordTypeTrait(traits.Forms.Point, description) { SortOrder = 40 }]);
        // Replaces the template data: Job is hierarchy level 0, Point is level 1, and the
        // Condition select list gets exactly the Good and Poor options.
        template.TemplateData =
        [
            TemplateData.CreateProjectHierarchyLevel(traits.Forms.Job, 0), TemplateData.CreateProjectHierarchyLevel(traits.Forms.Point, 1),
            new SelectListData(new SelectListItem("Good"), condition).Data, new SelectListData(new SelectListItem("Poor"), condition).Data,
        ];
        return template;
    }

    /// <summary>The page's field rows: each field's name, as its renderer view shows it, and its value as shown.</summary>
    internal static Dictionary<string, string?> Fields(Page page) =>
        Descendants(page).OfType<TraitDataRendererView>().ToDictionary(
            v => Descendants(v).OfType<Label>().Last().Text,
            v => Shown(((StackLayout)v.Parent).Children.OfType<TraitDataDisplayValueView>().Single().Content)?.Trim());

    /// <summary>The tappable row or card showing <paramref name="text"/>.</summary>
    internal static View? Row(Page page, string text) =>
        Descendants(page).OfType<Label>().Where(l => l.Text == text).Select(l => l.Parent).Select(Tappable).FirstOrDefault(v => v != null);

    /// <summary>
    /// Climbs the parent chain until it finds a view with a TapGestureRecognizer; it returns null
    /// at the root, and Row then skips that label.
    /// </summary>
    private static View? Tappable(Element? element) =>
        element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any() ? view : element?.Parent is { } parent ? Tappable(parent) : null;

    /// <summary>The texts of the labels shown (each with its containers visible).</summary>
    internal static string[] Shown(Page page) => Descendants(page).OfType<Label>().Where(Visible).Select(l => l.Text).ToArray();

    /// <summary>
    /// An element counts as visible only if neither it nor any ancestor is a VisualElement with
    /// IsVisible false; elements that are not VisualElements hide nothing.
    /// </summary>
    private static bool Visible(Element element) => element is not VisualElement { IsVisible: false } && (element.Parent is null || Visible(element.Parent));

    /// <summary>
    /// Only labels and data template views resolve to text. A value shown by any other view yields
    /// null, which Fields keeps as a null value.
    /// </summary>
    private static string? Shown(View? view) => view switch
    {
        Label label => label.Text,
        DataTemplateView template => Shown(template.Content),
        _ => null,
    };

    /// <summary>
    /// The binding context of the last page on the navigator's stack, or null when the stack is
    /// empty.
    /// </summary>
    private object? Top() => app.Hosted.Services.Ioc.Get<GalsanexNavigator>().GetNavigationStack().LastOrDefault()?.BindingContext;

    private static IEnumerable<Element> Descendants(Element element) => MenuSheetsAndScreensTests.Descendants(element);
}
