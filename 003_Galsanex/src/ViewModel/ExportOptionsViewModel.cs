/*
 * Drives the export screen, where commands export the whole project as a database or GeoPackage
 * file, export its template as indented JSON, or switch to the quick report flow for data export.
 * The full and template exports build a BrowseFileEventArgs with a prepared default path and
 * attach a BrowseComplete handler. They then raise SaveFileClicked so the platform can ask the
 * user where to save. That handler does the writing, raises ExportComplete with a copy of the args
 * and hides the screen's message. Long work runs behind a ProgressMessage, and failures are logged
 * and shown to the user instead of being thrown.
 */
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.Subscription;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Galsanex.Data.Export;
using Galsanex.Model;
using Galsanex.Properties;

namespace Galsanex.ViewModel
{
    public class ExportOptionsViewModel : ScreenViewModel<ExportOptionsMessage>
    {
        private readonly IAttachmentManager _attachmentManager;
        private readonly IApplication _app;
        private readonly IAccountManager _subscriptionManager;
        private readonly IAppSettings _appSettings;
        private readonly IProjectStorage _storage;

        /// <summary>
        /// The logger goes to the base class, and locations is kept in Locations to supply the
        /// reports directory for default export paths.
        /// </summary>
        public ExportOptionsViewModel(IAttachmentManager attachmentManager, IProjectStorage storage, IApplication app, IAppSettings appSettings, ILocations locations, ILogger logger, IAccountManager subscriptionManager)
            : base(logger)
        {
            _attachmentManager = attachmentManager;
            _storage = storage;
            _app = app;
            _subscriptionManager = subscriptionManager;
            _appSettings = appSettings;
            Locations = locations;
        }

        /// <summary>
        /// Subscribers receive a fresh args object built after the file is written, so the Handled
        /// and Canceled flags checked afterwards are the ones those subscribers set.
        /// </summary>
        public event EventHandler<BrowseFileEventArgs> ExportComplete;
        protected virtual async ValueTask RaiseExportComplete(BrowseFileEventArgs e) => await ExportComplete.InvokeAsync(this, e);

        public event EventHandler<BrowseFileEventArgs> SaveFileClicked;
        protected virtual async ValueTask RaiseSaveFileRequest(BrowseFileEventArgs e) => await SaveFileClicked.InvokeAsync(this, e);

        private AsyncRelayCommand closeCommand;
        /// <summary>
        /// Created on first access, so later reads return the same command instance.
        /// </summary>
        public AsyncRelayCommand CloseCommand => closeCommand ?? (closeCommand = new AsyncRelayCommand(Close));
        private Task Close() => Message.Hide();
        public string DatabaseName => _storage.ActiveDatabaseName;

        private AsyncRelayCommand exportDataCommand;
        public AsyncRelayCommand ExportDataCommand => (exportDataCommand ??= new AsyncRelayCommand(ExportData));

        private AsyncRelayCommand exportTemplateCommand;
        public AsyncRelayCommand ExportTemplateCommand => (exportTemplateCommand ??= new AsyncRelayCommand(ExportTemplate));

        private AsyncRelayCommand fullExportCommand;
        public AsyncRelayCommand FullExportCommand => (fullExportCommand ??= new AsyncRelayCommand(ExportAll));

        public ILocations Locations { get; }

        private async Task ExportAll()
        {
            // The default path is the sanitized, lowercased database name plus ".db" in the
            // reports directory, and any file already at that path is deleted first.
            var preparedFilepath = PreparedFileNameAndPath(_storage.ActiveDatabaseName, ".db", Locations.ReportsDirectory);
            // Both formats are offered, and the extension of the chosen path decides which
            // exporter runs.
            var args = new BrowseFileEventArgs(FileFormats.Database, FileFormats.Geopackage)
            {
                FileName = this._storage.ActiveDatabaseName,
                Filepath = preparedFilepath,
                Title = string.Format(StringResources.Project_SaveProject, this._storage.ActiveDatabaseName),
                MimeType = "application/octet-stream"
            };

            // The handler is attached before SaveFileClicked is raised, so it is already in place
            // when the platform picker reports a location.
            args.BrowseComplete += async (o, eventArgs) => await eventArgs.HandleAsync(async () =>
            {
                // Falls back to the prepared default path if the picker left Filepath null.
                args.Filepath ??= preparedFilepath;

                var extension = Path.GetExtension(args.Filepath);

                // For example, "site.gpkg" goes to the GeoPackage exporter and any other
                // extension, including ".db", goes to the database copy. ExportGeopackage catches
                // its own errors, so Handled is set true here whatever the outcome.
                if (extension == ".gpkg")
                {
                    await ExportGeopackage(args.Filepath);
                    args.Handled = true;
                }
                else
                {
                    // when user picks location we'll export database
                    args.Handled = await ExportDatabase(args.Filepath);
                }

                // Only path, title, name, MIME type and formats are copied, so flags on the browse
                // args do not carry over.
                var exportCompleteArgs = new BrowseFileEventArgs(args.FileFormats)
                {
                    Filepath = args.Filepath,
                    Title = args.Title,
                    FileName = args.FileName,
                    MimeType = args.MimeType,
                };

                await RaiseExportComplete(exportCompleteArgs);

                // Hides the screen's message only if one is attached.
                if (Message != null)
                {
                    await Message.Hide().ConfigureAwait(false);
                }

                // A success toast needs a subscriber to mark the args handled and not canceled,
                // and the file must exist. iOS shows the full path, while other platforms show
                // only the file name.
                if (exportCompleteArgs.Handled && !exportCompleteArgs.Canceled && File.Exists(exportCompleteArgs.Filepath))
                {
                    await ToastNotification.ShowSuccess(string.Format(StringResources.Export_CompletedSuccessfully, _app.Platform == ApplicationPlatform.Ios ? args.Filepath : args.FileName));
                }
            }).ConfigureAwait(false);

            // platform specific browse for a place to save the file
            await RaiseSaveFileRequest(args);
        }

        private async Task ExportData()
        {
            // Without initialized storage the command only logs and returns, and the user sees
            // nothing.
            if (!_storage.IsInitialized)
            {
                Logger.LogError("Storage was not initialized for export");
                return;
            }
            await ExportToFilepath();
        }

        private async Task ExportToFilepath()
        {
            // Closes this screen's message first, so the quick report message replaces it rather
            // than stacking on top.
            await this.Message.TryHide().ConfigureAwait(false);
            await ShowExportDataOptions().ConfigureAwait(false);
        }

        private Task ShowExportDataOptions()
        {
            // The report template's path comes from CreateDefaultReport called with null.
            var message = new GenerateQuickReportMessage(new Data.Export.ReportTemplate
            {
                Path = ReportGenerationPath.CreateDefaultReport(null)
            });

            return message.Show();
        }

        private async Task ExportGeopackage(string filepath)
        {
            // The local handler copies each progress status from the exporter into this dialog.
            var msg = await ProgressMessage.ShowAsync(StringResources.Export_ExportingGeopackage, null).ConfigureAwait(false);
            void Exporter_ProgressChanged(object o, Galsanex.Model.ProgressEventArgs args)
            {
                msg.Status = args.Status;
            }
            try
            {
                try
                {
                    var exporter = new GeoPackageDataStorageExporter(filepath, _storage, _appSettings, Logger);
                    exporter.ProgressChanged += Exporter_ProgressChanged;
                    await exporter.Export(true).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    // The error is shown and logged but not rethrown, so the caller goes on to
                    // raise ExportComplete.
                    await UserNotification.ShowError(StringResources.Export_FailedGeopackage, StringResources.Export_Failed);

                    Logger.LogError(e, "Failed export to Geopackage");
                }
            }
            finally
            {
                // hide modal message box
                await msg.Hide();
            }
        }

        /// <summary>
        /// Returns true only when the attachment check, the file copy and, for projects that are
        /// not offline-only, the cleanup all finish without an exception.
        /// </summary>
        private async Task<bool> ExportDatabase(string filepath)
        {
            if (_storage.ActiveDatabasePath == null)
            {
                // Returns before any progress dialog is shown, so nothing needs hiding.
                await UserNotification.ShowError(StringResources.Export_NoDatabaseFound, StringResources.Export_FailedToExportProject);
                return false;
            }

            // The same token source goes to the progress message and the attachment downloader,
            // and CopyDatabase may also cancel it itself.
            var cancellationTokenSource = new CancellationTokenSource();
            var msg = await ProgressMessage.ShowAsync(StringResources.Export_CopyingDatabase, cancellationTokenSource: cancellationTokenSource)
                                           .ConfigureAwait(false);

            async Task CopyDatabase()
            {
                // Missing attachments are fetched before copying. A false result cancels the
                // token, so the next line throws OperationCanceledException, no file is copied,
                // and the export is reported as cancelled.
                var attachmentsExported = await ExportAttachmentDownloader.EnsureMissingAttachmentsDownloadedAsync(_attachmentManager, Logger, msg, cancellationTokenSource.Token);
                if (attachmentsExported == false)
                {
                    cancellationTokenSource.Cancel();
                }

                cancellationTokenSource.Token.ThrowIfCancellationRequested();

                // copy sqlite db file
                System.IO.File.Copy(_storage.ActiveDatabasePath, filepath, true);

                // Records the export with the offline flag as "True" or "False".
                _app.TrackEvent("export_project", new Dictionary<string, string> { { "offline", _storage.IsOfflineOnly.ToString() } });

                // When the project is not offline-only, the copied file is opened with a new
                // DataStorage and passed to CleanForExport. The using declaration disposes that
                // storage when the local function ends.
                if (!_storage.IsOfflineOnly)
                {
                    using var offlineStorage = new DataStorage(new MicrosoftLoggerAdapter(Logger));
                    await DataStorageExtensions.CleanForExport(offlineStorage, filepath);
                }
            }

            bool exported = false;
            try
            {
                // Runs the copy on the thread pool, and exceptions from CopyDatabase surface at
                // this await and reach the catch blocks below.
                await Task.Run(CopyDatabase);
                exported = true;
            }
            catch (OperationCanceledException)
            {
                await ToastNotification.ShowWarning(StringResources.Export_Cancelled);
                Logger.LogWarning("User canceled db export");
            }
            catch (Exception e)
            {
                await UserNotification.ShowError(StringResources.Export_FailedToExportDatabase, StringResources.Export_Failed);
                Logger.LogError(e, "Failed to copy database");
            }

            // Reached after success, cancellation or failure alike, since the catches take every
            // exception, so the token source is disposed and the dialog hidden in each case.
            cancellationTokenSource.Dispose();
            await msg.Hide();

            return exported;
        }

        /// <summary>
        /// Same browse-then-write flow as the full export, but it offers JSON only and writes a
        /// template file.
        /// </summary>
        private async Task ExportTemplate()
        {
            var preparedFilepath = PreparedFileNameAndPath(_storage.ActiveDatabaseName, ".json", Locations.ReportsDirectory);
            var args = new BrowseFileEventArgs(FileFormats.Json)
            {
                FileName = this._storage.ActiveDatabaseName,
                Filepath = preparedFilepath,
                Title = string.Format(StringResources.Export_ExportTemplate, this._storage.ActiveDatabaseName),
                MimeType = "text/plain, application/json"
            };
            args.BrowseComplete += async (sender, eventArgs) => await eventArgs.HandleAsync(async () =>
            {
                // Uses the prepared default path if the picker returned none.
                args.Filepath ??= preparedFilepath;

                // when user picks location we'll export template
                await ExportTemplate(args.Filepath);

                var exportCompleteArgs = new BrowseFileEventArgs(args.FileFormats)
                {
                    Filepath = args.Filepath,
                    Title = args.Title,
                    FileName = args.FileName,
                    MimeType = args.MimeType
                };

                await RaiseExportComplete(exportCompleteArgs);
                await Message.Hide();
            }).ConfigureAwait(false);
            await RaiseSaveFileRequest(args);
        }

        /// <summary>
        /// Runs off the UI thread, asks storage for the project template, serializes it indented
        /// and overwrites the file. Errors are logged and shown, and the progress dialog is hidden
        /// in the finally block.
        /// </summary>
        private async Task ExportTemplate(string filepath)
        {
            var msg = await ProgressMessage.ShowAsync(StringResources.Export_ExportingTemplate, null).ConfigureAwait(false);
            try
            {
                await Task.Run(async () =>
                {
                    Logger.LogInformation("Exporting database template");
                    ProjectTemplate pt = await _storage.ExportTemplate();
                    await File.WriteAllTextAsync(filepath, pt.Serialize(Formatting.Indented)).ConfigureAwait(false);
                }).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // The exception's own message is used as the log text.
                Logger.LogError(e, e.Message);
                await UserNotification.ShowError(StringResources.Export_FailedToExportDatabase, StringResources.Export_Failed);
            }
            finally
            {
                // hide modal message box
                await msg.Hide();
            }
        }

        /// <summary>
        /// Combines the directories, creates the result if needed, and deletes any existing file at
        /// the final path so the export starts from nothing. A null originalFileName throws at
        /// ToLower.
        /// </summary>
        private string PreparedFileNameAndPath(string originalFileName, string extension, params string[] directories)
        {
            var directory = Path.Combine(directories);
            Directory.CreateDirectory(directory);
            // Lowercases the name, then turns every character other than an ASCII letter, digit,
            // dot or hyphen into an underscore. For example, "My Site#2" becomes "my_site_2", and
            // with ".json" the result is "my_site_2.json".
            var filename = Regex.Replace(originalFileName.ToLower(), @"[^a-zA-Z0-9\.\-]", "_");
            var combinedFilepath = Path.Combine(directory, filename + extension);
            File.Delete(combinedFilepath);
            return combinedFilepath;
        }
    }
}
