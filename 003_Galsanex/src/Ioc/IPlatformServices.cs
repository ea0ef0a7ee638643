/*
 * Declares the platform-specific services that shared app code reaches through one object, each
 * exposed as a get-only property. It also declares two Load overloads, one taking an
 * IAppServiceRegistrar and one taking an IViewModelFactory. Two properties have default bodies, so
 * implementations need not supply them.
 */
using DorneBex.Core; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Core.IO; using LorroMex.IO;
using DorneBex.Core.Licensing; using LorroMex.Licensing;
using DorneBex.Gis.Devices; using GARRINIX.Devices; using GARRINIX.Android;
using DorneBex.Licensing.Services.Interfaces;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using Galsanex.Services;
using Galsanex.Services.Georeferencing;
using Galsanex.Services.Pdf;
using Galsanex.ViewModel.Map; using Galsanex;

namespace Galsanex.Ioc;

public interface IPlatformServices
{
    IAnalytics Analytics { get; }
    IApplication App { get; }
    IAppSettings AppSettings { get; }
    ICompass Compass { get; }
    IFilePickerService FilePicker { get; }
    IGeolocationManager GeoLocationManager { get; }
    /// <summary>
    /// Default body: each read builds a new WorldFileImageWriter, so callers get separate instances
    /// unless an implementation overrides this property.
    /// </summary>
    IGeoreferencedImageWriter GeoreferencedImageWriter => new WorldFileImageWriter(null);
    IMachineIdProvider IdProvider { get; }
    IImportService Import { get; }
    ILocations Locations { get; }
    IViewModelLocator Locator { get; }
    ILogExtractionService LogExtractor { get; }
    ILoggerFactory LogFactory { get; }
    IMapLayerService MapLayers { get; }
    IMediaService Media { get; }
    IPermissionsService Permissions { get; }
    IRegistrationProvider RegistrationProvider { get; }
    IShareService Share { get; }
    ISocketProvider NtripSocketProvider { get; }
    IThumbnailService ThumbnailService { get; }
    IToastService Toast { get; }
    IUserNotificationService UserNotification { get; }
    /// <summary>
    /// Default body also builds a new UnsupportedPdfRasterizer on every read; implementations
    /// override it to supply a different rasterizer.
    /// </summary>
    IPdfRasterizer PdfRasterizer => new UnsupportedPdfRasterizer();
    IAuthenticationService AuthenticationService { get; }
    IDeviceInformationService DeviceInformationService { get; }
    IBackgroundSyncMonitor BackgroundSync { get; }
    IDiskSpaceService DiskSpaceService { get; }
    void Load(IAppServiceRegistrar iocContainer);
    void Load(IViewModelFactory viewModelFactory);
}
