/*
 * Checks a backend feed for new versions of the app through the AutoUpdater library and decides
 * whether to offer one. The constructor hooks the library's static parse and check events. Results
 * flow from the remote XML through OnParseUpdate, where pre-release tags become four-part
 * versions, then to OnCheckForUpdate and ShowUpdateMessage. These compare the offer against the
 * running build and either show the library's form or a notification with download, changelog and
 * skip actions. Because the hooks are static, Dispose is what detaches this instance from the
 * library.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Xml;
using AsyncAwaitBestPractices;
using AutoUpdaterDotNET;
using Microsoft.Extensions.Logging;
using Mvvm.Core.Notification;
using Galsanex.Model;
using Galsanex.Wpf.Properties;
using StringResources = Galsanex.Wpf.Properties.StringResources;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Net.Sockets;
using System.Net;
using System.Collections.Generic;

namespace Galsanex.Wpf;

public sealed class ApplicationUpdater : IDisposable
{
#pragma warning disable CA1805 // Remove initialization as it is the default
    /// <summary>
    /// The static events hold a reference to this instance until Dispose removes both handlers, and
    /// the library's persisted update choices go to a JSON file under the settings directory.
    /// </summary>
    public ApplicationUpdater(ILocations locations)
    {
        AutoUpdater.CheckForUpdateEvent += OnCheckForUpdate;
        AutoUpdater.ParseUpdateInfoEvent += OnParseUpdate;
        AutoUpdater.PersistenceProvider = new JsonFilePersistenceProvider(Path.Combine(locations.SettingsDirectory, "auto-update.json"));
    }
#pragma warning restore CA1805

    public void Dispose()
    {
        AutoUpdater.CheckForUpdateEvent -= OnCheckForUpdate;
        AutoUpdater.ParseUpdateInfoEvent -= OnParseUpdate;
    }

    public void CheckForUpdates(bool force = false)
    {
        // The endpoint is appended with no separator added, so the backend URL setting must
        // already end where the endpoint path begins.
        string url = string.Concat(WpfAppSettings.Current.GalsanexBackendUrl, Settings.Default.AutoUpdaterEndpoint);
        App.Logger.LogInformation($"Checking if updates are available: {url}");

        // This sets the library's static Mandatory flag before the check starts; nothing here
        // clears it for later checks in the same process.
        if (force)
        {
            AutoUpdater.Mandatory = true;
        }

        AutoUpdater.Start(url);
    }

    private static void OnParseUpdate(ParseUpdateInfoEventArgs args)
    {
        var xmlSerializer = new XmlSerializer(typeof(UpdateInfo));
        var reader = new StringReader(args.RemoteData);
        // Clearing the resolver keeps the XML reader from fetching external entities or DTDs
        // referenced by the remote feed.
        var xmlReader = new XmlTextReader(reader) { XmlResolver = null };
        var updateInfo = (UpdateInfo)xmlSerializer.Deserialize(xmlReader);

        //try to parse pre-release version
        if (updateInfo is not null)
        {
            // A pre-release display version such as "1.2.3-beta.4" takes precedence, and its
            // four-part form replaces CurrentVersion. CurrentVersion is converted only when the
            // display version doesn't parse, and a plain value like "1.2.3" is left as it is.
            var displayVersion = TryParsePreReleaseVersion(updateInfo.DisplayVersion);
            if (displayVersion is not null)
            {
                updateInfo.CurrentVersion = displayVersion.ToString();
            }
            else
            {
                var currentVersion = TryParsePreReleaseVersion(updateInfo.CurrentVersion);
                if (currentVersion is not null)
                {
                    updateInfo.CurrentVersion = currentVersion.ToString();
                }
            }
        }

        args.UpdateInfo = updateInfo;
    }

    /// <summary>
    /// Maps a semantic-version pre-release string to a four-part Version whose revision encodes the
    /// label, so ordinary Version comparison can rank it. For example, "1.2.3-beta.4+abc" loses
    /// "+abc" and splits into "1.2.3" and "beta.4"; revision 4 becomes 504, giving 1.2.3.504.
    /// Strings without "-" return null, as do labels with no "." part, whose index lookup throws
    /// and is logged.
    /// </summary>
    public static Version? TryParsePreReleaseVersion(string? preReleaseVersionString)
    {
        try
        {
            if (preReleaseVersionString?.Contains("-") == true)
            {
                // Remove build metadata if it exists
                if (preReleaseVersionString.Contains("+"))
                {
                    preReleaseVersionString = preReleaseVersionString.Split('+').First();
                }

                var mainVersionParts = preReleaseVersionString.Split('-');
                // With several hyphens only the first segment and the last are used.
                var preReleasePart = mainVersionParts.Last();  // "alpha.1"
                var revisionString = preReleasePart.Split('.')[1];

                // Set revision
                if (int.TryParse(revisionString, out int revision))
                {
                    // We use version 400 for 'alpha', 500 for 'beta', and 100 for 'dev' releases
                    if (preReleasePart.Contains("alpha"))
                    {
                        revision += 400;
                    }
                    else if (preReleasePart.Contains("beta"))
                    {
                        revision += 500;
                    }
                    else if (preReleasePart.Contains("dev"))
                    {
                        revision += 100;
                    }

                    if (Version.TryParse($"{mainVersionParts[0]}.{revision}", out var version))
                    {
                        return version;
                    }
                }
            }
        }
        catch (Exception e)
        {
            App.Logger.LogWarning(e, $"Failed to parse pre-release version: {preReleaseVersionString}");
        }

        return null;
    }

    /// <summary>
    /// Tries the app's version string as a plain Version, then as a pre-release, then falls back to
    /// the executable's file version. Version.Parse there can throw on a malformed value, which
    /// ShowUpdateMessage catches. The result is null if no source yields a version.
    /// </summary>
    private static Version? GetRunningApplicationVersion()
    {
        // Try to parse the application version first (from Version.Revision)
        if (Version.TryParse(App.Application.Version, out var version))
        {
            return version;
        }

        // Try to parse the application version as a pre-release version
        var versionFromInformationalVersion = TryParsePreReleaseVersion(App.Application.Version);
        if (versionFromInformationalVersion is not null)
        {
            return versionFromInformationalVersion;
        }

        //fall back to the file version of the product (if not in prerelease, this may not parse correctly)
        App.Logger.LogWarning("Could not parse the app version {Version}", App.Application.Version);
        var fileVersion = FileVersionInfo.GetVersionInfo(App.AppExecutablePath.Value);
        if (fileVersion.FileVersion is not null)
        {
            version = Version.Parse(fileVersion.FileVersion);
            App.Logger.LogInformation("Parsed file version as : {version}", version);
        }

        return version;
    }

    private static string? ToShortVersionString(Version? version)
    {
        if (version is null)
        {
            return null;
        }

        return $"{version.Major}.{version.Minor}.{version.Build}";
    }

#pragma warning disable SH002
    /// <summary>
    /// Receives the library's check result. Errors are reported but do not stop the flow, since the
    /// availability flag is still checked afterwards.
    /// </summary>
    private void OnCheckForUpdate(UpdateInfoEventArgs? args)
    {
        if (args == null)
        {
            App.Logger.LogWarning("Failed to check for app update");
            return;
        }

        if (args.Error != null)
        {
            var ex = args.Error;
            // Web and socket failures are left unlogged.
            if (ex is WebException or SocketException)
            {
                // Network issues are expected if your app is offline
            }
            else
            {
                App.Logger.LogError(args.Error, "App update check contained errors");
            }
        }

        App.Logger.LogDebug($"{$"Installed version: {args.InstalledVersion} Server Version: {args.CurrentVersion}"}");

        if (!args.IsUpdateAvailable)
        {
            return;
        }

        ShowUpdateMessage(args);
    }
#pragma warning restore SH002

    /// <summary>
    /// showChanges is false when the message is re-shown after opening the changelog, so the
    /// notification then omits the view-changes action.
    /// </summary>
    private void ShowUpdateMessage(UpdateInfoEventArgs args, bool showChanges = true)
    {
        // Try to parse the version from the argument
        if (!Version.TryParse(args.CurrentVersion, out var updateVersion))
        {
            // Without a comparable version the library's own form is shown and none of the local
            // checks apply.
            App.Logger.LogError($"Could not parse the update version from {args.CurrentVersion}");
            AutoUpdater.ShowUpdateForm(args);
            return;
        }

        // Failures while determining or comparing the running version are logged, and the offer
        // goes ahead.
        try
        {
            var runningVersion = GetRunningApplicationVersion();
            if (IsNewerReleaseAlreadyInstalled(runningVersion, updateVersion))
            {
                return;
            }

            // If the library reported an older installed version than the running build, the
            // running one replaces it for the download and the message.
            if (args.InstalledVersion < runningVersion)
            {
                args.InstalledVersion = runningVersion;
            }
        }
        catch (Exception ex)
        {
            App.Logger.LogError(ex, ex.Message);
        }

        // Mandatory updates use the library's form instead of the dismissible notification built
        // below.
        if (args.Mandatory.Value)
        {
            AutoUpdater.ShowUpdateForm(args);
            return;
        }

        List<NotificationAction> actions =
        [
            NotificationAction.ForAction(() => DownloadUpdate(args), StringResources.UpdateAction_Download),
        ];

        if (args.ChangelogURL is not null && showChanges)
        {
            actions.Add(NotificationAction.ForAction(() => ShowChanges(args), StringResources.UpdateAction_ViewChanges));
        }

        if (!args.Mandatory.Value || this.GetType().Assembly.GetName().Version?.Major >= updateVersion.Major)
        {
            // Skipping only records an analytics event naming the offered version.
            actions.Add(NotificationAction.ForAction(() => AnalyticsWrapper.TrackEvent($"Skip update {args.CurrentVersion}"), StringResources.UpdateAction_Cancel));
        }

        // When the args carry the feed's display version, its raw text such as "1.2.3-beta.4" is
        // shown; otherwise the version is shortened to three parts.
        var displayUpdateVersion = args is UpdateInfo { DisplayVersion: not null } info ? info.DisplayVersion : ToShortVersionString(updateVersion);
        var message = string.Format(StringResources.NewVersionAvailable_Message, Resources.AppName, displayUpdateVersion, App.Application?.Version ?? args.InstalledVersion.ToString());
        var title = string.Format(StringResources.NewVersionAvailable_Title, Resources.AppName);
        SafeFireAndForgetExtensions.SafeFireAndForget(UserNotification.ShowSuccess(message, title, [.. actions]));
    }

    public static bool IsNewerReleaseAlreadyInstalled(Version? installed, Version updateVersion)
    {
        // A running version above the feed is tracked as a pre-release event. It is logged as an
        // error only when the installed version carries no positive revision.
        if (installed > updateVersion)
        {
            App.Application.TrackEvent("pre-release-version", new Dictionary<string, string>
            {
                { "installed-version", installed.ToString() },
                { "available-version", updateVersion.ToString() },
                { "app-version", App.Application.Version }
            });

            if (installed.Revision <= 0)
            {
                App.Logger.LogError("Installed version {installed} is already greater than {updateVersion}", installed, updateVersion);
            }
        }
        else if (installed == updateVersion)
        {
            App.Logger.LogInformation("Installed version {installed} is equal to server version {updateVersion}", installed, updateVersion);
            return true;
        }

        // Compare installed to new version
        if (installed!.Revision <= 0)
        {
            // With no revision the installed build is a plain release, so only major, minor and
            // build are compared.
            var version = new Version(installed.Major, installed.Minor, installed.Build);
            var uversion = new Version(updateVersion.Major, updateVersion.Minor, updateVersion.Build);
            return version >= uversion;
        }

        // An installed pre-release of the same three-part build as a release in the feed counts as
        // older, so the release is offered.
        if ((installed > updateVersion)
            && installed.Major == updateVersion.Major && installed.Minor == updateVersion.Minor && installed.Build == updateVersion.Build
            && updateVersion.Revision <= 0)
        {
            return false;
        }

        return installed >= updateVersion;
    }

    /// <summary>
    /// Runs off the calling thread and opens the changelog with the shell's default handler. It
    /// then shows the notification again without the changes action.
    /// </summary>
    private async Task ShowChanges(UpdateInfoEventArgs args)
    {
        await Task.Run(() =>
        {
            Process.Start(new ProcessStartInfo(args.ChangelogURL!) { UseShellExecute = true });
            ShowUpdateMessage(args, false);
        }).ConfigureAwait(false);
    }

    private void DownloadUpdate(UpdateInfoEventArgs args)
    {
        App.Logger.LogInformation("Downloading update");

        try
        {
            // A successful download shuts the application down; a false result only logs a
            // warning.
            if (AutoUpdater.DownloadUpdate(args))
            {
                App.Logger.LogInformation("Shutting down after update download");
                Application.Current.Shutdown();
            }
            else
            {
                App.Logger.LogWarning("Update download was not successful");
            }
        }
        catch (Exception ex)
        {
            App.Logger.LogError(ex, ex.Message);

            UserNotification.ShowError(StringResources.UpdateDownloadFailed_Message, StringResources.UpdateDownloadFailed_Title)
                .SafeFireAndForget();
        }
    }

    /// <summary>
    /// Extends the library's event args with the feed's displayversion element, so OnParseUpdate
    /// can deserialize the whole item into one object.
    /// </summary>
    [XmlRoot("item")]
    public class UpdateInfo : UpdateInfoEventArgs
    {
        [XmlElement("displayversion")]
        public string? DisplayVersion { get; set; }
    }
}
