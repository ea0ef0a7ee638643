using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using AsyncAwaitBestPractices;
using Microsoft.Extensions.Logging;

namespace Galsanex.SyncService;

/// <summary>
///     Manages application mutex to ensure single instance operation with active process monitoring.
/// </summary>
public partial class ApplicationMutex : IDisposable
{
	private const string GalsanexAppGuid = "20230329-1DA3-4714-B302-628867440DAA";
	private readonly ILogger _logger;
	private readonly Mutex _mutex;
	private Stopwatch _timer = new();
	private CancellationTokenSource _cts = new();
	private bool _disposed;
	private bool _lastAppRunningCheck;

	public ApplicationMutex(ILogger logger, string appGuid = GalsanexAppGuid)
	{
		_logger = logger;
		// The "Global\" prefix makes the name visible across all sessions, so a second instance
		// started by another user still finds it.
		var mutexId = $"Global\\{{{appGuid}}}";

#if !MONO // Mono has no access lists on a mutex (README)
		// Granting full control to the world SID lets processes running as other users open and
		// wait on the same mutex.
		var securityIdentifier = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
		var rule = new MutexAccessRule(securityIdentifier, MutexRights.FullControl, AccessControlType.Allow);
		var mutexSecurity = new MutexSecurity();
		mutexSecurity.AddAccessRule(rule);
#endif

		// Created unowned; ownership is taken only through WaitOne, and whether the mutex already
		// existed is ignored.
		_mutex = new Mutex(false, mutexId, out _);
#if !MONO
		_mutex.SetAccessControl(mutexSecurity);
#endif

		// If this is the Galsanex process, monitor galsanex.exe
		if (appGuid == GalsanexAppGuid)
			Task.Run(MonitorGalsanexProcess).SafeFireAndForget();
	}

	public event EventHandler? GalsanexProcessExited;

	public event EventHandler? GalsanexProcessStarted;

	/// <summary>
	///     Monitors the Galsanex process and raises events when it starts or exits.
	/// </summary>
	private async Task MonitorGalsanexProcess()
	{
		Process? galsanexProcess = null;
		while (!_disposed)
		{
			try
			{
				// A new lookup happens only when no process is held or the held one has exited, so
				// a running app raises GalsanexProcessStarted once per launch.
				if (galsanexProcess == null || galsanexProcess.HasExited)
				{
					galsanexProcess?.Dispose();
					galsanexProcess = Process.GetProcessesByName("Galsanex").FirstOrDefault();

					if (galsanexProcess != null)
					{
						_logger.LogTrace("Galsanex process found with ID {0}", galsanexProcess.Id);

						GalsanexProcessStarted?.Invoke(this, EventArgs.Empty);

						// Exited is raised only when EnableRaisingEvents is set.
						galsanexProcess.EnableRaisingEvents = true;
						galsanexProcess.Exited += OnGalsanexProcessExited;
					}
				}
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Error monitoring Galsanex process");
			}

			try
			{
				// Polls every 5 seconds; cancellation from Dispose throws here and ends the loop.
				await Task.Delay(5000, _cts.Token);
			}
			catch (Exception ex)
			{
				_logger.LogTrace(ex, "Cancelling Galsanex process monitor");
				break;
			}
		}

		_logger.LogInformation("Exiting Galsanex process monitor");
		galsanexProcess?.Dispose();
	}

	private void OnGalsanexProcessExited(object? sender, EventArgs e)
	{
		_logger.LogInformation("Galsanex process has exited");
		GalsanexProcessExited?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	///     Whether the Galsanex app is running. The answer is kept for a second, so the many checks
	///     of one sync pass do not each list the processes.
	/// </summary>
	public bool IsAppRunning()
	{
		lock (_timer)
		{
			if (_timer.IsRunning && _timer.ElapsedMilliseconds < 1000)
				return _lastAppRunningCheck;

			var processes = Process.GetProcessesByName("Galsanex");
			_lastAppRunningCheck = processes.Length != 0;
			foreach (var process in processes)
				process.Dispose();
			_timer.Restart();
			return _lastAppRunningCheck;
		}
	}

	public bool WaitOne()
	{
		// Waits at most 2 seconds and returns false if another holder keeps the mutex.
		return _mutex.WaitOne(2000);
	}

	public void Release()
	{
		// Throws if the calling thread does not own the mutex, so call only after a successful
		// WaitOne on the same thread.
		_mutex.ReleaseMutex();
	}

	public void Dispose()
	{
		_logger.LogTrace("Disposing application mutex");
		_mutex.Dispose();
		
		// Cancelling wakes the monitor from its delay so it can exit without waiting out the 5
		// seconds.
		_cts.Cancel();
		_cts.Dispose();
		_disposed = true;
		GC.SuppressFinalize(this);
	}
}
