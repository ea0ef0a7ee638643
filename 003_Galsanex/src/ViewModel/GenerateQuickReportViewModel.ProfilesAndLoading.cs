/*
 * Exports reports, loads the report's records and fields, works out the report title, and saves or
 * deletes export profiles for a report wizard screen. Geodatabase output is built as a local
 * GeoPackage file, uploaded for conversion on the server and then deleted; DXF output is written
 * to a file the user picks. Loading fills ReportItems from the template or the path's RecordId,
 * and field and header logic then read from those items. Export profiles are stored as
 * "report_template" settings keyed by name, and _appliedProfileName tracks the profile now in use
 * so saving and deleting can act on it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Core.IO;
using DorneBex.Core.Units;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Exceptions;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Query;
using Galsanex.Subscription;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Data.Export;
using Galsanex.Data.Export.Dxf;
using Galsanex.Model;
using Galsanex.Services;
using Galsanex.ViewModel.Configuration;
using Galsanex.ViewModel.ReportWizard;

namespace Galsanex.ViewModel;

public partial class GenerateQuickReportViewModel : ScreenViewModel<GenerateQuickReportMessage>, ISearchViewModelParent
{
    /// <summary>
    /// Returns null on every path, including success, so the caller never gets a local file. The
    /// result arrives by the account's email. Errors thrown after the GeoPackage is created still
    /// pass through the finally block, so the temporary file is removed before the exception
    /// leaves.
    /// </summary>
    private async Task<string> ExportFileGeodatabaseViaBackend(ProgressMessage progressMessage, CancellationToken token)
    {
        IGeodatabaseConversionClient conversionClient = Storage.GeodatabaseConversionClient;
        // Without a conversion client, or in offline-only storage, the user is warned and nothing
        // is exported or downloaded.
        if (conversionClient is null || Storage.IsOfflineOnly)
        {
            await ToastNotification.ShowWarning(Galsanex.Properties.StringResources.GeodatabaseConversionRequiresCloudMessage);
            return null;
        }

        var reportGenerator = await GetReportGenerator();

        // Attachments are included unless the current step is a FileGeodatabaseSetupStep that
        // turns them off.
        bool includeAttachments = true;
        if (CurrentWizardStep is FileGeodatabaseSetupStep fileGeodatabaseSetupStep)
        {
            includeAttachments = fileGeodatabaseSetupStep.IncludeAttachments;
        }

        // Only a ReportDataGenerator gets IncludeExtras; other generators are used as they are.
        if (reportGenerator is ReportDataGenerator dataGenerator)
        {
            dataGenerator.IncludeExtras = includeAttachments;
        }

        if (includeAttachments)
        {
            bool ensuredDownloads = await ExportAttachmentDownloader
                .EnsureMissingAttachmentsDownloadedAsync(_attachmentManager, Logger, progressMessage, token);
            // If the attachment download does not succeed, the export stops here, before any file
            // exists.
            if (!ensuredDownloads)
            {
                return null;
            }
        }

        // Falls back to Header when the generator has no name. The cleaned, trimmed name is used
        // for the local file and again in the request and confirm calls, so all three refer to the
        // same file name.
        string reportName = DataHelpers.RemoveInvalidFileChars(reportGenerator.ReportName ?? Header).Trim();
        string gpkgPath = System.IO.Path.Combine(Locations.ReportsDirectory, reportName + ".gpkg");

        // Start from a clean slate in case a previous attempt left a file behind.
        if (System.IO.File.Exists(gpkgPath))
        {
            System.IO.File.Delete(gpkgPath);
        }

        try
        {
            var exporter = new GeoPackageDataStorageExporter(gpkgPath, Storage, AppSettings, Logger);
            MonitorExport(progressMessage, exporter);
            await exporter.Export(reportGenerator, false, token);
            // Stops before the upload if cancellation was requested while the exporter was
            // running.
            token.ThrowIfCancellationRequested();

            progressMessage.Status = Galsanex.Properties.StringResources.UploadingExportStatus;
            var conversion = await conversionClient.RequestConversion(reportName + ".gpkg");
            // The size is read after the export finishes, so it is the full size of the file being
            // uploaded.
            long fileSize = new System.IO.FileInfo(gpkgPath).Length;
            var uploadProgress = new Progress<long>(sent =>
            {
                // Guards against dividing by zero for an empty file. For example, 2,500,000 of
                // 10,000,000 bytes sent gives 25 percent; the long arithmetic is done before the
                // int cast.
                if (fileSize > 0)
                {
                    progressMessage.UpdateProgress(Progress.FromPercentage((int)(sent * 100 / fileSize)));
                }
            });

            bool uploaded = await conversionClient.UploadSource(conversion, gpkgPath, token, uploadProgress);
            if (!uploaded)
            {
                // A false result becomes an exception, so the caller sees the failure and the
                // finally block still deletes the file.
                throw new InvalidOperationException("Failed to upload the export for conversion");
            }

            // Confirmation uses the id from the conversion request and the same file name as the
            // request.
            bool confirmed = await conversionClient.ConfirmUpload(conversion.ConversionId, reportName + ".gpkg");
            if (!confirmed)
            {
                throw new InvalidOperationException("Failed to queue the geodatabase conversion");
            }
        }
        finally
        {
            if (System.IO.File.Exists(gpkgPath))
            {
                System.IO.File.Delete(gpkgPath);
            }
        }

        // With no active account the email is null, and string.Format inserts it as empty text.
        string email = _subscriptionManager.ActiveAccount?.Email;
        await BlockingUserNotification.ShowSuccess(
            string.Format(Galsanex.Properties.StringResources.GeodatabaseConversionRequestedFormat, email),
            Galsanex.Properties.StringResources.GeodatabaseConversionRequestedTitle,
            NotificationAction.NoOp(Galsanex.Properties.StringResources.OK));

        return null;
    }

    /// <summary>
    /// Shows a blocking prompt and returns true only if the convert-online action ran. Cancel
    /// leaves the flag false. The flag is read only after the awaited notification object
    /// completes.
    /// </summary>
    private async Task<bool> ConfirmBackendGeodatabaseConversion()
    {
        bool convertOnline = false;
        var notification = await BlockingUserNotification.ShowNormal(
            Galsanex.Properties.StringResources.GeodatabaseConversionOnlinePromptMessage,
            Galsanex.Properties.StringResources.GeodatabaseConversionOnlinePromptTitle,
            NotificationAction.ForAction(() => convertOnline = true,
                Galsanex.Properties.StringResources.GeodatabaseConvertOnlineAction,
                true),
            NotificationAction.NoOp(Galsanex.Properties.StringResources.Cancel));
        await notification;
        return convertOnline;
    }

    /// <summary>
    /// A null picker result means the user chose no file, so null is returned. On success the
    /// chosen FilePath is returned as the string result.
    /// </summary>
    private async Task<string> ExportDxf(ProgressMessage progressMessage, CancellationToken token)
    {
        var reportGenerator = await GetReportGenerator();

        FilePath outputFile = await FilePicker.SelectOutputFile(
            GetExportFileName(reportGenerator),
            FilePickerFilter.Dxf);

        if (outputFile is null)
        {
            return null;
        }

        var exporter = new DxfExporter(outputFile, AppSettings, Storage, Logger);
        MonitorExport(progressMessage, exporter);

        try
        {
            await exporter.Export(reportGenerator, progressMessage);
        }
        catch (Exception)
        {
            System.IO.File.Delete(outputFile.FullPath);
            throw;
        }

        return outputFile;
    }

    /// <summary>
    /// Returns null when the lookup finds nothing or the result is not a Record.
    /// </summary>
    private async Task<RecordViewModel> FetchRecord(string recordId)
    {
        RecordViewModel reportItem = null;
        if (await Storage.LookupAsync<Record>(recordId) is Record record)
        {
            reportItem = RecordViewModel.Create(record, Storage);
        }

        return reportItem;
    }

    /// <summary>
    /// Delegates to the current wizard step, so CurrentWizardStep must be set.
    /// </summary>
    private Task GoBack()
    {
        return CurrentWizardStep.BackCommand.ExecuteAsync();
    }

    private void InvalidateReportDates()
    {
        // Dates matter only when the date range is shown.
        if (!ShowDateRange)
        {
            return;
        }

        // The query and the filter are records, so new copies are built with `with` and the new
        // filter is assigned back to Path. RelativeDate becomes today's UTC date.
        var query = Path.Filter.Query;
        query = query with
        {
            RelativeDate = DateTimeOffset.UtcNow.Date,
            StartDate = StartDateOffset,
            EndDate = EndDateOffset
        };
        Path.Filter = Path.Filter with { Query = query };
    }

    /// <summary>
    /// Chooses a title in this order: an existing non-empty header, the path's report name, the
    /// report items, the message name, the related filter type, and finally the active database
    /// name. An empty, non-null _header skips the report-items branch, because that branch needs
    /// null.
    /// </summary>
    private void InvalidateReportHeader()
    {
        if (!string.IsNullOrEmpty(_header))
        {
            return;
        }

        if (Path is not null && !string.IsNullOrEmpty(Path.ReportName))
        {
            Header = Path.ReportName;
            return;
        }

        if (ReportItems is { Count: > 0 } && _header is null)
        {
            // One fixed item gives "<record name> <suffix>". Two or more items use the first
            // item's type name passed through ToUpperPlural, plus the suffix. A single item that
            // can be changed gives just its record name.
            if (ReportItems.Count == 1 && !CanChangeReportItems)
            {
                Header = ReportItems[0].RecordName + " " + Galsanex.Properties.StringResources.Report_ReportSuffix; ;
            }
            else if (ReportItems.Count > 1)
            {
                string recordType = ReportItems[0].RecordType.Name;
                Header = StartScreenViewModel.ToUpperPlural(recordType) + " " + Galsanex.Properties.StringResources.Report_ReportSuffix;
            }
            else
            {
                Header = ReportItems[0].RecordName;
            }

            return;
        }
        else if (Message?.Name is not null)
        {
            Header = Message.Name;
            return;
        }
        else if (RelatedFilterRecordType is not null)
        {
            Header = RelatedFilterRecordType.Name + " " + Galsanex.Properties.StringResources.Report_ReportSuffix;
        }

        if (string.IsNullOrWhiteSpace(_header))
        {
            // The database name is used only when the query is not tied to a single RecordId.
            if (Path?.Filter.Query.RecordId is null)
            {
                Header = Storage.ActiveDatabaseName;
            }
        }

        if (_header is null)
        {
            Logger.LogDebug("Failed to determine a report name");
        }
    }

    private void InvalidateReportTypeSelectorVisibility()
    {
        // A null ReportItems compares as not equal to 1, so the selector is hidden.
        ShowReportTypeSelector = ReportItems?.Count == 1;
    }

    /// <summary>
    /// Template and Path must be non-null; Path.Filter is read without a null check.
    /// </summary>
    private async Task LoadHistoricalTemplate()
    {
        RecordType filterRecordType = null;
        if (Template.FilterRecordTypeId is not null)
        {
            filterRecordType = await Storage.LookupAsync<RecordType>(Template.FilterRecordTypeId);
        }

        // Use the report item's record tyep as our filter type
        filterRecordType ??= ReportItems?.Count > 0 ? ReportItems[0].RecordType : null;
        
        RelatedFilterRecordType = filterRecordType;

        RecordType[] relatedRecordTypes = null;
        // Type filters already in the query take precedence over types found through the storage
        // relations of the filter type. If neither applies, LoadRelatedDetails is not called.
        if (Path.Filter.Query.RecordTypeFilters is { Length: > 0 })
        {
            relatedRecordTypes = await Path.Filter.Query.GetRecordTypeFilters(Storage);
        }
        else if (RelatedFilterRecordType is not null)
        {
            var result = await Storage.GetRelatedRecordTypes(RelatedFilterRecordType);
            relatedRecordTypes = result.ToArray();
        }

        if (relatedRecordTypes is not null)
        {
            await LoadRelatedDetails(relatedRecordTypes);
        }

        // HasRelatedTypes is read after the related details are loaded. A Historical report with
        // no related types is switched to RecordDetail.
        if (!HasRelatedTypes && SelectedReportType == ReportType.Historical)
        {
            SelectedReportType = ReportType.RecordDetail;
        }
    }

    /// <summary>
    /// With no template ids, the result is a one-item list for the path's RecordId, or null rather
    /// than an empty list. With ids, records that cannot be found are skipped, so the list may be
    /// empty.
    /// </summary>
    private async Task<List<RecordViewModel>> LoadReportItems()
    {
        List<RecordViewModel> reportItems;
        if (Template.ReportItemIds is null || Template.ReportItemIds.Length == 0)
        {
            reportItems = Path?.Filter.Query.RecordId is not null
                && await FetchRecord(Path.Filter.Query.RecordId) is RecordViewModel record
                ? [record]
                : null;
        }
        else
        {
            reportItems = [];
            foreach (string recordId in Template.ReportItemIds)
            {
                if (await FetchRecord(recordId) is RecordViewModel reportItem)
                {
                    reportItems.Add(reportItem);
                }

                // HasReportItems becomes true as soon as the template lists any id, whether or not
                // the lookups succeed.
                HasReportItems = true;
            }
        }

        return reportItems;
    }

    private async Task LoadSelectableRecordFields()
    {
        // First throws on an empty list, so ReportItems must already hold at least one record.
        RecordViewModel record = ReportItems.First();
        var recordTraitData = await record.GetTraitData();
        var recordTypeTraits = (await record.GetRecordTypeTraits()).ToArray();
        
        var selectableRecordFields = new List<TraitColumnViewModel>();
        foreach (RecordTypeTrait recordTypeTrait in recordTypeTraits)
        {
            if (recordTypeTrait.Trait.DataType == DataType.Link)
            {
                // Don't support this yet
                continue;
            }

            // Each field starts selected or not based on the first record's trait data.
            var vm = new TraitColumnViewModel(recordTypeTrait, Storage, Logger, 
                unitSystem: AppSettings.UnitSystem, unitPref: AppSettings.UnitPreference)
            {
                IsSelected = await DetermineIfSelected(recordTypeTrait, recordTraitData)
            };
            
            selectableRecordFields.Add(vm);

            // Children exist only after Load and InvalidateChildren. Children that are already
            // selected keep that state; the rest are decided from the record's data.
            await vm.Load();
            await vm.InvalidateChildren();
            if (vm.Children != null)
            {
                foreach (var childVm in vm.Children)
                {
                    if (!childVm.IsSelected)
                    {
                        childVm.IsSelected = await DetermineIfSelected(childVm.RecordTypeTrait, recordTraitData);
                    }
                }
            }
        }

        // Assigned once at the end, so observers see the full list rather than a growing one.
        RecordFields = selectableRecordFields;
    }

    private void OnFormatSelected(MenuItem<FileFormats> obj)
    {
        // Keeps the format key and the menu item in step.
        ExportFormat = obj.Key;
        SelectedFormat = obj;
    }

    private async void OnReportItemClick(RecordViewModel reportItem)
    {
        if (!CanChangeReportItems)
        {
            return;
        }

        // A single item is never removed, which would leave the report empty. Instead it is kept
        // in _replaceItem and the selector opens so the user can replace it.
        if (ReportItems.Count == 1)
        {
            _replaceItem = ReportItems[0];
            await ShowAddReportItemDialog().ConfigureAwait(false);
        }
        else
        {
            ReportItems.Remove(reportItem);
        }
    }

    /// <summary>
    /// Checks run on the calling thread. The name lookup, the prompts and the save run in a
    /// background task whose exceptions are passed with Logger to SafeFireAndForget.
    /// </summary>
    private void SaveExportProfile()
    {
        if (!CanSaveExportProfile)
        {
            ToastNotification.ShowWarning(Galsanex.Properties.StringResources.Report_FailedToSaveTemplate)
                .SafeFireAndForget();
            return;
        }

        string profileName = ExportProfileName?.Trim();
        if (string.IsNullOrEmpty(profileName))
        {
            ToastNotification.ShowWarning(Galsanex.Properties.StringResources.Report_EmptyReportName)
                .SafeFireAndForget();
            return;
        }

        Task.Run(async () =>
        {
            // Resolve a name with no collision: append " - 2", " - 3", ... until we find
            // one that isn't taken. The first free name (suffix and all) is what we save
            // under, so a "Keep both" pick produces e.g. "Report - 2" as its own profile.
            string reportName = profileName;
            // The loop has no upper bound and ends only on a free name, the currently applied
            // name, Overwrite, or Cancel. Each taken candidate gets its own prompt.
            for (int number = 1; ; number++)
            {
                string rename = number > 1 ? reportName + " - " + number : reportName;
                var existing = await Storage.GetSetting<ReportTemplate>("report_template", rename);
                // A name equal to the applied profile is overwritten without a prompt, so saving
                // the current profile again just updates it.
                if (existing is null || string.Equals(rename, _appliedProfileName, StringComparison.Ordinal))
                {
                    reportName = rename;
                    break;
                }

                // Stays false only if Cancel, a no-op action, closes the prompt.
                bool? overwrite = false;
                var prompt = await BlockingUserNotification.ShowWarning(
                    string.Format(Galsanex.Properties.StringResources.Report_OverwriteTemplateMessage, rename),
                    string.Format(Galsanex.Properties.StringResources.Report_OverwriteTemplate, rename),
                    NotificationAction.ForAction(() => overwrite = true,
                        Galsanex.Properties.StringResources.Overwrite, true),
                    NotificationAction.ForAction(() => overwrite = null,
                        Galsanex.Properties.StringResources.KeepBoth, true),
                    NotificationAction.NoOp(Galsanex.Properties.StringResources.Cancel));

                await prompt;

                if (overwrite == false)
                {
                    // The user picked Cancel
                    return;
                }

                if (overwrite == true)
                {
                    reportName = rename;
                    break;
                }

                // null == "Keep both": try the next name along.
            }

            var template = await CreateExportProfile();
            // The final name, suffix included, is written into the template's path only when the
            // template has one.
            if (template.Path is not null)
            {
                template.Path.ReportName = reportName;
            }

            await Storage.SaveSettingAsync("report_template", reportName, template);

            await ToastNotification.ShowSuccess(string.Format(Galsanex.Properties.StringResources.Report_SavedTemplate, reportName));

            // Recording the name lets a later save under it skip the prompt and lets Delete act on
            // it.
            _appliedProfileName = reportName;
            // Property and command notifications are sent on the UI thread because this code runs
            // inside Task.Run.
            await App.InvokeOnUIAsync(() =>
            {
                ExportProfileName = reportName;
                OnPropertyChanged(nameof(CanDeleteProfile));
                DeleteProfileCommand.NotifyCanExecuteChanged();
            });   
        }).SafeFireAndForget(Logger);
    }

    private async Task DeleteProfile()
    {
        if (!CanDeleteProfile)
        {
            return;
        }

        // The name is captured before the prompt, so the profile to delete stays fixed even if
        // _appliedProfileName changes before the user confirms.
        string name = _appliedProfileName;
        var title = Galsanex.Properties.StringResources.Delete + " " + name;
        await UserNotification.ShowWarning(
            string.Format(Galsanex.Properties.StringResources.Report_ConfirmDeleteProfileMessage, name),
            title,
            NotificationAction.ForAction(() => ConfirmDeleteProfile(name).SafeFireAndForget(Logger),
                Galsanex.Properties.StringResources.Delete,
                true),
            NotificationAction.NoOp(Galsanex.Properties.StringResources.Cancel));
    }

    /// <summary>
    /// Removes the stored setting, clears the applied name, and then leaves the screen: one step
    /// back in the wizard if possible, otherwise by hiding the message.
    /// </summary>
    private async Task ConfirmDeleteProfile(string name)
    {
        await Storage.DeleteSetting("report_template", name);
        await ToastNotification.ShowSuccess(string.Format(Galsanex.Properties.StringResources.Report_DeletedProfile, name));

        _appliedProfileName = null;
        if (CanGoBack())
        {
            await GoBack();
        }
        else if (Message is not null)
        {
            await Message.Hide();
        }
    }

    private Task ShowAddReportItemDialog()
    {
        return ShowReportItemSelector();
    }

    private void ToggleReportDesigner()
    {
        ShowMoreOptionsMenu = !ShowMoreOptionsMenu;
    }

    private void ToggleSelectAll()
    {
        // Clears every selection when all are selected, and selects all otherwise; does nothing
        // when no related type is current.
        CurrentRelatedRecordType?.ToggleSelectAll(!CurrentRelatedRecordType.IsAllSelected);
    }

    /// <summary>
    /// Fetches fields for every related type one after another and timing the whole pass. SelectAll
    /// is raised when the current type finishes so its checkbox state is read again.
    /// </summary>
    private async Task UpdateCurrentRelatedFields()
    {
        var sw = Stopwatch.StartNew();
        foreach (var recordType in RelatedRecordTypes)
        {
            await recordType.FetchRecordTypeFields();

            if (recordType == CurrentRelatedRecordType)
            {
                OnPropertyChanged(nameof(SelectAll));
            }
        }

        Logger.LogDebug($"It took {sw.ElapsedMilliseconds} ms to load {CurrentRelatedRecordType?.Text} report fields");
    }

    /// <summary>
    /// Public access to the protected change notification.
    /// </summary>
    public void RaisePropertyChanged(string propertyName)
    {
        base.OnPropertyChanged(propertyName);
    }

    /// <summary>
    /// Emits the current value at once, then re-reads CanSaveExportProfile each time that property
    /// reports a change.
    /// </summary>
    public IObservable<bool> CanSaveExportProfileObservable =>
        this.ObservePropertyChanged()
            .Where(x => x.PropertyName == nameof(CanSaveExportProfile))
            .Select(_ => CanSaveExportProfile)
            .StartWith(CanSaveExportProfile);

    /// <summary>
    /// Adapter that gives configuration pages the host's message, application, settings proxy,
    /// locations, logger and analytics. All navigation is inert: push completes at once, pop
    /// returns null, there is no current page or save command, and HasChanges is always false.
    /// Values are copied in the constructor, so later changes on the host are not seen.
    /// </summary>
    private class ConfigurationNavigator : IConfigurationsPageNavigator
    {
        public ConfigurationNavigator(GenerateQuickReportViewModel host)
        {
            _msg = host.Message;

            Application = host.App;
            // Settings come from the storage proxy's SettingsProxy, not from the host's
            // AppSettings.
            AppSettings = host._storageProxy.SettingsProxy;
            Locations = host.Locations;
            Logger = host.Logger;
            Analytics = host.App.Ioc.Get<IAnalytics>();
        }

        private readonly GenerateQuickReportMessage _msg;

        IScreenChangeMessage IConfigurationsPageNavigator.Message => _msg;

        public IApplication Application { get; }

        public ConfigurationsPageViewModel CurrentConfigurationsPage => null;

        public bool HasChanges => false;

        public IAppSettings AppSettings { get; }

        public ILocations Locations { get; }

        public ILogger Logger { get; }

        public AsyncRelayCommand SaveCommand => null;

        public Task PushConfigurationPage(ConfigurationsPageViewModel configurationsPage) => Task.CompletedTask;

        public Task<ConfigurationsPageViewModel> PopConfigurationPage() => Task.FromResult<ConfigurationsPageViewModel>(null);

        public void InvalidateHasChanges()
        { }

        public IAnalytics Analytics { get; }
    }
}
