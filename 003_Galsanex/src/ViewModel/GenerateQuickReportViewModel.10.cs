using CommunityToolkit.Mvvm.Input;
using DorneBex.Core; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Core.IO;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.IO; using Galsanex.ViewModel.Map;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Query;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Data.Export;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.Services;
using Galsanex.ViewModel.ReportWizard;

namespace Galsanex.ViewModel;

/// <summary>
/// View model for the GenerateReport.xaml dialog
/// </summary>
public partial class GenerateQuickReportViewModel : ScreenViewModel<GenerateQuickReportMessage>, ISearchViewModelParent
{

    private async Task OnExportComplete(string filepath)
    {
        try
        {
            // Some formats produce a directory instead of a single file, so either counts as a
            // result.
            if (!File.Exists(filepath) && !Directory.Exists(filepath))
            {
                Logger.LogWarning($"Exported filepath {filepath} does not exist");
                await ToastNotification.ShowWarning(StringResources.Export_Failed);
                return;
            }

            // Without a chosen format, the args describe the export as record type files.
            var args = new BrowseFileEventArgs(new[] { ExportFormat ?? FileFormats.RecordTypeFiles })
            {
                Filepath = filepath
            };
            await FinishExport.InvokeAsync(this, args).ConfigureAwait(false);
            // A handler that sets Handled suppresses both the notification and the automatic open.
            if (args.Handled)
            {
                Logger.LogInformation("Finish export was handled externally");
                return;
            }

            // Windows users get a choice between the folder and the file, while other platforms
            // open the file directly.
            if (App.Platform == ApplicationPlatform.Windows)
            {
                await UserNotification.ShowSuccess(
                    string.Format(StringResources.Report_ExportedTo, filepath),
                    StringResources.Report_ExportComplete,
                    new[]
                    {
                        NotificationAction.ForAction(() => Locations.StartProcess(System.IO.Path.GetDirectoryName(filepath)), StringResources.Report_ShowInFolder, true),
                        NotificationAction.ForAction(() => Locations.StartProcess((string)new FilePath(filepath)), StringResources.Open, true),
                        NotificationAction.NoOp(StringResources.Dismiss)
                    });
            }
            else
            {
                await Locations.StartProcess((string)new FilePath(filepath)).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, ex.Message);
        }
    }

    protected async Task LoadRelatedViewModels()
    {
        Stopwatch fieldsWatch = Stopwatch.StartNew();
        foreach (ReportRecordTypeFieldsViewModel r in RelatedRecordTypes)
        {
            await r.FetchRecordTypeFields();
            // SelectAll depends on the loaded fields, so it is only re-raised for the record type
            // currently shown.
            if (r == CurrentRelatedRecordType)
            {
                OnPropertyChanged(nameof(SelectAll));
            }
        }

        Logger.LogDebug($"It took {fieldsWatch.ElapsedMilliseconds} ms to load {CurrentRelatedRecordType?.Text} report fields");
    }
}
