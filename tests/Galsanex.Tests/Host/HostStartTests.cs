using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using GARRINIX.Devices;
using System.Threading.Tasks;
using Galsanex.Host;
using Galsanex.ViewModel;
using Galsanex.Views.Licensing;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>
/// The mobile app started the way `dotnet run --project host -- &lt;data folder&gt;` starts it: App on the
/// host's main thread with the host's platform services, the licensing address at a refusing stand-in.
/// </summary>
public sealed class HostStartTests
{
    [Fact]
    public async Task The_app_composes_its_graph_and_shows_the_home_screen_with_its_view_model()
    {
        var data = Directory.CreateTempSubdirectory("galsanex-host-");
        try
        {
            using var licensing = new LicensingServerStandIn();
            var hosted = await HostedApp.Start(data.FullName, licensing.Address);

            var screen = await hosted.WaitForScreen(TimeSpan.FromMinutes(1));

            Assert.IsType<HomeScreenPage>(screen);
            Assert.IsType<HomeScreenViewModel>(screen.BindingContext);
            Assert.True(Directory.Exists(hosted.Services.Locations.LocalUserProjectDatabasesRoot));

            // The platform's geolocation manager is served wrapped in its [Decorator] chain, once.
            var manager = hosted.Services.Ioc.Get<IGeolocationManager>();
            var chain = Chain(manager);
            Assert.True(chain.Length > 2);
            Assert.Contains(chain, m => m is CorrectedPositionSessionDecorator);
            Assert.Same(hosted.Services.GeoLocationManager, chain[^1]);
            Assert.Same(manager, hosted.Services.Ioc.Get<IGeolocationManager>());
            await hosted.Stop();
        }
        finally
        {
            data.Delete(true);
        }
    }

    /// <summary>Each decorator keeps the manager it wraps in a field; followed from the outermost inwards.</summary>
    private static IGeolocationManager[] Chain(IGeolocationManager manager)
    {
        var chain = new List<IGeolocationManager> { manager };
        while (chain[^1].GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                   .Where(f => f.FieldType == typeof(IGeolocationManager))
                   .Select(f => f.GetValue(chain[^1]))
                   .FirstOrDefault(v => v != null) is IGeolocationManager inner)
        {
            chain.Add(inner);
        }
        return chain.ToArray();
    }
}
