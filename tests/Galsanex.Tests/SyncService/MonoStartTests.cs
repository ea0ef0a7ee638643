using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Host;
using Galsanex.Model;
using Galsanex.Storage;
using Galsanex.Storage.Model;
using Galsanex.Subscription;
using Galsanex.Services;
using Galsanex.Tests.Core;
using Galsanex.Tests.Storage;
using Newtonsoft.Json;
using Xunit;

namespace Galsanex.Tests.SyncService;

/// <summary>
/// The sync service's Mono build (Galsanex.SyncService.exe, which the solution builds where Mono is installed),
/// started as the desktop starts it, under Mono on an Xvfb display.
/// </summary>
public class MonoStartTests
{
    private const string Mono = "/usr/bin/mono";
    private const string UserId = "user-1";

    /// <summary>
    /// A test that runs only where Mono (with its Windows Forms) is installed, as the Mono build does.
    /// </summary>
    public sealed class MonoFactAttribute : FactAttribute
    {
        public MonoFactAttribute()
        {
            if (!File.Exists("/usr/lib/mono/4.5/System.Windows.Forms.dll"))
                Skip = "Mono is not installed";
        }
    }

    [MonoFact]
    public async Task The_exe_wants_a_user_id_and_with_an_account_and_a_cloud_project_syncs_until_the_licence_is_refused()
    {
        var exe = ServiceExecutable();
        using var xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -nolisten tcp") { RedirectStandardOutput = true })!;
        var display = ":" + xvfb.StandardOutput.ReadLine();
        using var temp = new TempProject();
        try
        {
            using (var bare = Start(exe, display))
            {
                Assert.True(bare.WaitForExit(60_000));
                Assert.Equal(1, bare.ExitCode);
                Assert.Contains("Missing value for --user-id", bare.StandardError.ReadToEnd());
            }

            using var licensing = new LicensingServerStandIn();
            await AddAccountAndCloudProject(temp, licensing.Address);
            // as the desktop starts it, with no project open there
            var activeProject = Path.Combine(temp.Folder, "Projects", UserId, ".active.json");
            using var service = Start(exe, display, "--user-data-path", temp.Folder, "--user-id", UserId, "--active-prj-path", activeProject,
                "--licensing-url", licensing.Address.ToString());
            try
            {
                var log = await WaitForLog(Path.Combine(temp.Folder, "logs"), "Not authorized to synchronize Trees");
                Assert.Contains("Starting sync service", log);
                Assert.Contains("Local license token has expired, fetching updated license", log);
                Assert.DoesNotContain("[ERR]", log);
                Assert.False(service.HasExited);
            }
            finally
            {
                Process.GetProcessById(service.Id).Kill();
            }
            Assert.True(service.WaitForExit(30_000));
        }
        finally
        {
            xvfb.Kill();
            xvfb.WaitForExit();
        }
    }

    private static string ServiceExecutable()
    {
        // the tests' own configuration folder: bin/Galsanex.Tests/<configuration>/net10.0
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "Galsanex.sln")))
            root = root.Parent!;
        var exe = Path.Combine(root.FullName, "002_SyncService", "bin", "Galsanex.SyncService", configuration, "netstandard2.1", "Galsanex.SyncService.exe");
        Assert.True(File.Exists(exe), $"{exe} is not built (build the solution)");
        return exe;
    }

    private static Process Start(string exe, string display, params string[] arguments)
    {
        var start = new ProcessStartInfo(Mono) { RedirectStandardError = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(exe);
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        start.Environment["DISPLAY"] = display;
        return Process.Start(start)!;
    }

    /// <summary>
    /// The app's files under its user data root: a signed-in account whose licence has expired, and the account's
    /// project registry with one cloud project, whose service is on this machine.
    /// </summary>
    private static async Task AddAccountAndCloudProject(TempProject temp, Uri service)
    {
        var locations = new RootLocations(temp.Folder);
        var assignment = new LicenseAssignment("la-1", UserId, "sub-1", "Plan", "Licence", "Premium", "Owner", "owner@example.org",
            true, DateTime.UtcNow.AddDays(-1), null, "Active", new LicenseToken("eyJhbGciOiJSUzI1NiJ9.eyJzdWIiOiJ1c2VyLTEifQ.c2lnbmF0dXJl", "refresh", "la-1"), isSelected: true);
        var accounts = new AccountRepository(locations, UserAccessServiceTests.Fake<LorroMex.Logging.ILogger>.Create());
        await accounts.AddUserAccountAsync(new UserAccount(UserId, "User", new[] { "user@example.org" }, new[] { assignment }));
        await accounts.SetActiveAccountAsync(UserId);

        var folder = Path.Combine(locations.LocalUserProjectDatabasesRoot, UserId);
        Directory.CreateDirectory(folder);
        var project = new LocalStorageInfo("Trees", "sub-1", "project-1", false, Path.Combine(folder, "project-1" + DataStorage.Extension), UserId,
            ServiceUri: service);
        using (var storage = new DataStorage(temp.Logger))
            await storage.Create(project, new ProjectUser(UserId, "User", "user@example.org"), isEmpty: true);
        await File.WriteAllTextAsync(Path.Combine(locations.LocalUserProjectDatabasesRoot, UserId + ProjectRegistry.RegistryFileSuffix),
            JsonConvert.SerializeObject(new Dictionary<string, LocalStorageInfo> { [project.ProjectId] = project }));
    }

    private static async Task<string> WaitForLog(string folder, string line)
    {
        var text = "";
        for (var i = 0; i < 150 && !text.Contains(line); i++)
        {
            await Task.Delay(200);
            text = string.Concat(Directory.Exists(folder) ? Directory.GetFiles(folder).Select(ReadShared) : []);
        }
        Assert.True(text.Contains(line), $"The log lacks \"{line}\":\n{text}");
        return text;
    }

    private static string ReadShared(string path)
    {
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd();
    }

    private sealed class RootLocations(string root) : Locations
    {
        public override string LocalUserAppDataRoot => root;
    }
}
