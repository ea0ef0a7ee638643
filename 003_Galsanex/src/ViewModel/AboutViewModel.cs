/*
 * Backs the About screen. It exposes version, company, account and licence text read from the
 * application and account manager. It also offers commands that open third-party notices, account
 * management, notification samples and the log folder, or export logs into a zip. Licence labels
 * are recomputed on every read from the primary licence manager's selected licence, so nothing is
 * cached here. Log export runs off the main thread behind a progress message, and the two toggles
 * flip a setting, save it and announce the new value in a toast.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using ApplicationPlatform = Mvvm.Core.ApplicationPlatform;
using DorneBex.Core.IO;
using Galsanex.Subscription;
using Serilog.Events;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Serilog.Core;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.Services;

namespace Galsanex.ViewModel;

public partial class AboutViewModel : ScreenViewModel<AboutMessage>
{
	private readonly ILocations _locations;
	private readonly IAppSettings _appSettings;
	private readonly ILogExtractionService _logExtraction;
	private readonly LoggingLevelSwitch _loggingLevelSwitch;
	private readonly IAccountManager _accountManager;

	/// <summary>
	/// This is built on first use and shared by every instance, so each export writes its archive
	/// into this subfolder of the system temp folder.
	/// </summary>
	private static readonly Lazy<DirectoryPath> ExtractedLogFileDirectory = new(() =>
		new DirectoryPath(Path.GetTempPath()).Combine("galsanex-logs"));

	private AsyncRelayCommand cancelCommand;
	/// <summary>
	/// Each command is created on first access and kept in its backing field, so bindings always
	/// get the same instance.
	/// </summary>
	public AsyncRelayCommand CancelCommand => cancelCommand ?? (cancelCommand = new AsyncRelayCommand(Cancel));
	
	private AsyncRelayCommand extractLogsCommand;
	public AsyncRelayCommand ExtractLogsCommand => extractLogsCommand ?? (extractLogsCommand = new AsyncRelayCommand(ExtractLogs));
	
	private IApplication Application { get; }

	public string VersionNumber => "Version: " + Application.Version;
	public string CompanyWebsite => Application.CompanyWebsite ?? "www.vendor.example";
	public string SupportPhone => "555-010-0199";
	public string CopyrightInfo => Application.Copyright;
	public string CompanyName => Application.Company;

	/// <summary>
	/// The selected licence of the settings' primary product, shown as it is: nothing here checks it.
	/// </summary>
	private LicenseAssignment? SelectedLicense => _accountManager?.PrimaryLicenseManager?.SelectedLicense;
	public string ActiveUserName => "User: " + _accountManager?.ActiveAccount?.Name;
	/// <summary>
	/// Prefers the licence name and falls back to the plan name. With no selected licence,
	/// concatenating null leaves just "License: ", and the labels below behave the same way.
	/// </summary>
	public string LicenseType => "License: " + (SelectedLicense?.LicenseName ?? SelectedLicense?.PlanName);
	public string LicenseStatus => "Status: " + SelectedLicense?.Status;
	/// <summary>
	/// Compared with true so that a missing licence, which yields null, reads as not in trial.
	/// </summary>
	public bool InTrialPeriod => SelectedLicense?.InTrialPeriod == true;
	public string LicenseExpiration => "Expires: " + SelectedLicense?.ExpirationDate.ToLocalTime().ToShortDateString();
	public string TrialExpiration => "Trial ends: " + SelectedLicense?.TrialEndsAt?.ToLocalTime().ToShortDateString();
	public string SubscriptionOwnerName => "Subscription owner: " + SelectedLicense?.OwnerDisplayName;
	public string SubscriptionOwnerEmail => SelectedLicense?.OwnerEmail;
	
	private AsyncRelayCommand viewThirdPartyNoticesCommand;
	public AsyncRelayCommand ViewThirdPartyNoticesCommand => viewThirdPartyNoticesCommand ?? (viewThirdPartyNoticesCommand = new AsyncRelayCommand(ViewNotices));
	
	private AsyncRelayCommand showLogFilesCommand;
	public AsyncRelayCommand ShowLogFilesCommand => showLogFilesCommand ?? (showLogFilesCommand = new AsyncRelayCommand(ShowLogFiles));

	#region Relay Commands

	private async Task ExtractLogs()
	{
		// Logs the active account id and the version label before the progress message appears.
		Logger.LogInformation("Opening log file location. UserId: {ActiveUserAccountId} Version: {VersionNumber}", _accountManager.ActiveAccount?.UserAccountId, VersionNumber);
		
		// Kick off export on background thread and update and close progress message when complete
		var progress = await ProgressMessage.ShowAsync(StringResources.About_ZippingLogs);
		await Application.RunOffMainThread(async () =>
		{
			try
			{
				Logger.LogCritical("LOG FILE REQUEST");
				
				// The timestamp has no colons, so the file name is valid on every file system. For
				// example, the archive becomes galsanex-logs-2024-03-05T142210.zip.
				var timestamp = DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HHmmss");
				var fileName = $"galsanex-logs-{timestamp}.zip";
				// The shared directory is cleaned on each export before the new archive path is
				// made inside it.
				ExtractedLogFileDirectory.Value.Clean();
				var zipPath = ExtractedLogFileDirectory.Value.CombineWithFilePath(fileName);

				progress.Status = StringResources.About_ExtractingLogs;
				
				await _logExtraction.ExtractLogs(zipPath);
			}
			catch (Exception ex)
			{
				Logger.LogError(ex, "Failed to extract log files");
				await ToastNotification.ShowError(StringResources.About_FailedToExtractLogs);
			}
			finally
			{
				// Runs whether extraction succeeded or threw, so the progress message is hidden in
				// both cases, and failures also get an error toast.
				await progress.TryHide();
			}
		});
	}
	
	private Task ViewNotices()
	{
		var vm = new ThirdPartyNoticesMessage();
		// On every platform except Tcp the request type is set to Show, and on Tcp the message
		// keeps its default request type.
		if (Application.Platform != ApplicationPlatform.Tcp)
			vm.Type = ScreenRequestType.Show;
        
		return vm.Show();
	}

	private async Task ShowLogFiles()
	{
		Logger.LogInformation("Opening log file location. UserId: {ActiveUserAccountId} Version: {VersionNumber}", _accountManager.ActiveAccount?.UserAccountId, VersionNumber);
		
		try
		{
			Logger.LogCritical("LOG FILE REQUEST");
			
			// Open the directory in explorer
			await _locations.StartProcess(_locations.ErrorLogsDirectory)
				.ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			// Failures here are only logged, and unlike the log export no toast is shown.
			Logger.LogError(ex, "Failed to open error logs directory");
		}
	}

	[RelayCommand]
	private async Task ManageAccount()
	{
		// Open Account Management menu
		await Application.Ioc.Get<INotificationService>()
			.ShowUserAccountMenu();
	}

	/// <summary>
	/// Shows the Notifications and Sample feature.
	/// </summary>
	[RelayCommand]
	private async Task ShowNotificationsSamples()
	{
		if (Application.Platform == ApplicationPlatform.Tcp)
		{
			// On Tcp the samples screen opens only after this About message has been hidden. The
			// callback is registered first, and then the hide is requested.
			Message?.AfterHidden(async _ =>
			{
				var notificationsSamples = new NotificationSamplesMessage();
				await notificationsSamples.Show();
			});
			await Message.TryHide();
		}
		else
		{
			var notificationsSamples = new NotificationSamplesMessage();
			await notificationsSamples.Show();
		}
	}

	[RelayCommand]
	private async Task ToggleExperimentalMode()
	{
		// Flips the flag and saves before reporting, so the toast text matches the value already
		// saved.
		_appSettings.ShowExperimentalFeatures = !_appSettings.ShowExperimentalFeatures;
		await _appSettings.Save();

		var status = _appSettings.ShowExperimentalFeatures ? "enabled" : "disabled";
		Logger.LogInformation("Experimental features {Status}", status);
		await ToastNotification.Show(String.Format(StringResources.About_ExperimentalFeaturesFormat, status));
	}

	[RelayCommand]
	private async Task ToggleLoggingLevel()
	{
		// Cycles by the current Serilog level: Information goes to Debug, Debug to Trace, and
		// Verbose back to Information. Any other level, such as Warning, restarts at Information.
		// The later cast works because LogLevel Trace, Debug and Information share the values 0, 1
		// and 2 with LogEventLevel Verbose, Debug and Information.
		var newLevel = _loggingLevelSwitch.MinimumLevel switch
		{
			LogEventLevel.Verbose => LogLevel.Information,
			LogEventLevel.Debug => LogLevel.Trace,
			LogEventLevel.Information => LogLevel.Debug,
			_ => LogLevel.Information
		};

		// Update runtime level switch (immediate effect)
		_loggingLevelSwitch.MinimumLevel = (LogEventLevel)newLevel;

		// Persist to app settings
		_appSettings.LogLevel = newLevel;
		await _appSettings.Save();

		Logger.LogInformation("Configuring {LogLevel} logging mode", newLevel);
		await ToastNotification.Show(String.Format(StringResources.About_LoggingEnabledFormat, newLevel));
	}

	#endregion Relay Commands
	
	public AboutViewModel(
		IApplication application,
		ILocations locations,
		IAppSettings appSettings,
		IAccountManager accountManager,
		ILogExtractionService logExtraction,
		LoggingLevelSwitch loggingLevelSwitch,
		ILogger logger) : base(logger)
	{
		_locations = locations;
		// Only the settings argument is checked for null, and the other dependencies are stored as
		// given.
		_appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
		_logExtraction = logExtraction;
		_loggingLevelSwitch = loggingLevelSwitch;
		_accountManager = accountManager;

		Application = application;
	}

	/// <summary>
	/// Does no work and completes at once.
	/// </summary>
	public Task Refresh()
	{
		return Task.CompletedTask;
	}

	public override async Task OnAppearing(AboutMessage message)
	{
		await base.OnAppearing(message);
	}
	
	/// <summary>
	/// Hides the About message, and with ConfigureAwait(false) the rest may resume off the calling
	/// context.
	/// </summary>
	private async Task Cancel()
	{
		await Message.TryHide().ConfigureAwait(false);
	}
}
