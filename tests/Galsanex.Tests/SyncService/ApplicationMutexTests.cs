using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Galsanex.SyncService;
using Xunit;

namespace Galsanex.Tests.SyncService;

/// <summary>
/// The sync service's ApplicationMutex (Galsanex.SyncService, compiled into the tests from its source) keeps out of the way of a
/// running desktop program by looking for its process.
/// </summary>
public class ApplicationMutexTests
{
    [Fact]
    public void The_running_app_check_finds_a_process_named_as_the_desktop_program_s_executable()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "Galsanex.sln")))
        {
            root = root.Parent!;
        }
        var executable = XDocument.Load(Path.Combine(root.FullName, "008_Galsanex", "Galsanex.Wpf.csproj"))
            .Descendants("AssemblyName").Single().Value;
        // A process of the desktop program's name: /bin/sleep copied under that name.
        var folder = Directory.CreateTempSubdirectory("galsanex-app-");
        var path = Path.Combine(folder.FullName, executable);
        File.Copy("/bin/sleep", path);
        using var app = Process.Start(path, "60");
        try
        {
            // The constructor sets a Windows access list on the mutex, which Linux lacks; the check needs only the
            // timer it keeps.
            var mutex = (ApplicationMutex)RuntimeHelpers.GetUninitializedObject(typeof(ApplicationMutex));
            typeof(ApplicationMutex).GetField("_timer", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(mutex, new Stopwatch());

            Assert.True(mutex.IsAppRunning());
        }
        finally
        {
            app.Kill();
            app.WaitForExit();
            folder.Delete(true);
        }
    }
}
