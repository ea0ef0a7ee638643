/*
 * Tests the side menu, sheet pages and screens of the hosted app by running the commands their
 * views bind to, then waiting for the expected view model with WaitForScreen. The Tap helper does
 * this for menu items, awaiting each IAsyncRelayCommand on the main thread. Each test makes its
 * own uniquely named project or template and returns to the home screen or section it started
 * from, so tests sharing the hosted app do not see each other's screens. The static Descendants
 * walk of the logical tree is also used by the other host test classes to find buttons, entries
 * and check boxes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Galsanex.Storage;
using Galsanex.ViewModel;
using Galsanex.Views.Pages;
using Xamarin.Forms;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>The side menu, the sheet pages and the screens the container could not build, reached through the screens.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class MenuSheetsAndScreensTests(HostedAppFixture app)
{
    /// <summary>
    /// Read afresh on each use from the home page's binding context.
    /// </summary>
    private HomeScreenViewModel Home => (HomeScreenViewModel)app.Home.BindingContext;

    /// <summary>A tap on a menu item (its bound SelectCommand), then the screen it opens.</summary>
    private async Task<TViewModel> Tap<TViewModel>(IMenuItem item) where TViewModel : class
    {
        // The cast lets the test await the whole command instead of starting it and moving on.
        await app.OnMainThread(() => ((IAsyncRelayCommand)item.SelectCommand).ExecuteAsync(null));
        return await app.WaitForScreen<TViewModel>();
    }

    [Fact]
    public async Task The_flyout_shows_the_main_menu_and_each_item_opens_its_screen()
    {
        await app.BackToHome();
        // The menu's view model is read from the flyout of the app's main FlyoutPage on the main
        // thread.
        var menu = await app.OnMainThread(() => Task.FromResult(((MainMenuPage)((FlyoutPage)Application.Current!.MainPage).Flyout).ViewModel));
        // Searches both the main menu and the quick actions. Single throws if a text is missing or
        // duplicated.
        IMenuItem Item(string text) => menu.Menu.Concat(menu.QuickActions).Single(i => i.Text == text);
        // Checks the order of the main menu items as well as their texts.
        Assert.Equal(["Account", "Projects", "Templates", "Settings", "About"], menu.Menu.Select(i => i.Text));

        // Templates and Projects: Templates_then_a_template_opens_the_template_designer.
        // About: its page's image source needs the isolated storage the host does not give.
        await Tap<SettingsMenuViewModel>(Item("Settings"));
        await app.BackToHome();
        await Tap<UserAccountMenuViewModel>(Item("Account"));
        await app.BackToHome();
        // There is exactly one quick action, and it opens the GNSS configuration screen.
        await Tap<GnssConfigurationViewModel>(menu.QuickActions.Single());
        await app.BackToHome();
    }

    [Fact]
    public async Task Home_sort_options_sheet_opens_and_its_choice_reaches_the_home_screen()
    {
        await app.CreateProject("18 sort");
        await app.OnMainThread(() => Home.ShowSortOptionsCommand.ExecuteAsync(null));
        var sort = await app.WaitForScreen<SortOptionsViewModel>();

        // Selects Updated, so the home screen's handler must unselect Name.
        await app.OnMainThread(() => ((IAsyncRelayCommand)sort.SortOptions!.Single(o => o.Key == SortOption.Updated).SelectCommand).ExecuteAsync(null));

        // The home screen's sort handler ran: it unselects the options other than the one tapped (Name was selected).
        Assert.False(Home.SortOptions.Single(o => o.Key == SortOption.Name).IsSelected);
        // Hides the sheet and waits for the home screen, so the next test starts from home.
        await app.OnMainThread(() => sort.HideCommand.ExecuteAsync(null));
        await app.WaitForScreen<HomeScreenViewModel>();
    }

    [Fact]
    public async Task The_search_s_sort_and_filter_sheets_and_an_action_sheet_open_and_close()
    {
        // Uses the basic relationship template.
        await app.CreateProject("18 sheets", Galsanex.Model.ReservedTemplates.GetBasicRelationshipTemplate());
        var search = (await app.OpenProject("18 sheets")).SearchViewModel;

        await app.OnMainThread(() => ((IAsyncRelayCommand)search.ShowSortOptionsCommand).ExecuteAsync(null));
        var sort = await app.WaitForScreen<SortOptionsViewModel>();
        // Same, not Equal: the sheet must show the search's own options, so a choice made there
        // changes the search.
        Assert.Same(search.SortOptions, sort.SortOptions);
        await app.OnMainThread(() => sort.HideCommand.ExecuteAsync(null));
        // Hiding the sheet brings the project's start screen back on top.
        await app.WaitForScreen<StartScreenViewModel>();

        await app.OnMainThread(() => ((IAsyncRelayCommand)search.ShowFilterOptionsCommand).ExecuteAsync(null));
        Assert.Same(search.FilterOptions, await app.WaitForScreen<Galsanex.ViewModel.Filtering.FilterOptionsViewModel>());
        await app.Back();
        await app.WaitForScreen<StartScreenViewModel>();

        var tapped = false;
        // The item's command only sets a flag, so the assertion below shows that running the
        // sheet's item ran this command.
        var item = new Galsanex.Views.Behaviors.ActionSheetItem { Label = "Open", Command = new AsyncAwaitBestPractices.MVVM.AsyncCommand(() => { tapped = true; return Task.CompletedTask; }) };
        await app.OnMainThread(() => new ActionSheetMessage(item).Show());
        var sheet = await app.WaitForScreen<ActionSheetViewModel>();
        // Runs the command of the sheet's only item, as a tap on it would.
        await app.OnMainThread(() => ((AsyncAwaitBestPractices.MVVM.IAsyncCommand)sheet.Items.Single().Command).ExecuteAsync());
        Assert.True(tapped);
        await app.WaitForScreen<StartScreenViewModel>();
    }

    [Fact]
    public async Task A_record_form_s_checkbox_field_opens_the_select_list_sheet()
    {
        // The Basic template with a checkbox field on its Point type, the one a user without a licence may save.
        await using var user = await app.SignedInWithoutLicence();
        // The out value gives the template's record types, whose Point form gets the new field.
        var template = Galsanex.Model.ReservedTemplates.GetBasicTemplate(out var traits);
        // A string field shown as check boxes, offering two values.
        var colours = new Galsanex.Storage.Model.Trait("Colours", Galsanex.Storage.Model.DataType.String, (int)Galsanex.Storage.Model.TraitValueTypes.StringValueTypes.Checkboxes)
        {
            MetaData = new Galsanex.Storage.Model.MetaData.TraitMetaData { SelectableValues = ["Red", "Green"] }
        };
        template.Traits!.Add(colours);
        // The field is added both to the template's fields and to the Point form; the form entry
        // is what makes it appear on the record form.
        template.FormTraits!.Add(Galsanex.Storage.Model.RecordTypeTraitExtensions.ToRecordTypeTrait(colours, traits.Forms.Point, 100));
        await app.CreateProject("18 list", template);
        await app.OnMainThread(() => ((IAsyncRelayCommand)Home.Databases!.Single(d => d.Text == "18 list").SelectCommand).ExecuteAsync(null));
        // Opening the project shows the GNSS screen first; Back dismisses it to reach the
        // workspace host.
        await app.WaitForScreen<GnssConfigurationViewModel>();
        await app.Back();
        var host = await app.WaitForScreen<Galsanex.ViewModel.Workspaces.WorkspaceHostViewModel>();
        // The List tab (on the map a Point starts its capture), then +.
        await app.OnMainThread(() => host.SetCurrentWorkspace(host.SelectableWorkspaces.OfType<Galsanex.ViewModel.Workspaces.WorkspaceListViewModel>().Single()));
        await app.OnMainThread(() => host.AddNewDataCommand.ExecuteAsync(null));
        var selector = await app.WaitForScreen<RecordTypeSelectorViewModel>();
        // The selector fills its forms after it is shown, so the test waits for Point before
        // selecting it.
        await app.WaitUntil(() => selector.SelectableForms!.Any(f => f.Text == "Point"), "Point in the selector");
        await app.OnMainThread(() => ((IAsyncRelayCommand)selector.SelectableForms!.Single(f => f.Text == "Point").SelectCommand).ExecuteAsync(null));
        var edit = await app.WaitForScreen<EditRecordViewModel>();
        // Waits until the Colours field has its trait data, the object the popup is given.
        await app.WaitUntil(() => edit.RecordTraits?.FirstOrDefault(e => e.Text == "Colours")?.TraitData != null, "the Colours field");

        // What the field's tap in EditRecordFieldsView shows.
        var field = (Galsanex.ViewModel.TraitDataValues.Editors.ISelectableListTraitData)edit.RecordTraits!.First(e => e.Text == "Colours").TraitData;
        await app.OnMainThread(() => new SelectListPopupMessage(field).Show());

        // Same: the popup must edit the form's own field object, not a copy.
        Assert.Same(field, (await app.WaitForScreen<SelectListPopupViewModel>()).SelectableFieldViewModel);
        await app.Back();
        await app.WaitForScreen<EditRecordViewModel>();
        await app.BackToHome();
    }

    [Fact]
    public async Task The_map_tab_shows_the_map_view_bound_to_the_map_view_model_whose_layers_button_opens_the_layer_sheet()
    {
        await app.CreateProject("18 map");
        var item = Home.Databases!.Single(d => d.Text == "18 map");
        await app.OnMainThread(() => ((IAsyncRelayCommand)item.SelectCommand).ExecuteAsync(null));
        // A project whose map is empty opens on the map tab with the GNSS screen over it ("connect GPS").
        await app.WaitForScreen<GnssConfigurationViewModel>();
        await app.Back();
        await app.WaitForScreen<Galsanex.ViewModel.Workspaces.WorkspaceHostViewModel>();

        // The last page on the navigator's stack is the workspace page now on top.
        var page = await app.OnMainThread(() => Task.FromResult(app.Hosted.Services.Ioc.Get<GalsanexNavigator>().GetNavigationStack().Last()));
        var tab = await app.OnMainThread(() => Task.FromResult(page.FindByName<Galsanex.Views.Controls.DataTemplateView>("TabContent")));
        // The tab's content is set after the page appears, so the test waits for it.
        await app.WaitUntil(() => tab.Content != null, "the map tab's view");
        var view = (Galsanex.Views.Map.WorkspaceMapView)tab.Content;
        var map = Assert.IsType<Galsanex.ViewModel.Workspaces.WorkspaceMapViewModel>(view.BindingContext);
        // Maps each button's text to its command. ToDictionary throws if two buttons share a text.
        var buttons = Descendants(view).OfType<Button>().ToDictionary(b => b.Text, b => b.Command);
        Assert.Same(map.Map.ZoomToExtentCommand, buttons["Extent"]);
        Assert.Same(map.Map.ToggleAutoTrackCommand, buttons["Track"]);
        Assert.Same(map.Map.ShowMapRotateCommand, buttons["Rotate"]);
        Assert.Same(map.Map.AddNewDataCommand, buttons["+"]);
        Assert.Same(map.Map.MeasureSession.ToggleToolPickerCommand, buttons["Measure"]);
        // The map control's point items must be the view model's own shape collection.
        Assert.Same(map.Map.ScreenGeometry, Descendants(view).OfType<Galsanex.Views.Map.SmartMap>().Single().PointItemsSource);

        // Runs the Layers button's command, as a tap would, and checks that it opens the layer
        // sheet.
        await app.OnMainThread(() => ((IAsyncRelayCommand)buttons["Layers"]).ExecuteAsync(null));
        await app.WaitForScreen<Galsanex.ViewModel.Map.MapLayerSelectorViewModel>();
        await app.Back();
        await app.WaitForScreen<Galsanex.ViewModel.Workspaces.WorkspaceHostViewModel>();
    }

    [Fact]
    public async Task The_workspace_plus_opens_the_record_type_selector_where_a_new_type_is_made_and_adding_its_record_needs_a_licence()
    {
        await app.CreateProject("18 types");
        var item = Home.Databases!.Single(d => d.Text == "18 types");
        await app.OnMainThread(() => ((IAsyncRelayCommand)item.SelectCommand).ExecuteAsync(null));
        await app.WaitForScreen<GnssConfigurationViewModel>();
        await app.Back();
        var host = await app.WaitForScreen<Galsanex.ViewModel.Workspaces.WorkspaceHostViewModel>();

        await app.OnMainThread(() => host.AddNewDataCommand.ExecuteAsync(null));
        var selector = await app.WaitForScreen<RecordTypeSelectorViewModel>();
        // Opens the wizard that creates a new record type.
        await app.OnMainThread(() => selector.NewRecordTypeCommand.ExecuteAsync(null));
        var wizard = await app.WaitForScreen<Galsanex.ViewModel.RecordTypeDesign.RecordTypeCreationWizardViewModel>();
        // Template options load after the wizard is shown; setting the choice before that could be
        // lost.
        await app.WaitUntil(() => wizard.BasedOnTemplateOptions != null, "the wizard's template options");
        await app.OnMainThread(() =>
        {
            // What the name entry and the blank-type option set.
            wizard.FormName = "Tree";
            wizard.SelectedTemplate = wizard.BlankTemplateOption;
            return Task.CompletedTask;
        });
        // OK creates the Tree type and returns to the record type selector.
        await app.OnMainThread(() => wizard.SelectOkCommand.ExecuteAsync(null));

        // The new type is offered; a record of it is refused without a licence (the licensing stand-in refuses every one).
        selector = await app.WaitForScreen<RecordTypeSelectorViewModel>();
        await app.WaitUntil(() => selector.SelectableForms!.Any(f => f.Text == "Tree"), "Tree in the selector");
        // Counts the messages already shown, so only messages shown after selecting Tree are
        // searched.
        var before = app.Hosted.Services.Shown.Count;
        await app.OnMainThread(() => ((IAsyncRelayCommand)selector.SelectableForms!.Single(f => f.Text == "Tree").SelectCommand).ExecuteAsync(null));
        // The new messages are joined into one string so the licence message can be found in any
        // of them.
        Assert.Contains(Galsanex.Properties.StringResources.UserAccess_LicenseRequiredMessage, string.Join(" / ", app.Hosted.Services.Shown.Skip(before)));
        // Same selector instance: the refusal leaves the selector open rather than opening a form.
        Assert.Same(selector, await app.WaitForScreen<RecordTypeSelectorViewModel>());
        await app.OnMainThread(() => selector.CloseCommand.ExecuteAsync(null));
        await app.WaitForScreen<Galsanex.ViewModel.Workspaces.WorkspaceHostViewModel>();
    }

    [Fact]
    public async Task Templates_then_a_template_opens_the_template_designer()
    {
        // A template file in the app's templates folder, as one copied there (the sample templates this tree lacks are not listed).
        var template = Galsanex.Model.ReservedTemplates.GetBasicTemplate();
        // The template info is copied with a new name, so this test's template can be told apart
        // in the list.
        template.TemplateInfo = template.TemplateInfo with { Name = "18 template" };
        // Saves the file where the app's storage locations put templates.
        await Galsanex.Model.ReservedTemplates.SaveFile(template, app.Hosted.Services.Locations);
        await app.BackToHome();
        var menu = await app.OnMainThread(() => Task.FromResult(((MainMenuPage)((FlyoutPage)Application.Current!.MainPage).Flyout).ViewModel));
        var templates = await Tap<TemplateManagerViewModel>(menu.Menu.Single(i => i.Text == "Templates"));
        // The templates page is captured now, so its visibility can be read after Projects
        // replaces it.
        var page = await app.OnMainThread(() => Task.FromResult(app.Hosted.Services.Ioc.Get<GalsanexNavigator>().GetNavigationStack().Last()));
        // Left through the menu, the page is marked hidden (what the shell reads to send it Appearing when Templates is shown again).
        await Tap<HomeScreenViewModel>(menu.Menu.Single(i => i.Text == "Projects"));
        Assert.False(await app.OnMainThread(() => Task.FromResult(PageNavigationBehavior.GetIsVisible(page))));
        // Same view model: going back to Templates reuses the screen instead of building a new
        // one.
        Assert.Same(templates, await Tap<TemplateManagerViewModel>(menu.Menu.Single(i => i.Text == "Templates")));
        // What the screen runs on appearing: the navigator runs a screen's OnAppeared only on its page's first appearance.
        await app.OnMainThread(() => templates.Refresh(false));
        // The try/finally makes sure Projects is tapped even if a wait fails, so later tests start
        // on the home section.
        try
        {
            await app.WaitUntil(() => templates.Templates?.Any(t => t.Text == "18 template") == true, "18 template listed");

            // Selecting the template opens the designer; Back returns to the template list.
            await app.OnMainThread(() => ((IAsyncRelayCommand)templates.Templates!.Single(t => t.Text == "18 template").SelectCommand).ExecuteAsync(null));

            await app.WaitForScreen<TemplateDesignerViewModel>();
            await app.Back();
            await app.WaitForScreen<TemplateManagerViewModel>();
        }
        finally
        {
            // Templates is a section of its own: back leaves it only through the menu.
            await Tap<HomeScreenViewModel>(menu.Menu.Single(i => i.Text == "Projects"));
        }
    }

    [Fact]
    public async Task A_record_form_s_customize_fields_then_add_opens_the_new_field_screen_with_its_types()
    {
        // A job's form: its workspace's Details tab, Edit.
        var start = await app.OpenProjectWithJobs("18 fields", "Job 1");
        // Selects the job's item on the start screen, which opens the job's workspace host.
        await app.OnMainThread(() => start.SelectItemCommand!.ExecuteAsync(start.Items.Single(i => i.RecordName == "Job 1")));
        var job = await app.WaitForScreen<Galsanex.ViewModel.Workspaces.WorkspaceHostViewModel>();
        await app.WaitUntil(() => job.SelectableWorkspaces?.OfType<Galsanex.ViewModel.Workspaces.WorkspaceDetailsViewModel>().Any() == true, "the job's Details tab");
        await app.OnMainThread(() => job.SetCurrentWorkspace(job.SelectableWorkspaces.OfType<Galsanex.ViewModel.Workspaces.WorkspaceDetailsViewModel>().Single()));
        // Waits until the details tab shows Job 1, so Edit opens the right record.
        await app.WaitUntil(() => job.RecordDetails.Record?.Name == "Job 1", "the job's details");
        await app.OnMainThread(() => job.RecordDetails.EditCommand.ExecuteAsync(null));
        var edit = await app.WaitForScreen<EditRecordViewModel>();

        // Customize fields opens the editor of the record's type; its add command opens the new
        // field screen.
        await app.OnMainThread(() => edit.CustomizeFieldsCommand.ExecuteAsync(null));
        var recordType = await app.WaitForScreen<EditRecordTypeViewModel>();
        await app.OnMainThread(() => recordType.AddTraitCommand.ExecuteAsync(null));

        var newField = await app.WaitForScreen<NewTraitViewModel>();
        // Attachment is one field type the new field screen must offer.
        Assert.Contains(newField.MasterTraitDataTypes!, t => t.DataType == Galsanex.Storage.Model.DataType.Attachment);
        await app.BackToHome();
    }

    /// <summary>
    /// Walks the logical tree depth first, putting each child before its own descendants. The
    /// starting element itself is not included, and an element with no logical children yields
    /// nothing.
    /// </summary>
    internal static System.Collections.Generic.IEnumerable<Element> Descendants(Element element) =>
        ((IElementController)element).LogicalChildren.SelectMany(c => Descendants(c).Prepend(c));
}
