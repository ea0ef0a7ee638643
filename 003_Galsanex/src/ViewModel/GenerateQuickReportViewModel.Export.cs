/*
 * Runs a report export for the chosen format. It first checks that a format is picked and that the
 * user's access level allows it. It then saves the format as the last one used, sends formats that
 * need setup to their wizard step, and lets a PreviewExport subscriber take over the export.
 * Otherwise it shows a progress dialog and runs the exporter for that format on a worker thread,
 * passing any file path it produces to OnExportComplete. Cancellation uses one optional token
 * source, whose registered callback puts the progress message into a cancelling state; nested
 * finally blocks dispose the source, the progress context and the registration.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DorneBex.Core; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Data.Export;
using Galsanex.Properties;
using Galsanex.Services;
using Galsanex.ViewModel.ReportWizard;

namespace Galsanex.ViewModel;

public partial class GenerateQuickReportViewModel : ScreenViewModel<GenerateQuickReportMessage>, ISearchViewModelParent
{
    /// <summary>
    /// Callers invoke this more than once for setup formats: the first call opens the setup step
    /// and returns, and a call made while that step is current goes on to the export itself.
    /// </summary>
    public async Task Export()
    {
        if (ExportFormat is null)
        {
            await ToastNotification.ShowWarning(StringResources.Report_SelectExportFormat);
            return;
        }

        // A format above the user's access level (listed with its RequiredAccess) is refused with
        // the access message, as the desktop's locked format is.
        if (SelectedFormat is { } format && _userAccessService is { } access && access.UserAccessLevel < format.RequiredAccess)
        {
            await access.ShowUserAccessNotification(access.UserAccessLevel, format.RequiredAccess, format.Text);
            return;
        }

        if (ExportFormat == FileFormats.Pdf && App.Platform != ApplicationPlatform.MobileAndroid)
        {
            await UserNotification.ShowNormal(StringResources.NotAvailableOnMobileMessage, string.Empty);
            return;
        }

        // The format is saved before any setup step is shown, so a format the user only got as far
        // as configuring is still remembered.
        if (ExportFormat != AppSettings.LastExportFormat)
        {
            AppSettings.LastExportFormat = ExportFormat;
            await AppSettings.Save();
        }

        // Each of these checks returns after showing its step, so the export only starts once the
        // matching setup step is the current wizard step.
        if (ExportFormat == FileFormats.Geopackage && CurrentWizardStep is not GeoPackageSetupStep)
        {
            await ShowGeoPackageSetup();
            return;
        }

        if (ExportFormat == FileFormats.FileGeoDatabase && CurrentWizardStep is not FileGeodatabaseSetupStep)
        {
            await ShowFileGeodatabaseSetup();
            return;
        }

        if (ExportFormat == FileFormats.KmlKmz && CurrentWizardStep is not KmlKmzSetupStep)
        {
            await ShowKmlSetup();
            return;
        }

        if (ExportFormat == FileFormats.Csv && CurrentWizardStep is not CsvSetupStep)
        {
            await ShowCsvSetup();
            return;
        }

        // On non-Android platforms a FileGeoDatabase export goes through the backend. That path
        // skips the preview hook and asks for confirmation instead.
        var isBackendGdb = ExportFormat == FileFormats.FileGeoDatabase && App.Platform is not ApplicationPlatform.MobileAndroid;
        if (!isBackendGdb)
        {
            // A subscriber can set HandlingTask for asynchronous work, which is awaited before
            // Handled is read, so Handled may be set after that work finishes.
            var previewArgs = new HandledEventArgs();
            PreviewExport?.Invoke(this, previewArgs);
            if (previewArgs.HandlingTask is not null)
            {
                await previewArgs.HandlingTask;
            }
            if (previewArgs.Handled)
            {
                Logger.LogInformation(message: "Export was handled externally");
                return;
            }
        }

        if (isBackendGdb)
        {
            if (!await ConfirmBackendGeodatabaseConversion())
            {
                Logger.LogInformation(message: "User cancelled the online geodatabase conversion");
                return;
            }
        }

        CancellationTokenSource? cancellationTokenSource = null;
        IAsyncDisposable? cancellingProgress = null;
        // Without a token source the token is CancellationToken.None, so the callback registered
        // below never runs and Task.Run is never cancelled.
        if (UserCanCancelReportGeneration())
        {
            cancellationTokenSource = new CancellationTokenSource();
        }

        CancellationToken token = cancellationTokenSource?.Token ?? CancellationToken.None;
        ProgressMessage? msg = null;
        // On cancel, the callback switches the dialog to indeterminate progress with a cancelling
        // title. It also detaches and disposes the message's own token source. The context object
        // it returns is disposed in the inner finally.
        CancellationTokenRegistration cancellationRegistration = token.Register(() =>
        {
            cancellingProgress = msg!.ChangeContextAsync();
            msg.ChangeProgress(global::Mvvm.Core.Progress.Indeterminate);
            msg.CancellationTokenSource?.Dispose();
            msg.CancellationTokenSource = null;
            msg.ChangeTitle(StringResources.CancellingMessage);
        });
        try
        {
            // The screen appears again when the progress closes; it keeps its state (format, step),
            // as around the wizard's own popups.
            SkipReload = true;
            // ConfigureAwait(false) lets the code after this await run off the calling context, as
            // with the other awaits that use it.
            msg = await ProgressMessage.ShowAsync(
                title: string.Format(StringResources.Report_Exporting, ExportFormat.Value.ToDisplayText()),
                useProgressDialog: true,
                cancellationTokenSource: cancellationTokenSource).ConfigureAwait(false);
            try
            {
                // The exporters below expect the reports directory to exist, so it is created
                // first if missing.
                if (!System.IO.Directory.Exists(Locations.ReportsDirectory))
                {
                    Logger.LogWarning($"Creating export directory {Locations.ReportsDirectory}");
                    System.IO.Directory.CreateDirectory(Locations.ReportsDirectory);
                }

                string? filepath = null;
                // Excel and KmlKmz get no token, neither in Task.Run nor in the exporter. Csv and
                // Shape pass it only to Task.Run, which skips starting when the token is already
                // cancelled. The rest also hand it to the exporter.
                switch (ExportFormat)
                {
                    case FileFormats.Excel:
                        filepath = await Task.Run(async () => await ExportToExcel(msg)).ConfigureAwait(false);
                        break;
                    case FileFormats.KmlKmz:
                        filepath = await Task.Run(async () => await GetExportKml(msg)).ConfigureAwait(false);
                        break;
                    case FileFormats.Csv:
                        filepath = await Task.Run(async () => await ExportToCsv(msg), token).ConfigureAwait(false);
                        break;
                    case FileFormats.Shape:
                        filepath = await Task.Run(async () => await ExportShape(msg), token).ConfigureAwait(false);
                        break;
                    case FileFormats.Geopackage:
                        filepath = await Task.Run(async () => await ExportToGeoPackage(msg, token), token).ConfigureAwait(false);
                        break;
                    case FileFormats.AttachmentsZip:
                        filepath = await Task.Run(async () => await GetExportArchiveFile(msg, token), token).ConfigureAwait(false);
                        break;
                    case FileFormats.Dxf:
                        filepath = await Task.Run(async () => await ExportDxf(msg, token), token).ConfigureAwait(false);
                        break;
                    case FileFormats.FileGeoDatabase:
                        // Android builds the geodatabase locally; other platforms use the backend
                        // path the user confirmed above.
                        if (App.Platform == ApplicationPlatform.MobileAndroid)
                        {
                            filepath = await Task.Run(async () => await ExportFileGeodatabase(msg, token), token).ConfigureAwait(false);
                        }
                        else
                        {
                            filepath = await Task.Run(async () => await ExportFileGeodatabaseViaBackend(msg, token), token).ConfigureAwait(false);
                        }
                        break;
                    // Only Android gets this far with Pdf, because the earlier check returns on
                    // other platforms. This return still runs both finally blocks, which hide the
                    // progress dialog.
                    case FileFormats.Pdf:
                        await UserNotification.ShowNormal(StringResources.NotAvailableOnMobileMessage, string.Empty);
                        return;
                    case FileFormats.GeoJson:
                        filepath = await Task.Run(async () => await ExportToGeoJson(msg, token), token).ConfigureAwait(false);
                        break;
                }

                // A null or empty path, for example when no case matched, only logs a warning and
                // the user gets no completion step.
                if (!string.IsNullOrEmpty(filepath))
                {
                    await OnExportComplete(filepath);
                }
                else
                {
                    Logger.LogWarning("No export filepath created");
                }
            }
            catch (NoAttachmentsExportException)
            {
                // Because it is more specific, this catch must stay ahead of the general Exception
                // catch.
                await ToastNotification.ShowWarning(StringResources.Report_ExportFailedNoAttachments);
            }
            catch (OperationCanceledException)
            {
                // This also catches TaskCanceledException, thrown when Task.Run or an exporter
                // observes the cancelled token.
                Logger.LogInformation("User cancelled export");
                await ToastNotification.ShowWarning(StringResources.Report_ExportCancelled);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, ex.Message);
                // Any other failure is logged with its exception and shown with the format's
                // display text.
                await ToastNotification.ShowError(string.Format(StringResources.Report_FailedToExport, ExportFormat?.ToDisplayText()));
            }
            finally
            {
                // The token source is released before the dialog closes; the cancelling context is
                // closed next, and then the progress itself.
                cancellationTokenSource?.Dispose();
                if (cancellingProgress is not null)
                {
                    await cancellingProgress.DisposeAsync();
                }
                await msg.Hide().ConfigureAwait(false);
            }
        }
        finally
        {
            // Disposing the registration last, after the dialog is hidden, waits for any cancel
            // callback that is still running.
            await cancellationRegistration.DisposeAsync();
        }
    }
}
