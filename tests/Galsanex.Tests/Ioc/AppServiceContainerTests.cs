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
/// The container behind IAppServiceRegistrar as MainModule fills it: a platform's geolocation
/// manager wrapped in the [Decorator] chain, and services nobody registered found by convention.
/// </summary>
public sealed class AppServiceContainerTests
{
    [Fact]
    public async Task GeolocationManagerIsWrappedByItsDecoratorsInAssemblyOrderAsOneSingletonChain()
    {
        var platformManager = new GeoLocationManager(null);
        await using var container = new AppServiceContainer();
        container.Register<ILoggerFactory>(() => NullLoggerFactory.Instance, true);
        container.Register<IGeolocationManager>(() => platformManager, true);
        // The platform supplies the settings; here every setting reads its default.
        container.Register<Galsanex.Model.IAppSettings>(() => DispatchProxy.Create<Galsanex.Model.IAppSettings, DefaultSettings>(), true);
        // What the app registers beside the platform: the navigator, the application.
        container.Register<IViewNavigation>(() => DispatchProxy.Create<IViewNavigation, DefaultSettings>(), true);
        container.Register<IApplication>(() => DispatchProxy.Create<IApplication, DefaultSettings>(), true);
        container.Register<Galsanex.Ioc.ILoggerProvider>(() => new NLogProvider(new Locations()), true);
        container.RegisterDecorators();

        var manager = container.Get<IGeolocationManager>();

        var chain = Chain(manager);
        var decorators = typeof(AppServiceContainer).Assembly.GetTypes()
            .Where(t => t.GetCustomAttributesData().Any(a => a.AttributeType.Name == "DecoratorAttribute"
                && (Type) a.ConstructorArguments[0].Value == typeof(IGeolocationManager)))
            .Reverse();
        Assert.Equal(decorators.Append(typeof(GeoLocationManager)), chain.Select(m => m.GetType()));
        Assert.Contains(typeof(CorrectedPositionSessionDecorator), chain.Select(m => m.GetType()));
        Assert.Same(platformManager, chain[^1]);
        Assert.Same(manager, container.Get<IGeolocationManager>());
    }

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

    public class DefaultSettings : DispatchProxy
    {
        protected override object Invoke(MethodInfo method, object[] args) =>
            method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
    }

    /// <summary>
    /// Each decorator keeps the manager it wraps in a field; followed from the outermost inwards.
    /// </summary>
    private static IGeolocationManager[] Chain(IGeolocationManager manager)
    {
        var chain = new System.Collections.Generic.List<IGeolocationManager> { manager };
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
