using System;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Messaging;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Configuration;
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
}

/// <summary>Issue 19: what a device gives the app, done on the host through the screens.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class Issue19DeviceJobsTests(HostedAppFixture app)
{
    [Fact]
    public async Task A_receiver_on_a_serial_port_is_listed_connects_shows_its_position_and_its_settings_open()
    {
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
        await app.BackToHome();
    }
}
