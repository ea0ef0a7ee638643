using Galsanex.SyncService;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Extensions.Logging;

namespace DorneBex.Common.IO;

/// <summary>
/// Logging of the sync service: Serilog writes a daily file in the logs folder under the user data
/// root, and the service's classes log to it through a Microsoft.Extensions.Logging factory.
/// </summary>
public static class LogConfig
{
	/// <summary>
	/// Call once --user-data-path is applied, since the logs folder lies under it. Sets
	/// <see cref="Log.Logger"/> and returns the factory over it.
	/// </summary>
	public static Task<ILoggerFactory> ConfigureLogging()
	{
		Directory.CreateDirectory(Locations.LogsDirectory);
		Log.Logger = new LoggerConfiguration()
			.MinimumLevel.Debug()
			.WriteTo.File(Path.Combine(Locations.LogsDirectory, "Galsanex.SyncService-.log"), rollingInterval: RollingInterval.Day, retainedFileCountLimit: 7)
			.CreateLogger();
		ILoggerFactory loggerFactory = new SerilogLoggerFactory(Log.Logger, dispose: true);
		return Task.FromResult(loggerFactory);
	}
}
