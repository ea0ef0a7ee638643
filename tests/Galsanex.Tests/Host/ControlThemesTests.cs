/*
 * Checks that the templated controls on the screens the app reaches have their control templates,
 * and that the main thread writes no "Unhandled on the main thread" error while those screens are
 * shown. It also checks a ConstrainingLayout's minimum height and maximum width. The first test
 * opens each screen in turn: the menus are opened by showing their messages, and the project
 * screens are reached through their commands. Each screen is passed to Walked, which scans the
 * page and adds any control lacking a template to a shared list. That list and the captured error
 * output are asserted only at the end.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Messaging;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Configuration;
using Galsanex.Views.Controls;
using Xamarin.Forms;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>The controls' theme dictionaries merged into App's resources give them their templates.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class ControlThemesTests(HostedAppFixture app)
{
    [Fact]
    public async Task The_templated_controls_of_the_pages_the_jobs_reach_have_their_templates_and_Logout_and_Save_their_children()
    {
        // The sign-in is held for the whole test and disposed when the method exits, including on
        // failure.
        await using var user = await app.SignedInWithoutLicence();
        // Entries read "screen: control type". The list is asserted only after all screens are
        // walked, so one failure lists every offending screen.
        var missing = new List<string>();
        // The page on top: each templated control that draws only through a template (a content view draws its content).
        async Task<Page> Walked(string screen)
        {
            var page = await app.TopPage();
            // The visual tree is read on the main thread, where its pages and views live.
            await app.OnMainThread(() =>
            {
                // Only controls with no ControlTemplate count. A ContentView is skipped because it
                // draws its own content, but CheckBoxView and PopupView count because they draw
                // only through a template.
                missing.AddRange(MenuSheetsAndScreensTests.Descendants(page).OfType<TemplatedView>()
                    .Where(v => v.ControlTemplate == null && (v is not ContentView || v is CheckBoxView or PopupView))
                    .Select(v => $"{screen}: {v.GetType().Name}"));
                return Task.CompletedTask;
            });
            return page;
        }

        // What the main thread throws while they are shown (the host writes it to the error output; on a device it ends the app).
        var errors = new StringWriter();
        var stderr = Console.Error;
        // The StringWriter alone is not thread-safe, so the synchronized wrapper keeps writes from
        // different threads from corrupting it.
        Console.SetError(TextWriter.Synchronized(errors));
        try
        {
            await app.BackToHome();
            await Walked("home");
            await app.OnMainThread(() => new UserAccountMenuMessage().Show());
            await app.WaitForScreen<UserAccountMenuViewModel>();
            // Single fails if the account menu shows no Logout button, or more than one.
            var logout = MenuSheetsAndScreensTests.Descendants(await Walked("account menu")).OfType<LabelButton>().Single(b => b.LabelText == "Logout");
            // The Logout label must sit among the button's descendants, which shows that its
            // template produced it.
            Assert.Contains(MenuSheetsAndScreensTests.Descendants(logout).OfType<Label>(), l => l.Text == "Logout");
            await app.ShowHomeFromMenu();
            await app.OnMainThread(() => new AboutMessage().Show());
            await app.WaitForScreen<AboutViewModel>();
            await Walked("About");
            await app.ShowHomeFromMenu();

            await app.OnMainThread(() => new GnssConfigurationMessage().Show());
            var gnss = await app.WaitForScreen<GnssConfigurationViewModel>();
            await Walked("GNSS configuration");
            await app.OnMainThread(() => gnss.NavigateToAdditionalSettingsCommand.ExecuteAsync(null));
            await app.WaitForScreen<LocationSourceSettingsViewModel>();
            var save = (await Walked("location settings")).FindByName<IconButton>("SaveBtn");
            // A Save button with no descendants would mean its template was never applied.
            Assert.NotEmpty(MenuSheetsAndScreensTests.Descendants(save));
            await app.BackToHome();

            await app.OnMainThread(() => new SettingsMenuMessage().Show());
            var menu = await app.WaitForScreen<SettingsMenuViewModel>();
            await app.OnMainThread(() =>
            {
                menu.Menu!.Single(i => i.Text == Galsanex.Properties.StringResources.SettingsMenu_Preferences).SelectCommand.Execute(null);
                return Task.CompletedTask;
            });
            var preferences = await app.WaitForScreen<ApplicationPreferencesViewModel>();
            await app.WaitUntil(() => preferences.CurrentConfigurationsPage != null, "the preferences listed");
            await Walked("preferences");
            // Preferences closed shows the settings menu again (its AfterHidden); that is closed in turn.
            await app.Back();
            await app.WaitForScreen<SettingsMenuViewModel>();
            await app.BackToHome();

            // The jobs project of RecordDetailsPageTests: its start screen; a job, + (a Point's form), back; the job's details.
            await app.CreateProject("56 jobs", RecordDetailsPageTests.Template());
            var start = await app.OpenProject("56 jobs");
            var job = (await start.Storage.GetRecordTypes()).Single(t => t.Name == "Job");
            // The job is written straight into storage, so the start screen is waited on until it
            // lists the job.
            await start.Storage.Insert(new Galsanex.Storage.Model.Record("56 job", job, new Dictionary<Galsanex.Storage.Model.RecordTypeTrait, Galsanex.Storage.Model.TraitData.TraitDataBase>()));
            await app.WaitUntil(() => start.Items.Any(i => i.RecordName == "56 job"), "56 job listed");
            await Walked("start screen");
            await app.OnMainThread(() => start.SelectItemCommand!.ExecuteAsync(start.Items.Single(i => i.RecordName == "56 job")));
            await app.OnMainThread(() => start.AddButtonCommand.ExecuteAsync(null));
            var edit = await app.WaitForScreen<EditRecordViewModel>();
            // Waiting for the Name field's data means the form is fully loaded before it is
            // walked.
            await app.WaitUntil(() => edit.Loaded && edit.RecordTraits?.FirstOrDefault(e => e.Text == "Name")?.TraitData != null, "the Point's form");
            await Walked("record form");
            await app.Back();
            await app.WaitForScreen<StartScreenViewModel>();
            await app.OnMainThread(() => start.ShowMoreInfoCommand!.ExecuteAsync(null));
            var details = await app.WaitForScreen<RecordDetailsScreenViewModel>();
            await app.WaitUntil(() => details.Loaded, "the job's details");
            await Walked("record details");
            await app.BackToHome();

            var (host, _) = await new RecordFormTests(app).OpenNewBasicProject("56 filters");
            await new RecordPickerAndFieldFilterTests(app).OpenFilters(host);
            await Walked("field filters");
            await app.BackToHome();
        }
        finally
        {
            // Console.Error is restored even when a step throws, so later tests write to the real
            // error output.
            Console.SetError(stderr);
        }

        // Both checks run after the walk, so a missing template is reported ahead of any error
        // text.
        Assert.Empty(missing);
        Assert.DoesNotContain("Unhandled on the main thread", errors.ToString());
    }

    /// <summary>
    /// A constraining layout given a width and the banner's minimum height (54) is measured at least that tall
    /// around shorter content; given a height and the banner's maximum width (720), no wider around wider content.
    /// </summary>
    [Fact]
    public async Task A_constraining_layout_keeps_its_minimum_height_with_a_width_and_its_maximum_width_with_a_height()
    {
        // The layout is built and measured inside the main-thread call, with the given width and
        // an unbounded height.
        Task<Size> Measure(Func<Galsanex.Views.ConstrainingLayout> layout, double width) =>
            app.OnMainThread(() => Task.FromResult(layout().Measure(width, double.PositiveInfinity).Request));

        var tall = await Measure(() => new Galsanex.Views.ConstrainingLayout
        {
            WidthRequest = 300,
            MinimumHeightRequest = 54,
            Content = new BoxView { HeightRequest = 20 }
        }, 400);
        var narrow = await Measure(() => new Galsanex.Views.ConstrainingLayout
        {
            HeightRequest = 54,
            MaximumWidthRequest = 720,
            Content = new BoxView { WidthRequest = 900 }
        }, 1000);

        // The content asks for a height of 20 and the minimum is 54, so 54 is expected.
        Assert.Equal(54, tall.Height);
        // The content asks for a width of 900 and the maximum is 720, so 720 is expected.
        Assert.Equal(720, narrow.Width);
    }
}
