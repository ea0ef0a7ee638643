using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using DorneBex.Core.Licensing;
using GARRINIX.Devices;
using Galsanex.Ioc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Mvvm.Core;
using Xunit;

namespace Galsanex.Tests.Ioc;

/// <summary>
/// The composition root built from a platform that supplies a geolocation manager and a logger
/// factory: its members are served once, it is loaded with the container both ways, and the
/// manager comes wrapped in the decorator chain.
/// </summary>
public sealed class MainModuleTests
{
    [Fact]
    public async Task InitializeServesThePlatformsMembersOnceLoadsItAndDecoratesItsGeolocationManager()
    {
        var platformManager = new GeoLocationManager(null);
        var platform = PlatformDouble.Create(platformManager, NullLoggerFactory.Instance);

        var container = MainModule.Initialize(platform);
        await using var _ = container;

        var manager = container.Get<IGeolocationManager>();
        Assert.NotSame(platformManager, manager);
        Assert.Same(manager, container.Get<IGeolocationManager>());
        Assert.Same(platform, container.Get<IPlatformServices>());
        Assert.Same(NullLoggerFactory.Instance, container.Get<ILoggerFactory>());
        var double_ = (PlatformDouble) (object) platform;
        Assert.Equal(new object[] { container, container }, double_.Loaded);
        Assert.Equal(1, double_.Reads[nameof(IPlatformServices.GeoLocationManager)]);
    }

    /// <summary>
    /// An IPlatformServices whose getters hand out the instances it was given, by type, counting
    /// the reads; Load records what it was handed.
    /// </summary>
    public class PlatformDouble : DispatchProxy
    {
        private object[] _members;
        public List<object> Loaded { get; } = new();
        public Dictionary<string, int> Reads { get; } = new();

        public static IPlatformServices Create(params object[] members)
        {
            var platform = DispatchProxy.Create<IPlatformServices, PlatformDouble>();
            ((PlatformDouble) (object) platform)._members = members;
            return platform;
        }

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            if (targetMethod.Name == nameof(IPlatformServices.Load))
            {
                Loaded.Add(args[0]);
                return null;
            }
            var name = targetMethod.Name.Substring("get_".Length);
            Reads[name] = Reads.GetValueOrDefault(name) + 1;
            return _members.FirstOrDefault(targetMethod.ReturnType.IsInstanceOfType);
        }
    }
}
