using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using GARRINIX.Devices;
using Galsanex.Ioc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Mvvm.Core;
using Xunit;

namespace Galsanex.Tests.Ioc;

/// <summary>
/// The container behind IAppServiceRegistrar: services nobody registered are found by convention
/// (the decorator chains are checked through the host's start, Host/HostStartTests).
/// </summary>
public sealed class AppServiceContainerTests
{
    [Fact]
    public async Task UnregisteredInterfaceIsBoundOnceToItsImplementationAndConcreteTypesAreBuiltAnew()
    {
        await using var container = new AppServiceContainer();
        container.Register<ILoggerFactory>(() => NullLoggerFactory.Instance, true);

        Assert.IsType<DefaultCommandManager>(container.Get<ICommandManager>());
        Assert.Same(container.Get<ICommandManager>(), container.Get(typeof(ICommandManager)));
        Assert.NotSame(container.Get<DefaultCommandManager>(), container.Get<DefaultCommandManager>());
        Assert.Same(container.Get<ILogger<AppServiceContainerTests>>(), container.Get<ILogger<AppServiceContainerTests>>());
    }
}
