using System;
using System.Linq;
using System.Threading.Tasks;
using DorneBex.Licensing.Model.Interfaces;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.Services;
using Galsanex.Subscription;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Configuration;
using Xamarin.Forms;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>
/// The account menu's licences, Refresh, trial and Delete account, and the GNSS screen's RTK
/// provider, on the pages' own controls, signed in without a licence (the licensing stand-in refuses every call).
/// </summary>
[Collection(HostedAppCollection.Name)]
public sealed class AccountMenuTests(HostedAppFixture app)
{
    private static T Control<T>(Page page, Func<T, bool> which) where T : Element =>
        MenuSheetsAndScreensTests.Descendants(page).OfType<T>().Single(which);

    [Fact]
    public async Task The_account_menu_lists_the_licences_refreshes_starts_a_trial_once_the_terms_are_ticked_and_deletes_the_account()
    {
        await using var user = await app.SignedInWithoutLicence();
        await app.OnMainThread(() => new UserAccountMenuMessage().Show());
        var menu = await app.WaitForScreen<UserAccountMenuViewModel>();
        var page = await app.TopPage();
        // The server refuses the licences and the trial check: no licence listed, the trial offered.
        var startTrial = Control<Button>(page, b => b.Text == "Start trial");
        await app.WaitUntil(() => ((View)startTrial.Parent).IsVisible, "the trial offered");
        Assert.Empty(((IElementController)page.FindByName<StackLayout>("AppLicenses")).LogicalChildren);
        Assert.True(Control<Label>(page, l => l.Text == "No licenses to display").IsVisible);

        var before = app.Hosted.Services.Shown.Count;
        await app.Tap(Control<Button>(page, b => b.Text == "Refresh"));
        await app.WaitUntil(() => app.Hosted.Services.Shown.Skip(before).Any(s => s.Contains("cannot retrieve latest licenses")), "the refresh refused");

        // Start trial: off until the terms box is ticked, then refused offline; the trial screen stays.
        await app.Tap(startTrial);
        await app.WaitForScreen<TrialActivationViewModel>();
        var trial = await app.TopPage();
        var redeem = Control<Button>(trial, b => b.Text == "Start trial");
        Assert.False(redeem.IsEnabled);
        await app.OnMainThread(() => Task.FromResult(Control<CheckBox>(trial, _ => true).IsChecked = true));
        Assert.True(redeem.IsEnabled);
        before = app.Hosted.Services.Shown.Count;
        await app.Tap(redeem);
        await app.WaitUntil(() => app.Hosted.Services.Shown.Skip(before).Any(s => s.Contains("Cannot activate trial subscription when offline")), "the trial refused");
        await app.Tap(Control<Button>(trial, b => b.Text == "Close"));
        Assert.Same(menu, await app.WaitForScreen<UserAccountMenuViewModel>());

        // Delete account asks: cancelled, the account stays; continued (and the open project closed when the app
        // asks), it is removed from this device.
        var delete = Control<Button>(page, b => b.Text == "Delete account");
        await app.Tap(delete);
        await app.WaitUntil(() => app.Hosted.Services.Shown.Any(s => s.Contains(StringResources.UserAccount_DeleteAccountTitle)), "the question");
        Assert.NotNull(menu.ActiveAccount);
        var shown = app.Hosted.Services.Shown;
        app.Hosted.Services.AnswerPrompt = () => shown[^1].Contains(StringResources.UserAccount_CloseProject) ? StringResources.UserAccount_CloseProject : StringResources.Continue;
        try
        {
            await app.Tap(delete);
            await app.WaitUntil(() => menu.ActiveAccount == null && Control<Label>(page, l => l.Text == "No account is currently active").IsVisible, "the account deleted");
        }
        finally
        {
            app.Hosted.Services.AnswerPrompt = () => null;
        }
    }

    [Fact]
    public async Task A_licence_the_account_holds_is_listed_and_its_selection_and_its_details_Activate_are_refused_without_a_token()
    {
        await using var user = await app.SignedInWithoutLicence();
        // A licence of the app assigned to the account, as a sign-in's fetch stores it: no licence token on this device
        // (the stand-in refuses every fetch, so a test stores it).
        var product = app.Hosted.Services.Ioc.Get<ILicensingSettings>().PrimaryProduct;
        await app.Hosted.Services.Ioc.Get<IAccountRepository>().AddOrUpdateLicenseAssignmentsAsync("i24-lite",
            [new LicenseAssignment("issue53-licence", "i24-lite", "issue53-plan", "Issue53 plan", "Issue53 licence", null, "Owner", "owner@example.com", false, DateTime.UtcNow.AddYears(1), null, "Active") { TargetProduct = product }]);
        await app.OnMainThread(() => new UserAccountMenuMessage().Show());
        await app.WaitForScreen<UserAccountMenuViewModel>();
        var page = await app.TopPage();
        var licences = page.FindByName<StackLayout>("AppLicenses");
        await app.WaitUntil(() => licences.IsVisible && MenuSheetsAndScreensTests.Descendants(licences).OfType<Label>().Any(l => l.Text == "Issue53 licence"), "the licence listed");

        // A tap on the licence selects it: refused, as it has no token.
        var before = app.Hosted.Services.Shown.Count;
        await app.Tap(MenuSheetsAndScreensTests.Descendants(licences).OfType<Grid>().First(g => g.GestureRecognizers.Count > 0));
        await app.WaitUntil(() => app.Hosted.Services.Shown.Skip(before).Any(s => s.Contains(StringResources.UserAccount_RefreshLicensesFailed)), "the selection refused");

        // Details, then Activate: the token is refused, the details close back to the menu.
        await app.Tap(MenuSheetsAndScreensTests.Descendants(licences).OfType<Button>().Single(b => b.Text == "Details"));
        await app.WaitForScreen<LicenseAssignmentDetailsViewModel>();
        var details = await app.TopPage();
        Assert.Contains(MenuSheetsAndScreensTests.Descendants(details).OfType<Label>(), l => l.Text == "Issue53 plan");
        before = app.Hosted.Services.Shown.Count;
        await app.Tap(Control<Button>(details, b => b.Text == "Activate license"));
        await app.WaitUntil(() => app.Hosted.Services.Shown.Skip(before).Any(s => s.Contains(StringResources.LicenseAssignment_FailedToActivateLicense)), "the activation refused");
        await app.WaitForScreen<UserAccountMenuViewModel>();
        Assert.Equal(UserAccessLevel.Lite, app.Hosted.Services.Ioc.Get<IUserAccessService>().UserAccessLevel);
    }

    [Fact]
    public async Task The_GNSS_screen_lists_the_RTK_providers_keeps_the_one_picked_and_refuses_the_subscription_without_a_licence()
    {
        await using var user = await app.SignedInWithoutLicence();
        await using var receiver = app.ReceiverDisconnectedAtEnd();
        var gnss = await app.ConnectReceiver();
        // What the profile editor saves.
        await new NtripProfileTests(app).SaveProfile(new NtripProfile { ProfileName = "Issue53 caster", CasterAddress = "127.0.0.1", Port = "2101", MountPoint = "LOCAL01" });
        var page = await app.TopPage();
        var picker = Control<Picker>(page, p => p.Title == "RTK provider");
        await app.WaitUntil(() => picker.IsEnabled && picker.Items.Contains("Issue53 caster"), "the profile in the RTK list");
        Assert.Equal(StringResources.Rtk_JuniperRtk, picker.Items[0]);
        Assert.Equal(StringResources.RtkProvider_ManageNtripProfiles, picker.Items[^1]);

        // The profile picked: the screen keeps it.
        await app.OnMainThread(() => Task.FromResult(picker.SelectedIndex = picker.Items.IndexOf("Issue53 caster")));
        await Task.Delay(500);
        Assert.Equal("Issue53 caster", (gnss.SelectedRtkProvider as NtripProviderOption)?.Profile.ProfileName);
        Assert.Equal("Issue53 caster", picker.SelectedItem?.ToString());

        // The subscription picked, then RTK: refused without an RTK licence, the pick kept.
        await app.OnMainThread(() => Task.FromResult(picker.SelectedIndex = 0));
        var before = app.Hosted.Services.Shown.Count;
        await app.Tap(Control<Button>(page, b => b.Text == "RTK"));
        await app.WaitUntil(() => app.Hosted.Services.Shown.Skip(before).Any(s => s.Contains(StringResources.GnssConfig_RtkLicenseRequired)), "the licence refusal");
        Assert.IsType<JuniperRtkProviderOption>(gnss.SelectedRtkProvider);
        Assert.Same(gnss.SelectedRtkProvider, picker.SelectedItem);
    }
}
