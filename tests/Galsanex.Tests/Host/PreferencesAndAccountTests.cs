/*
 * Exercises the settings and account screens by opening them through their menu messages and
 * driving their view models on the main thread. The preferences test changes three settings, saves
 * them, and proves persistence by building a fresh AppSettings over the same Locations; it then
 * restores the originals and saves again. The account and trial tests note how many messages were
 * already shown and look only at later ones, so earlier tests' messages cannot satisfy them. The
 * trial test adds a stored account beforehand and removes it afterwards.
 */
using System.Linq;
using System.Threading.Tasks;
using DorneBex.WebApi.Shared.Models.Enums;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.Subscription;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Configuration;
using Xunit;
using UnitSystem = DorneBex.Core.Units.UnitSystem;

namespace Galsanex.Tests.Host;

/// <summary>
/// Settings > Preferences, adding an account and redeeming a trial on the host, whose sign-in refuses and whose
/// licensing stand-in refuses every call (so the app is offline to the licensing service).
/// </summary>
[Collection(HostedAppCollection.Name)]
public sealed class PreferencesAndAccountTests(HostedAppFixture app)
{
    [Fact]
    public async Task Preferences_open_and_a_change_of_units_zoom_buttons_and_geometry_limit_is_read_back_after_a_restart()
    {
        var settings = app.Hosted.Services.AppSettings;
        // Captured before anything changes, so the finally block can write back exactly these four
        // values whatever happens in between.
        var (oldSystem, oldUnits, oldMap, oldLimit) = (settings.UnitSystem, settings.UnitPreference, settings.MapCustomizationOptions, settings.MapGeometryLimit);
        await app.BackToHome();
        // The main menu's Settings entry, then Preferences.
        await app.OnMainThread(() => new SettingsMenuMessage().Show());
        var menu = await app.WaitForScreen<SettingsMenuViewModel>();
        await app.OnMainThread(() =>
        {
            menu.Menu!.Single(i => i.Text == StringResources.SettingsMenu_Preferences).SelectCommand.Execute(null);
            return Task.CompletedTask;
        });
        var preferences = await app.WaitForScreen<ApplicationPreferencesViewModel>();
        await app.WaitUntil(() => preferences.CurrentConfigurationsPage != null, "the preferences listed");
        var units = preferences.CurrentConfigurationsPage!.Configurations.OfType<UnitSettings>().Single();
        var map = preferences.CurrentConfigurationsPage.Configurations.OfType<MapPreferences>().Single();
        // Picks the opposite system (Metric becomes Imperial, anything else becomes Metric), so
        // the save always writes a value that differs from the stored one.
        var system = oldSystem == UnitSystem.Metric ? UnitSystem.Imperial : UnitSystem.Metric;
        // Inverted for the same reason: the saved zoom flag always differs from the current one.
        var zoom = !map.ZoomButtonParameter.IsChecked;

        try
        {
            await app.OnMainThread(() =>
            {
                // What the pick list's, the check box's and the number entry's bindings set; then Save.
                units.UnitSystemPickList.SelectedItem = units.UnitSystemPickList.AvailableItems!.Single(i => (UnitSystem)i!.Item == system);
                map.ZoomButtonParameter.IsChecked = zoom;
                map.GeometryLimit.Value = 1_500;
                // Returning the save task lets OnMainThread await the whole save before the test
                // looks for the menu screen.
                return preferences.SaveCommand.ExecuteAsync(null);
            });
            await app.WaitForScreen<SettingsMenuViewModel>();

            // A restarted app reads its settings anew from what was saved.
            var restarted = new Galsanex.AppSettings(app.Hosted.Services.Locations);
            Assert.Equal(system, restarted.UnitSystem);
            Assert.Equal(zoom, restarted.MapCustomizationOptions.ShowZoomButton);
            Assert.Equal(1_500, restarted.MapGeometryLimit);
        }
        finally
        {
            (settings.UnitSystem, settings.UnitPreference, settings.MapCustomizationOptions, settings.MapGeometryLimit) = (oldSystem, oldUnits, oldMap, oldLimit);
            await settings.Save();
        }
    }

    [Fact]
    public async Task Adding_an_account_while_sign_in_is_refused_shows_only_the_failure()
    {
        await app.BackToHome();
        // The main menu's Account entry.
        await app.OnMainThread(() => new UserAccountMenuMessage().Show());
        var accounts = await app.WaitForScreen<UserAccountMenuViewModel>();
        var before = app.Hosted.Services.Shown.Count;

        await app.OnMainThread(() => accounts.AddAccountCommand.ExecuteAsync(null));

        // Skip(before) ignores every message shown before the Add tap; the offline failure text is
        // matched as a literal substring.
        await app.WaitUntil(() => app.Hosted.Services.Shown.Skip(before).Any(s => s.Contains("Cannot add new account when device is offline")), "the failure shown");
        // Proves that no success message followed the failure.
        Assert.DoesNotContain(app.Hosted.Services.Shown.Skip(before), s => s.Contains(StringResources.UserAccount_AccountAddedMessage));
        await app.OnMainThread(() => accounts.CloseCommand.ExecuteAsync(null));
    }

    [Fact]
    public async Task A_refused_trial_leaves_the_trial_screen_open_with_its_message()
    {
        await app.BackToHome();
        // An account signed in earlier (stored as sign-in stores it): the host's sign-in refuses new ones.
        var repository = app.Hosted.Services.Ioc.Get<IAccountRepository>();
        var accountManager = app.Hosted.Services.Ioc.Get<IAccountManager>();
        // Stored directly in the repository and made active by the refresh, because the host's
        // sign-in refuses new accounts.
        await repository.AddUserAccountAsync(new UserAccount("issue23-trial", "Issue 23", ["issue23@example.org"]));
        await accountManager.RefreshActiveUserAccount();
        try
        {
            var message = new TrialActivationMessage(TargetProduct.Galsanex);
            await app.OnMainThread(() => message.Show());
            var trial = await app.WaitForScreen<TrialActivationViewModel>();
            var before = app.Hosted.Services.Shown.Count;

            await app.OnMainThread(() =>
            {
                trial.AcceptedTerms = true;
                return trial.RedeemTrial.ExecuteAsync(null);
            });

            await app.WaitUntil(() => app.Hosted.Services.Shown.Skip(before).Any(s => s.Contains("Cannot activate trial subscription when offline")), "the refusal shown");
            // The refused redemption must neither hide the trial screen's message nor replace its
            // view model.
            Assert.False(message.HasBeenHidden);
            Assert.Same(trial, await app.WaitForScreen<TrialActivationViewModel>());
            await app.OnMainThread(() => trial.CloseCommand.ExecuteAsync(null));
        }
        finally
        {
            // Removing the account and refreshing again leaves no active account behind for the
            // rest of the collection.
            await repository.RemoveUserAccountAsync("issue23-trial");
            await accountManager.RefreshActiveUserAccount();
        }
    }
}
