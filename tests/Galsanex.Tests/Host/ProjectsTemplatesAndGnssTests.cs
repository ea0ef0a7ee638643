/*
 * Drives the hosted app's screens through their view models, each step run on the main thread as a
 * tap or a binding would run it, then checks saved settings, shown messages, the active project or
 * a template file on disk. Each test waits for the screen the navigator shows before touching its
 * view model, because most commands open the next screen asynchronously. Messages are isolated by
 * counting the fixture's Shown list before an action and skipping that many afterwards. State the
 * tests share, namely coordinate settings, the file picker path and the current screen, is put
 * back in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Messaging;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.Storage.Model;
using Galsanex.Storage.Template;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Configuration;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>Projects, templates, GNSS and settings on the host, through the screens.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class ProjectsTemplatesAndGnssTests(HostedAppFixture app)
{
    /// <summary>
    /// Read from the home page's binding context on every access, so it is whatever view model the
    /// page holds at that moment.
    /// </summary>
    private HomeScreenViewModel Home => (HomeScreenViewModel)app.Home.BindingContext;

    [Fact]
    public async Task A_utm_zone_picked_in_the_gnss_settings_is_saved_and_read_back_after_a_restart()
    {
        var settings = app.Hosted.Services.AppSettings;
        // Kept so the finally block can restore and save it, leaving later tests in the collection
        // with the original display system.
        var old = settings.CoordinateSystemSettings;
        await app.BackToHome();
        // The GNSS screen's settings, then Coordinate systems.
        await app.OnMainThread(() => new GnssConfigurationMessage().Show());
        // The location settings expose the SaveCommand that persists the pick; the spatial
        // settings hold the pick list and the resulting selection.
        var (location, spatial) = await app.OpenCoordinateSystems();
        try
        {
            // The pick list's Other, which opens the search; "32610" searched, the result picked, OK.
            await app.OnMainThread(() =>
            {
                // Choosing Other in the pick list is what opens the spatial reference search that
                // PickInSearch waits for.
                spatial.CoordinateSystemParameter.SelectedItem = CoordinateSystemPickListItem.Other;
                return Task.CompletedTask;
            });
            await PickInSearch(32610);
            await app.WaitForScreen<LocationSourceSettingsViewModel>();
            // The selection is polled rather than asserted, since it may reach the spatial
            // settings after the settings screen is back.
            await app.WaitUntil(() => spatial.SelectedCoordinateSystem.Srid == 32610, "32610 selected");
            await app.OnMainThread(() => location.SaveCommand.ExecuteAsync(null));

            // Checks the live settings object; the next check repeats it on a fresh AppSettings
            // built from the same Locations, which passes only if the value was written out rather
            // than just held in memory.
            Assert.Equal(32610, settings.CoordinateSystemSettings.DisplaySrid);
            // A restarted app reads its settings anew from what was saved.
            var restarted = new Galsanex.AppSettings(app.Hosted.Services.Locations);
            Assert.Equal(32610, restarted.CoordinateSystemSettings.DisplaySrid);
            // The display type must be Srid as well, so a stored number under another type would
            // still fail.
            Assert.Equal(CoordinateSystemType.Srid, restarted.CoordinateSystemSettings.DisplayCoordinateSystem);
        }
        finally
        {
            // Runs even when an assertion fails, so a failed test does not leave its coordinate
            // system for the rest.
            settings.CoordinateSystemSettings = old;
            await settings.Save();
            await app.BackToHome();
        }
    }

    /// <summary>The spatial reference search: the SRID typed, its result tapped, OK.</summary>
    private async Task PickInSearch(int srid)
    {
        var search = await app.WaitForScreen<SpatialReferenceSearchViewModel>();
        await app.OnMainThread(() =>
        {
            // Results arrive asynchronously after the text changes, hence the wait on
            // SearchResults below.
            search.SearchText = srid.ToString();
            return Task.CompletedTask;
        });
        await app.WaitUntil(() => search.SearchResults.Any(r => r.Srid == srid), $"{srid} found");
        await app.OnMainThread(() =>
        {
            // Selected is set to the matching result before OK, so OK confirms that entry and not
            // a previous selection.
            search.Selected = search.SearchResults.First(r => r.Srid == srid);
            return search.OkCommand.ExecuteAsync(null);
        });
    }

    [Fact]
    public async Task Other_over_the_new_project_popup_leaves_wgs84_and_a_project_of_the_same_name_is_warned_about_by_name()
    {
        // Creating this project first makes the later name clash certain.
        await app.CreateProject("32 other");
        // Home: New project, Create a new project.
        await app.OnMainThread(() => Home.NewDatabaseCommand.ExecuteAsync(null));
        var add = await app.WaitForScreen<AddDatabaseViewModel>();
        await app.OnMainThread(() => add.CreateProjectCommand.ExecuteAsync(null));
        var setup = await app.WaitForScreen<NewDatabaseSetupViewModel>();
        await app.WaitUntil(() => setup.CoordinateSystemSelector.CoordinateSystemOptions?.Any() == true, "the coordinate systems");
        await app.OnMainThread(() =>
        {
            // What the picker's, the template list's and the name entry's bindings set: Other (whose search the
            // shell cannot open over the popup), the Basic template, the name of a project that exists; then OK.
            var selector = setup.CoordinateSystemSelector;
            // Single also checks that the options hold exactly one search entry.
            selector.SelectedCoordinateSystemOption = selector.CoordinateSystemOptions!.OfType<SearchCoordinateSystemsItem>().Single();
            setup.SelectedTemplate = new PredefinedTemplate(ReservedTemplates.GetBasicTemplate());
            setup.DatabaseName = "32 other";
            return Task.CompletedTask;
        });
        // Because the search cannot open over the popup, the selector is expected to fall back to
        // 4326 on its own.
        await app.WaitUntil(() => setup.CoordinateSystemSelector.SelectedCoordinateSystemOption?.Srid == 4326, "WGS 84 selected again");
        // Counted just before OK so that Skip sees only messages raised by this OK.
        var shown = app.Hosted.Services.Shown.Count;
        await app.OnMainThread(() => setup.SelectOkCommand.ExecuteAsync(null));

        // The warning, answered Cancel, names the project and its folder.
        Assert.Contains(app.Hosted.Services.Shown.Skip(shown), s => s.Contains(
            string.Format(StringResources.Project_NameAlreadyExistsMessage, "32 other", StringResources.ProjectFolder_Home)));
        await app.OnMainThread(() =>
        {
            // With a free name the same OK creates the project and returns to the home screen.
            setup.DatabaseName = "32 other 2";
            return setup.SelectOkCommand.ExecuteAsync(null);
        });
        await app.WaitForScreen<HomeScreenViewModel>();
        // A ProjectSrid of 4326 on the active storage shows the Other pick left the project on WGS
        // 84.
        Assert.Equal(4326, Home.ProjectManager.ActiveStorage?.ProjectSrid);
    }

    [Fact]
    public async Task A_geoid_file_of_a_format_the_parsers_do_not_read_gives_the_unsupported_format_toast()
    {
        await app.BackToHome();
        // The Guid keeps repeated or concurrent runs from sharing a file; the extension is where
        // the "isg" in the expected toast comes from.
        var file = Path.Combine(Path.GetTempPath(), $"broken-{Guid.NewGuid():N}.isg");
        // A damaged header: a format version no parser reads.
        await File.WriteAllTextAsync(file, "begin_of_head\nISG format = 9.9\nend_of_head\n");
        // The cast exposes PickPath, which the import button receives instead of a user's choice.
        var picker = (Galsanex.Host.HostPlatformServices.HostFilePicker)app.Hosted.Services.FilePicker;
        try
        {
            // The geoid settings' Manage geoids; its import button; the file picked.
            await app.OnMainThread(() => new ManageGeoidsMessage().Show());
            var geoids = await app.WaitForScreen<ManageGeoidsViewModel>();
            picker.PickPath = file;
            var shown = app.Hosted.Services.Shown.Count;
            await app.OnMainThread(() => geoids.OpenGeoidFilePickerCommand.ExecuteAsync(null));

            // The expected text uses the bare file name, not the full temp path, and the extension
            // without its dot.
            Assert.Contains(app.Hosted.Services.Shown.Skip(shown), s => s.Contains(
                string.Format(StringResources.ManageGeoids_UnsupportedGeoidFormatError, Path.GetFileName(file), "isg")));
        }
        finally
        {
            // Cleared so later tests that open a picker do not receive the deleted file.
            picker.PickPath = null;
            File.Delete(file);
            await app.BackToHome();
        }
    }

    [Fact]
    public async Task A_relationship_to_the_record_type_picked_in_the_selector_is_saved_with_the_template()
    {
        // The selector offers a relationship to a type other than Point from the Lite level: a user signed in without a licence.
        await using var user = await app.SignedInWithoutLicence();
        await app.BackToHome();
        var templates = app.Hosted.Services.Locations.TemplatesDirectory;
        // The templates directory may not exist yet on a fresh host.
        Directory.CreateDirectory(templates);
        var template = ReservedTemplates.GetBasicRelationshipTemplate();
        template.TemplateInfo = template.TemplateInfo with { Name = "32 relate" };
        var path = Path.Combine(templates, "32 relate.json");
        await template.SaveFile(path);

        // Menu: Templates; the template tapped; Job selected, its fields edited.
        await app.OnMainThread(() => new TemplateManagerMessage().Show());
        // Declared outside the try so the checks after the finally can compare saved links with
        // the picked type.
        RecordType right;
        try
        {
            var manager = await app.WaitForScreen<TemplateManagerViewModel>();
            // Without this refresh the list may not include the file just written.
            await app.OnMainThread(() => manager.Refresh(false));
            await app.WaitUntil(() => manager.Templates?.Any(t => t.Text == "32 relate") == true, "32 relate listed");
            await app.OnMainThread(() => ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)manager.Templates!.Single(t => t.Text == "32 relate").SelectCommand).ExecuteAsync(null));
            var designer = await app.WaitForScreen<TemplateDesignerViewModel>();
            // Both conditions are awaited before Job is selected, so the edit command runs on a
            // loaded designer.
            await app.WaitUntil(() => designer.AllRecordTypes?.Any(r => r.Text == "Job") == true && designer.OverflowMenuItems.Count > 0, "the designer loaded");
            await app.OnMainThread(() =>
            {
                designer.Selected = designer.AllRecordTypes!.Single(r => r.Text == "Job");
                return designer.EditFieldsCommand.ExecuteAsync(null);
            });
            var fields = await app.WaitForScreen<EditRecordTypeViewModel>();

            // The Relationships tab, its add button; the related type button; a type tapped in the selector.
            await app.OnMainThread(() =>
            {
                // The Relationships tab is selected first, which makes the add command open a new
                // relationship screen.
                fields.SelectedTab = fields.SelectableTabs.Single(t => t.Key == EditRecordTypeViewModel.Tabs.Relationships);
                return fields.AddTraitCommand.ExecuteAsync(null);
            });
            var relationship = await app.WaitForScreen<NewRelationshipViewModel>();
            await app.OnMainThread(() => relationship.SelectRecordTypeCommand.ExecuteAsync(null));
            var selector = await app.WaitForScreen<RecordTypeSelectorViewModel>();
            await app.WaitUntil(() => selector.SelectableForms?.Any(f => f.Key.Id != relationship.NewRecordTypeRecordType!.Id) == true, "the record types");
            // The first type that differs from the relationship's own record type; its value is
            // kept in right for the final checks.
            var item = selector.SelectableForms!.First(f => f.Key.Id != relationship.NewRecordTypeRecordType!.Id);
            right = item.Key;
            await app.OnMainThread(() => ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)item.SelectCommand).ExecuteAsync(null));
            // A type with child types opens them under its own entry, tapped again to pick it.
            await app.WaitUntil(() => selector.SelectableForms?.FirstOrDefault()?.Key.Id == right.Id, "the type's own entry");
            // After the first tap the list is replaced by the type's entries, its own first, so
            // tapping the first item picks it.
            await app.OnMainThread(() => ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)selector.SelectableForms!.First().SelectCommand).ExecuteAsync(null));

            // Back on the relationship screen, which keeps the pick through its appearing again; OK.
            Assert.Same(relationship, await app.WaitForScreen<NewRelationshipViewModel>());
            // Passing here shows the pick survived the relationship screen appearing again.
            await app.WaitUntil(() => relationship.RightRecordType?.Id == right.Id, "the picked type kept");
            await app.OnMainThread(() => relationship.SelectOkCommand.ExecuteAsync(null));
            await app.WaitForScreen<EditRecordTypeViewModel>();
            await app.Back();
            await app.WaitForScreen<TemplateDesignerViewModel>();

            // The toolbar's Save.
            var page = await app.OnMainThread(() => Task.FromResult((Galsanex.Views.Pages.TemplateDesignerPage)app.Hosted.Services.Ioc.Get<GalsanexNavigator>().GetNavigationStack().Last()));
            // The page is the last on the navigator's stack; the cast throws if the designer is
            // not on top, and Save is found by its toolbar text.
            var save = page.ToolbarItems.Single(t => t.Text == StringResources.Save);
            await app.OnMainThread(() => ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)save.Command).ExecuteAsync(null));
        }
        finally
        {
            await app.OnMainThread(() => new HomeScreenMessage().Show());
            await app.WaitForScreen<HomeScreenViewModel>();
        }

        // Read back from disk so the checks cover what Save wrote, not the designer's memory.
        var saved = ProjectTemplate.Deserialize(await File.ReadAllTextAsync(path))!;
        var job = saved.Forms!.Single(r => r.Name == "Job");
        // Ids of link traits that point at the picked type; the assertion then needs one of them
        // attached to Job through FormTraits, tying the relationship to Job specifically.
        var links = saved.Traits!.Where(t => t.DataType == DataType.Link && t.RelatedRecordTypeId == right.Id).Select(t => t.Id).ToList();
        Assert.Contains(saved.FormTraits!, t => t.RecordTypeId == job.Id && links.Contains(t.TraitId));
    }
}
