using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Messaging;
using Galsanex.ViewModel;
using Galsanex.Model;
using Galsanex.Subscription;
using Galsanex.ViewModel.Configuration;
using Galsanex.ViewModel.Map;
using Mvvm.Core;
using Xunit;

namespace Galsanex.Tests.Host;

public sealed partial class HostedAppFixture
{
    /// <summary>
    /// The GNSS screen (the menu's quick action), the receiver on the pseudo-terminal picked from its list, then
    /// the connect button, unless it is connected already; the screen is left open.
    /// </summary>
    public async Task<GnssConfigurationViewModel> ConnectReceiver()
    {
        await BackToHome();
        await OnMainThread(() => new GnssConfigurationMessage().Show());
        var gnss = await WaitForScreen<GnssConfigurationViewModel>();
        if (!await OnMainThread(() => Task.FromResult(gnss.IsConnected)))
        {
            await WaitUntil(() => gnss.AvailableProviders.Any(p => p.Text == Receiver.PortName), "the receiver's port listed", TimeSpan.FromMinutes(1));
            await OnMainThread(() =>
            {
                gnss.SelectedProvider = gnss.AvailableProviders.First(p => p.Text == Receiver.PortName);
                return gnss.ToggleButtonCommand.ExecuteAsync(null);
            });
        }
        await WaitUntil(() => gnss.IsConnected && gnss.CurrentPosition != null, "a position from the receiver", TimeSpan.FromMinutes(1));
        return gnss;
    }

    /// <summary>The GNSS screen's connect button, now Disconnect, so the next job finds no receiver connected; then home.</summary>
    public async Task DisconnectReceiver()
    {
        await OnMainThread(() => new GnssConfigurationMessage().Show());
        var gnss = await WaitForScreen<GnssConfigurationViewModel>();
        if (await OnMainThread(() => Task.FromResult(gnss.IsConnected)))
        {
            await OnMainThread(() => gnss.ToggleButtonCommand.ExecuteAsync(null));
        }
        await WaitUntil(() => !gnss.IsConnected, "the receiver disconnected");
        await BackToHome();
    }

    /// <summary>Disposed, <see cref="DisconnectReceiver"/>: also after a failed step, so the next test finds no receiver (nor NTRIP stream) connected.</summary>
    public IAsyncDisposable ReceiverDisconnectedAtEnd() => new ReceiverDisconnected(this);

    private sealed class ReceiverDisconnected(HostedAppFixture app) : IAsyncDisposable
    {
        public ValueTask DisposeAsync() => new(app.DisconnectReceiver());
    }

    /// <summary>The menu's Projects item, from a screen the menu shows as the root (About, Account).</summary>
    public async Task ShowHomeFromMenu()
    {
        await OnMainThread(() => new HomeScreenMessage().Show());
        Assert.Same(HomeViewModel, await WaitForScreen<HomeScreenViewModel>());
    }
}

/// <summary>What a device gives the app, done on the host through the screens.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class DeviceJobsTests(HostedAppFixture app)
{
    [Fact]
    public async Task A_receiver_on_a_serial_port_is_listed_connects_shows_its_position_and_its_settings_open()
    {
        await using var receiver = app.ReceiverDisconnectedAtEnd();
        var gnss = await app.ConnectReceiver();

        Assert.Equal(45.5, gnss.CurrentPosition!.Latitude, 3);
        Assert.Equal(-122.25, gnss.CurrentPosition.Longitude, 3);

        // Receiver settings: the location settings, then the receiver's entry, which lists the receiver's pages.
        await app.OnMainThread(() => gnss.NavigateToAdditionalSettingsCommand.ExecuteAsync(null));
        var settings = await app.WaitForScreen<LocationSourceSettingsViewModel>();
        await app.WaitUntil(() => settings.CurrentConfigurationsPage?.Configurations.OfType<GnssReceiverConfigurationsPageItem>().Any() == true, "the receiver's settings entry");
        await app.OnMainThread(() => settings.CurrentConfigurationsPage.Configurations.OfType<GnssReceiverConfigurationsPageItem>().Single().ShowCommand.ExecuteAsync(null));
        await app.WaitUntil(() => settings.CurrentConfigurationsPage.Configurations.SingleOrDefault() is MultiConfigurationViewModel { Configurations.Count: > 0 },
            "the receiver's pages");
    }

    /// <summary>Whether the zip, once written whole, holds the app log (Log.txt, or the numbered file NLog goes on in past its size).</summary>
    internal static bool HoldsLog(string path)
    {
        try
        {
            using var zip = ZipFile.OpenRead(path);
            return zip.Entries.Any(e => e.Name.StartsWith("Log") && e.Name.EndsWith(".txt"));
        }
        catch (IOException)
        {
            // Still being written (held open, or not yet a whole zip).
            return false;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    [Fact]
    public async Task Signing_out_a_stored_account_removes_it_from_the_account_menu()
    {
        await app.BackToHome();
        // An account a sign-in on this device stored earlier.
        var accounts = app.Hosted.Services.Ioc.Get<IAccountManager>();
        await app.Hosted.Services.Ioc.Get<IAccountRepository>().AddUserAccountAsync(new UserAccount("issue19-user", "Issue19 User", ["issue19@example.org"]));
        await accounts.SetActiveUserAccountAsync("issue19-user");

        await app.OnMainThread(() => new UserAccountMenuMessage().Show());
        var menu = await app.WaitForScreen<UserAccountMenuViewModel>();
        await app.WaitUntil(() => menu.ActiveAccount?.UserAccountId == "issue19-user", "the account in the menu");

        // Sign out; an open project with changes not yet synced is closed when the app asks.
        app.Hosted.Services.AnswerPrompt = () => Properties.StringResources.UserAccount_CloseProject;
        try
        {
            await app.OnMainThread(() => menu.LogoutActiveAccountCommand.ExecuteAsync(null));
        }
        finally
        {
            app.Hosted.Services.AnswerPrompt = () => null;
        }

        await app.WaitUntil(() => menu.ActiveAccount == null && menu.OtherAccounts.All(a => a.UserAccountId != "issue19-user"), "the account gone from the menu");
        Assert.Empty(await accounts.GetUserAccountsAsync());
        await app.ShowHomeFromMenu();
    }

    [Fact]
    public async Task A_refused_reference_layer_import_returns_to_the_import_screen_with_its_message()
    {
        // The import screen as the app shows it for a file handed to an open project.
        await app.CreateProject("Issue19 layers");
        var file = Path.Combine(Path.GetTempPath(), $"issue19-{Guid.NewGuid():N}.geojson");
        await File.WriteAllTextAsync(file, "{\"type\":\"FeatureCollection\",\"features\":[]}");
        var picker = (Galsanex.Host.HostPlatformServices.HostFilePicker)app.Hosted.Services.FilePicker;
        try
        {
            await app.OnMainThread(() => new ImportLayerMessage(null!, null!).Show());
            var import = await app.WaitForScreen<ImportLayerViewModel>();
            picker.PickPath = file;

            // A vector file: the mobile app cannot convert it and says so; the prompt's only answer returns here.
            await app.OnMainThread(() => import.ImportReferenceLayerCommand.ExecuteAsync(null)).WaitAsync(TimeSpan.FromSeconds(30));

            Assert.Contains(app.Hosted.Services.Shown, s => s.Contains(Properties.StringResources.DefaultMapLayer_VectorConvertNotAvailableMobile));
            Assert.Same(import, await app.WaitForScreen<ImportLayerViewModel>());
        }
        finally
        {
            picker.PickPath = null;
            File.Delete(file);
        }
        await app.BackToHome();
    }
}
