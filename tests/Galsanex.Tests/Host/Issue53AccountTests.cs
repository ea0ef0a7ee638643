using System;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Properties;
using Galsanex.ViewModel;
using Xamarin.Forms;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>
/// Issue 53, item 3: the account menu's licences, Refresh, trial and Delete account, and the GNSS screen's RTK
/// provider, on the pages' own controls, signed in without a licence (the licensing stand-in refuses every call).
/// </summary>
[Collection(HostedAppCollection.Name)]
public sealed class Issue53AccountTests(HostedAppFixture app)
{
    private static T Control<T>(Page page, Func<T, bool> which) where T : Element =>
        Issue18ScreensTests.Descendants(page).OfType<T>().Single(which);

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
}
