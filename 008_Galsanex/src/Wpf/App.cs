/*
 * Starts the WPF application under a machine-wide named mutex, builds the service container and
 * logger, and runs the main window until it closes. Launch takes the mutex; a process that cannot
 * get it within 200 ms only shows a warning. Start must set Ioc before anything reads LogProvider,
 * Updater or settings services. It then repairs or migrates user settings, parses the command
 * line, applies any culture override and wires error handlers before Run. OnStartup, raised inside
 * Run, configures Sentry from Ioc, and OnExit disposes the container. The static members (Ioc,
 * Logger, Args, the flags) are shared with the rest of the program, which also gets hardware
 * detection and scroll-viewer handlers from here.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Xml.Linq;
using System.Xml.XPath;
using AsyncAwaitBestPractices;
using DevExpress.Xpf.Core;
using DorneBex.Core; using Galsanex.Services; using Mvvm.Core;
using Galsanex.Subscription;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Wpf;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using MapControl;
using Newtonsoft.Json.Linq;
using Polly;
using Sentry;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using Galsanex.Ioc;
using GARRINIX;
using Galsanex.Model;
using Galsanex.Utils;
using Galsanex.Wpf.Properties;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Application = System.Windows.Application;

namespace Galsanex.Wpf
{
	/// <summary>
	///     App is the main application.
	///     The primary role of this class is to provide access to services via its private service locator.
	///     It provides default behavior for controlling the application lifetime.
	/// </summary>
	public partial class App : Application
	{
		/// <summary>
		/// Filled on first read of Version and then reused.
		/// </summary>
		private string _version;
		/// <summary>
		/// Holds a settings error caught while Logger was still null; SetLogger logs it once and
		/// clears it.
		/// </summary>
		private static Exception _startupException;
		/// <summary>
		/// Resolved from Ioc on first use and cached, so Ioc must already be set by Start.
		/// </summary>
		internal static ILoggerFactory LogProvider => _logProvider ??= Ioc.Get<ILoggerFactory>();
		/// <summary>
		/// Stays null when the process was started without arguments.
		/// </summary>
		public static CommandLineArgs Args { get; set; }
		public static ILogger Logger { get; private set; }
		/// <summary>
		/// Set by LaunchWithMutex when the mutex could not be taken; Start then shows a warning
		/// instead of running the window.
		/// </summary>
		public static bool IsAdditionalInstance { get; set; }
		public static IAppServiceContainer Ioc { get; private set; }
		public static IApplication Application { get; set; }
		/// <summary>
		/// Checked after Run returns; when true, Start kills its own process rather than returning
		/// normally.
		/// </summary>
		public static bool RequiresProcessKill { get; set; }
		private static ILoggerFactory _logProvider;

		/// <summary>
		/// Full path of "&lt;assembly name&gt;.exe" in the base directory, used both for the
		/// version lookup and for elevated restarts.
		/// </summary>
		internal static Lazy<string> AppExecutablePath = new(() => Path.Combine(AppContext.BaseDirectory, $"{typeof(App).Assembly.GetName().Name}.exe"));
		private static ApplicationUpdater _updater;

		/// <summary>
		/// Used to ensure that Galsanex is only running once.
		/// </summary>
		private const string AppGuid = "20230329-1DA3-4714-B302-628867440DAA";
		/// <summary>
		/// Created on first access with the ILocations service, so it also needs Ioc to be set.
		/// </summary>
		public static ApplicationUpdater Updater => _updater ??= new ApplicationUpdater(Ioc.Get<ILocations>());

		/// <summary>
		/// True only when the current Windows identity is in the built-in Administrators role.
		/// </summary>
		public bool IsAdmin
		{
			get
			{
				var windowsIdentity = WindowsIdentity.GetCurrent();
				var windowsPrincipal = new WindowsPrincipal(windowsIdentity);
				return windowsPrincipal.IsInRole(WindowsBuiltInRole.Administrator);
			}
		}

		/// <summary>
		/// Returns an empty string when the assembly carries no description attribute.
		/// </summary>
		public string Description
		{
			get
			{
				Assembly asm = Assembly.GetExecutingAssembly();
				var attribs = asm.GetCustomAttributes<AssemblyDescriptionAttribute>(false);
				return attribs.FirstOrDefault()?.Description ?? string.Empty;
			}
		}

		public string Company
		{
			get
			{
				Assembly asm = Assembly.GetExecutingAssembly();
				var attribs = asm.GetCustomAttributes<AssemblyCompanyAttribute>(false);
				return attribs.FirstOrDefault()?.Company ?? string.Empty;
			}
		}

		public string Title => Galsanex.Wpf.Properties.Resources.AppName;

		public string Copyright
		{
			get
			{
				Assembly asm = Assembly.GetExecutingAssembly();
				var attribs = asm.GetCustomAttributes<AssemblyCopyrightAttribute>(false);
				return attribs.FirstOrDefault()?.Copyright ?? string.Empty;
			}
		}

		/// <summary>
		/// Read from the product version of the executable file, not from the assembly version.
		/// </summary>
		public string Version => _version ??= FileVersionInfo.GetVersionInfo(AppExecutablePath.Value).ProductVersion;

		/// <summary>
		/// Detection reads the registry, so the result is computed once and cached in
		/// _juniperHardwareType.
		/// </summary>
		public static JuniperHardwareType JuniperHardwareType
		{
			get
			{
				if (_juniperHardwareType != null)
				{
					return _juniperHardwareType.Value;
				}

				var hardwareType = GetJuniperHardwareType();
				_juniperHardwareType = hardwareType;
				return hardwareType;
			}
		}

		public static ILogger GetLogger<T>() => LogProvider.CreateLogger<T>();

		public static ILogger GetLogger(string name) => LogProvider.CreateLogger(name);
		private static JuniperHardwareType? _juniperHardwareType;

		/// <summary>
		/// Flushes an error parked in _startupException as soon as a logger exists, so early
		/// failures are not lost.
		/// </summary>
		public static void SetLogger(ILogger logger)
		{
			Logger = logger;
			if (logger != null && _startupException != null)
			{
				logger.LogError(_startupException, _startupException.Message);
				_startupException = null;
			}
		}

		/// <summary>
		/// Tries three sources in turn and returns on the first match: OSType under the vendor key
		/// in the 64-bit registry view, then BIOS SystemProductName, then BIOS SystemFamily. A
		/// failure in the first source is logged and detection moves on; a failure later is logged
		/// and yields Undefined.
		/// </summary>
		private static JuniperHardwareType GetJuniperHardwareType()
		{
			try
			{
				try
				{
					// The 64-bit view makes a 32-bit process read the real key rather than the
					// redirected one.
					using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
					using (var key = hklm.OpenSubKey(@"SOFTWARE\DorneBex"))
					{
						var osTypeStr = key?.GetValue("OSType") as string;
						var osType = osTypeStr?.ToLower();
						// The value is lowercased, so matching ignores case, and "pro" is tested
						// before digits: "Mesa Pro 3" yields MesaPro. A "mesa" value with no pro,
						// 3 or 2 defaults to Mesa4.
						if (osType?.Contains("mesa") == true)
						{
							if (osType.Contains("pro"))
							{
								return JuniperHardwareType.MesaPro;
							}

							if (osType.Contains("3"))
							{
								return JuniperHardwareType.Mesa3;
							}

							if (osType.Contains("2"))
							{
								return JuniperHardwareType.Mesa2;
							}
							return JuniperHardwareType.Mesa4;
						}

						// Logged only when the key exists but holds no recognised OSType.
						if (key != null)
						{
							Logger.LogWarning($"OSTYPE: {osType} Key: {key.Name}");
						}
					}
				}
				catch (Exception ex)
				{
					Logger.LogError(ex, ex.Message);
				}

				using (var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS"))
				{
					//v4.x
					var value = key?.GetValue("SystemProductName") as string;
					// Only the "mesa" test is case-insensitive here; digits are tested before
					// "pro", so "Mesa Pro 3" yields Mesa3, and "Mesa Pro" with a capital P matches
					// nothing.
					if (value?.ToLower().Contains("mesa") == true)
					{
						if (value.Contains("2"))
						{
							return JuniperHardwareType.Mesa2;
						}

						if (value.Contains("3"))
						{
							return JuniperHardwareType.Mesa3;
						}

						if (value.Contains("4"))
						{
							return JuniperHardwareType.Mesa4;
						}

						if (value.Contains("pro"))
						{
							return JuniperHardwareType.MesaPro;
						}
					}

					Logger.LogDebug($"ProductName: {value}");

					// Case-sensitive and needs the surrounding spaces, so "XX MS3 YY" matches but
					// "MS3" alone does not.
					if (value?.Contains(" MS3 ") == true)
					{
						return JuniperHardwareType.Mesa3;
					}

					//v3.x
					value = key?.GetValue("SystemFamily") as string;
					// Same rules as the product name: case-insensitive "mesa", case-sensitive
					// digits then "pro".
					if (value?.ToLower().Contains("mesa") == true)
					{
						if (value.Contains("2"))
						{
							return JuniperHardwareType.Mesa2;
						}

						if (value.Contains("3"))
						{
							return JuniperHardwareType.Mesa3;
						}

						if (value.Contains("4"))
						{
							return JuniperHardwareType.Mesa4;
						}

						if (value.Contains("pro"))
						{
							return JuniperHardwareType.MesaPro;
						}
					}

					Logger.LogDebug($"Family: {value}");
					// Reached when none of the three sources matched.
					return JuniperHardwareType.Undefined;
				}
			}
			catch (Exception ex)
			{
				Logger.LogError(ex, ex.Message);
			}
			return JuniperHardwareType.Undefined;
		}

		/// <summary>
		/// Runs the whole application lifetime: Run blocks until shutdown, so the code after it
		/// runs only once the app is exiting.
		/// </summary>
		public void Start()
		{
			var serviceProvider = new WpfServiceProvider(this);
			Application = serviceProvider;
			Ioc = MainModule.Initialize(serviceProvider);
			// Runs while Logger is still null, so a settings error here is parked and logged by
			// SetLogger below.
			CheckUserSettings();
			Args = LoadCommandLineArgs();
			var instance = new System.Mvvm(Application);
			SetLogger(Ioc.Get<ILoggerFactory>().CreateLogger<App>());
			// Comes after SetLogger so the override's messages can be logged.
			ApplyCultureOverride(Args);

			// Exceptions from fire-and-forget tasks are routed to the log instead of being lost.
			SafeFireAndForgetExtensions.Initialize();
			SafeFireAndForgetExtensions.SetDefaultExceptionHandling(e =>
			{
				Logger?.LogError(e, e.Message);
			});

			ScreenChangerHub.ScreenRequestFailed += WhenScreenRequestFails;

			SqliteUtils.InitializeSqlite(Logger);
			var window = new MainWindow();
			window.Closed += WhenMainWindowCloses;
			Logger.LogInformation("Starting application. Is Admin: {0}. Version {1}",
				serviceProvider.IsAdmin, Version);

			// The main window is built in both cases but only shown with Run when this is the sole
			// instance.
			if (IsAdditionalInstance)
			{
				ShowDuplicateInstanceWarning(window);
			}
			else
			{
				Run(window);
			}

			if (!IsAdditionalInstance)
			{
				Logger.LogDebug("Exiting app start");
				if (RequiresProcessKill)
				{
					Logger.LogWarning("Killing current process");
					var process = Process.GetCurrentProcess();
					process.Kill();
				}

				return;
			}

			Logger.LogWarning("Another instance is already running");
			// Exit code 1 marks the duplicate-instance exit.
			Shutdown(1);
		}

		/// <summary>
		/// Async void event handler: disposal errors are swallowed and Shutdown in finally always
		/// runs, which in turn raises OnExit.
		/// </summary>
		private async void WhenMainWindowCloses(object sender, EventArgs e)
		{
			try
			{
				await MapControl.TileImageLoader.Cache.TryDisposeAsync();
				await Ioc.DisposeAsync();
			}
			catch
			{ }
			finally
			{
				Shutdown();
			}
		}

		/// <summary>
		/// Window is null when called from LaunchWithMutex, before any window exists.
		/// </summary>
		private static void ShowDuplicateInstanceWarning(MainWindow window)
		{
			var message = string.Format(Galsanex.Wpf.Properties.StringResources.MultipleInstancesRunning_Message, Galsanex.Wpf.Properties.Resources.AppName);
			if (window == null)
			{
				MessageBox.Show(message, Galsanex.Wpf.Properties.StringResources.MultipleInstancesRunning_Title,
					MessageBoxButton.OKCancel);
				MessageBox.Show(message, Galsanex.Wpf.Properties.StringResources.MultipleInstancesRunning_Title);
			}
			else
			{
				MessageBox.Show(window, message);
			}
		}

		/// <summary>
		/// Forces the settings to load by reading one value; a corrupted user.config then throws
		/// ConfigurationErrorsException. The file name is taken from the exception or its inner
		/// exception, the file is deleted and the settings reset to defaults.
		/// </summary>
		private void CheckUserSettings()
		{
			try
			{
				var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
				CheckIfWeNeedToLoadPreviousSettings(config);

				//try reading the settings file to see if it's corrupted.
				Trace.WriteLine(Settings.Default.ErrorLogsRoot);
			}
			catch (ConfigurationErrorsException ex)
			{
				var filePath = string.Empty;
				if (!string.IsNullOrEmpty(ex.Filename))
				{
					filePath = ex.Filename;
				}
				else if (ex.InnerException is ConfigurationErrorsException configEx &&
				         !string.IsNullOrEmpty(configEx.Filename))
				{
					filePath = configEx.Filename;
				}

				Trace.WriteLine($"Settings file appears corrupted at: {filePath}");

				if (Logger == null)
				{
					_startupException = ex;
				}
				else
				{
					Logger.LogError(ex, ex.Message);
				}

				if (!string.IsNullOrEmpty(filePath))
				{
					File.Delete(filePath);
				}
				Settings.Default.Reset();
			}
		}

		/// <summary>
		/// Migrates only when the current version has no settings file yet and its path contains
		/// "2.0.0"; otherwise nothing happens.
		/// </summary>
		private void CheckIfWeNeedToLoadPreviousSettings(System.Configuration.Configuration config)
		{
			//Starting in .Net 5 the settings are no longer loaded from the prior versions settings is the version has changed.
			//Check to see if there is a missing settings file for the current version. If there is then we copy them from the prior version.
			if (!config.HasFile && config.FilePath.Contains("2.0.0"))
			{
				var companyName = "DorneBex";
				var userConfigXml = GetUserConfigXml(companyName);
				if (userConfigXml != null)
				{
					// try/catch in case the structure of the file changes
					try
					{
						CopySettingsSectionToNewFile(userConfigXml);
					}
					catch (Exception)
					{
					}

					// Save writes the copied values to the new version's file and Reload reads
					// them back in.
					Settings.Default.Save();
					Settings.Default.Reload();
				}
				else
				{
					// With no prior file, saving still creates one, so HasFile is true on the next
					// start and this branch is not entered again.
					Settings.Default.EnableTestMapLayers = false;
					Settings.Default.Save();
				}
			}
		}

		/// <summary>
		/// Looks up the element named after the settings object's string form in the old
		/// user.config; Single throws on zero or several matches, which the caller catches.
		/// </summary>
		private static void CopySettingsSectionToNewFile(XDocument userConfigXml)
		{
			var settingsContainerName = Settings.Default.ToString();
			var descendants = userConfigXml.XPathSelectElements("//" + settingsContainerName);
			var settingsContainer = descendants.Single();
			var settings = settingsContainer.Descendants();
			foreach (SettingsProperty setting in Settings.Default.Properties)
			{
				// Matches <setting name="X"> elements and copies the element's inner text into the
				// property of the same name.
				var val = settings.FirstOrDefault(e => e.Name == "setting" && e.Attribute("name")?.Value == setting.Name);
				if (val != null)
				{
					Settings.Default[setting.Name] = val.Value;
				}
			}
		}

		/// <summary>
		/// Picks the most recently written product folder under the local application data folder
		/// for the company, then its most recent version folder, and loads user.config from there.
		/// </summary>
		private static XDocument GetUserConfigXml(string companyName)
		{
			var dir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\" + companyName;
			var productDir = GetDirectoryByWriteTime(dir);
			if (productDir == null)
			{
				return null;
			}

			var versionSpecificDir = GetDirectoryByWriteTime(productDir);
			if (versionSpecificDir == null)
			{
				return null;
			}

			return XDocument.Load(versionSpecificDir + @"\user.config");
		}

		private static string GetDirectoryByWriteTime(string path)
		{
			var di = new DirectoryInfo(path);
			if (!di.Exists)
			{
				return null;
			}

			// Newest first by last write time; FirstOrDefault gives null for a directory with no
			// subdirectories.
			var dirs = di.EnumerateDirectories().OrderBy(d => d.LastWriteTime).Reverse().ToList();
			var dir = dirs.FirstOrDefault();

			return dir?.FullName;
		}

		/// <summary>
		/// Sets the culture both as the default for new threads and on the current thread; an empty
		/// or unknown culture name is logged and ignored.
		/// </summary>
		private void ApplyCultureOverride(CommandLineArgs args)
		{
			if (args == null || !args.HasFlag(CommandLineArgs.CULTURE_FLAG))
			{
				return;
			}

			// Only the first value after the flag is used.
			var raw = args.GetParameters(CommandLineArgs.CULTURE_FLAG).FirstOrDefault();
			if (string.IsNullOrWhiteSpace(raw))
			{
				Logger?.LogWarning($"{CommandLineArgs.CULTURE_FLAG} flag supplied without a value; ignoring.");
				return;
			}

			try
			{
				var culture = new CultureInfo(raw);
				CultureInfo.DefaultThreadCurrentCulture = culture;
				CultureInfo.DefaultThreadCurrentUICulture = culture;
				Thread.CurrentThread.CurrentCulture = culture;
				Thread.CurrentThread.CurrentUICulture = culture;
				Logger?.LogInformation($"Applied {CommandLineArgs.CULTURE_FLAG} override: {{0}}",
					culture.Name);
			}
			catch (CultureNotFoundException ex)
			{
				Logger?.LogWarning(ex, $"{CommandLineArgs.CULTURE_FLAG} value '{{0}}' is not a valid culture; ignoring.",
					raw);
			}
		}

		private CommandLineArgs LoadCommandLineArgs()
		{
			// The first element is the executable path, so it is removed before counting.
			var args = Environment.GetCommandLineArgs().ToList();
			args.RemoveAt(0);

			if (args.Count == 0)
			{
				return null;
			}

			var jArgs = new CommandLineArgs(args);

			return jArgs;
		}

		/// <summary>
		/// Called for any unhandled exception in the AppDomain; shows a generic error and shuts
		/// down.
		/// </summary>
		private void DisplayErrorAndExit()
		{
			MessageBox.Show(
				string.Format(CultureInfo.CurrentCulture, Galsanex.Wpf.Properties.StringResources.UnknownError_Message, Galsanex.Wpf.Properties.Resources.AppName));
			Shutdown();
		}

		/// <summary>
		/// Disposes the container synchronously because OnExit cannot await; Ioc is null
		/// afterwards.
		/// </summary>
		protected override void OnExit(ExitEventArgs e)
		{
			base.OnExit(e);
			Logger.LogInformation("Exited application\n");

			if (Ioc != null)
			{
				SyncOverAsync.RunSync(() => Ioc.DisposeAsync().AsTask());
			}
			Ioc = null;
		}

		/// <summary>
		/// Raised from within Run, so Ioc is already set. A failure to configure analytics is
		/// logged and startup continues.
		/// </summary>
		protected override void OnStartup(StartupEventArgs e)
		{
			base.OnStartup(e);

			ClearAutomationEventsHelper.IsEnabled = false;
			AppDomain.CurrentDomain.UnhandledException += OnDomaincUnhandledException;
			try
			{
				var appSettings =
					Ioc.Get<IAppSettings>();
				var environment =
					AnalyticsWrapper.GetEnvironmentFromBackendUrl(appSettings.GalsanexBackendUrl);

				SentrySdk.Init(options =>
				{
					options.Dsn = appSettings.SentryWindowsDsn;
					options.SampleRate = appSettings.SentryWindowsSampleRate;
					//Hardcode 100% sampling. This allows us to gather more detailed logs.
					options.TracesSampleRate = 1.0;

					options.AutoSessionTracking = true;
					options.Environment = environment;

					// Runs before every event is sent: mirrors the exception into the local log,
					// attaches logs unless attachments already exist, and fills the user's email
					// and id from the active account. Errors in that lookup are swallowed so the
					// event is still sent.
					options.SetBeforeSend((sentryEvent, hint) =>
					{
						if (sentryEvent.Exception != null)
						{
							Logger?.LogError(sentryEvent.Exception, sentryEvent.Exception.Message);
						}

						//attach the logs unless custom attachments were already added before the event is finished.
						if (!(hint.Attachments?.Count > 0))
						{
							AnalyticsWrapper.AddLogsToHint(hint);
						}

						if (sentryEvent.User.Email == null)
						{
							try
							{
								//use current login credentials if email is not set
								var account = Ioc.Get<IAccountManager>()?.ActiveAccount;
								if (account?.Email != null)
								{
									sentryEvent.User.Email = account.Email;
									sentryEvent.User.Id = account.UserAccountId;
								}
							}
							catch (Exception)
							{
							}
						}

						return sentryEvent;
					});
				});
				Logger.LogInformation("Configured Analytics");
			}
			catch (Exception ex)
			{
				Logger.LogError(ex, "Failed to configure AppCenter analytics");
			}
		}

		private void OnDomaincUnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			DisplayErrorAndExit();
		}

		public void BeginInvokeOnUI(Action action) => System.Windows.Application.Current.BeginInvokeOnUI(action);

		public void InvokeOnUI(Action action) => System.Windows.Application.Current.InvokeOnUI(action);
		/// <summary>
		/// The thread-pool hop means the returned task completes without the calling thread itself
		/// waiting on the dispatcher.
		/// </summary>
		public Task<T> InvokeOnUI<T>(Func<T> action) => Task.Run(() => System.Windows.Application.Current.InvokeOnUI(() => action.Invoke()));

		/// <summary>
		/// Shuts down only after the elevated process has started; returns false if it could not be
		/// started.
		/// </summary>
		public bool RestartElevated(params string[] args)
		{
			var exe = AppExecutablePath.Value;
			if (!RunElevated(exe, args))
			{
				return false;
			}
			Shutdown();
			return true;
		}

		private static bool RunElevated(string fileName, string[] args)
		{
			Logger.LogInformation("Starting elevated process '{0}'", fileName);
			var processInfo = new ProcessStartInfo
			{
				Verb = "runas",
				FileName = fileName
			};
			if (args != null)
			{
				var argStr = string.Empty;
				// Each argument gets a leading space and is not quoted: {"-a", "b"} becomes " -a
				// b".
				argStr = args.Aggregate(argStr, (current, item) => current + " " + item);
				processInfo.Arguments = argStr;
			}

			try
			{
				// The "runas" verb raises the UAC prompt; declining it throws Win32Exception.
				Process.Start(processInfo);
				return true;
			}
			catch (Win32Exception ex)
			{
				Logger.LogWarning(ex, ex.Message);
				//uac ignored
			}

			return false;
		}

		/// <summary>
		/// Applies only to viewers with vertical Auto and no horizontal scrolling; touch panning is
		/// turned on only while the vertical bar is actually shown. SetCurrentValue keeps any
		/// binding or style on PanningMode.
		/// </summary>
		private void OnScrollChanged(object sender, RoutedEventArgs e)
		{
			//disable panning if there is nothing to scroll
			if (sender is ScrollViewer { VerticalScrollBarVisibility: ScrollBarVisibility.Auto } scrollViewer &&
			    !(scrollViewer.HorizontalScrollBarVisibility == ScrollBarVisibility.Auto ||
			      scrollViewer.HorizontalScrollBarVisibility == ScrollBarVisibility.Visible))
			{
				var newValue = scrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible
					? PanningMode.VerticalOnly
					: PanningMode.None;
				if (scrollViewer.PanningMode != newValue)
				{
					scrollViewer.SetCurrentValue(ScrollViewer.PanningModeProperty, newValue);
				}
			}
		}

		private void OnScrollViewerBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
		{
			// Marking it handled stops WPF from shifting the window when a touch pan hits the end
			// of the content.
			e.Handled = true;
		}

		/// <summary>
		/// Handlers are removed before being added so repeated Loaded events do not subscribe
		/// twice.
		/// </summary>
		private void OnScrollLoaded(object sender, RoutedEventArgs e)
		{
			OnScrollChanged(sender, e);
			var scrollViewer = sender as ScrollViewer;
			if (scrollViewer.Focusable)
			{
				scrollViewer.Focusable = false;
			}

			scrollViewer.ManipulationBoundaryFeedback -= OnScrollViewerBoundaryFeedback;
			scrollViewer.ManipulationBoundaryFeedback += OnScrollViewerBoundaryFeedback;
			if (scrollViewer.HorizontalScrollBarVisibility == ScrollBarVisibility.Auto ||
			    scrollViewer.PanningMode == PanningMode.HorizontalOnly)
			{
				scrollViewer.PreviewMouseWheel -= OnHorizontalMouseWheel;
				scrollViewer.PreviewMouseWheel += OnHorizontalMouseWheel;
			}
		}

		/// <summary>
		/// Walks up logical, visual or templated parents to the first element whose logical parent
		/// is a ScrollViewer, and re-raises the wheel event there. The original event is not marked
		/// handled, so the sender still receives it.
		/// </summary>
		private void OnHorizontalMouseWheel(object sender, MouseWheelEventArgs e)
		{
			//forward the mouse wheel event to the nearest scrollviews parent. This makes it so that you can scroll the messages/data grid if the mouse is over the pager or sidebars.
			var sv = sender as ScrollViewer;
			FrameworkElement parent = sv;
			while (parent != null)
			{
				var parentSv = parent.Parent as ScrollViewer;

				if (parentSv != null)
				{
					sv = parentSv;
					break;
				}

				parent = parent.Parent as FrameworkElement ?? parent.GetVisualParent() ??
				         parent.TemplatedParent as
					         FrameworkElement;
			}

			if (sender != sv)
			{
				var newEventArgs = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
				newEventArgs.RoutedEvent = UIElement.MouseWheelEvent;
				sv.RaiseEvent(newEventArgs);
			}
		}

		public static void Launch()
		{
			LaunchWithMutex();
		}

		/// <summary>
		/// Launches Galsanex unless another instance already holds the global mutex,
		/// in which case a warning is shown instead.
		/// </summary>
		private static void LaunchWithMutex()
		{
			// The Global prefix makes the mutex visible across all sessions; doubled braces
			// produce literal braces around the GUID.
			const string appGlobalName = $@"Global\{{{AppGuid}}}";
			void LaunchApp()
			{
				var application = new App();
				application.InitializeComponent();
				application.Start();
			}
			// Grants Everyone full control so processes under other accounts can open and wait on
			// the mutex.
			var allowEveryoneRule = new MutexAccessRule(
				 new SecurityIdentifier(WellKnownSidType.WorldSid, null),
				 MutexRights.FullControl,
				 AccessControlType.Allow);
			var securitySettings = new MutexSecurity();
			securitySettings.AddAccessRule(allowEveryoneRule);
			using var mutex = new Mutex(false, appGlobalName, out _);
			mutex.SetAccessControl(securitySettings);
			var hasHandle = false;
			try
			{
				// Waiting at most 200 ms; a false result means another process holds the mutex.
				IsAdditionalInstance = !mutex.WaitOne(200);
				if (IsAdditionalInstance)
				{
					ShowDuplicateInstanceWarning(null);
				}
				else
				{
					hasHandle = true;
					LaunchApp();
				}
			}
			catch (AbandonedMutexException)
			{
				// An abandoned mutex is still acquired by this thread, so it must be released
				// afterwards like a normal acquisition.
				hasHandle = true;
				Trace.TraceWarning("App started after receiving an abandoned mutex");
				LaunchApp();
			}
			finally
			{
				// LaunchApp blocks for the app's lifetime, so the mutex stays held until the app
				// exits and is released only when owned.
				if (hasHandle)
				{
					mutex.ReleaseMutex();
				}
			}
		}

		/// <summary>
		/// Derives a screen name by stripping "ViewModel", "View" and "Message" from the message
		/// type: MapViewModel becomes "Map", SettingsViewMessage becomes "Settings". It logs the
		/// failure and shows the error on the thread pool without waiting.
		/// </summary>
		private void WhenScreenRequestFails(object sender, ScreenRequestFailedEventArgs e)
		{
			var request = e.Request;
			var screenName = request.Message.GetType().Name.Replace("ViewModel", string.Empty)
				.Replace("View", string.Empty).Replace("Message", string.Empty);
			Logger?.LogError(e.ExceptionDispatchInfo.SourceException, "The {Screen} screen could not be displayed", screenName);
			Task.Run(() => UserNotification.ShowError(
				string.Format(Galsanex.Wpf.Properties.StringResources.NavigationFailed_Message, screenName),
				Galsanex.Wpf.Properties.StringResources.NavigationFailed_Title)).SafeFireAndForget();
		}
	}
}
