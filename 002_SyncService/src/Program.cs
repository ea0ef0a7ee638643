using AsyncAwaitBestPractices;
using DorneBex.Common.IO;
using Microsoft.Extensions.Logging;
using Serilog;
using System.Reflection;
using Galsanex.SyncService;
using Galsanex.SyncService.Properties;

class Program
{
    static async Task Main(string[] args)
    {
        // Parse command-line args early to apply --user-data-path before any file operations
        var cmd = new CommandLineArgs(args);
        if (cmd.UserId == null)
        {
            await Console.Error.WriteLineAsync("Missing value for --user-id");
            Environment.ExitCode = 1;
            return;
        }

        // Now that --user-data-path is applied, initialize logging and debug folders
        var loggerFactory = await LogConfig.ConfigureLogging();

        // Check for single-instance mutex. if mutex fails, an instance already exists.
        var mutex = new ApplicationMutex(loggerFactory.CreateLogger("Mutex"), cmd.UserId);
        // A false result means another instance holds the per-user mutex; exit code 2 tells this
        // case apart from exit code 1 for a missing user id.
        if (!mutex.WaitOne())
        {
            await Console.Error.WriteLineAsync("Failed to obtain single instance mutex");
            Log.Logger.Error("Background service is already running");
            Environment.ExitCode = 2;
            return;
        }
        try
        {
            ApplicationConfiguration.Initialize();

            // Create a notify icon for the tray
            var notifyIcon = new NotifyIcon();

            // Create the background sync service
            var notified = false;
            var syncService = new BackgroundSyncService(cmd.UserId, loggerFactory);
            // The balloon is shown at most once however many times the event fires; the lock
            // guards the notified flag against concurrent raises.
            syncService.BackgroundSyncRequired += (sender, eventArgs) =>
            {
                // Inform the user that the app has fired up in the background
                lock (notifyIcon)
                {
                    if (notified)
                        return;

                    notified = true;
                    notifyIcon.ShowBalloonTip(1000, StringResources.BalloonTip_Title, StringResources.BalloonTip_RunningInBackground, ToolTipIcon.Info);
                }
            };
            // The sync task is started without being awaited so the message loop can run; its
            // state is only read from the tray click handler.
            var syncTask = syncService.Run();

            // Create context menu and items for the notify icon's context menu
            var contextMenu = new ContextMenuStrip();
            var exitItem = new ToolStripMenuItem(StringResources.TrayIcon_Exit);
            exitItem.Click += async (_, _) =>
            {
                Log.Logger.Information("EXITING APP from tray ICON request");
                notifyIcon.Visible = false;
                // Disposing the sync service before Application.Exit lets it stop cleanly while
                // the message loop is still alive.
                await syncService.DisposeAsync();
                Application.Exit();
            };
            contextMenu.Items.Add(exitItem);

            // Configure notify icon
            var asm = Assembly.GetExecutingAssembly();
            var res = asm.GetManifestResourceStream("Galsanex.SyncService.galsanex_icon.ico");
            try
            {
                if (res != null)
                    notifyIcon.Icon = new Icon(res);
                notifyIcon.Text = StringResources.TrayIcon_Tooltip;
                notifyIcon.Visible = true;
                notifyIcon.ContextMenuStrip = contextMenu;
                notifyIcon.MouseClick += (_, e) =>
                {
                    Log.Logger.Information("USER mouse click. Sync Task complete {0}", syncTask.IsCompleted);
                    // Only respond to left clicks.
                    if (e.Button != MouseButtons.Left)
                        return;

                    notifyIcon.BalloonTipTitle = StringResources.BalloonTip_Title;
                    // A faulted task shows its exception message; otherwise the text reports
                    // complete or still synchronizing.
                    notifyIcon.BalloonTipText = syncTask.Exception?.Message ?? (syncTask.IsCompleted ? StringResources.BalloonTip_SyncComplete : StringResources.BalloonTip_Synchronizing);
                    notifyIcon.BalloonTipIcon = ToolTipIcon.Info;
                    notifyIcon.ShowBalloonTip(2000);
                };

                // Blocks on a message loop with no main form until Application.Exit is called from
                // the tray menu.
                Application.Run();

                // Runs a second time after a tray exit, since the Exit handler already disposed
                // the service.
                await syncService.DisposeAsync();
            }
            finally
            {
                if (res != null)
                    await res.DisposeAsync();
            }
        }
        finally
        {
            // Release is in the finally so the per-user lock is freed even if UI setup throws.
            mutex.Release();
            mutex.Dispose();
        }

        Log.Logger.Information("END");
    }
}

static class ApplicationConfiguration
{
    /// <summary>
    ///  Initializes the application.
    /// </summary>
    public static void Initialize()
    {
        // To customize application configuration such as set high DPI settings or default font,
        // see https://aka.ms/applicationconfiguration.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
#if !MONO // not in Mono's Windows Forms
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
    }
}
