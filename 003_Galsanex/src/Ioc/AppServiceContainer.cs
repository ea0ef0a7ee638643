using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using DorneBex.Core;
using DorneBex.Core.Licensing;
using Microsoft.Extensions.Logging;
using Mvvm.Core;
using SimpleInjector;
using SimpleInjector.Advanced;

namespace Galsanex.Ioc;

/// <summary>
/// The application's service container (SimpleInjector). Nothing is verified up front: an
/// interface that nobody registered is bound on first request to its implementation, as a
/// singleton: in the first of the platform's, the interface's and this assembly that has one, the
/// class named as the interface without its leading I, else the only implementation. A concrete
/// type that nobody registered (a view model) is built new on each request. So a type that is not
/// compiled is simply never asked for. A constructor parameter with a default value that nothing
/// supplies gets that value. Loggers come from the registered ILoggerFactory, and the library's
/// loggers from the logger type the registered ILoggerProvider gives for the class that takes one.
/// </summary>
public sealed class AppServiceContainer : IAppServiceRegistrar, IViewModelFactory
{
    private readonly Container _container = new Container();
    private readonly Assembly[] _assemblies;

    public AppServiceContainer(params Assembly[] assemblies)
    {
        _assemblies = assemblies;
        _container.Options.EnableAutoVerification = false;
        _container.Options.ResolveUnregisteredConcreteTypes = true;
        _container.Options.AllowOverridingRegistrations = true;
        _container.Options.SuppressLifestyleMismatchVerification = true;
        _container.Options.DependencyInjectionBehavior = new DefaultValueBehavior(_container.Options.DependencyInjectionBehavior, _container);
        _container.ResolveUnregisteredType += OnResolveUnregisteredType;
        _container.Register(typeof(ILogger<>), typeof(Logger<>), Lifestyle.Singleton);
        _container.Register<ILogger, RootLogger>(Lifestyle.Singleton);
        _container.RegisterConditional(typeof(LorroMex.Logging.ILogger),
            c => Get<ILoggerProvider>().GetLoggerType(c.Consumer?.ImplementationType ?? typeof(AppServiceContainer)), Lifestyle.Singleton, c => true);
    }

    public void Register<TService>(Func<TService> instanceCreator, bool singleton = false) where TService : class =>
        _container.Register(instanceCreator, singleton ? Lifestyle.Singleton : Lifestyle.Transient);

    public void Register<TService, TImplementation>(bool singleton = false) where TService : class where TImplementation : class, TService =>
        _container.Register<TService, TImplementation>(singleton ? Lifestyle.Singleton : Lifestyle.Transient);

    /// <summary>
    /// Wraps every service type named by a [Decorator] in this assembly with its decorators, each
    /// a singleton, in the order the types stand in the assembly: the first wraps the registered
    /// service, each next one wraps the one before. A decorator whose public constructor takes no
    /// decoratee builds its own, so it is registered as the service itself. The internal ones (the
    /// report proxies of settings, storage and application) are made by the code that needs them,
    /// where a report or import is made, and wrap nothing app-wide.
    /// </summary>
    public void RegisterDecorators()
    {
        foreach (var decorator in typeof(AppServiceContainer).Assembly.GetTypes())
        {
            var service = decorator.GetCustomAttribute<DecoratorAttribute>()?.DecorateeType;
            if (service == null || !decorator.IsPublic)
            {
                continue;
            }

            if (decorator.GetConstructors().Any(c => c.GetParameters().Any(p => p.ParameterType == service)))
            {
                _container.RegisterDecorator(service, decorator, Lifestyle.Singleton);
            }
            else
            {
                _container.Register(service, decorator, Lifestyle.Singleton);
            }
        }
    }

    public T Get<T>() where T : class => _container.GetInstance<T>();

    public object Get(Type type) => _container.GetInstance(type);

    public ValueTask DisposeAsync() => _container.DisposeAsync();

    private void OnResolveUnregisteredType(object sender, UnregisteredTypeEventArgs e)
    {
        var service = e.UnregisteredServiceType;
        if (e.Handled || !service.IsInterface || service.IsGenericType)
        {
            return;
        }

        var implementation = _assemblies.Append(service.Assembly).Append(typeof(AppServiceContainer).Assembly).Distinct()
            .Select(assembly => FindImplementation(service, assembly))
            .FirstOrDefault(type => type != null);
        if (implementation != null)
        {
            e.Register(Lifestyle.Singleton.CreateRegistration(implementation, _container));
        }
    }

    private static Type FindImplementation(Type service, Assembly assembly)
    {
        var candidates = assembly.GetTypes()
            .Where(t => t.IsClass && t.IsVisible && !t.IsAbstract && !t.ContainsGenericParameters && service.IsAssignableFrom(t)
                && t.GetCustomAttribute<DecoratorAttribute>() == null)
            .ToList();
        return candidates.FirstOrDefault(t => t.Name == service.Name.Substring(1))
            ?? (candidates.Count == 1 ? candidates[0] : null);
    }

    /// <summary>
    /// Takes a parameter from the container where it can; one with a default value that the
    /// container cannot supply gets its default.
    /// </summary>
    private sealed class DefaultValueBehavior(IDependencyInjectionBehavior inner, Container container) : IDependencyInjectionBehavior
    {
        public bool VerifyDependency(InjectionConsumerInfo dependency, out string errorMessage)
        {
            errorMessage = null;
            return dependency.Target.Parameter is { HasDefaultValue: true } || inner.VerifyDependency(dependency, out errorMessage);
        }

        public InstanceProducer GetInstanceProducer(InjectionConsumerInfo dependency, bool throwOnFailure)
        {
            var parameter = dependency.Target.Parameter;
            if (parameter is not { HasDefaultValue: true })
            {
                return inner.GetInstanceProducer(dependency, throwOnFailure);
            }

            return inner.GetInstanceProducer(dependency, false)
                ?? InstanceProducer.FromExpression(parameter.ParameterType, Expression.Constant(parameter.DefaultValue, parameter.ParameterType), container);
        }
    }
}
