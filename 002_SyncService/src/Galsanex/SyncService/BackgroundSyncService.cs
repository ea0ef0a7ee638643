using System.Collections.Concurrent;
using System.Diagnostics;
using DorneBex.DataSync; using Galsanex.Storage;
using DorneBex.DataSync.CloudSync;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model;
using DorneBex.Licensing.Model; using Galsanex.Model;
using Galsanex.Services;
using GARRINIX;
using Microsoft.Extensions.Logging;

namespace Galsanex.SyncService;
/// <summary>
/// Background synchronization service that handles data synchronization between local and cloud storage.
/// <para>
/// This service is responsible for handling the background synchronization of data between local and cloud storage.
/// It requires the user to be logged in, otherwise syncing is skipped during that pass, and reattempted after a delay.
/// </para>
/// </summary>
public partial class BackgroundSyncService : IAsyncDisposable
{
	private readonly string _activeUserId;
	/// <summary>
	/// One breaker per project id, created on first use and kept for the life of the service.
	/// </summary>
	private readonly ConcurrentDictionary<string, SyncAuthCircuitBreaker> _authBreakers = new();
	private readonly CancellationTokenSource _cancellationToken;
	private readonly ILogger<BackgroundSyncService> _logger;
	private readonly ILoggerFactory _loggerFactory;
	private readonly ApplicationMutex _mutex;
	private readonly SimpleProjectRegistry _projectRegistry;
	private readonly IUserAccountManager _userAccountManager;
	private ActiveProjectMonitor? _activeProjectMonitor;
	/// <summary>
	/// Cached per user account so a single-use refresh token is not spent by a second provider.
	/// </summary>
	private (string userAccountId, GalsanexBackendAuthorizationTokenProvider provider)? _lastAuthTokenProvider;
	private Task? _runTask;

	public BackgroundSyncService(string activeUserId, ILoggerFactory loggerFactory)
	{
		_cancellationToken = new CancellationTokenSource();

		_activeUserId = activeUserId;
		_loggerFactory = loggerFactory;
		_logger = loggerFactory.CreateLogger<BackgroundSyncService>();
		// Passes the same id as the default, so this instance also starts the Galsanex process
		// monitor.
		_mutex = new ApplicationMutex(loggerFactory.CreateLogger<ApplicationMutex>(), "20230329-1DA3-4714-B302-628867440DAA");

		_userAccountManager = new UserAccountManager(loggerFactory);
		_projectRegistry = new SimpleProjectRegistry(_userAccountManager, _loggerFactory.CreateLogger<SimpleProjectRegistry>());
	}

	public event EventHandler? BackgroundSyncRequired;

	public async ValueTask DisposeAsync()
	{
		if (!_cancellationToken.IsCancellationRequested)
		{
			_logger.LogTrace("Stopping background service");
			_cancellationToken.Cancel();
		}
		// Disposed before awaiting the run task; code in that task must not touch the source after
		// this point.
		_cancellationToken.Dispose();

		if (_runTask != null)
		{
			// Shutdown waits at most 5 seconds for the run task before giving up with a warning.
			using var diposeTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(5));
			try
			{
				await _runTask.WaitAsync(diposeTokenSource.Token);
			}
			catch (OperationCanceledException)
			{
				_logger.LogWarning("Background service was canceled");
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Background service failed during shutdown");
			}
			_runTask = null;
			_logger.LogInformation("Disposed background service");
		}

		if (_lastAuthTokenProvider != null)
			_lastAuthTokenProvider.Value.provider.TryDispose();

		// The monitor may never have been created, so disposal must tolerate null.
		await _activeProjectMonitor.TryDisposeAsync();

		GC.SuppressFinalize(this);
	}

	/// <summary>
	///     Starts the background sync process.
	/// </summary>
	public Task Run()
	{
		_logger.LogInformation("Starting sync service");
		// A finished run task may be replaced, which allows restarting after the loop ends.
		if (_runTask is { IsCompleted: false }) throw new InvalidOperationException("Service is already running");

		_runTask = RunInternal();
		return _runTask;
	}

	/// <summary>
	///     Synchronizes all applicable projects.
	/// </summary>
	/// <returns>true if all projects were pushed, otherwise false even if a project failed to sync.</returns>
	private async Task<bool> SynchronizeProjects(UserAccount userAccount)
	{
		var availableProjects = await _projectRegistry.GetAvailableProjectsStorageInfo();
		List<Task<bool>> synchronizationTasks = new();
		var projectUser = new ProjectUser(userAccount.UserAccountId, userAccount.FullName, userAccount.Email);
		var activeProjects = _activeProjectMonitor?.ActiveProjectIds;
		var timer = Stopwatch.StartNew();

		var syncRequired = false;
		// Any BackgroundSyncRequired raised during this pass marks it as having needed a sync,
		// which raises the summary log to Information level.
		BackgroundSyncRequired += (sender, e) => { syncRequired = true; };

		foreach (var project in availableProjects)
			if (project.IsLocal)
				_logger.LogTrace("{0} is a local only project", project.Name);
			else if (activeProjects != null && activeProjects.Contains(project.ProjectId) && _mutex.IsAppRunning())
				_logger.LogDebug(
					"App is running, so skipping synchronize of active project {0}",
					project.Name);
			else
				synchronizationTasks.Add(Task.Run(() => SynchronizeProject(project, projectUser, userAccount),
					_cancellationToken.Token));

		if (synchronizationTasks.Count > 0)
			await Task.WhenAll(synchronizationTasks);

		// With no projects to sync this counts as all pushed.
		bool allPushed = synchronizationTasks.Count == 0 || synchronizationTasks.All(t => t.Result);

		_logger.Log(syncRequired || timer.ElapsedMilliseconds > 1000 ? LogLevel.Information : LogLevel.Debug,
			"{0} project checked for synchronization in {1:N3} seconds. All projects pushed: {2}",
			synchronizationTasks.Count, timer.Elapsed.TotalSeconds, allPushed);

		// Returns false while the app runs, even if every pushed project succeeded, because
		// skipped active projects may still hold changes.
		return allPushed && !_mutex.IsAppRunning();
	}

	/// <summary>
	///     Uses a circuit breaker pattern to prevent syncing while unauthorized or degenerate conditions.
	/// </summary>
	private SyncAuthCircuitBreaker GetAuthCircuitBreaker(LocalStorageInfo project)
	{
		return _authBreakers.GetOrAdd(project.ProjectId, _ => new SyncAuthCircuitBreaker());
	}

	/// <summary>
	/// Gets the authentication provider.
	/// <para>
	/// Should be cached for more than one synchronization in case refresh tokens are included which can only be used once.
	/// </para>
	/// </summary>
	private GalsanexBackendAuthorizationTokenProvider GetAuthTokenProvider(LocalStorageInfo project,
		UserAccount userAccount)
	{
		// Projects sync in parallel, so creation and replacement of the cached provider must not
		// interleave.
		lock (this)
		{
			// The provider is keyed only on user; its service URI comes from whichever project
			// created it first.
			if (_lastAuthTokenProvider?.userAccountId == userAccount.UserAccountId) return _lastAuthTokenProvider.Value.provider;

			_logger.LogInformation("Creating new auth token provider");
			// The old provider is disposed only when the user changes.
			_lastAuthTokenProvider?.provider.TryDispose();
			var tokenProvider = new GalsanexBackendAuthorizationTokenProvider(_userAccountManager, new BackgroundAuthenticationService(), new LicenseManagerService(), new ServiceSettings { GalsanexBackendUrl = project.ServiceUri.AbsoluteUri }, _loggerFactory);
			_lastAuthTokenProvider = (userAccount.UserAccountId, tokenProvider);

			return tokenProvider;
		}
	}
}
