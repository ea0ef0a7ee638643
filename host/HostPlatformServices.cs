// Stand-in for the Android project's platform services: the members a device's platform project
// supplies. The tree's own implementations are used where they exist (the GARRINIX geolocation
// manager with the receiver host and serial-port data provider, the NTRIP socket provider, the shared
// map-layer services); what is Android's (permissions, file picker, toasts and prompts, sign-in) is a
// plain stand-in; thumbnails are made of images with SkiaSharp.
using System.Collections.Concurrent;
using System.IO.Ports;
using Galsanex.Data;
using Galsanex.Model;
using Galsanex.Services;
using Galsanex.ViewModel.Map;
using GARRINIX.Android;
using GARRINIX.CoordinateSystems;
using GARRINIX.Devices;
using GARRINIX.Positioning;
using GARRINIX.Windows.Services;
using LorroMex.IO;
using Microsoft.Extensions.Logging;
using Mvvm.Core;
using Mvvm.Core.Notification;
using DorneBex.Core.IO;
using Galsanex.Storage;

namespace Galsanex.Host;

public sealed class HostPlatformServices : PlatformServices
{
    private readonly HostLocations _locations;
    private readonly List<string> _shown = new();
    private readonly string? _receiverPort;
    private IGeolocationManager? _geoLocationManager;
    private IMapLayerService? _mapLayers;

    public HostPlatformServices(string dataFolder, Uri licensingServer, Func<string?>? answerPrompt = null, string? receiverPort = null)
    {
        _receiverPort = receiverPort;
        FilePicker = new HostFilePicker();
        _locations = new HostLocations(dataFolder, FilePicker);
        Directory.CreateDirectory(_locations.SettingsDirectory);
        // The licensing service is the stand-in on this machine (it refuses every call).
        File.WriteAllText(Path.Combine(_locations.SettingsDirectory, "environmentSpecificSettings.json"),
            $"{{ \"Environment\": \"dev\", \"LicensingApiUrl\": \"{licensingServer}\" }}");
        AnswerPrompt = answerPrompt ?? (() => null);
    }

    /// <summary>What the user would pick in a prompt: the caption of one of its choices, or null to cancel.</summary>
    public Func<string?> AnswerPrompt { get; set; }

    /// <summary>The toasts and prompts the app has shown, in order.</summary>
    public IReadOnlyList<string> Shown => _shown;

    public override ApplicationPlatform Platform => ApplicationPlatform.Android;

    public override IPermissionsService Permissions { get; } = new GrantedPermissions();

    public override IGeolocationManager GeoLocationManager => _geoLocationManager ??= new SerialPortGeoLocationManager(Ioc.Get<IGnssReceiverHost>(), _receiverPort, LogProvider);

    public override ISocketProvider NtripSocketProvider { get; } = new NtripSocketProvider();

    public override IThumbnailService ThumbnailService { get; } = new SkiaThumbnails();

    public override IMapLayerService MapLayers => _mapLayers ??= new HostMapLayerService(Locations, LogFactory,
        Ioc.Get<IProjectStorage>(), Ioc.Get<ISpatialReferenceDirectory>(), Ioc.Get<ISpatialReferenceServices>(), this);

    public override IFilePickerService FilePicker { get; }

    public override IAuthenticationService AuthenticationService { get; } = new RefusingSignIn();

    public override IBackgroundSyncMonitor BackgroundSync { get; } = new NoBackgroundSync();

    public override IDiskSpaceService DiskSpaceService => new DriveSpace(_locations.LocalUserAppDataRoot);

    public override IToastService Toast => new LoggingToasts(this);

    public override IUserNotificationService UserNotification => new LoggingPrompts(this);

    protected override Locations GetLocations() => _locations;

    private void Log(string text)
    {
        lock (_shown)
        {
            _shown.Add(text);
        }
        Console.WriteLine(text);
    }

    private sealed class HostLocations(string dataFolder, IFilePickerService filePicker) : Locations
    {
        public override string LocalUserAppDataRoot => Path.Combine(dataFolder, "AppData");
        public override string InternalAppDataRoot => Path.Combine(dataFolder, "Internal");
        public override string LocalUserAppDocumentsRoot => Path.Combine(dataFolder, "Documents");

        /// <summary>
        /// Saves the file where the user picks, as the platform's save does: the file picker's output file under the
        /// file's name, a copy of it (a file picked where it already is stays); no file picked is a cancel.
        /// </summary>
        public override async Task<bool> SaveFile(string filepath)
        {
            if (await filePicker.SelectOutputFile(Path.GetFileName(filepath)) is not { } target)
            {
                return false;
            }
            if (Path.GetFullPath(target.FullPath) != Path.GetFullPath(filepath))
            {
                File.Copy(filepath, target.FullPath, true);
            }
            return true;
        }
    }

    /// <summary>
    /// The device's receivers are, here, the receivers on this machine's serial ports and on the port handed on the
    /// command line: each listed as the platforms list theirs, a receiver detected through the receiver host on
    /// first use over the library's serial-port data provider (plain NMEA if none answers).
    /// </summary>
    private sealed class SerialPortGeoLocationManager(IGnssReceiverHost receiverHost, string? receiverPort, Ioc.ILoggerProvider logs)
        : GeoLocationManager(logs.GetLogger(nameof(GeoLocationManager)))
    {
        private readonly ConcurrentDictionary<string, IGeoLocator> _locators = new();

        protected override async Task DetectAvailableProviders(ProviderCollection providerCollection, CancellationToken cancellationToken)
        {
            await base.DetectAvailableProviders(providerCollection, cancellationToken);
            foreach (var port in SerialPort.GetPortNames().Append(receiverPort).OfType<string>().Distinct())
            {
                providerCollection.AddProvider(_locators.GetOrAdd(port, _ =>
                {
                    var portInfo = new SerialPortInfo { PortName = port, DeviceId = port, DisplayName = port };
                    return new LazyGnssReceiverGeoLocator(portInfo, receiverHost, logs.GetLogger(nameof(LazyGnssReceiverGeoLocator)),
                        _ => Task.FromResult<IGnssDataProvider>(SerialPortGnssDataProvider.Create(portInfo, logs.GetLogger(nameof(SerialPortGnssDataProvider)))));
                }));
            }
        }
    }

    private sealed class GrantedPermissions : IPermissionsService
    {
        public Task<BluetoothPermission> RequestBluetoothPermission(CancellationToken? cancellationToken = default) =>
            Task.FromResult(BluetoothPermission.Granted);

        public Task<GeoLocatorPermission> RequestLocationPermission(GeoLocatorPermission? requiredPermission = GeoLocatorPermission.WhileUsingApp,
            CancellationToken? cancellationToken = default) =>
            Task.FromResult(requiredPermission ?? GeoLocatorPermission.WhileUsingApp);
    }

    /// <summary>
    /// Takes the path it is handed (PickPath) instead of showing a picker; none handed is a cancel. An output file is
    /// named, as the platform's picker names it, with the suggested name and the first filter's extension.
    /// </summary>
    public sealed class HostFilePicker : IFilePickerService
    {
        public string? PickPath { get; set; }

        public Task<FilePath?> PickFile(string pickerTitle, params FilePickerFilter[] filters) =>
            Task.FromResult(PickPath is null ? null : (FilePath?)new FilePath(PickPath));

        public Task<DirectoryPath?> SelectDirectory(string suggestedDirectoryName) =>
            Task.FromResult(PickPath is null ? null : (DirectoryPath?)new DirectoryPath(PickPath));

        public Task<FilePath?> SelectOutputFile(string suggestedFileName, params FilePickerFilter[] filters) =>
            Task.FromResult(PickPath is null ? null : (FilePath?)new FilePath(Path.Combine(PickPath,
                filters.FirstOrDefault()?.Extensions.FirstOrDefault() is { Length: > 0 } extension ? suggestedFileName + "." + extension : suggestedFileName)));
    }

    /// <summary>
    /// Thumbnails of images, as a device makes them (SkiaSharp): the image decoded, scaled to fit the size asked
    /// for, its aspect kept, written as PNG.
    /// </summary>
    private sealed class SkiaThumbnails : IThumbnailService
    {
        public bool CanCreateThumbnail(string extension) =>
            extension.TrimStart('.').ToLowerInvariant() is "bmp" or "gif" or "jpeg" or "jpg" or "png";

        public Task CreateThumbnail(string inputFilePath, Stream outputStream, int width, int height)
        {
            using var image = SkiaSharp.SKBitmap.Decode(inputFilePath) ?? throw new InvalidDataException($"{inputFilePath} is not an image.");
            var scale = Math.Min((float)width / image.Width, (float)height / image.Height);
            using var thumbnail = image.Resize(new SkiaSharp.SKImageInfo(Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale))),
                SkiaSharp.SKFilterQuality.Medium);
            thumbnail.Encode(outputStream, SkiaSharp.SKEncodedImageFormat.Png, 100);
            return Task.CompletedTask;
        }
    }

    /// <summary>Background sync is Android's scheduled work: the host has none, so it fails to start.</summary>
    private sealed class NoBackgroundSync : IBackgroundSyncMonitor
    {
        public Task<BackgroundServiceState> StartBackgroundSyncIfNeededAsync() => Task.FromResult(BackgroundServiceState.FailedToStart);
    }

    /// <summary>The free space of the drive that holds the app data (Android asks its storage service).</summary>
    private sealed class DriveSpace(string path) : IDiskSpaceService
    {
        public DiskSpaceHealth GetDiskSpaceHealth()
        {
            var free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace;
            return free < 200L << 20 ? DiskSpaceHealth.Critical : free < 1L << 30 ? DiskSpaceHealth.Low : DiskSpaceHealth.Sufficient;
        }

        public Task<bool> ShowWarningIfNeeded() => Task.FromResult(GetDiskSpaceHealth() == DiskSpaceHealth.Critical);
    }

    /// <summary>Sign-in is Android's (a browser flow): here it never signs anybody in, and has no token for anybody.</summary>
    private sealed class RefusingSignIn : IAuthenticationService
    {
        public Task<(UserAccount, AzureAdToken)> AuthenticateInteractiveAsync() =>
            throw new UnauthorizedAccessException("Sign-in is not available on the host.");

        public Task<AzureAdToken> GetTokenSilentAsync(string userId, bool showSignInFlowWhenUiRequired = false) =>
            throw new Exceptions.AccountTokenNotAvailableException("No token is available on the host.", null);

        public Task LogoutUserAsync(string userId) => Task.CompletedTask;

        public Task LogoutAllUsersAsync() => Task.CompletedTask;
    }

    private sealed class LoggingToasts(HostPlatformServices host) : IToastService
    {
        public Task Show(ToastNotification toastNotification)
        {
            host.Log($"toast: {toastNotification.Caption} {toastNotification.Message}".Trim());
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Logs the prompt and answers it, as a tap would, with the choice the host is handed, else its cancel or skip,
    /// else its only choice (a tap on it completes a blocking prompt).
    /// </summary>
    private sealed class LoggingPrompts(HostPlatformServices host) : IUserNotificationService
    {
        public Task Show(UserNotification userNotification, Microsoft.Extensions.Logging.ILogger logger)
        {
            host.Log($"prompt: {userNotification.Caption}: {userNotification.Message} [{string.Join(" | ", userNotification.Actions.Select(a => a.Caption))}]");
            var answer = host.AnswerPrompt();
            var action = userNotification.Actions.FirstOrDefault(a => a.Caption == answer)
                ?? userNotification.Actions.FirstOrDefault(a => a.Caption == Properties.StringResources.Cancel || a.Caption == Properties.StringResources.Skip)
                ?? (userNotification.Actions.Count == 1 ? userNotification.Actions[0] : null);
            if (action?.Command.CanExecute(null) == true)
            {
                action.Command.Execute(null);
            }
            userNotification.Dismiss();
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// The shared map-layer service with the tree's own vector-tile handler and style icons; its online layers are the
    /// platform's base maps, <see cref="MapTileLayerSource.Defaults"/>, as the desktop's service supplies them.
    /// </summary>
    private sealed class HostMapLayerService(ILocations locations, ILoggerFactory loggerFactory, IProjectStorage projectStorage,
        ISpatialReferenceDirectory spatialReferenceDirectory, ISpatialReferenceServices spatialReferenceServices, IApplication application)
        : DefaultMapLayerService(locations, loggerFactory, projectStorage, spatialReferenceDirectory, spatialReferenceServices, application,
            reprojectionService: new Services.GeoTiff.SoftwareGeoTiffReprojectionService(spatialReferenceDirectory, loggerFactory.CreateLogger<Services.GeoTiff.SoftwareGeoTiffReprojectionService>()))
    {
        protected override IVectorTileHandler InnerCreateVectorTileHandler(OfflineLayer layer, MBTileData mBTileData) =>
            new Map.VectorTileHandler(ReferenceLayerManager, layer, mBTileData, Logger);

        public override byte[] GenerateSampleImageFromStyle(ReferenceLayerFeatureStyle style) =>
            Map.VectorTileIconStyleGenerator.GenerateIconStyle(style);

        protected override IEnumerable<MapTileLayerSource> GetTileLayers() => MapTileLayerSource.Defaults;
    }
}
