/*
 * On appearing, the view model either skips everything once, when SkipReload is set, or rebuilds
 * its export state. It checks storage for at least one geospatial trait and one attachment trait,
 * builds the sorted list of export formats, and sets which buttons show. It then picks a selected
 * format that the user's access level allows, chooses the wizard step, and loads the template
 * before deriving the export names. After an export, OnExportComplete lets FinishExport handlers
 * take over, and otherwise notifies the user or opens the result. LoadRelatedViewModels fetches
 * the fields of each related record type one after another.
 */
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
    public override async Task OnAppearing(GenerateQuickReportMessage message)
    {
        await base.OnAppearing(message).ConfigureAwait(false);

        // SkipReload is a one-shot flag. It is cleared here so only this appearance is skipped,
        // and the formats, selection and wizard step from before stay as they were.
        if (SkipReload)
        {
            SkipReload = false;
            Logger.LogInformation("Skipping reload on appearing");
            return;
        }

        OnPropertyChanged(nameof(CanSaveExportProfile));
        // Limit = 1 because only existence matters. The result sets HasGeospatialData, which
        // decides below whether the geospatial formats are offered.
        var traits = await Storage.GetTraits(new TraitQuery()
        {
            DataType = DataType.GeoSpatial,
            Limit = 1
        }).ConfigureAwait(false);

        // Check if there are any geospatial records to export
        HasGeospatialData = traits.Any();

        // Create our list of export formats
        var formats = new List<MenuItem<FileFormats>>();

        // With a target location, its extension alone fixes the format, so at most one item is
        // added. For example "out.KMZ" lowercases to ".kmz", which selects KmlKmz and hides the
        // PDF and Excel buttons.
        if (message.ExportLocation is not null)
        {
            var extension = System.IO.Path.GetExtension(message.ExportLocation);
            // GetExtension keeps the leading dot, so the cases include it. An unlisted extension
            // adds no format and leaves ExportFormat unchanged; the only effect is the logged
            // error.
            switch (extension.ToLowerInvariant())
            {
                case ".pdf":
                    ShowExcelButton = false;
                    formats.Add(CreateExportItem(FileFormats.Pdf, false, UserAccessLevel.Premium));
                    ExportFormat = FileFormats.Pdf;
                    break;
                case ".xlsx":
                    ShowPdfButton = false;
                    formats.Add(CreateExportItem(FileFormats.Excel, false, UserAccessLevel.Lite));
                    ExportFormat = FileFormats.Excel;
                    break;
                case ".kml":
                case ".kmz":
                    ShowPdfButton = false;
                    ShowExcelButton = false;
                    ShowExportButton = true;
                    ExportFormat = FileFormats.KmlKmz;
                    formats.Add(CreateExportItem(FileFormats.KmlKmz, false, UserAccessLevel.Premium));
                    break;
                case ".shp":
                    ShowShapeButton = false;
                    ShowPdfButton = false;
                    ShowExcelButton = false;
                    ShowExportButton = true;
                    ExportFormat = FileFormats.Shape;
                    ShowMoreOptionsMenu = false;
                    formats.Add(CreateExportItem(FileFormats.Shape, false, UserAccessLevel.Premium));
                    break;
                case ".gpkg":
                case ".sqlite":
                    ShowShapeButton = false;
                    ShowPdfButton = false;
                    ShowExcelButton = false;
                    ShowExportButton = true;
                    ExportFormat = FileFormats.Geopackage;
                    ShowMoreOptionsMenu = false;
                    formats.Add(CreateExportItem(FileFormats.Geopackage, false, UserAccessLevel.Premium));
                    break;
                default:
                    Logger.LogError($"Unsupported export format {extension}");
                    break;
            }

            // Raised explicitly so that bindings re-read ShowPreviewButton after the button flags
            // in the switch change.
            OnPropertyChanged(nameof(ShowPreviewButton));
        }
        else
        {
            // Without a location, PDF and Excel are always offered. The geospatial formats depend
            // on HasGeospatialData.
            ShowPdfButton = true;
            ShowExcelButton = true;
            formats.Add(CreateExportItem(FileFormats.Pdf, false, UserAccessLevel.Premium));
            formats.Add(CreateExportItem(FileFormats.Excel, false, UserAccessLevel.Lite));

            IEnumerable<Trait> relatedAttachments;

            if (HasGeospatialData)
            {
                ShowExportButton = true;
                ShowShapeButton = true;
                // The last used format is restored when one is stored, and KmlKmz is the default
                // otherwise. Whether it is actually offered and allowed is checked after sorting.
                ExportFormat = AppSettings.LastExportFormat ?? FileFormats.KmlKmz;
                formats.Add(CreateExportItem(FileFormats.KmlKmz, false, UserAccessLevel.Premium));
                formats.Add(CreateExportItem(FileFormats.Shape, false, UserAccessLevel.Premium));
                formats.Add(CreateExportItem(FileFormats.Geopackage, false, UserAccessLevel.Premium));
                formats.Add(CreateExportItem(FileFormats.FileGeoDatabase, true, UserAccessLevel.Premium));
                formats.Add(CreateExportItem(FileFormats.Dxf, false, UserAccessLevel.Premium));
                formats.Add(CreateExportItem(FileFormats.Csv, false, UserAccessLevel.Lite));
                formats.Add(CreateExportItem(FileFormats.GeoJson, true, UserAccessLevel.Premium));
            }
            else
            {
                Logger.LogDebug("No Geo Spatial traits found, hiding KML export option");
                ShowExportButton = false;
                ShowShapeButton = false;
                ExportFormat = AppSettings.LastExportFormat ?? FileFormats.Excel;

                // We still want to allow exporting to sqlite, though, so we change the "Geopackage" option to be "SQLite" here
                var item = CreateExportItem(FileFormats.Geopackage, false, UserAccessLevel.Premium);
                // The label is replaced after creation. Because the list is sorted by Text, this
                // item is placed under its SQLite label.
                item.Text = StringResources.GenerateReport_SQLite;
                formats.Add(item);
            }

            // This is a second existence probe, run only when no location was given. The
            // attachments zip is offered only when at least one attachment trait exists.
            var attachments = await Storage.GetTraits(new TraitQuery()
            {
                Limit = 1, DataType = DataType.Attachment,
            }).ConfigureAwait(false);

            relatedAttachments = attachments;
            if (relatedAttachments.Any())
            {
                formats.Add(CreateExportItem(FileFormats.AttachmentsZip, false, UserAccessLevel.Premium));
            }
        }

        // Items are sorted by their shown text, ignoring case, in the current culture. The final
        // order therefore follows the localized strings, not the order in which items were added.
        formats.Sort((a, b) => String.Compare(a.Text, b.Text, StringComparison.CurrentCultureIgnoreCase));

        ExportFormats = formats;
        // The chosen format falls back to Excel when it is not in the list or when the user's
        // access level compares below the item's RequiredAccess. For example, a remembered Shape
        // with no geospatial data, or a Lite user with a remembered Pdf that needs Premium, both
        // end on Excel. This relies on lower access levels comparing as less.
        if (ExportFormat is not null)
        {
            var selectedFormat = formats.FirstOrDefault(f => f.Key == ExportFormat!.Value);
            if (selectedFormat is null || _userAccessService.UserAccessLevel < selectedFormat.RequiredAccess)
            {
                ExportFormat = FileFormats.Excel;
                selectedFormat = formats.FirstOrDefault(f => f.Key == ExportFormat!.Value);
            }

            SelectedFormat = selectedFormat!;
        }

        // If we have prefetched data, we should prevent changing and "refreshing" the records (since that would override
        // the prefetched data). Most likely, the prefetched data contains our records that are loaded from the
        // geospatial export, and thus we shouldn't override it no matter what.
        //
        // This actually only applies to us in the Group tab, as the Main, Current record checkbox isn't visible
        // on the Detail tab. Removing the checkbox helps to enforce which records we're currently generating.
        if (message.PrefetchedData?.Count > 0)
        {
            // If we're using prefetched data, then FixedReportItems should be true
            CanChangeReportItems = false;
        }

        // An existing-template message forces ExistingTemplateStep and turns off
        // AllowExistingTemplate. Otherwise, a step left from an earlier appearance is kept, and a
        // fresh start step is created only when none is set.
        if (message.IsExistingTemplate)
        {
            AllowExistingTemplate = false;
            CurrentWizardStep = new ExistingTemplateStep(this);
        }
        else if (CurrentWizardStep is null)
        {
            CurrentWizardStep = new StartReportWizardStep(this);
        }

        // No prefetched data, so we can allow changing the report items now.
        if (message.PrefetchedData is null && !message.FixedReportItems)
        {
            CanChangeReportItems = true;
        }

        // With no template in the message, a new one is built on the default report path. The
        // names below are computed only after this completes.
        await InitFromTemplate(message.Template ?? new ReportTemplate { Path = ReportGenerationPath.CreateDefaultReport() }).ConfigureAwait(false);

        // Header is used when Path or its ReportName is null.
        ExportName = Path?.ReportName ?? Header;
        if (!IsFromTemplate)
        {
            // The profile name is defaulted only when the report is neither from a template nor an
            // existing template. A null Message counts as not existing here.
            if (Message?.IsExistingTemplate != true)
            {
                ExportProfileName = Path?.ReportName ?? Header;
            }
        }

        Logger.LogDebug("Loaded generate report dialog");
    }

    private async Task OnExportComplete(string filepath)
    {
        try
        {
            // Either a file or a directory at filepath is accepted. If neither exists, the method
            // warns the user and stops before any handler runs.
            if (!File.Exists(filepath) && !Directory.Exists(filepath))
            {
                Logger.LogWarning($"Exported filepath {filepath} does not exist");
                await ToastNotification.ShowWarning(StringResources.Export_Failed);
                return;
            }

            // Handlers receive the current ExportFormat, or RecordTypeFiles when no format is set.
            var args = new BrowseFileEventArgs(new[] { ExportFormat ?? FileFormats.RecordTypeFiles })
            {
                Filepath = filepath
            };
            await FinishExport.InvokeAsync(this, args).ConfigureAwait(false);
            // A handler that sets Handled suppresses the default notification and the opening of
            // the file.
            if (args.Handled)
            {
                Logger.LogInformation("Finish export was handled externally");
                return;
            }

            // On Windows the user gets a notification offering to show the folder, open the file
            // or dismiss. Other platforms open the file directly.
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
            // Any exception from the checks, the handlers or the notification is logged and
            // swallowed, so the caller never sees it.
            Logger.LogWarning(ex, ex.Message);
        }
    }

    protected async Task LoadRelatedViewModels()
    {
        Stopwatch fieldsWatch = Stopwatch.StartNew();
        // Record types are fetched in sequence, each awaited before the next. SelectAll is
        // re-announced only when the current related type has its fields.
        foreach (ReportRecordTypeFieldsViewModel r in RelatedRecordTypes)
        {
            await r.FetchRecordTypeFields();
            if (r == CurrentRelatedRecordType)
            {
                OnPropertyChanged(nameof(SelectAll));
            }
        }

        // The elapsed time covers every related record type, although the message names only the
        // current one.
        Logger.LogDebug($"It took {fieldsWatch.ElapsedMilliseconds} ms to load {CurrentRelatedRecordType?.Text} report fields");
    }
}
