using System;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.Tests.Gnss;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Configuration;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>An NTRIP profile toggled on the GNSS screen, with a caster on 127.0.0.1 and the receiver on the pseudo-terminal.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class NtripProfileTests(HostedAppFixture app)
{
    [Fact]
    public async Task Toggling_a_saved_profile_connects_sends_GGA_and_passes_RTCM_to_the_receiver_a_wrong_password_shows_the_refusal()
    {
        await using var caster = new NtripCasterStandIn("LOCAL01", "surveyor", "secret");
        await using var receiver = app.ReceiverDisconnectedAtEnd();
        var gnss = await app.ConnectReceiver();

        // What the profile editor saves.
        var profile = new NtripProfile
        {
            ProfileName = "Issue23 caster", CasterAddress = "127.0.0.1", Port = caster.Port.ToString(),
            Username = "surveyor", Password = "wrong", MountPoint = "LOCAL01", SendGga = true, UseTlsSsl = false
        };
        await SaveProfile(profile);

        // The profile picked in the RTK list, then the RTK toggle: the caster refuses the password.
        await Toggle(gnss, profile);
        await app.WaitUntil(() => app.Hosted.Services.Shown.Any(s => s.Contains("NtripUnauthorized")), "the caster's refusal");
        Assert.False(await app.OnMainThread(() => Task.FromResult(gnss.NtripProfile!.StartConfig.StartButtonParameter.IsChecked)));

        profile.Password = "secret";
        await SaveProfile(profile);
        await Toggle(gnss, profile);
        await caster.WaitForStreamConnections(1);
        // Connected (corrections count as applied only once the receiver reports an RTK fix): the button offers Stop.
        await app.WaitUntil(() => gnss.NtripProfile?.StartConfig.StartButtonParameter.IsChecked == true, "the profile connected");
        await app.WaitUntil(() => caster.GgaSentences.Any(s => s.StartsWith("$GPGGA,")), "GGA at the caster");
        byte[] rtcm = [0xD3, 0x00, 0x02, 0x7A, 0x01];
        await caster.Send(rtcm);
        await app.WaitUntil(() => app.Receiver.Received.SelectMany(b => b).ToArray().AsSpan().IndexOf(rtcm) >= 0, "the RTCM at the receiver");

        await Toggle(gnss, profile);
        await app.WaitUntil(() => gnss.NtripProfile?.StartConfig.StartButtonParameter.IsChecked == false, "the profile disconnected");
    }

    internal Task SaveProfile(NtripProfile profile) => app.OnMainThread(async () =>
    {
        var settings = app.Hosted.Services.AppSettings;
        var ntrip = settings.DeserializeNtripSettings();
        ntrip.Profiles.RemoveAll(p => p.Id == profile.Id);
        ntrip.Profiles.Add(profile with { });
        await ntrip.Save(settings);
    });

    internal async Task Toggle(GnssConfigurationViewModel gnss, NtripProfile profile)
    {
        // The list is rebuilt off the main thread after a save: the option holding the profile as saved, not an earlier copy.
        await app.WaitUntil(() => gnss.AvailableRtkProviders?.OfType<NtripProviderOption>().Any(o => o.Profile == profile) == true, "the profile in the RTK list");
        await app.OnMainThread(() =>
        {
            gnss.SelectedRtkProvider = gnss.AvailableRtkProviders!.OfType<NtripProviderOption>().First(o => o.Profile == profile);
            return gnss.ToggleRtkStreamingCommand.ExecuteAsync(null);
        });
    }
}
