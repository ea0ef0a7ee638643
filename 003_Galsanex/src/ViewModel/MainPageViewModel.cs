/*
 * Prepares the app's local folders and shows the home screen on load, and separately runs the
 * startup license flow before recording the app start. The injected services are kept in read-only
 * fields. The two public tasks share no state, and the shown code sets no order between them.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Galsanex.Model;
using Galsanex.Data;
using Microsoft.Extensions.Logging;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using Galsanex.Subscription;

namespace Galsanex.ViewModel
{
	public class MainPageViewModel : DorneBex.Mvvm.ViewModel.ViewModelBase
	{
		private readonly ILocations _locations;
		private readonly ILogger _logger;
		private readonly ILicenseFlowManager _licenseFlowManager;
		private readonly ISynchronizationController _syncManager;
		public MainPageViewModel(
			ILocations locations,
			ISynchronizationController syncManager,
			ILogger logger,
			MainMenuViewModel mainMenuViewModel,
			Galsanex.Ioc.IAnalytics analytics,
			ILicenseFlowManager licenseFlow)
		{
			MainMenuViewModel = mainMenuViewModel;
			Analytics = analytics;
			_licenseFlowManager = licenseFlow;
			_locations = locations;
			_syncManager = syncManager;
			_logger = logger;
		}

		public MainMenuViewModel MainMenuViewModel { get; }

		public IAnalytics Analytics { get; }


		/// <summary>
		/// Each location is checked and created only if missing. Directory.CreateDirectory also
		/// creates any missing parent folders, so the order of these checks does not matter for
		/// nested paths. An exception from any creation propagates, so the home screen is not
		/// shown.
		/// </summary>
		public async Task Load()
		{
			// Written at debug level only, as a startup diagnostic of the synchronization
			// settings.
			_logger.LogDebug($"Synchronization interval {_syncManager.SynchronizationInterval}");

			if (!Directory.Exists(_locations.LocalUserAppDataRoot))
			{
				_logger.LogInformation($"Creating {_locations.LocalUserAppDataRoot}");
				Directory.CreateDirectory(_locations.LocalUserAppDataRoot);
			}
			if (!Directory.Exists(_locations.LocalUserProjectDatabasesRoot))
			{
				_logger.LogInformation($"Creating {_locations.LocalUserProjectDatabasesRoot}");
				Directory.CreateDirectory(_locations.LocalUserProjectDatabasesRoot);
			}
			if (!Directory.Exists(_locations.LocalUserAppDocumentsRoot))
			{
				_logger.LogInformation($"Creating {_locations.LocalUserAppDocumentsRoot}");
				Directory.CreateDirectory(_locations.LocalUserAppDocumentsRoot);
			}
			if (!Directory.Exists(_locations.ReportsDirectory))
			{
				_logger.LogInformation($"Creating {_locations.ReportsDirectory}");
				Directory.CreateDirectory(_locations.ReportsDirectory);
			}
			if (!Directory.Exists(_locations.SettingsDirectory))
			{
				_logger.LogInformation($"Creating {_locations.SettingsDirectory}");
				Directory.CreateDirectory(_locations.SettingsDirectory);
			}
			if (!Directory.Exists(_locations.TemplatesDirectory))
			{
				_logger.LogInformation($"Creating {_locations.TemplatesDirectory}");
				Directory.CreateDirectory(_locations.TemplatesDirectory);
			}
			if (!Directory.Exists(_locations.GeoidsDirectory))
			{
				_logger.LogInformation($"Creating {_locations.GeoidsDirectory}");
				Directory.CreateDirectory(_locations.GeoidsDirectory);
			}

			// Show home screen always
			HomeScreenMessage hsm = new HomeScreenMessage();
			// ConfigureAwait(false) lets the continuation run off the calling context. Nothing
			// follows it in this method, so no later step depends on being back on the UI thread.
			await hsm.Show().ConfigureAwait(false);
		}

		/// <summary>
		/// The license flow is awaited first, so the app start is tracked only if that flow
		/// completes without throwing.
		/// </summary>
		public async Task HandleStartupUserValidation()
		{
			await _licenseFlowManager.RunStartupFlowAsync();
			// This goes through the static AnalyticsWrapper, not the injected Analytics property.
			AnalyticsWrapper.TrackAppStart();
		}
	}
}
