/*
 * Gives the app's storage locations as string paths: data, documents and project database roots,
 * plus report, settings, offline layer, log, template and geoid folders. The current user's
 * project folder needs an IAccountManager and is awaited.
 */
using Galsanex.Subscription;

namespace Galsanex.Model;

public interface ILocations
{
    string LocalUserAppDataRoot { get; }
    string LocalUserAppDocumentsRoot { get; }
    string AllUserProjectDatabasesRoot { get; }
    string LocalUserProjectDatabasesRoot { get; }
    string ReportsDirectory { get; }
    string SettingsDirectory { get; }
    string OfflineLayersDirectory { get; }
    string ErrorLogsDirectory { get; }
    string ErrorLogFilepath { get; }
    string TemplatesDirectory { get; }
    string GeoidsDirectory { get; }
    Task<string> GetCurrentUserProjectDatabasesDirectory(IAccountManager accountManager);
    Task StartProcess(string filepath);
}
