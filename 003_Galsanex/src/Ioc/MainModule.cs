using DorneBex.Core.Licensing;
using Mvvm.Core;

namespace Galsanex.Ioc;

/// <summary>
/// The composition root of the mobile and desktop apps: the platform's members are registered as
/// singletons read on first request, then the platform registers its own services (these win),
/// the [Decorator] chains are put round them, and the platform is handed the container as its
/// view-model factory.
/// </summary>
public static class MainModule
{
    public static IAppServiceContainer Initialize(IPlatformServices platform)
    {
        // The application that the view models, commands and hubs reach through System.Mvvm.Current.
        System.Mvvm.ForceApplicationUpdate(platform.App);
        var container = new AppServiceContainer(platform.GetType().Assembly);
        container.Register(() => platform, true);
        container.Register(() => platform.Analytics, true);
        container.Register(() => platform.App, true);
        container.Register(() => platform.AppSettings, true);
        container.Register(() => platform.Compass, true);
        container.Register(() => platform.FilePicker, true);
        container.Register(() => platform.GeoLocationManager, true);
        container.Register(() => platform.GeoreferencedImageWriter, true);
        container.Register(() => platform.IdProvider, true);
        container.Register(() => platform.Import, true);
        container.Register(() => platform.Locations, true);
        container.Register(() => platform.Locator, true);
        container.Register(() => platform.LogExtractor, true);
        container.Register(() => platform.LogFactory, true);
        container.Register(() => platform.MapLayers, true);
        container.Register(() => platform.Media, true);
        container.Register(() => platform.Permissions, true);
        container.Register(() => platform.RegistrationProvider, true);
        container.Register(() => platform.Share, true);
        container.Register(() => platform.NtripSocketProvider, true);
        container.Register(() => platform.ThumbnailService, true);
        container.Register(() => platform.Toast, true);
        container.Register(() => platform.UserNotification, true);
        container.Register(() => platform.PdfRasterizer, true);
        container.Register(() => platform.AuthenticationService, true);
        container.Register(() => platform.DeviceInformationService, true);
        container.Register(() => platform.BackgroundSync, true);
        container.Register(() => platform.DiskSpaceService, true);
        // The view models' project storage is the active project's (the wrapper follows project switches).
        container.Register<Galsanex.Model.IProjectStorage>(() => Galsanex.Storage.ProjectStorageWrapper.Get(container.Get<Galsanex.Services.IProjectManager>(), platform.App), true);
        container.Register<Galsanex.Storage.IDataStorage>(() => container.Get<Galsanex.Model.IProjectStorage>(), true);
        // Template design works on the template the manager has loaded, else on the open project.
        container.Register<Galsanex.Storage.Template.ITemplateStorage>(() => container.Get<Galsanex.Model.ITemplateManager>(), true);
        container.Register<Galsanex.Storage.IDebugLogger>(() => new Galsanex.Data.MicrosoftLoggerAdapter(container.Get<Microsoft.Extensions.Logging.ILogger>()), true);
        platform.Load((IAppServiceRegistrar) container);

        container.RegisterDecorators();
        platform.Load((IViewModelFactory) container);
        return container;
    }
}
