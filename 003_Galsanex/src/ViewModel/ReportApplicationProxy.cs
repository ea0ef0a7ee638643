/*
 * Wraps an IApplication so reports get their own service container. UI-thread calls and
 * application details are passed straight to the wrapped instance. Ioc returns a container proxy,
 * built on first use from the wrapped instance's container. For IAppSettings, that proxy returns a
 * ReportAppSettings made around the underlying settings. For IGeometryMeasurements and
 * ISpatialReferenceServices, it uses a single GeometryMeasurements created on the first request
 * from those settings. Every other type goes to the underlying container.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using GARRINIX.Geometry;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Galsanex.Data;
using Galsanex.Model;

namespace Galsanex.ViewModel;

/// <summary>
/// Decorates another application
/// </summary>
[Decorator(typeof(IApplication))]
internal sealed class ReportApplicationProxy : IApplication, IApplicationPlatformProvider
{

    private ReportContainerProxy _containerProxy;

    private IApplication _decoratee;

    /// <summary>
    /// Reading SettingsProxy creates the container proxy if needed, and that step resolves
    /// IAppSettings from the wrapped container.
    /// </summary>
    public ReportAppSettings SettingsProxy => ContainerProxy.Settings;

    private ReportContainerProxy ContainerProxy => _containerProxy ??= new ReportContainerProxy(_decoratee.Ioc);

    public IAppServiceContainer Ioc => ContainerProxy;

    public ReportApplicationProxy(IApplication decoratee)
    {
        // A null decoratee throws here, so the lazily built proxy can always reach the wrapped
        // container.
        _decoratee = decoratee ?? throw new ArgumentNullException("decoratee");
    }

    /// <inheritdoc />
    public void BeginInvokeOnUI(System.Action action)
    {
        _decoratee.BeginInvokeOnUI(action);
    }

    /// <inheritdoc />
    public void InvokeOnUI(System.Action action)
    {
        _decoratee.InvokeOnUI(action);
    }

    /// <inheritdoc />
    public Task InvokeOnUIAsync(System.Action action)
    {
        return _decoratee.InvokeOnUIAsync(action);
    }

    /// <inheritdoc />
    public Task InvokeOnUIAsync(System.Func<Task> action)
    {
        return _decoratee.InvokeOnUIAsync(action);
    }

    /// <inheritdoc />
    public Task<T> InvokeOnUIAsync<T>(System.Func<Task<T>> action)
    {
        return _decoratee.InvokeOnUIAsync(action);
    }

    /// <inheritdoc />
    public Task<T> InvokeOnUIAsync<T>(System.Func<T> action)
    {
        return _decoratee.InvokeOnUIAsync(action);
    }

    /// <inheritdoc />
    public bool IsAdmin => _decoratee.IsAdmin;

    /// <inheritdoc />
    public string Version => _decoratee.Version;

    /// <inheritdoc />
    public string CompanyWebsite => _decoratee.CompanyWebsite;

    /// <inheritdoc />
    public string Description => _decoratee.Description;

    /// <inheritdoc />
    public string Company => _decoratee.Company;

    /// <inheritdoc />
    public string Title => _decoratee.Title;

    /// <inheritdoc />
    public string Copyright => _decoratee.Copyright;

    /// <inheritdoc />
    public bool IsMainThread => _decoratee.IsMainThread;

    /// <inheritdoc />
    public ApplicationPlatform Platform => ((IApplicationPlatformProvider)_decoratee).Platform;

    private sealed class ReportContainerProxy : IAppServiceContainer, IAsyncDisposable
    {

        private readonly IAppServiceContainer _container;

        private IGeometryMeasurements? _geometryMeasurements;

        public ReportAppSettings Settings { get; }

        public ReportContainerProxy(IAppServiceContainer container)
        {
            _container = container;
            // Settings is built once per proxy, so every IAppSettings request and the geometry
            // measurements share the same ReportAppSettings instance.
            Settings = new ReportAppSettings(_container.Get<IAppSettings>());
        }

        public ValueTask DisposeAsync()
        {
            // Only the settings wrapper is disposed; the wrapped container is left alone.
            Settings.Dispose();
            return ValueTask.CompletedTask;
        }

        private GeometryMeasurements GetGeometryMeasurements()
        {
            // The instance is cached after the first call. Its dependencies are resolved through
            // this proxy's own Get, so they also receive the overridden services. The cast throws
            // InvalidOperationException if the cached value is not a GeometryMeasurements.
            return (_geometryMeasurements ??= new GeometryMeasurements(Get<GARRINIX.CoordinateSystems.ISpatialReferenceDirectory>(), Settings, Get<Services.IProjectManager>(), Get<ILoggerFactory>()))
                as GeometryMeasurements
                ?? throw new InvalidOperationException();
        }

        public T? Get<T>() where T : class
        {
            if (typeof(T) == typeof(IGeometryMeasurements))
            {
                return GetGeometryMeasurements() as T;
            }

            if (typeof(T) == typeof(GARRINIX.CoordinateSystems.ISpatialReferenceServices))
            {
                var factory = GetGeometryMeasurements();
                // Spatial services come from the shared measurements object, not from the wrapped
                // container.
                return factory.SpatialServices as T;
            }

            if (typeof(T) == typeof(IAppSettings))
            {
                return Settings as T;
            }

            // Any type not caught above is resolved by the wrapped container unchanged.
            return _container.Get<T>();
        }

        /// <summary>
        /// This follows the generic Get case by case, for callers that only have a Type.
        /// </summary>
        public object? Get(Type type)
        {
            if (type == typeof(IGeometryMeasurements))
            {
                return GetGeometryMeasurements();
            }

            if (type == typeof(GARRINIX.CoordinateSystems.ISpatialReferenceServices))
            {
                var factory = GetGeometryMeasurements();
                return factory.SpatialServices;
            }

            if (type == typeof(IAppSettings))
            {
                return Settings;
            }

            return _container.Get(type);
        }
    }



}
