using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Galsanex.ViewModel.Configuration;
using Galsanex.Tests.Gnss;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>The NTRIP profile's "Use TLS/SSL", toggled on the GNSS screen with a caster on 127.0.0.1.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class NtripTlsTests(HostedAppFixture app)
{
    [Fact]
    public async Task With_TLS_off_the_caster_receives_a_plain_GET_for_the_mount_point()
    {
        // The caster takes the mount point, user name and password that Profile also uses.
        await using var caster = new NtripCasterStandIn("LOCAL01", "surveyor", "secret");
        // Disposed at the end, after the profile is toggled off.
        await using var receiver = app.ReceiverDisconnectedAtEnd();
        var gnss = await app.ConnectReceiver();
        var ntrip = new NtripProfileTests(app);
        var profile = Profile(caster, useTls: false);
        await ntrip.SaveProfile(profile);

        // The first toggle starts the profile's connection, and the second toggle stops it.
        await ntrip.Toggle(gnss, profile);
        // Waits for one stream connection, so the bytes checked below come from it.
        await caster.WaitForStreamConnections(1);
        // The mount point request must be sent as readable ASCII.
        Assert.Contains(caster.FirstBytes, b => Encoding.ASCII.GetString(b).StartsWith("GET /LOCAL01 "));
        Assert.False(gnss.NtripProfile!.Receiver.NtripController.ConnectedStream!.UseTlsSsl);

        await ntrip.Toggle(gnss, profile);
        // Waits until the start button shows unchecked, meaning the profile has disconnected.
        await app.WaitUntil(() => gnss.NtripProfile?.StartConfig.StartButtonParameter.IsChecked == false, "the profile disconnected");
    }

    [Fact]
    public async Task With_TLS_on_the_stream_opens_with_a_TLS_handshake_and_an_untrusted_caster_is_refused()
    {
        // A caster whose self-signed certificate this machine does not trust.
        var certificate = new CertificateRequest("CN=127.0.0.1", ECDsa.Create(), HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        await using var caster = new NtripCasterStandIn("LOCAL01", "surveyor", "secret", certificate);
        await using var receiver = app.ReceiverDisconnectedAtEnd();
        var gnss = await app.ConnectReceiver();
        var ntrip = new NtripProfileTests(app);
        var profile = Profile(caster, useTls: true);
        await ntrip.SaveProfile(profile);

        await ntrip.Toggle(gnss, profile);
        // The shown error must name the remote certificate, the reason the connection was refused.
        await app.WaitUntil(() => app.Hosted.Services.Shown.Any(s => s.Contains("Error starting NTRIP") && s.Contains("remote certificate")), "the NTRIP failure shown");
        // The source table is fetched in plain TCP first; the stream's connection opens with a TLS handshake record.
        var first = caster.FirstBytes.ToArray();
        // Every connection but the last must be a plain GET for the root path.
        Assert.All(first[..^1], b => Assert.StartsWith("GET / ", Encoding.ASCII.GetString(b)));
        // Only the first two bytes of the last connection are compared.
        Assert.Equal([0x16, 0x03], first[^1][..2]);
        // The failure must leave the start button unchecked.
        Assert.False(await app.OnMainThread(() => Task.FromResult(gnss.NtripProfile!.StartConfig.StartButtonParameter.IsChecked)));
    }

    /// <summary>
    /// The port comes from the caster, and the mount point and credentials match what the caster
    /// expects. Sending GGA is off.
    /// </summary>
    private static NtripProfile Profile(NtripCasterStandIn caster, bool useTls) => new()
    {
        ProfileName = "Issue38 caster", CasterAddress = "127.0.0.1", Port = caster.Port.ToString(),
        Username = "surveyor", Password = "secret", MountPoint = "LOCAL01", SendGga = false, UseTlsSsl = useTls
    };
}
