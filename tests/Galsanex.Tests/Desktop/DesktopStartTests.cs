using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using DorneBex.Core.Licensing;
using Galsanex.Ioc;
using log4net;
using log4net.Config;
using Mvvm.Core;
using Xunit;

namespace Galsanex.Tests.Desktop;

/// <summary>
/// The desktop program's start (008_Galsanex/src/Wpf: Program.Main, App.Start), on its built assembly. WPF does not run
/// here, so the program is loaded beside the tests and driven through its own classes up to where WPF begins.
/// </summary>
public class DesktopStartTests
{
    [Fact]
    public void The_start_reads_its_log_configuration_product_id_name_texts_and_icons_from_the_program_s_resources()
    {
        var resources = Desktop.Program.GetType("Galsanex.Wpf.Properties.Resources", true)!;
        string Resource(string name) => (string)resources.GetProperty(name, BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;
        string Text(string name) => (string)Desktop.Program.GetType("Galsanex.Wpf.Properties.StringResources", true)!
            .GetProperty(name, BindingFlags.Static | BindingFlags.Public)!.GetValue(null)!;

        // As Log4NetConfigure does on first start: the log's path set, then the configuration read; the program's
        // own logger writes to that file, which stays readable while the program runs (the log view tails it).
        var folder = Directory.CreateTempSubdirectory("galsanex-desktop-");
        var log = Path.Combine(folder.FullName, "Log.txt");
        GlobalContext.Properties["log_path"] = log;
        var repository = LogManager.GetRepository(Desktop.Program);
        XmlConfigurator.Configure(repository, new MemoryStream(Encoding.UTF8.GetBytes(Resource("ReleaseLogConfig"))));
        try
        {
            Desktop.LogProvider().GetLogger("Start").Info("Starting the desktop program");
            Assert.Contains("Starting the desktop program", File.ReadAllText(log));
        }
        finally
        {
            repository.Shutdown();
            folder.Delete(true);
        }

        // The product id heads the machine's registration number; the provider refuses an empty one.
        var provider = (IPlatformServices)RuntimeHelpers.GetUninitializedObject(Desktop.Program.GetType("Galsanex.Wpf.WpfServiceProvider", true)!);
        Assert.NotNull(provider.RegistrationProvider);
        Assert.False(string.IsNullOrEmpty(Resource("ProductID")));

        // The second instance's warning, as App.ShowDuplicateInstanceWarning formats it.
        var warning = string.Format(Text("MultipleInstancesRunning_Message"), Resource("AppName"));
        Assert.Contains(Resource("AppName"), warning);
        Assert.DoesNotContain("{", warning);

        // The icons read the Fontello configuration on first use.
        Assert.NotNull(Desktop.Program.GetType("Galsanex.Wpf.Views.Icons.Fontello", true)!.GetProperty("Icons")!.GetValue(null));
    }

    [Fact]
    public void The_splash_image_Program_Main_shows_is_among_the_program_s_WPF_resources()
    {
        // SplashScreen looks its image up, lower-cased, in the program's <assembly>.g.resources.
        using var splash = new ResourceManager($"{Desktop.Program.GetName().Name}.g", Desktop.Program)
            .GetStream("resources/galsanex_splash.jpg");

        Assert.NotNull(splash);
        var header = new byte[3];
        splash.ReadExactly(header);
        Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF }, header);
    }

    [Fact]
    public void The_desktop_container_builds_the_view_factory_with_its_logger_and_the_view_registerer()
    {
        // App.Start makes the provider with the App, a WPF Application, which can't be made here: it is made
        // without, with the log provider its field initializer makes.
        var providerType = Desktop.Program.GetType("Galsanex.Wpf.WpfServiceProvider", true)!;
        var provider = (IPlatformServices)RuntimeHelpers.GetUninitializedObject(providerType);
        providerType.GetField("_logProvider", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(provider, Desktop.LogProvider());
        var application = System.Mvvm.Current;
        try
        {
            var container = MainModule.Initialize(WithoutWpf.Over(provider));

            var factory = container.Get<IViewFactory>();
            Assert.IsType<ViewFactory>(factory);
            Assert.Same(factory, container.Get<IViewFactory>());
            Assert.Equal("Log4NetLogger", container.Get<global::Mvvm.Core.ILog>().GetType().Name);
            Assert.Equal("GalsanexViewRegisterer", container.Get(Desktop.Program.GetType("DorneBex.CodeGen.IViewRegisterer", true)!).GetType().Name);
        }
        finally
        {
            System.Mvvm.ForceApplicationUpdate(application);
        }
    }

    [Fact]
    public void The_desktop_build_places_the_sync_service_beside_the_program()
    {
        // BackgroundSyncMonitor starts Galsanex.SyncService(.exe) from the program's folder.
        foreach (var file in new[] { "Galsanex.SyncService.dll", "Galsanex.SyncService.runtimeconfig.json", "Galsanex.SyncService.deps.json", "Serilog.dll" })
        {
            Assert.True(File.Exists(Path.Combine(Desktop.Folder, file)), file);
        }
        Assert.True(File.Exists(Path.Combine(Desktop.Folder, "Galsanex.SyncService.exe")) || File.Exists(Path.Combine(Desktop.Folder, "Galsanex.SyncService")));
    }

    /// <summary>
    /// The built desktop assembly (the solution's build makes it), in a load context of its own: the packages only
    /// it uses come from its output folder, the lower parts and packages the tests have are shared with them.
    /// </summary>
    private sealed class Desktop : AssemblyLoadContext
    {
        public static readonly string Folder = FindFolder();
        public static readonly Assembly Program = new Desktop().LoadFromAssemblyPath(Path.Combine(Folder, "Galsanex.dll"));

        private Desktop() : base("desktop program") { }

        public static ILoggerProvider LogProvider() =>
            (ILoggerProvider)Activator.CreateInstance(Program.GetType("Galsanex.Wpf.Log4NetLogProvider", true)!, true)!;

        protected override Assembly? Load(AssemblyName name)
        {
            var path = Path.Combine(Folder, name.Name + ".dll");
            if (name.Name == "Galsanex")
            {
                // the tests' own Galsanex is the mobile one
                return Program;
            }
            if (!File.Exists(path))
            {
                return null;
            }
            try
            {
                return Default.LoadFromAssemblyName(name);
            }
            catch (IOException)
            {
                return LoadFromAssemblyPath(path);
            }
        }

        private static string FindFolder()
        {
            var root = new DirectoryInfo(AppContext.BaseDirectory);
            var configuration = root.Parent!.Name;
            while (!File.Exists(Path.Combine(root.FullName, "Galsanex.sln")))
            {
                root = root.Parent!;
            }
            var project = XDocument.Load(Path.Combine(root.FullName, "008_Galsanex", "Galsanex.Wpf.csproj"));
            var folder = Path.Combine(root.FullName, "008_Galsanex", "bin", "Galsanex.Wpf", configuration,
                project.Descendants("TargetFramework").Single().Value);
            Assert.True(File.Exists(Path.Combine(folder, "Galsanex.dll")), $"the desktop program is built into {folder}");
            return folder;
        }
    }

    /// <summary>
    /// The desktop's provider as MainModule takes it, less what needs WPF: its view registerer's pairings name the
    /// WPF views (Load of the view-model factory), and its view presenter is the main window's.
    /// </summary>
    public class WithoutWpf : DispatchProxy
    {
        private IPlatformServices _provider = null!;

        public static IPlatformServices Over(IPlatformServices provider)
        {
            var platform = Create<IPlatformServices, WithoutWpf>();
            ((WithoutWpf)(object)platform)._provider = provider;
            return platform;
        }

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            if (method!.Name == nameof(IPlatformServices.Load) && method.GetParameters()[0].ParameterType == typeof(IViewModelFactory))
            {
                return null;
            }
            var result = method.Invoke(_provider, args);
            if (method.Name == nameof(IPlatformServices.Load))
            {
                ((IAppServiceRegistrar)args![0]!).Register<IViewPresenter>(() => new NoPresenter(), true);
            }
            return result;
        }
    }

    private sealed class NoPresenter : IViewPresenter
    {
        public object Content => null!;
        public object DialogContent => null!;
        public object NotificationContent { get; set; } = null!;
        public IList<string> ViewAssemblies { get; } = new List<string>();
        public Task ShowView(object nativeView, ScreenRequest request) => Task.CompletedTask;
        public Task ShowDialog(object nativeView, ScreenRequest request) => Task.CompletedTask;
        public Task HideView(ScreenRequest request) => Task.CompletedTask;
        public Task HideDialog(ScreenRequest request) => Task.CompletedTask;
    }
}
