/*
 * Provides photo capture and photo picking for the WPF app. Capture starts a watcher on the
 * pictures folders, launches the Windows Camera app through its URI and finds its process by name.
 * It then waits for the first new JPEG file, the camera exiting, or cancellation. A found file is
 * wrapped in a result object that owns the camera process: the result waits until the file can be
 * opened and decoded, closes the camera, and copies the image into a shared temporary directory.
 * Picking shows an open-file dialog on the UI thread instead.
 */
using DorneBex.Core.IO;

using Microsoft.Extensions.Logging;
using Microsoft.Win32;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

using Galsanex.Properties;
using Galsanex.Services;

using WpfStringResources = Galsanex.Wpf.Properties.StringResources;
using WPFApp = System.Windows.Application;
using IApplication = System.IApplication;
using Windows.Storage;
using Windows.System;
using Mvvm.Core.Notification;
using Mvvm.Core;

namespace Galsanex.Wpf.Services;

internal sealed class WpfMediaService(IApplication application) : IMediaService
{
    private readonly IApplication _application = application ?? throw new ArgumentNullException(nameof(application));

    /// <summary>
    /// Launch waits up to 5 seconds for the camera process, polling every 100 ms, so roughly 50
    /// checks.
    /// </summary>
    private static readonly TimeSpan CameraLaunchTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan CameraLaunchSpinPeriod = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Upper bound for polling until the captured file opens and decodes, added on top of the fixed
    /// 1.6 s initial delay in GetFilePath.
    /// </summary>
    private static readonly TimeSpan ImageExtractionTimeout = TimeSpan.FromSeconds(10);

    public async Task<IPhotoCaptureResult?> CapturePhoto(CancellationToken cancellationToken)
    {
        // The watcher is created before the camera launches so a photo saved right away is not
        // missed; disposing it when the method ends cancels its task if no file arrived.
        using var watcher = new PhotoFileWatcher();

        // Start watching for files
        var process = await LaunchCamera().ConfigureAwait(false);
        // Launch failures have already been logged or shown to the user inside LaunchCamera, so
        // this only returns null.
        if (process == null)
            return null;

        // Get a task that finishes once we get a file
        var savedPictureTask = watcher.WaitForPhoto();

        // Create a task that completes when the process has finished
        var exitedTask = process.WaitForExitAsync();

        // Wait until something finished
        var completedTask = await Task.WhenAny(
            savedPictureTask,
            exitedTask,
            cancellationToken.AwaitCancelled())
            .ConfigureAwait(false);

        // Bring our app back to the front
        BringToFront();

        // If we found a picture, return it
        if (completedTask == savedPictureTask)
        {
            // A faulted task rethrows its AggregateException through ExceptionDispatchInfo so the
            // original stack trace is kept.
            if (savedPictureTask.IsFaulted)
            {
                if (savedPictureTask.Exception != null)
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(savedPictureTask.Exception).Throw();
                return null;
            }
            // The result takes the camera process so it can close the camera once the file is
            // read, or when the result is disposed.
            return new PhotoCaptureResult(
                savedPictureTask.Result,
                process);
        }

        // Otherwise, the user probably cancelled
        cancellationToken.ThrowIfCancellationRequested();
        // Reached when the camera process exited before any JPEG appeared, so no photo is
        // returned.
        return null;
    }

    /// <summary>
    /// Runs on the UI thread, which the WPF dialog needs; returns null when the user cancels or no
    /// file name comes back.
    /// </summary>
    public Task<FilePath?> PickPhoto() => _application.InvokeOnUIAsync(() =>
        {
            var fileDialog = new OpenFileDialog()
            {
                Title = StringResources.PickAPhoto,
                Filter = WpfStringResources.Camera_ImageFileFilter,
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            };

            if (fileDialog.ShowDialog() == true &&
                !string.IsNullOrEmpty(fileDialog.FileName))
            {
                return new FilePath(fileDialog.FileName);
            }
            else
            {
                return null;
            }
        });

    /// <summary>
    /// Queued to the UI thread; with no main window there is nothing to raise, so it returns early.
    /// </summary>
    private void BringToFront() => _application.BeginInvokeOnUI(() =>
    {
        var window = WPFApp.Current.MainWindow;
        if (window == null)
        {
            return;
        }
        // Restore a minimized window first, since activating it alone would leave it minimized.
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }
        window.Activate();
        // Switching Topmost on and straight off lifts the window above the camera without leaving
        // it pinned on top.
        window.Topmost = true;
        window.Topmost = false;
        window.Focus();
    });

    public async Task<Process?> LaunchCamera()
    {
        try
        {
            Process? cameraProcess = null;

            // The camera process may not exist yet when the launch completes, so it is looked up
            // once right away and then polled.
            await Launcher.LaunchUriAsync(new Uri("microsoft.windows.camera:"));

            cameraProcess = FindCameraProcess();
            if (cameraProcess != null)
            {
                return cameraProcess;
            }

            // Wait for the camera process to show up
            await AsyncSpinWait.SpinUntil(() =>
            {
                // The lambda assigns the captured local, so after the wait cameraProcess holds the
                // found process or stays null on timeout, and the spin's own result is not needed.
                cameraProcess = FindCameraProcess();
                return cameraProcess != null;
            }, CameraLaunchTimeout, CameraLaunchSpinPeriod);

            // On timeout the user sees an error, but the launch event is still tracked and null is
            // returned.
            if (cameraProcess == null)
            {
                await UserNotification.ShowError(WpfStringResources.Camera_LaunchFailed, WpfStringResources.Camera_Error_Title);
            }

            AnalyticsWrapper.TrackEvent("Launch Camera", null);
            return cameraProcess;
        }
        catch (Exception ex)
        {
            // Any failure during launch is logged and shown to the user, and the method returns
            // null instead of throwing.
            App.Logger.LogError(ex, ex.Message);
            await UserNotification.ShowError(ex.Message, WpfStringResources.Camera_Error_Title);
            return null;
        }
    }

    /// <summary>
    /// Lower-cases each process name and matches a substring, so a name like WindowsCamera is
    /// found; the first match in enumeration order wins.
    /// </summary>
    internal static Process? FindCameraProcess() =>
        Process.GetProcesses().FirstOrDefault(p => p.ProcessName.ToLower().Contains("windowscamera"));

    private sealed class PhotoCaptureResult : IPhotoCaptureResult
    {
        /// <summary>
        /// Static, so every capture result shares one temp directory, created when the type is
        /// first used.
        /// </summary>
        private static readonly TempDirectory TempDirectory = TempDirectory.Create();
        /// <summary>
        /// Cancelled by Dispose to abort any pending delay, polling or copy in GetFilePath.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource = new();
        private Process? _cameraProcess;
        private readonly string? _capturedImagePath;
        private readonly string _fileName;

        public PhotoCaptureResult(string capturedImagePath, Process cameraProcess)
        {
            _capturedImagePath = capturedImagePath;
            _cameraProcess =cameraProcess ?? throw new ArgumentNullException(nameof(cameraProcess));
            _fileName = Path.GetFileName(capturedImagePath);
        }

        public void Dispose()
        {
            // Cancelling first stops GetFilePath's waits; CloseCamera does nothing if GetFilePath
            // already closed the camera.
            _cancellationTokenSource.Cancel();
            CloseCamera();
        }

        public async Task<FilePath?> GetFilePath()
        {
            try
            {
                var rand = new Random();
                // Started before the initial delay, so the logged and tracked times include the
                // fixed 1600 ms wait.
                var sw = Stopwatch.StartNew();
                // When we try to open an image that is being written, we get an error.
                // For Windows Camera, it takes about 1200 msec for the file to be ready to read,
                // so open it after at least 1200 msec
                await Task.Delay(1200 + 400, _cancellationTokenSource.Token).ConfigureAwait(false);

                // Left open after a successful attempt so the decoded file is copied from the same
                // stream; the finally below disposes it on every path.
                FileStream? incomingImageStream = null;
                try
                {
                    // Each attempt opens the file and fully decodes it as an image, which fails
                    // while the camera is still writing; a failed attempt closes the stream and
                    // waits a random 50 to 299 ms before retrying, for up to 10 seconds.
                    var spinSucceeded = await AsyncSpinWait.SpinUntil(async () => 
                    {
                        try
                        {
                            _cancellationTokenSource.Token.ThrowIfCancellationRequested();

                            incomingImageStream = File.Open(_capturedImagePath!, FileMode.Open, FileAccess.Read);

                            using var _ = Image.FromStream(incomingImageStream);

                            // We're good. Move on.
                            return true;
                        }
                        catch (Exception)
                        {
                            if (incomingImageStream != null)
                            {
                                incomingImageStream.Dispose();
                                incomingImageStream = null;
                            }
                            // With the token cancelled, this delay throws
                            // OperationCanceledException, which is how a cancellation caught just
                            // above still ends the poll.
                            await Task.Delay(rand.Next(50, 300), _cancellationTokenSource.Token).ConfigureAwait(false);
                            return false;
                        }
                    }, timeout: ImageExtractionTimeout).ConfigureAwait(false);

                    // Did the above throw a timeout exception?
                    if (!spinSucceeded || incomingImageStream == null)
                    {
                        // A false spin result or a missing stream both surface as a
                        // TimeoutException, which the outer catch logs and rethrows.
                        throw new TimeoutException(WpfStringResources.Error_PhotoExtractionTimeout);
                    }

                    App.Logger.LogInformation($"Photo {_fileName} created. Read cool-down expired after {sw.ElapsedMilliseconds}");

                    // Seconds are formatted with N0, so an elapsed time of 2.4 seconds is recorded
                    // as "2".
                    AnalyticsWrapper.TrackEvent("Photo Created", new Dictionary<string, string>()
                    {
                        { "time", sw.Elapsed.TotalSeconds.ToString("N0") },
                        { "extension", Path.GetExtension(_capturedImagePath) }
                    });

                    // The camera is closed as soon as the file is readable, before the copy
                    // starts.
                    CloseCamera();

                    // Create the file path for copying
                    FilePath tempFilePath = TempDirectory.Directory.CombineWithFilePath(_fileName);
                    TempDirectory.Directory.Touch();

                    // Write to file
                    incomingImageStream.Seek(0, SeekOrigin.Begin);
                    // Decoding moved the stream position, so it is rewound before the whole file
                    // is copied into the temp directory with an 81920-byte buffer.
                    using (FileStream outgoingImageStream = File.Create(tempFilePath))
                    {
                        await incomingImageStream.CopyToAsync(outgoingImageStream, 81920, _cancellationTokenSource.Token).ConfigureAwait(false);
                    }
                    return new FilePath(tempFilePath);
                }
                finally
                {
                    incomingImageStream?.Dispose();
                }
            }
            catch (OperationCanceledException)
            {
                // Both handlers only log and rethrow, so callers see the original cancellation or
                // failure.
                App.Logger.LogError("Photo capture cancelled");
                throw;
            }
            catch (Exception ex)
            {
                App.Logger.LogError(ex, "Photo capture failed");
                throw;
            }
        }

        private void CloseCamera()
        {
            if (_cameraProcess == null)
            {
                return;
            }

            try
            {
                // A graceful close is tried first; when CloseMainWindow returns false the process
                // is killed.
                if (!_cameraProcess.CloseMainWindow())
                {
                    _cameraProcess?.Kill();
                }
            }
            catch (Exception e)
            {
                // Failures are logged rather than thrown, and the finally clears the field either
                // way, so a second call, such as Dispose after GetFilePath, returns at once.
                App.Logger.LogError(e, "Failed to close camera process");
            }
            finally
            {
                _cameraProcess = null;
            }
        }
    }

    /// <summary>
    /// Completes one task with the first .jpg or .jpeg file created anywhere under the MyPictures
    /// and CommonPictures folders.
    /// </summary>
    private sealed class PhotoFileWatcher: IDisposable
    {
        /// <summary>
        /// Holds the watchers plus a disposable that cancels the pending task, so disposing it
        /// tears down everything at once.
        /// </summary>
        private readonly System.Reactive.Disposables.CompositeDisposable _cleanup;
        private readonly TaskCompletionSource<FilePath?> _completionSource;

        public PhotoFileWatcher()
        {
            this._completionSource = new TaskCompletionSource<FilePath?>();
            this._cleanup = new System.Reactive.Disposables.CompositeDisposable()
            {
                System.Reactive.Disposables.Disposable.Create(() => this._completionSource.TrySetCanceled()),
            };

            var desktopFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            var desktopWatcher = new FileSystemWatcher(desktopFolderPath)
            {
                IncludeSubdirectories = true,
                EnableRaisingEvents = true,
            };
            desktopWatcher.Created += this.OnFileCreated;
            desktopWatcher.DisposeWith(this._cleanup);

            var usersFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonPictures);
            // The second watcher is skipped when both folders resolve to the same path, so one
            // tree is not watched twice.
            if (usersFolderPath != desktopFolderPath)
            {
                var usersWatcher = new FileSystemWatcher(usersFolderPath)
                {
                    IncludeSubdirectories = true,
                    EnableRaisingEvents = true,
                };
                usersWatcher.Created += this.OnFileCreated;
                usersWatcher.DisposeWith(this._cleanup);
            }
        }

        public void Dispose()
        {
            // Cancelling before the watchers are disposed means a caller still waiting sees a
            // cancelled task; once a result is set this does nothing.
            this._completionSource.TrySetCanceled();
            this._cleanup.Dispose();
        }

        public Task<FilePath?> WaitForPhoto()
        {
            return this._completionSource.Task;
        }

        /// <summary>
        /// Files with other extensions are ignored, and only the first JPEG sets the result,
        /// because later TrySetResult calls do nothing.
        /// </summary>
        private void OnFileCreated(object sender, FileSystemEventArgs e)
        {
            try
            {
                var filePath = new FilePath(e.FullPath);
                if (!filePath.HasExtension("jpg") && !filePath.HasExtension("jpeg"))
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                // A path that can't be checked is logged and skipped rather than ending the wait.
                App.Logger.LogError(ex, "Failed to determine if file is an image");
                return;
            }
            this._completionSource.TrySetResult(new FilePath(e.FullPath));
        }
    }
}
