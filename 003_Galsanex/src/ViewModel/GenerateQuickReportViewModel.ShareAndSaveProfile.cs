/*
 * Exports the current report in the chosen file format, then either opens the file or shows a
 * success toast that offers to show it in its folder. It also saves the report settings as a named
 * template. Share runs the exporter for the format on a thread-pool task behind a progress message
 * that can be cancelled. SaveReportProfileAsync picks a free or confirmed name, stores the
 * template under "report_template" and records it in _appliedProfileName. That field is read on
 * later saves.
 */
#nullable enable
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.Input;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Galsanex.Data.Export;
using Galsanex.Model;
using Galsanex.Properties;

namespace Galsanex.ViewModel
{
  public partial class GenerateQuickReportViewModel : ScreenViewModel<GenerateQuickReportMessage>, ISearchViewModelParent
  {
    #region Commands

    [RelayCommand]
    public async Task Share()
    {
      if (await CreatingReport())
        return;
      // Pending apply errors are cleared and this call ends, so a later call to Share can proceed.
      if (ApplyErrors != null)
      {
        ApplyErrors = null;
        return;
      }

      var cancel = new CancellationTokenSource();
      var msg = new ProgressMessage(StringResources.Report_Generating, null, true, cancel);
      var token = cancel.Token;

      ProgressMessage? cancellingProgress = null;
      // Cancelling shows a second "cancelling" progress message. It is dismissed only when the
      // export finishes without throwing.
      token.Register(() =>
      {
        cancellingProgress = new ProgressMessage(StringResources.Report_Cancelling, progress: null, showAlert: true);
        cancellingProgress.Show().SafeFireAndForget();
      });

      try
      {
        // Lets the cancel command re-check whether it can run now that an export is starting; the
        // outer finally does the same once it ends.
        cancelCommand.NotifyCanExecuteChanged();

        string filepath;
        try
        {
          // Only some exporters receive the token. FileGeoDatabase runs locally on Android and
          // through ExportFileGeodatabaseViaBackend on every other platform.
          filepath = ExportFormat switch
          {
            FileFormats.Excel => await Task.Run(() => ExportToExcel(msg)),
            FileFormats.KmlKmz => await Task.Run(() => GetExportKml(msg)),
            FileFormats.Csv => await Task.Run(() => ExportToCsv(msg)),
            FileFormats.Shape => await Task.Run(() => ExportShape(msg)),
            FileFormats.Geopackage => await Task.Run(() => ExportToGeoPackage(msg, token)),
            FileFormats.AttachmentsZip => await Task.Run(() => GetExportArchiveFile(msg, token)),
            FileFormats.Dxf => await Task.Run(() => ExportDxf(msg, token)),
            FileFormats.FileGeoDatabase when App.Platform == ApplicationPlatform.MobileAndroid => await Task.Run(() => ExportFileGeodatabase(msg, token)),
            FileFormats.FileGeoDatabase => await Task.Run(() => ExportFileGeodatabaseViaBackend(msg, token)),
            FileFormats.GeoJson => await Task.Run(() => ExportToGeoJson(msg, token)),
            _ => throw new NotSupportedException($"{ExportFormat} Format not implemented."),
          };
        }
        finally
        {
          // Dismissed even when the exporter throws, so the progress message never stays open.
          await msg.DismissAsync();
        }

        // A null path shows nothing but still lets the cancelling message be dismissed.
        if (filepath != null)
        {
          if (IsAnyShareMenuItemSelected)
          {
            await Locations.StartProcess(filepath);
          }
          else
          {
            var toastMessage = string.Format(
              StringResources.Report_UnsupportedMessageFormat,
              ExportFormat?.ToDisplayText()
            );
            _ = ToastNotification.ShowSuccess(
              toastMessage,
              action: NotificationAction.ForAction(OpenInFolder, Strings.ShowInFolder)
            );
          }
        }
        if (cancellingProgress != null)
          await cancellingProgress.DismissAsync();
      }
      catch (Exception e)
      {
        var level = LogLevel.Error;
        // A ValidationException only produces an Error-level toast. Any other exception also shows
        // the error dialog, and IO or access errors lower the toast to Warning.
        if (e is not ValidationException)
        {
          level = e is IOException or UnauthorizedAccessException ? LogLevel.Warning : level;
          _ = WarningMessage.ShowError().ConfigureAwait(false);
        }
        _ = new NotificationToastMessage(e.Message) { Level = level }.Show();
      }
      finally
      {
        cancelCommand.NotifyCanExecuteChanged();
      }
    }

    #endregion

    public async Task SaveReportProfileAsync(string profileName)
    {
      var reportName = profileName;
      // With copy 1 the name is used as given. For example, if "Survey" exists and the user picks
      // Keep Both, the loop tries "Survey - 2", then "Survey - 3", and so on.
      for (int copy = 1; ; copy++)
      {
        var candidate = reportName;
        if (copy > 1)
          candidate = string.Concat(reportName, " - ", copy.ToString());

        var existing = await Storage.GetSetting<ReportTemplate>("report_template", candidate);
        // A name that matches the profile currently applied is taken without a prompt and
        // overwritten.
        if (existing == null || string.Equals(candidate, _appliedProfileName, StringComparison.Ordinal))
        {
          reportName = candidate;
          break;
        }

        // Stays false if the user picks Cancel, which ends the save. Keep Both sets null, so the
        // loop moves on to the next copy number.
        bool? overwrite = false;
        await await BlockingUserNotification.ShowWarning(
          string.Format(StringResources.Report_OverwriteTemplateMessage, candidate),
          string.Format(StringResources.Report_OverwriteTemplate, candidate),
          new[]
          {
            NotificationAction.ForAction(() => overwrite = true, StringResources.Overwrite, true),
            NotificationAction.ForAction(() => overwrite = null, StringResources.KeepBoth, true),
            NotificationAction.NoOp(StringResources.Cancel),
          });

        if (overwrite == false)
          return;
        if (overwrite == true)
        {
          reportName = candidate;
          break;
        }
      }

      var template = await CreateExportProfile();
      if (template.Path != null)
        template.Path.ReportName = reportName;
      await Storage.SaveSettingAsync("report_template", reportName, template);
      await ToastNotification.ShowSuccess(string.Format(StringResources.Report_SavedTemplate, reportName));

      _appliedProfileName = reportName;
      // The bound name and the delete-profile state are updated on the UI thread.
      await App.InvokeOnUIAsync(() =>
      {
        ExportProfileName = reportName;
        OnPropertyChanged("CanDeleteProfile");
        DeleteProfileCommand.NotifyCanExecuteChanged();
      });
    }
  }
}
