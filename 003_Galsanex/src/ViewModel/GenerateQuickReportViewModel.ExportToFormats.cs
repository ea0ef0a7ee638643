/*
 * Exports the current report data to CSV, Excel, GeoJSON or GeoPackage, using the generator
 * returned by GetReportGenerator as the data source. Each method asks FilePicker for a destination
 * and returns null if the user dismisses it. Otherwise it builds the matching exporter and passes
 * it to MonitorExport with the caller's ProgressMessage before exporting, then returns a string
 * for the output location. CSV export requires the wizard to be on a CsvSetupStep, while
 * GeoPackage export reads its options from a GeoPackageSetupStep when one is current.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Core.IO;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.Data;
using Galsanex.Data.Export;
using Galsanex.Data.Export.Csv;
using Galsanex.ViewModel.ReportWizard;
using ProgressMessage = DorneBex.Mvvm.ViewModel.ProgressMessage;

namespace Galsanex.ViewModel {
    public partial class GenerateQuickReportViewModel : ScreenViewModel<GenerateQuickReportMessage>, ISearchViewModelParent {
        private async Task<string> ExportToCsv(ProgressMessage msg) {
            Logger.LogInformation("Exporting to Csv");
            // Throws unless the wizard is on the CSV setup step, since the export settings come
            // only from that step.
            if (CurrentWizardStep is not CsvSetupStep csv) {
                throw new InvalidOperationException("Csv export hasn't been configured yet");
            }

            // A null configuration means the user did not confirm the settings, so nothing is
            // exported and null is returned.
            var config = await csv.ConfirmConfiguration();
            if (config == null) {
                Logger.LogInformation("CSV export abandoned, the export configuration was not confirmed");
                return null;
            }

            // The confirmed settings are saved before any file picking, so they are kept even if
            // the user then cancels the destination picker.
            await csv.UpdateSavedConfiguration(config);

            var reportGenerator = await GetReportGenerator();
            var exporter = new CsvExporter(Logger);
            // Progress monitoring is attached before either export call, so the export's progress
            // feeds the caller's ProgressMessage.
            MonitorExport(msg, exporter);
            
            // The all-columns format writes into a chosen folder and returns that folder, while
            // every other format writes one CSV file and returns that file path.
            if (config.Format == CsvExportFormat.AllColumns) {
                var folder = await FilePicker.SelectDirectory(GetExportFileName(reportGenerator));
                if (folder == null) {
                    return null;
                }

                await exporter.ExportAllColumnsFormat(reportGenerator, folder, config);
                return folder;
            } else {
                var file = await FilePicker.SelectOutputFile(GetExportFileName(reportGenerator), FilePickerFilter.Csv);
                if (file == null) {
                    return null;
                }

                // Any existing file at the chosen path is removed, so the export writes a new file
                // instead of reusing the old one.
                if (File.Exists(file)) {
                    Logger.LogWarning("Overwritting existing csv for export");
                    File.Delete(file);
                }

                await exporter.ExportPointsFormat(reportGenerator, file, config);
                return file;
            }
        }

        private async Task<string> ExportToExcel(ProgressMessage progressMessage) {
            Logger.LogInformation("Exporting to excel");
            var reportGenerator = await GetReportGenerator();
            
            var filePath = await FilePicker.SelectOutputFile(GetExportFileName(reportGenerator), FilePickerFilter.Excel);
            if (filePath == null) {
                return null;
            }

            var exporter = new ExcelExporter(filePath, Logger);
            MonitorExport(progressMessage, exporter);
            // Unlike the other formats, the returned string is whatever the Excel exporter's
            // Export call yields.
            return await exporter.Export(reportGenerator);
        }

        private async Task<string> ExportToGeoJson(ProgressMessage progressMessage, CancellationToken token) {
            var reportGenerator = await GetReportGenerator(false);
            var filePath = await FilePicker.SelectOutputFile(GetExportFileName(reportGenerator), FilePickerFilter.GeoJson);

            // canceled
            if (filePath == null) {
                return null;
            }

            if (File.Exists(filePath)) {
                Logger.LogWarning("Overwriting existing GeoJSON for export");
                File.Delete(filePath);
            }

            // Uses the configured display SRID, or 4326 when the coordinate system settings or
            // their display SRID are null.
            var srid = AppSettings.CoordinateSystemSettings?.DisplaySrid ?? 4326;
            var exporter = new GeoJsonExporter(filePath, Logger, srid, SpatialReferenceServices);
            MonitorExport(progressMessage, exporter);

            try {
                await exporter.Export(reportGenerator, token);
            } catch (Exception) {
                File.Delete(filePath.FullPath);
                throw;
            }

            Logger.LogInformation($"Saved GeoJSON export to {filePath}");
            return filePath;
        }
        
        private async Task<string> ExportToGeoPackage(ProgressMessage msg, CancellationToken cancellationToken) {
            Logger.LogInformation("Exporting to GeoPackage");
            
            var reportGenerator = await GetReportGenerator(false);
            
            var filePath = await FilePicker.SelectOutputFile(GetExportFileName(reportGenerator), FilePickerFilter.GeoPackage);
            // cancelled
            if (filePath == null) {
                return null;
            }
            
            if (File.Exists(filePath)) {
                Logger.LogWarning("Overwritting existing geopackage for export");
                File.Delete(filePath);
            }

            var exporter = new GeoPackageDataStorageExporter(filePath, Storage, AppSettings, Logger);
            MonitorExport(msg, exporter);
            // Metadata and attachments are both included by default, unless the current wizard
            // step is a GeoPackageSetupStep that sets them.
            var includeMetaData = true;
            
            var includeAttachments = true;
            if (CurrentWizardStep is GeoPackageSetupStep geoPackageStep) {
                includeAttachments = geoPackageStep.IncludeAttachments;
                includeMetaData = geoPackageStep.IncludeMetaData;
            }
            
            // Only a ReportDataGenerator has the IncludeExtras switch, so other generators ignore
            // the attachments choice here.
            if (reportGenerator is ReportDataGenerator dataStorageReportGenerator) {
                dataStorageReportGenerator.IncludeExtras = includeAttachments;
            }

            if (includeAttachments) {
                // Missing attachments are downloaded before exporting. A false result is treated
                // as cancellation and returns null, and by then any existing file at the path has
                // already been deleted.
                var success = await ExportAttachmentDownloader.EnsureMissingAttachmentsDownloadedAsync(_attachmentManager, Logger, msg, cancellationToken);
                if (!success) {
                    // cancelled
                    return null;
                }
            }
            

            await exporter.Export(reportGenerator, includeMetaData, cancellationToken);
            return exporter.Filepath;
        }
    }
}
