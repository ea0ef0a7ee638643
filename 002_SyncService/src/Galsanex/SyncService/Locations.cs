using Galsanex.Model;

namespace Galsanex.SyncService;

/// <summary>
/// Where the service finds the desktop app's files. The root is the app's user data folder, which
/// the app passes with --user-data-path; the accounts, the project registries and the project
/// databases are the app's own files under it.
/// </summary>
public static class Locations
{
	/// <summary>
	/// Set from --user-data-path before any file is read; without it, the folder the app uses by
	/// default.
	/// </summary>
	public static string LocalUserAppDataRoot { get; set; } = new Galsanex.Locations().LocalUserAppDataRoot;

	/// <summary>
	/// The app's folder layout under <see cref="LocalUserAppDataRoot"/>, for the app's classes that
	/// take an <see cref="ILocations"/>.
	/// </summary>
	public static ILocations App { get; } = new AppLocations();

	public static string LogsDirectory => Path.Combine(LocalUserAppDataRoot, "logs");

	private sealed class AppLocations : Galsanex.Locations
	{
		public override string LocalUserAppDataRoot => Locations.LocalUserAppDataRoot;
	}
}
