/*
 * Drives the app's designer and picker screens as a user would, then checks what they produced on
 * the map, in storage or in the template file read back from disk. Each test either runs
 * view-model commands on the main thread or taps Xamarin.Forms controls found by walking the
 * page's element tree. The helpers chain together: OpenTemplateDesigner writes a template file and
 * opens it in the designer, Styled captures a shape and styles it, Save presses the designer's
 * toolbar Save, and Saved reads the file back. The tests share one hosted app through the
 * collection, so each one returns home and resets any prompt answer before the next test starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Galsanex.Model;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Template;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Map;
using Galsanex.ViewModel.Workspaces;
using GARRINIX.Geometry;
using Xamarin.Forms;
using Xunit;
using MenuItem = Galsanex.ViewModel.MenuItem;

namespace Galsanex.Tests.Host;

/// <summary>The style, template details, relationship, record-type picker and record-type pages' own controls.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class DesignerPagesTests(HostedAppFixture app)
{
    [Fact]
    public async Task Styles_set_on_the_style_page_are_drawn_on_the_map_and_kept_in_a_template_a_project_is_made_from()
    {
        // Built on the same fixture so its project creation, map capture and save steps can be
        // reused here.
        var forms = new RecordFormTests(app);
        var (host, _) = await forms.OpenNewBasicProject("53 style");
        // Three vertices serve both the line and the area; the point takes only the third.
        Point2D[] shape = [new(151.20, -33.85), new(151.21, -33.85), new(151.21, -33.86)];

        // A line: the third colour, Dashed, width 6 (a line's type offers no opacity: an area's does), for every line.
        string? color = null;
        // The delegate runs on the main thread, and `color` is captured in the closure so the
        // assertion can compare with the swatch it picked.
        var line = await Styled(forms, host, "Line", "53 fence", shape, page =>
        {
            // A swatch is a tappable Grid bound to a MenuItem that has a Color. ElementAt(2) takes
            // the third in tree order and throws if there are fewer.
            var swatch = MenuSheetsAndScreensTests.Descendants(page).OfType<Grid>().Where(g => g.BindingContext is MenuItem { Color: not null } && g.GestureRecognizers.Count > 0).ElementAt(2);
            color = ((MenuItem)swatch.BindingContext).Color;
            Pick<StrokeStyle>(page, "Line style", StrokeStyle.Dashed);
            // The width entry is found by its placeholder; its text "6" is expected back as a
            // thickness of 6d.
            MenuSheetsAndScreensTests.Descendants(page).OfType<Entry>().Single(e => e.Placeholder == "Line width").Text = "6";
            return swatch;
        });
        // Compared against the geometry on the map, so this checks what is drawn as well as what
        // is stored.
        Assert.Equal((color, StrokeStyle.Dashed, 6d), (line.StyleData!.Color, line.LineStyle, line.StrokeThickness));

        // An area: 50% opacity.
        var area = await Styled(forms, host, "Area", "53 paddock", shape, page =>
        {
            // "50" typed as a percentage is expected back as an opacity of 0.5.
            MenuSheetsAndScreensTests.Descendants(page).OfType<Entry>().Single(e => e.Placeholder == "Opacity (%)").Text = "50";
            // Null means Styled has no swatch to tap.
            return null;
        });
        Assert.Equal(0.5, area.StyleData!.Opacity!.Value);

        // A point: a square shape, extra large.
        var point = await Styled(forms, host, "Point", "53 gate", [shape[2]], page =>
        {
            // The symbol kind is picked before the shape and size, in the order a user meets them
            // on the page.
            Pick<SymbolType>(page, "Symbol", SymbolType.SimpleShape);
            Pick<SimpleShapeType>(page, "Shape", SimpleShapeType.Square);
            Pick<ScaleSizeOption>(page, "Size", ScaleSizeOption.ExtraLarge);
            return null;
        });
        // The icon is stored as the int of the app icon the shape maps to, and the scale is
        // compared with the ratio that ExtraLarge maps to.
        Assert.Equal(((int)SimpleShapeType.Square.ToAppIcon(), ScaleSizeOption.ExtraLarge.ToScaleRatio()), (point.StyleData!.Icon, point.Scale));

        // Save as template (the picker's edit mode, the template editor's toolbar), named on the details page; a project
        // made from it: each type's style kept.
        await app.OnMainThread(() => host.AddNewDataCommand.ExecuteAsync(null));
        var selector = await app.WaitForScreen<RecordTypeSelectorViewModel>();
        // ToggleEdit runs the picker's edit command; the wait confirms that edit mode took effect.
        await ToggleEdit(await app.TopPage());
        await app.WaitUntil(() => selector.IsTemplateEditEnabled, "the picker's edit mode");
        await app.OnMainThread(() => selector.ViewTemplateEditorCommand.ExecuteAsync(null));
        var designer = await app.WaitForScreen<TemplateDesignerViewModel>();
        await app.WaitUntil(() => designer.OverflowMenuItems.Count > 0, "the designer's actions");
        var toolbar = await app.TopPage();
        // Started without being awaited; the test moves on by waiting for the details screen that
        // the command opens.
        _ = app.OnMainThread(() => ((IAsyncRelayCommand)toolbar.ToolbarItems.Single(t => t.Text == Properties.StringResources.RecordTypeSelector_SaveAsTemplate).Command).ExecuteAsync(null));
        await app.WaitForScreen<EditTemplateDetailsViewModel>();
        var details = await app.TopPage();
        await app.OnMainThread(() =>
        {
            // The details page is expected to hold exactly one Entry, the name; Single throws
            // otherwise.
            MenuSheetsAndScreensTests.Descendants(details).OfType<Entry>().Single().Text = "53 styled";
            return Task.CompletedTask;
        });
        await app.Tap(MenuSheetsAndScreensTests.Descendants(details).OfType<Button>().Single(b => b.Text == "OK"));
        // The path the save should produce, e.g. "53 styled" plus the template extension in the
        // templates directory.
        var file = Path.Combine(app.Hosted.Services.Locations.TemplatesDirectory, "53 styled" + ProjectTemplate.Extension);
        // Polled, since the file is written only after OK completes.
        await app.WaitUntil(() => File.Exists(file), "the template file");
        // The project is made from the template as deserialised from that file, so only what was
        // saved carries over.
        await app.CreateProject("53 from styled", Saved(file));
        var made = await app.OpenWorkspace("53 from styled");
        // Keyed by name; a duplicate type name would throw here.
        var types = (await made.MapViewModel!.Map.Storage.GetRootRecordTypes()).ToDictionary(t => t.Name);
        // The line style is stored as an int, with Dashed expected as 1 and the width as 6.
        Assert.Equal((color, (int?)1, (double?)6), (types["Line"].Style!.Color, types["Line"].Style!.LineStyle, types["Line"].Style!.StrokeThickness));
        Assert.Equal(0.5, types["Area"].Style!.Opacity!.Value);
        Assert.Equal((int)SimpleShapeType.Square.ToAppIcon(), types["Point"].Style!.Icon);
        await app.BackToHome();
    }

    [Fact]
    public async Task A_template_s_colour_picked_and_its_workflow_step_removed_on_its_details_page_are_saved()
    {
        // Uses the default relationship template, whose workflow holds the single step removed
        // below.
        var (designer, file) = await OpenTemplateDesigner("53 details");
        try
        {
            // The toolbar's Edit template details; on the page: the fourth colour, the workflow step's ✕, OK; Save.
            var page = await app.TopPage();
            // The toolbar item is found by its resource text.
            _ = app.OnMainThread(() => ((IAsyncRelayCommand)page.ToolbarItems.Single(t => t.Text == Properties.StringResources.TemplateDesigner_EditTemplateDetails).Command).ExecuteAsync(null));
            await app.WaitForScreen<EditTemplateDetailsViewModel>();
            var details = await app.TopPage();
            // Workflow step buttons are told apart from other buttons by their
            // ProjectHierarchyItem binding context.
            await app.WaitUntil(() => MenuSheetsAndScreensTests.Descendants(details).OfType<Button>().Any(b => b.BindingContext is ProjectHierarchyItem), "the workflow step");
            // Here the fourth swatch is taken, without the Color filter used on the style page.
            var swatch = MenuSheetsAndScreensTests.Descendants(details).OfType<Grid>().Where(g => g.BindingContext is MenuItem && g.GestureRecognizers.Count > 0).ElementAt(3);
            await app.Tap(swatch);
            // Single: exactly one workflow step is expected; tapping its ✕ removes it.
            await app.Tap(MenuSheetsAndScreensTests.Descendants(details).OfType<Button>().Single(b => b.BindingContext is ProjectHierarchyItem));
            await app.WaitUntil(() => !MenuSheetsAndScreensTests.Descendants(details).OfType<Button>().Any(b => b.BindingContext is ProjectHierarchyItem), "the step removed");
            await app.Tap(MenuSheetsAndScreensTests.Descendants(details).OfType<Button>().Single(b => b.Text == "OK"));
            await app.WaitForScreen<TemplateDesignerViewModel>();
            await Save(page);

            // The file is polled until its colour matches the tapped swatch's Color, since Save
            // writes after the command returns.
            await app.WaitUntil(() => Saved(file).TemplateInfo.Color == ((MenuItem)swatch.BindingContext).Color, "the colour saved");
            Assert.Empty(Saved(file).ProjectHierarchy!);
        }
        finally
        {
            await app.BackToHome();
        }
    }

    [Fact]
    public async Task A_two_way_one_to_many_relationship_made_on_its_page_is_saved()
    {
        // Disposing at the end of the test signs the user back out.
        await using var user = await app.SignedInWithoutLicence();
        // The Basic template is used instead of the relationship one.
        var (designer, file) = await OpenTemplateDesigner("53 relationship", ReservedTemplates.GetBasicTemplate());
        try
        {
            // A type "53 Site"; on its page the Relationships tab, Add; One to many, Two-way, the other type: Line (in the
            // picker), OK.
            var site = await TemplateDesignerTests.AddRecordType(app, designer, "53 Site");
            var page = await app.TopPage();
            await app.OnMainThread(() =>
            {
                // Sets the TabView's index to the position of the Relationships key in
                // SelectableTabs, so the view's tab order must match the view model's list.
                MenuSheetsAndScreensTests.Descendants(page).OfType<Xamarin.CommunityToolkit.UI.Views.TabView>().Single().SelectedIndex =
                    site.SelectableTabs.IndexOf(site.SelectableTabs.Single(t => t.Key == EditRecordTypeViewModel.Tabs.Relationships));
                return Task.CompletedTask;
            });
            await app.WaitUntil(() => site.IsRelationshipsSelected, "the Relationships tab");
            // The named action button is expected to be visible once the Relationships tab is
            // selected.
            var add = page.FindByName<View>("ActionButton");
            Assert.True(add.IsVisible);
            await app.Tap(add);
            await app.WaitForScreen<NewRelationshipViewModel>();
            var relationship = await app.TopPage();
            // The cardinality button is found by its resource text.
            await app.Tap(MenuSheetsAndScreensTests.Descendants(relationship).OfType<Button>().Single(b => b.Text == Properties.StringResources.Relationship_CardinalityOneToMany));
            await app.OnMainThread(() =>
            {
                // The relationship page's only CheckBox is taken as the Two-way option.
                MenuSheetsAndScreensTests.Descendants(relationship).OfType<CheckBox>().Single().IsChecked = true;
                return Task.CompletedTask;
            });
            await app.Tap(MenuSheetsAndScreensTests.Descendants(relationship).OfType<Button>().Single(b => b.Text == Properties.StringResources.Relationship_SelectARelatedType));
            var selector = await app.WaitForScreen<RecordTypeSelectorViewModel>();
            await app.WaitUntil(() => selector.SelectableForms?.Any(f => f.Text == "Line") == true, "Line offered");
            // Taps the tappable StackLayout bound to the Line item.
            await app.Tap(await PickerItem("Line"));
            await app.WaitForScreen<NewRelationshipViewModel>();
            // `relationship` still refers to the same page after the picker closes, so its OK is
            // found in it.
            await app.Tap(MenuSheetsAndScreensTests.Descendants(relationship).OfType<Button>().Single(b => b.Text == "OK"));
            await app.WaitForScreen<EditRecordTypeViewModel>();
            await app.Back();
            await app.WaitForScreen<TemplateDesignerViewModel>();
            await Save(await app.TopPage());

            // The related table on 53 Site (value type 3), the link to 53 Site on Line.
            await app.WaitUntil(() => Saved(file).Forms!.Any(r => r.Name == "53 Site"), "53 Site saved");
            var saved = Saved(file);
            var siteId = saved.Forms!.Single(r => r.Name == "53 Site").Id;
            var lineId = saved.Forms!.Single(r => r.Name == "Line").Id;
            // Traits are keyed by Id so each form trait can be matched to its trait.
            var traits = saved.Traits!.ToDictionary(t => t.Id);
            // 53 Site holds a trait of value type 3 related to Line, and Line holds one of value
            // type 0 related back to 53 Site; the second trait is what Two-way adds.
            Assert.Contains(saved.FormTraits!, f => f.RecordTypeId == siteId && traits[f.TraitId] is { ValueType: 3 } t && t.RelatedRecordTypeId == lineId);
            Assert.Contains(saved.FormTraits!, f => f.RecordTypeId == lineId && traits[f.TraitId] is { ValueType: 0 } t && t.RelatedRecordTypeId == siteId);
        }
        finally
        {
            await app.BackToHome();
        }
    }

    [Fact]
    public async Task A_child_form_added_on_a_record_type_s_page_is_listed_there_and_deleted_from_its_own_page()
    {
        var (designer, file) = await OpenTemplateDesigner("53 child", ReservedTemplates.GetBasicTemplate());
        try
        {
            // A type "53 Site"; on its page New child form; the wizard: "53 Site visit", OK.
            var site = await TemplateDesignerTests.AddRecordType(app, designer, "53 Site");
            var page = await app.TopPage();
            // The child form is created through the wizard opened from 53 Site's page.
            await TypeWizardAndPickerTests.AddChildForm(app, page, "53 Site visit");

            // The page lists it; tapped, its page; Delete, answered Delete (its fields' data prompts Delete all).
            Label? child = null;
            // The assignment inside the condition keeps the label found. Only a label whose parent
            // View is visible counts.
            await app.WaitUntil(() => (child = MenuSheetsAndScreensTests.Descendants(page).OfType<Label>().SingleOrDefault(l => l.Text == "53 Site visit" && l.Parent is View { IsVisible: true })) != null, "the child form listed");
            await app.Tap(child!);
            // The child's page is told apart by its name and a non-null GroupParentId.
            await app.WaitUntil(() => Top().BindingContext is EditRecordTypeViewModel { Name: "53 Site visit", RecordType.GroupParentId: not null }, "the child's page");
            var childPage = await app.TopPage();
            // Reads the last message shown: if it offers the delete-all choice, that is answered;
            // every other prompt is answered Delete.
            app.Hosted.Services.AnswerPrompt = () => app.Hosted.Services.Shown[^1].Contains(Properties.StringResources.RecordTypeTrait_DeleteAll)
                ? Properties.StringResources.RecordTypeTrait_DeleteAll : Properties.StringResources.Delete;
            try
            {
                // The page's own Delete (each field's row menu holds one too, for the field).
                await app.Tap(MenuSheetsAndScreensTests.Descendants(childPage).OfType<Button>().Single(b => b.Text == "Delete" && b.BindingContext is EditRecordTypeViewModel));
                // Compares by reference with the parent page captured before the child form was
                // added.
                await app.WaitUntil(() => Top() == page, "back on 53 Site's page");
            }
            finally
            {
                // Reset so later prompts are not answered automatically.
                app.Hosted.Services.AnswerPrompt = () => null;
            }
            await app.Back();
            await app.WaitForScreen<TemplateDesignerViewModel>();
            await Save(await app.TopPage());
            await app.WaitUntil(() => Saved(file).Forms!.Any(r => r.Name == "53 Site"), "53 Site saved");
            Assert.DoesNotContain(Saved(file).Forms!, r => r.Name == "53 Site visit");
        }
        finally
        {
            await app.BackToHome();
        }
    }

    [Fact]
    public async Task A_field_added_to_a_record_type_with_a_child_form_is_added_to_the_child_form_too()
    {
        var (designer, _) = await OpenTemplateDesigner("77 child field", ReservedTemplates.GetBasicTemplate());
        try
        {
            // A type "77 Site"; New child form "77 Site visit"; back on 77 Site's page, + field "Notes".
            var site = await TemplateDesignerTests.AddRecordType(app, designer, "77 Site");
            var page = await app.TopPage();
            await TypeWizardAndPickerTests.AddChildForm(app, page, "77 Site visit");
            // The field is added after the child form exists, so it must reach the child form
            // through propagation.
            await TemplateDesignerTests.AddField(app, site, Galsanex.Storage.Model.TraitValueTypes.StringValueTypes.Default, "Notes");

            // Reads storage directly rather than the screen to check that the child form received
            // the field.
            var visit = (await site.Storage.GetChildRecordTypes(site.RecordType!)).Single(r => r.Name == "77 Site visit");
            Assert.Contains(await site.Storage.GetRecordTypeTraits(visit), t => t.Trait.Name == "Notes");
        }
        finally
        {
            await app.BackToHome();
        }
    }

    [Fact]
    public async Task In_the_type_picker_a_hidden_related_type_is_no_longer_offered_the_quick_capture_filter_narrows_the_list_and_a_group_shows_its_count()
    {
        // A job's workspace, +: the picker lists the types related to the job; the pencil, a type's Hide, Save; + again.
        var start = await app.OpenProjectWithJobs("53 hide", "Job 1");
        // Opening the job from the start screen gives a workspace whose picker lists the job's
        // related types.
        await app.OnMainThread(() => start.SelectItemCommand!.ExecuteAsync(start.Items.Single(i => i.RecordName == "Job 1")));
        var job = await app.WaitForScreen<WorkspaceHostViewModel>();
        await app.WaitUntil(() => job.CurrentWorkspace != null, "the job's workspace");
        var picker = await OpenPicker(job);
        // The picker's footer (its pencil, its Save) is the popup's, outside its element tree: its commands, as TemplateDesignerTests runs them.
        await ToggleEdit(picker);
        Button? hide = null;
        // The first visible Hide is taken; its RecordTypeItem's Text names the type expected to
        // disappear.
        await app.WaitUntil(() => (hide = MenuSheetsAndScreensTests.Descendants(picker).OfType<Button>().FirstOrDefault(b => b.Text == "Hide" && b.IsVisible)) != null, "a type's Hide");
        var hidden = ((RecordTypeItem)hide!.BindingContext).Text;
        await app.Tap(hide);
        await ToggleEdit(picker);
        // Polled until the grid no longer lists the hidden type.
        await app.WaitUntil(() => !Offered(picker).Contains(hidden), hidden + " hidden");
        await app.Back();
        await app.WaitForScreen<WorkspaceHostViewModel>();
        // A fresh picker shows that the hide outlasts the picker instance that made it.
        picker = await OpenPicker(job);
        Assert.DoesNotContain(hidden, Offered(picker));
        await app.BackToHome();

        // A Basic project whose Area holds a type, a receiver listening; on the map +: Area shows its count; the
        // quick-capture filter narrows the list to Point.
        var (host, _) = await new RecordFormTests(app).OpenNewBasicProject("53 quick");
        var storage = host.MapViewModel!.Map.Storage;
        var area = (await storage.GetRootRecordTypes()).Single(t => t.Name == "Area");
        // A type grouped under Area, so Area's group is expected to show a count of 1.
        await storage.Insert(new RecordType("53 Pond", area.Icon, area.Color) with { GroupParent = area });
        var manager = app.Hosted.Services.GeoLocationManager;
        // The locator is given a factory returning a receiver with a fixed latitude and longitude,
        // so a position is available.
        await manager.EnableProvider(new GARRINIX.Devices.DataProviderGeoLocator(new GARRINIX.Positioning.SerialPortInfo { PortName = "stand-in" },
            new Gnss.TestLogger(), _ => Task.FromResult<GARRINIX.Devices.IGnssDataProvider>(new Gnss.NmeaReceiverStandIn { Latitude = -33.8568, Longitude = 151.2153 })));
        try
        {
            // StartListeningAsync must report success before the picker is opened.
            Assert.True(await manager.StartListeningAsync(TimeSpan.Zero, 0));
            picker = await OpenPicker(host);
            // The count is the visible Label bound to Area's item whose text is "1".
            await app.WaitUntil(() => MenuSheetsAndScreensTests.Descendants(picker).OfType<Label>().Any(l => l.BindingContext is RecordTypeItem { Text: "Area" } && l.IsVisible && l.Text == "1"), "Area's count");
            // The list taken before filtering, to compare against once the filter is on.
            var all = Offered(picker);
            // The filter button is found by the identity of its bound command.
            await app.Tap(MenuSheetsAndScreensTests.Descendants(picker).OfType<Button>().Single(b => b.Command == ((RecordTypeSelectorViewModel)picker.BindingContext).ToggleQuickCaptureFilterCommand));
            // Narrowed means fewer types are listed while Point still is.
            await app.WaitUntil(() => Offered(picker).Count < all.Count && Offered(picker).Contains("Point"), "the list narrowed");
        }
        finally
        {
            // Listening stops and the provider is cleared even on failure, so later tests start
            // without this receiver.
            await manager.StopListeningAsync();
            await manager.EnableProvider(null!);
            await app.BackToHome();
        }
    }

    /// <summary>The workspace's +: the type picker, its types listed.</summary>
    private async Task<Page> OpenPicker(WorkspaceHostViewModel workspace)
    {
        await app.OnMainThread(() => workspace.AddNewDataCommand.ExecuteAsync(null));
        var selector = await app.WaitForScreen<RecordTypeSelectorViewModel>();
        // Waits until types are listed, so callers can search the grid at once.
        await app.WaitUntil(() => selector.SelectableForms?.Count > 0, "the picker's types");
        return await app.TopPage();
    }

    /// <summary>
    /// The synchronous Execute is wrapped to return Task.CompletedTask, as OnMainThread expects.
    /// </summary>
    private Task ToggleEdit(Page picker) => app.OnMainThread(() =>
    {
        ((RecordTypeSelectorViewModel)picker.BindingContext).ToggleFormEditCommand.Execute(null);
        return Task.CompletedTask;
    });

    /// <summary>The types the picker's grid shows.</summary>
    private static List<string> Offered(Page picker) =>
        MenuSheetsAndScreensTests.Descendants(picker).OfType<StackLayout>().Where(s => s.BindingContext is RecordTypeItem && s.GestureRecognizers.Count > 0 && s.IsVisible)
            .Select(s => ((RecordTypeItem)s.BindingContext).Text).ToList();

    /// <summary>A template's file (the Basic relationship template, its workflow: Job); Menu: Templates, the template tapped.</summary>
    private async Task<(TemplateDesignerViewModel Designer, string File)> OpenTemplateDesigner(string name, ProjectTemplate? template = null)
    {
        await app.BackToHome();
        // The relationship template is used when none is given; the name is then replaced on a
        // copied TemplateInfo.
        template ??= ReservedTemplates.GetBasicRelationshipTemplate();
        template.TemplateInfo = template.TemplateInfo with { Name = name };
        var file = Path.Combine(app.Hosted.Services.Locations.TemplatesDirectory, name + ProjectTemplate.Extension);
        // The templates directory may not exist yet, so it is created before the file is saved.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        await template.SaveFile(file);
        // The file is written before the manager is shown, and Refresh(false) makes the manager
        // reread it.
        await app.OnMainThread(() => new TemplateManagerMessage().Show());
        var manager = await app.WaitForScreen<TemplateManagerViewModel>();
        await app.OnMainThread(() => manager.Refresh(false));
        await app.WaitUntil(() => manager.Templates?.Any(t => t.Text == name) == true, name + " listed");
        // The template is opened by tapping its list item, as a user does.
        await app.OnMainThread(() => ((IAsyncRelayCommand)manager.Templates!.Single(t => t.Text == name).SelectCommand).ExecuteAsync(null));
        var designer = await app.WaitForScreen<TemplateDesignerViewModel>();
        // The designer counts as loaded only once both its types and its overflow actions are
        // filled.
        await app.WaitUntil(() => designer.AllRecordTypes?.Count > 0 && designer.OverflowMenuItems.Count > 0, "the designer loaded");
        return (designer, file);
    }

    /// <summary>The top page, read on the main thread (in a wait's condition).</summary>
    private Page Top() => app.Hosted.Services.Ioc.Get<GalsanexNavigator>().GetNavigationStack().Last();

    /// <summary>The designer's toolbar Save.</summary>
    private Task Save(Page designer) =>
        app.OnMainThread(() => ((IAsyncRelayCommand)designer.ToolbarItems.Single(t => t.Text == Properties.StringResources.Save).Command).ExecuteAsync(null));

    /// <summary>
    /// The file is read synchronously on each call, so a polling wait sees each new write.
    /// </summary>
    private static ProjectTemplate Saved(string file) => ProjectTemplate.Deserialize(File.ReadAllText(file))!;

    /// <summary>The record-type picker's item for a type, on the picker's page.</summary>
    private async Task<View> PickerItem(string type)
    {
        var page = await app.TopPage();
        var sl = MenuSheetsAndScreensTests.Descendants(page).OfType<StackLayout>().Last();
        // Single throws unless exactly one tappable item is bound to the named type.
        return MenuSheetsAndScreensTests.Descendants(page).OfType<StackLayout>().Single(s => s.BindingContext is RecordTypeItem i && i.Text == type && s.GestureRecognizers.Count > 0);
    }

    /// <summary>
    /// A shape captured on the map; on its form the style button; on the style page what <paramref name="set"/> sets
    /// (it may return a colour swatch to tap), Apply to all ticked, OK; the record saved: its geometry on the map.
    /// </summary>
    private async Task<RecordScreenGeometry> Styled(RecordFormTests forms, WorkspaceHostViewModel host, string type, string name, Point2D[] shape, Func<Page, View?> set)
    {
        // CaptureOnMap draws the shape and returns the new record's edit view model.
        var edit = await forms.CaptureOnMap(host, type, shape);
        await app.OnMainThread(() => edit.ShowStyleSelectorCommand!.ExecuteAsync(null));
        await app.WaitForScreen<EditStyleViewModel>();
        var page = await app.TopPage();
        // `set` changes controls, so it runs on the main thread; any swatch it returns is tapped
        // afterwards.
        var swatch = await app.OnMainThread(() => Task.FromResult(set(page)));
        if (swatch != null)
        {
            await app.Tap(swatch);
        }
        await app.OnMainThread(() =>
        {
            // The page's first CheckBox is taken as Apply to all; the wait confirms the view model
            // saw it.
            MenuSheetsAndScreensTests.Descendants(page).OfType<CheckBox>().First().IsChecked = true;
            return Task.CompletedTask;
        });
        await app.WaitUntil(() => ((EditStyleViewModel)page.BindingContext).ApplyAllSelected, "Apply to all ticked");
        await app.Tap(MenuSheetsAndScreensTests.Descendants(page).OfType<Button>().Single(b => b.Text == "OK"));
        await app.WaitForScreen<EditRecordViewModel>();
        // The record is saved under `name`, which is how its geometry is found on the map below.
        await forms.SaveAs(edit, name);
        await app.Back();
        await app.WaitForScreen<WorkspaceHostViewModel>();
        var map = host.MapViewModel!.Map;
        // Polled until the map's geometry holds the record; the geometry returned carries the
        // drawn style.
        await app.WaitUntil(() => map.AllCurrentSearchGeometry.OfType<RecordScreenGeometry>().Any(g => g.Data?.Name == name), name + " on the map");
        return map.AllCurrentSearchGeometry.OfType<RecordScreenGeometry>().Single(g => g.Data?.Name == name);
    }

    /// <summary>A picker's choice, as a user's pick sets it.</summary>
    internal static void Pick<T>(Page page, string title, T key)
    {
        // Single throws unless exactly one picker on the page has this title.
        var picker = MenuSheetsAndScreensTests.Descendants(page).OfType<Picker>().Single(p => p.Title == title);
        // Items are cast to MenuItem<T> and matched on Key with Equals; the cast throws if the
        // picker holds another item type.
        picker.SelectedItem = picker.ItemsSource.Cast<MenuItem<T>>().Single(i => Equals(i.Key, key));
    }
}
