/*
 * Provides the app's shared platform services and acts as the service container facade for several
 * libraries. The constructor reads product metadata from assembly attributes. Load then stores the
 * registrar, creates the NLog provider, and registers the route provider, the logger provider and
 * the receiver host. Most services are built on first access from the log provider and the
 * container, then cached in fields, so Load must run before any of them is used. Platform-specific
 * services stay abstract for each platform subclass to supply, and UI-thread calls go through
 * Xamarin.Forms Device.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using LorroMex; using GARRINIX.Android;
using GARRINIX.Devices;
using Mvvm.Core;
using Galsanex.Ioc;
using Galsanex.Services;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Map;
using NLog;
using Galsanex.Data;
using NLog.Layouts;
using NLog.Targets.Wrappers;
using Galsanex.Model;
using Xamarin.Essentials;
using Xamarin.Forms;
using LorroMex.IO; using DorneBex.Core.IO;
using Exception = System.Exception;
using AsyncEventArgs = System.AsyncEventArgs;
using IApplication = System.IApplication;
using NotSupportedException = System.NotSupportedException;

namespace Galsanex
{
	/// <summary>
	/// Each interface's Get maps onto the same registrar, so every library resolving through its
	/// own interface sees the same registrations.
	/// </summary>
	public abstract class PlatformServices : IPlatformServices, Mvvm.Core.IAppServiceContainer, IAsyncDisposable, IApplication, LorroMex.IAppServiceProvider, DorneBex.DataSync.Model.IApplicationPlatformProvider
	{
		/// <summary>
		/// Created in the constructor, but usable only once Load gives it a container.
		/// </summary>
		private readonly ViewModelLocatorWrapper _viewModelLocator;
		/// <summary>
		/// Null until Load runs; Ioc and every Get overload forward to it.
		/// </summary>
		private IAppServiceRegistrar _ioc;
		private AppSettings _appSettings;
		private Locations _locations;
		private DeviceIdProvider _idProvider;
		private ILogExtractionService _logExtractor;
		private ImportService _importService;
		private LorroMex.Licensing.IRegistrationProvider _registrationProvider;
		private IAnalytics _analytics;
		private MediaService _mediaService;
		private NLogProvider _logProvider;
		private ICompass _compass;
		private ShareService _shareService;
		private IToastService _toastService;
		private IUserNotificationService _userNotificationService;
		private IDeviceInformationService _deviceInformationService;
		private Microsoft.Extensions.Logging.ILoggerFactory _loggerFactory;

		public abstract ApplicationPlatform Platform { get; }

		public abstract IPermissionsService Permissions { get; }

		public abstract IGeolocationManager GeoLocationManager { get; }

		public abstract ISocketProvider NtripSocketProvider { get; }

		public abstract IThumbnailService ThumbnailService { get; }

		public abstract IMapLayerService MapLayers { get; }

		public abstract IFilePickerService FilePicker { get; }

		public abstract IAuthenticationService AuthenticationService { get; }

		public abstract IBackgroundSyncMonitor BackgroundSync { get; }

		public abstract IDiskSpaceService DiskSpaceService { get; }

		/// <summary>
		/// Virtual so a platform can supply its own; the default is created on first access and
		/// cached.
		/// </summary>
		public virtual IDeviceInformationService DeviceInformationService => _deviceInformationService ??= new DeviceInformationService();

		/// <summary>
		/// Always false: this app reports no elevated rights.
		/// </summary>
		public bool IsAdmin => false;

		public string Version { get; }
		public string CompanyWebsite { get; }
		public string Description { get; }
		public string Company { get; }
		public string Title { get; }
		public string Copyright { get; }

		private const string CompanyWebsiteUrlMetadataKeyName = "CompanyWebsiteUrl";

		protected PlatformServices()
		{
			var assembly = typeof(PlatformServices).Assembly;
			// GetCustomAttribute returns null when an attribute is missing, so each of these lines
			// throws NullReferenceException unless the assembly carries that attribute.
			Version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;
			Company = assembly.GetCustomAttribute<AssemblyCompanyAttribute>().Company;
			Description = assembly.GetCustomAttribute<AssemblyDescriptionAttribute>().Description;
			Copyright = assembly.GetCustomAttribute<AssemblyCopyrightAttribute>().Copyright;
			Title = assembly.GetCustomAttribute<AssemblyProductAttribute>().Product;
			// The metadata key is matched without regard to case, so "companywebsiteurl" also
			// matches; CompanyWebsite stays null when no such entry exists.
			CompanyWebsite = assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => CompanyWebsiteUrlMetadataKeyName.Equals(a.Key, StringComparison.OrdinalIgnoreCase))
				?.Value;

			_viewModelLocator = new ViewModelLocatorWrapper();
			// Set during construction, before Load has wired any service.
			ScreenChangerHub.RaiseEventsOnUIThread = false;
		}

		public bool IsMainThread => MainThread.IsMainThread;

		public void BeginInvokeOnUI(Action action) => Device.BeginInvokeOnMainThread(action);

		public Task<T> InvokeOnUIAsync<T>(Func<T> action) => Device.InvokeOnMainThreadAsync(action);

		public Task InvokeOnUIAsync(Action action) => Device.InvokeOnMainThreadAsync(action);
		public Task InvokeOnUIAsync(Func<Task> action) => Device.InvokeOnMainThreadAsync(action);
		public Task<T> InvokeOnUIAsync<T>(Func<Task<T>> action) => Device.InvokeOnMainThreadAsync(action);

		/// <summary>
		/// Off the main thread the caller blocks until the main thread has run the action, and each
		/// such call logs a warning. On the main thread the action runs inline, so the thread never
		/// waits on itself.
		/// </summary>
		public void InvokeOnUI(Action action)
		{
			if (Device.IsInvokeRequired)
			{
				LogProvider.GetLogger(nameof(PlatformServices)).Warn("Sync over async UI invoke required");
				Device.InvokeOnMainThreadAsync(action).ConfigureAwait(false).GetAwaiter().GetResult();
			}
			else
			{
				action();
			}
		}

		public Mvvm.Core.IAppServiceContainer Ioc => _ioc;

		/// <summary>
		/// Not supported on this platform: every call throws.
		/// </summary>
		public bool RestartElevated(params string[] args)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Both container interfaces forward to the same registrar. The LorroMex generic form goes
		/// through the non-generic lookup and casts the result, so an object of the wrong type
		/// throws InvalidCastException.
		/// </summary>
		T Mvvm.Core.IAppServiceContainer.Get<T>() => _ioc.Get<T>();

		object Mvvm.Core.IAppServiceContainer.Get(Type type) => _ioc.Get(type);
		object LorroMex.IAppServiceProvider.Get(Type type) => _ioc.Get(type);

		T LorroMex.IAppServiceProvider.Get<T>() => (T)_ioc.Get(typeof(T));

		/// <summary>
		/// Virtual so platform subclasses can add registrations. An override that skips this leaves
		/// _logProvider and _ioc null, and the lazy services below depend on both.
		/// </summary>
		public virtual void Load(IAppServiceRegistrar container)
		{
			// Created before any registration, because the ILoggerProvider and IGnssReceiverHost
			// factories close over _logProvider. The locations come from GetLocations, so a
			// subclass override decides what is passed here.
			_logProvider = new NLogProvider(GetLocations());
			_ioc = container;
			container.Register<IRouteProvider, GalsanexRouteProvider>(true);
			container.Register<ILoggerProvider>(() => _logProvider, true);
			// The platform's receiver host: the receivers it registers (Hemisphere, u-blox, plain NMEA), built by the container.
			container.Register<IGnssReceiverHost>(() => new GnssReceiverHost(this, _logProvider.GetLogger(nameof(GnssReceiverHost))), true);

			// Must be set before the first locator call, because the wrapper builds its
			// ViewModelLocator from whatever Container holds at that moment.
			_viewModelLocator.Container = container;
		}
		
		/// <summary>
		/// The mobile app hands over no view models of its own: the container builds them on request.
		/// </summary>
		public void Load(DorneBex.Core.Licensing.IViewModelFactory viewModelFactory)
		{
			// Throws ArgumentNullException on null and otherwise keeps nothing.
			ArgumentNullException.ThrowIfNull(viewModelFactory);
		}

		public ILoggerProvider LogProvider => _logProvider;

		/// <summary>
		/// Microsoft.Extensions.Logging loggers written through the NLog loggers of LogProvider; Load must have run.
		/// </summary>
		public Microsoft.Extensions.Logging.ILoggerFactory LogFactory => _loggerFactory ??= new Microsoft.Extensions.Logging.LoggerFactory(new[] { new NLogLoggerFactoryProvider(_logProvider) });

		/// <summary>
		/// Bridges Microsoft.Extensions.Logging categories onto LorroMex loggers: each category
		/// name goes to logProvider.GetLogger, and the result is wrapped in an adapter.
		/// </summary>
		private sealed class NLogLoggerFactoryProvider(ILoggerProvider logProvider) : Microsoft.Extensions.Logging.ILoggerProvider
		{
			public Microsoft.Extensions.Logging.ILogger CreateLogger(string categoryName) => new LorroMexLoggerAdapter(logProvider.GetLogger(categoryName));

			/// <summary>
			/// Nothing to release here; the loggers stay with logProvider.
			/// </summary>
			public void Dispose()
			{
			}
		}

		/// <summary>
		/// CreateCompassService runs only on first access, and later calls return the cached
		/// compass. A subclass changes the compass by overriding the factory method.
		/// </summary>
		public ICompass Compass => _compass ?? (_compass = CreateCompassService());

		protected virtual CompassService CreateCompassService()
		{
			return new CompassService(this, this.LogProvider.GetLogger(typeof(CompassService)));
		}

		public ILogExtractionService LogExtractor => _logExtractor ?? (_logExtractor = new SharingLogExtractor(_logProvider));

		public virtual IToastService Toast => _toastService ?? (_toastService = new ToastService());

		public virtual IUserNotificationService UserNotification => _userNotificationService ?? (_userNotificationService = new UserNotificationService());

		public IApplication App => this;

		public IViewModelLocator Locator => _viewModelLocator;

		public ILocations Locations => GetLocations();

		/// <summary>
		/// Depends on LogExtractor and Locations, so the first access also creates the log
		/// extractor if it is still missing.
		/// </summary>
		public IAnalytics Analytics => _analytics ?? (_analytics = new AnalyticsWrapper(LogExtractor, this.Locations, _logProvider.GetLogger("Analytics")));

		public IMachineIdProvider IdProvider => _idProvider ?? (_idProvider = new DeviceIdProvider(_logProvider.GetLogger(nameof(DeviceIdProvider))));

		/// <summary>
		/// Resolves the project import service, user access service, project manager and spatial
		/// reference directory from the container on first access, so it fails while Ioc is still
		/// null. The ImportFlowSelector built here is a separate instance from the one Share
		/// builds.
		/// </summary>
		public IImportService Import => _importService ?? (_importService = new ImportService(new ImportFlowSelector(Ioc.Get<IProjectImportService>(), MapLayers, Ioc.Get<IUserAccessService>(), LogFactory.CreateLogger(nameof(ImportFlowSelector))), new DataObjectImporterFactory(), Ioc.Get<IProjectManager>(), Ioc.Get<GARRINIX.CoordinateSystems.ISpatialReferenceDirectory>(), LogFactory));

		/// <summary>
		/// Creating the registration provider also creates IdProvider if it does not exist yet.
		/// </summary>
		public LorroMex.Licensing.IRegistrationProvider RegistrationProvider => _registrationProvider ?? (_registrationProvider = new RegistrationProvider(this.IdProvider, LogProvider.GetLogger(nameof(RegistrationProvider))));

		/// <summary>
		/// The settings are bound to the Locations instance returned by GetLocations.
		/// </summary>
		public IAppSettings AppSettings => _appSettings ?? (_appSettings = new AppSettings(this.Locations));

		public virtual IMediaService Media => _mediaService ?? (_mediaService = new MediaService(this));

		/// <summary>
		/// Virtual and cached. The share service gets its own ImportFlowSelector, built from the
		/// same container services as the one in Import.
		/// </summary>
		public virtual IShareService Share => _shareService ?? (_shareService = new ShareService(this, new ImportFlowSelector(Ioc.Get<IProjectImportService>(), MapLayers, Ioc.Get<IUserAccessService>(), LogFactory.CreateLogger(nameof(ImportFlowSelector))), LogProvider.GetLogger(nameof(ShareService))));

		/// <summary>
		/// Cached after the first call, so Load, Locations, Analytics and AppSettings share one
		/// instance unless an override returns different ones.
		/// </summary>
		protected virtual Locations GetLocations()
		{
			return _locations ?? (_locations = new Locations());
		}
		
		/// <summary>
		/// Lets the locator be handed out before Load has run: every call forwards to a
		/// ViewModelLocator that is created on first use.
		/// </summary>
		private sealed class ViewModelLocatorWrapper : IViewModelLocator
		{
			private readonly Lazy<ViewModelLocator> _viewModelLocator;

			public ViewModelLocatorWrapper()
			{
				// The lambda reads Container when Value is first requested, not at construction,
				// which is why Load can assign it later. Assignments made after that first request
				// do not reach the built locator.
				_viewModelLocator = new Lazy<ViewModelLocator>(() => new ViewModelLocator(this.Container));
			}

			public Mvvm.Core.IAppServiceContainer Container { get; set; }

			private IViewModelLocator Locator => _viewModelLocator.Value;

			public T GetFromKernel<T>(ViewContext context, bool newInstance = true, Func<T, ViewContext> onCreateAction = null) where T : IDisposable => Locator.GetFromKernel(context, newInstance, onCreateAction);

			public IDisposable GetFromKernel(Type viewModelType, ViewContext context, bool newInstance = true, Func<IDisposable, ViewContext> onCreateAction = null) => Locator.GetFromKernel(viewModelType, context, newInstance, onCreateAction);

			public ViewContext GetViewContext(IDisposable viewModel) => Locator.GetViewContext(viewModel);

			void Mvvm.Core.IViewModelLocator.Bind<TInterface, TType>() => Locator.Bind<TInterface, TType>();
		}

		/// <summary>
		/// Completes at once without disposing any cached service.
		/// </summary>
		public ValueTask DisposeAsync() => default;
	}
}
