using DorneBex.DataSync.Abstractions.Services.Cloud;
using DorneBex.DataSync.Exceptions;
using Galsanex.Backend.Contracts;
using Galsanex.Model;
using Galsanex.Services;
using Galsanex.Storage;
using Galsanex.Storage.Model;
using Microsoft.Extensions.Logging;

namespace Galsanex.SyncService;

public partial class BackgroundSyncService
{
	/// <summary>
	///     Wait between passes, and before a pass is tried again when no user is logged in.
	/// </summary>
	private static readonly TimeSpan PassInterval = TimeSpan.FromMinutes(1);

	/// <summary>
	///     Synchronizes the projects of the service's user pass after pass, until a pass has pushed
	///     everything while the app is not running, or the service is disposed. A pass while that user
	///     is not logged in in the app is skipped.
	/// </summary>
	private async Task RunInternal()
	{
		// DisposeAsync disposes the source before awaiting this task, so only its token is used here.
		var token = _cancellationToken.Token;
		_activeProjectMonitor = await ActiveProjectMonitor.Create(_loggerFactory.CreateLogger<ActiveProjectMonitor>(), token, _mutex);

		while (!token.IsCancellationRequested)
		{
			try
			{
				var userAccount = await _userAccountManager.RefreshActiveUserAccount();
				if (userAccount == null || userAccount.UserAccountId != _activeUserId)
				{
					_logger.LogWarning("User {0} is not logged in, retrying in {1}", _activeUserId, PassInterval);
				}
				else if (await SynchronizeProjects(userAccount))
				{
					_logger.LogInformation("All projects are pushed");
					return;
				}
			}
			catch (Exception ex) when (!token.IsCancellationRequested)
			{
				_logger.LogError(ex, "Background synchronization pass failed");
			}

			try
			{
				await Task.Delay(PassInterval, token);
			}
			catch (OperationCanceledException)
			{
				break;
			}
		}
	}

	/// <summary>
	///     Pushes and pulls one cloud project, unless its auth breaker is open. The sync stops when the
	///     app makes the project active or starts.
	/// </summary>
	/// <returns>true if nothing of the project is left to push.</returns>
	private async Task<bool> SynchronizeProject(LocalStorageInfo project, ProjectUser projectUser, UserAccount userAccount)
	{
		var breaker = GetAuthCircuitBreaker(project);
		if (breaker.IsOpen)
		{
			_logger.LogDebug("Authorization of {0} keeps failing, skipping it for now", project.Name);
			return false;
		}

		using var projectSync = CancellationTokenSource.CreateLinkedTokenSource(_cancellationToken.Token);
		using var storage = new SynchronizableDataStorage(new Galsanex.Data.MicrosoftLoggerAdapter(_loggerFactory.CreateLogger<SynchronizableDataStorage>()));
		_activeProjectMonitor?.MonitorSynchronizingProject(project.ProjectId, projectSync);
		try
		{
			await storage.Open(project, projectUser, new LicensedTokenProvider(GetAuthTokenProvider(project, userAccount)));
			// Closing the storage cancels a sync in progress.
			await using var closeOnCancel = projectSync.Token.Register(storage.Close);
			if (storage.PendingPushOperations > 0 || storage.PendingAttachmentPushOperations > 0)
				BackgroundSyncRequired?.Invoke(this, EventArgs.Empty);

			await storage.SynchronizeAsync();
			breaker.Reset();
			return storage.PendingPushOperations == 0 && storage.PendingAttachmentPushOperations == 0;
		}
		catch (Exception ex) when (ex is AuthorizationTokenNotAvailableException || ex.InnerException is AuthorizationTokenNotAvailableException)
		{
			breaker.RecordFailure();
			_logger.LogWarning(ex, "Not authorized to synchronize {0}", project.Name);
			return false;
		}
		catch (Exception ex) when (projectSync.IsCancellationRequested)
		{
			_logger.LogWarning(ex, "Synchronization of {0} was cancelled", project.Name);
			return false;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to synchronize {0}", project.Name);
			return false;
		}
		finally
		{
			if (storage.IsInitialized)
				storage.Close();
			if (_activeProjectMonitor != null)
				await _activeProjectMonitor.StopMonitoring(project.ProjectId);
		}
	}

	/// <summary>
	///     Hands the storage the licensed token of the backend provider, fetched with the service's retry
	///     and circuit-breaker settings.
	/// </summary>
	private sealed class LicensedTokenProvider(GalsanexBackendAuthorizationTokenProvider provider) : IGalsanexAuthorizationTokenProvider
	{
		public Task<string> GetLicensedToken()
		{
			var options = CommandLineArgs.RetryOptions;
			return provider.GetLicensedToken(new ResilienceOptions
			{
				NumberOfRetries = options.NumberOfRetries,
				RetryIntervalInMilliseconds = options.RetryIntervalInMilliseconds,
				ExceptionsAllowedBeforeBreaking = options.ExceptionsAllowedBeforeBreaking,
				DurationOfBreakInSeconds = options.DurationOfBreakInSeconds
			});
		}
	}
}
