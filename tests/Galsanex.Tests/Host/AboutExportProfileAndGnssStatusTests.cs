/*
 * Drives pages of the hosted app through their own controls, found by walking each page's
 * descendants, to check the About page's log extraction, log listing and version-label tap, the
 * export overview's profile saving, and the GNSS page's status text as the receiver moves. The
 * fixture is shared by the collection, so each test ends where the next can start: back at home,
 * settings reset, the receiver's interval and position put back. Messages the app shows are read
 * from Shown, counted before an action so that only later ones are checked. The last test builds
 * StatusItemsViewModel directly, without the app.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel;
using Galsanex.ViewModel.ReportWizard;
using Galsanex.Views.ReportWizard;
using Xamarin.Forms;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>
/// On the pages' own controls: the About page's logs and advanced-mode tap, the export
/// overview's profile name, and the GNSS page's status text while the receiver stand-in moves.
/// </summary>
[Collection(HostedAppCollection.Name)]
public sealed class AboutExportProfileAndGnssStatusTests(HostedAppFixture app)
{
    /// <summary>
    /// Single throws when no control or more than one matches, so each predicate must pick out
    /// exactly one element of the page.
    /// </summary>
    private static T Control<T>(Element page, Func<T, bool> which) where T : Element =>
        MenuSheetsAndScreensTests.Descendants(page).OfType<T>().Single(which);

    [Fact]
    public async Task About_extracts_a_zip_of_the_logs_shows_the_log_files_and_its_advanced_mode_tap_stores_experimental_mode()
    {
        await app.BackToHome();
        await app.OnMainThread(() => new AboutMessage().Show());
        await app.WaitForScreen<AboutViewModel>();
        var page = await app.TopPage();

        // Extract logs: a zip holding the log in the extractor's folder (handed to the share sheet).
        var folder = Path.Combine(Path.GetTempPath(), "galsanex-logs");
        // One second of slack before the tap, so a zip stamped within the same second still counts
        // as new.
        var started = DateTime.Now.AddSeconds(-1);
        await app.Tap(Control<Label>(page, l => l.Text == "Extract Logs"));
        // A zip left from an earlier run in the same temp folder fails the time check, and
        // HoldsLog requires the log inside it.
        await app.WaitUntil(() => Directory.Exists(folder) && Directory.GetFiles(folder, "*.zip").Any(f => File.GetLastWriteTime(f) >= started && DeviceJobsTests.HoldsLog(f)), "the logs zip with Log.txt");

        // Show log files: the launcher opens the log folder, which lists Log.txt.
        var output = new StringWriter();
        var stdout = Console.Out;
        // Console output goes into a synchronized writer, so writes from other threads are
        // serialized into the buffer.
        Console.SetOut(TextWriter.Synchronized(output));
        try
        {
            await app.Tap(Control<Label>(page, l => l.Text == "Show Log Files"));
            var logs = app.Hosted.Services.Locations.ErrorLogsDirectory;
            // The path is escaped because its backslashes and dots are special in a regex; the
            // bracketed list must name Log.txt or a numbered Log_N.txt as a whole word.
            await app.WaitUntil(() => System.Text.RegularExpressions.Regex.IsMatch(output.ToString(), $@"Open logs: {System.Text.RegularExpressions.Regex.Escape(logs)} \[[^\]]*\bLog(_\d+)?\.txt\b"), "the log files listed");
        }
        finally
        {
            // Put back in finally, or later tests would write into this buffer.
            Console.SetOut(stdout);
        }

        // The advanced-mode tap (the version line): experimental features on, and stored.
        var settings = app.Hosted.Services.Ioc.Get<IAppSettings>();
        // Experimental features must start off, or the tap's effect could not be told apart.
        Assert.False(settings.ShowExperimentalFeatures);
        try
        {
            await app.Tap(Control<Label>(page, l => l.AutomationId == "VersionNumber"));
            // A new AppSettings read from the app's locations checks the stored value, not just
            // the instance in memory.
            await app.WaitUntil(() => new Galsanex.AppSettings(app.Hosted.Services.Locations).ShowExperimentalFeatures, "experimental mode stored");
            Assert.True(settings.ShowExperimentalFeatures);
        }
        finally
        {
            // Turned off and saved again so later tests start with experimental features off.
            settings.ShowExperimentalFeatures = false;
            await settings.Save();
        }
        await app.ShowHomeFromMenu();
    }

    [Fact]
    public async Task Export_profiles_are_saved_under_the_names_typed_on_the_overview_and_an_empty_name_is_refused()
    {
        await app.CreateProject("56 profiles");
        var report = await new ExportByAccessLevelTests(app).OpenReportScreen("56 profiles");
        var page = await app.TopPage();
        await app.Tap(Control<Button>(page, b => b.Text == "Custom report"));
        await app.WaitUntil(() => MenuSheetsAndScreensTests.Descendants(page).OfType<ReportOverviewStepView>().Any(), "the overview step");
        var overview = Control<ReportOverviewStepView>(page, _ => true);
        var name = Control<Entry>(overview, _ => true);
        // The Save button is found by its bound command, not its text.
        var save = Control<Button>(overview, b => b.Command == report.SaveExportProfileCommand);

        // Each name typed, then Save: saved under it.
        foreach (var typed in new[] { "Wells CSV", "Gates CSV" })
        {
            var before = app.Hosted.Services.Shown.Count;
            // Task.FromResult wraps the assignment so it fits OnMainThread's task-returning
            // delegate, and the text is set on the main thread.
            await app.OnMainThread(() => Task.FromResult(name.Text = typed));
            await app.Tap(save);
            // Split('{')[0] keeps the template's text up to its first placeholder, a prefix any
            // saved name produces; the next line then checks the full text with this name.
            await app.WaitUntil(() => app.Hosted.Services.Shown.Skip(before).Any(s => s.Contains(StringResources.Report_SavedTemplate.Split('{')[0])), $"{typed} saved");
            Assert.Contains(app.Hosted.Services.Shown.Skip(before), s => s.Contains(string.Format(StringResources.Report_SavedTemplate, typed)));
        }

        // An empty name: the save's own check refuses it.
        var shown = app.Hosted.Services.Shown.Count;
        await app.OnMainThread(() => Task.FromResult(name.Text = ""));
        await app.Tap(save);
        await app.WaitUntil(() => app.Hosted.Services.Shown.Skip(shown).Any(s => s.Contains(StringResources.Report_EmptyReportName)), "the empty name refused");

        // Back to the first step, Saved reports: both profiles listed under their names.
        await app.Tap(Control<Button>(page, b => b.Command == report.GoBackCommand));
        await app.WaitUntil(() => report.CurrentWizardStep is StartReportWizardStep, "the first step");
        await app.Tap(Control<Button>(page, b => b.Text == "Saved reports"));
        await app.WaitUntil(() => MenuSheetsAndScreensTests.Descendants(page).OfType<SavedReportsStepView>().Any(), "the saved reports");
        var list = Control<CollectionView>(Control<SavedReportsStepView>(page, _ => true), _ => true);
        // Waits for exactly two profiles; a third one would time out here.
        await app.WaitUntil(() => list.ItemsSource?.Cast<ReportTemplateViewModel>().Count() == 2, "two profiles listed");
        // Order() sorts the names, so the list's own order does not matter: Gates CSV comes before
        // Wells CSV.
        Assert.Equal(new[] { "Gates CSV", "Wells CSV" }, list.ItemsSource.Cast<ReportTemplateViewModel>().Select(t => t.Text).Order());
        await app.BackToHome();
    }

    [Fact]
    public async Task The_GNSS_page_s_status_text_shows_the_new_position_and_accuracy_as_the_receiver_moves()
    {
        await using var receiver = app.ReceiverDisconnectedAtEnd();
        var gnss = await app.ConnectReceiver();
        var page = await app.TopPage();
        // Returns null while the status has no item with that label.
        string? Reading(string label) => gnss.Status.StatusItems.FirstOrDefault(i => i.Label == label)?.Value;
        await app.WaitUntil(() => Reading("Position") != null && Reading(StringResources.Accuracy) != null, "the position and accuracy read");
        var status = Control<Label>(page, l => l.Text?.Contains($"{StringResources.Accuracy}: ") == true);

        // The receiver at 1 Hz, moved and its error grown, step by step: once the screen has read each step, the
        // status text shows it.
        var device = app.Receiver.Device;
        try
        {
            device.Interval = TimeSpan.FromSeconds(1);
            for (var step = 1; step <= 4; step++)
            {
                // Both readings before the move are kept, so the wait below needs each of them to
                // change.
                var (position, accuracy) = (Reading("Position"), Reading(StringResources.Accuracy));
                (device.Latitude, device.Longitude, device.Error) = (45.5 + step / 100.0, -122.25 - step / 100.0, (step, step));
                await app.WaitUntil(() => Reading("Position") != position && Reading(StringResources.Accuracy) != accuracy, $"step {step} read");
                // The status label must show the readings just seen within 3 seconds, not the
                // previous step's.
                await app.WaitUntil(() => status.Text.Contains($"Position: {Reading("Position")}") && status.Text.Contains($"{StringResources.Accuracy}: {Reading(StringResources.Accuracy)}"),
                    $"the status text showing step {step}'s position and accuracy", TimeSpan.FromSeconds(3));
            }
        }
        finally
        {
            (device.Interval, device.Latitude, device.Longitude, device.Error) = (TimeSpan.FromMilliseconds(100), 45.5, -122.25, (0.45, 0.40));
        }
    }

    [Fact]
    public void A_reading_changed_outside_a_batch_shows_its_new_value_in_the_status_text()
    {
        // Both constructor arguments are null, so this check relies only on UpdateStatusItem and
        // StatusText.
        var status = new StatusItemsViewModel(null!, null!);
        status.UpdateStatusItem(StringResources.Accuracy, "0.5 m");
        Assert.Contains($"{StringResources.Accuracy}: 0.5 m", status.StatusText);
        // The second update of the same label must replace 0.5 m in StatusText.
        status.UpdateStatusItem(StringResources.Accuracy, "0.2 m");
        Assert.Contains($"{StringResources.Accuracy}: 0.2 m", status.StatusText);
    }
}
