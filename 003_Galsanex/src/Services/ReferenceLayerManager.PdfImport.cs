/*
 * Turns a single-page PDF into a georeferenced image import. It rasterizes the first page to a PNG
 * in a new temporary folder, reads image metadata from that PNG and passes both to
 * TryGeoreferenceImageAsync. Geospatial PDFs continue only if the user chooses manual
 * georeferencing, and multi-page files are refused. Failures after rasterization starts delete the
 * folder and return null, while success records the folder on the returned import.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using DorneBex.Core.IO;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Properties;
using Galsanex.Services.Pdf;
using Galsanex.ViewModel.Map; using Galsanex;

namespace Galsanex.Services;

public partial class ReferenceLayerManager : IReferenceLayerManager, IDisposable
{
    private async Task<GeoreferencedImport?> ImportPdfWithGcpsAsync(FilePath pdfFile, ISelectableLayerMapViewModel map)
    {
        var rasterizer = PdfRasterizer;
        // A missing or unsupported rasterizer ends the import before any file work begins.
        if (rasterizer == null || !rasterizer.IsSupported)
        {
            await ToastNotification.ShowError(StringResources.GcpPdfNotSupportedOnDevice);
            return null;
        }

        if (await GeoPdfDetector.IsGeospatialPdfAsync(pdfFile).ConfigureAwait(true))
        {
            // Only the manual-georeference action sets this, so choosing Cancel ends the import.
            var proceedManually = false;
            var notification = await BlockingUserNotification.Show(
                string.Format(StringResources.GcpGeoPdfMessageFormat, pdfFile.Name),
                StringResources.GcpGeoPdfTitle,
                NotificationSeverity.Warning,
                NotificationPriority.High,
                NotificationAction.ForAction(() => proceedManually = true, StringResources.GcpGeoPdfGeoreferenceManually, true),
                NotificationAction.NoOp(StringResources.Cancel));
            await notification;
            if (!proceedManually)
            {
                return null;
            }
        }

        // This is only a path until CreateDirectory runs, so the multi-page return below has no
        // folder to delete.
        var tempDirectory = Path.Combine(Path.GetTempPath(), $"PdfRaster_{Guid.NewGuid():N}");
        try
        {
            var info = await rasterizer.ReadInfoAsync(pdfFile).ConfigureAwait(true);
            if (info.PageCount > 1)
            {
                var multiPageNotification = await BlockingUserNotification.Show(
                    string.Format(StringResources.GcpPdfMultiPageMessageFormat, pdfFile.Name, info.PageCount),
                    StringResources.GcpPdfMultiPageTitle,
                    NotificationSeverity.Warning,
                    NotificationPriority.High,
                    NotificationAction.NoOp(StringResources.OK));
                await multiPageNotification;
                return null;
            }

            Directory.CreateDirectory(tempDirectory);
            // The PNG keeps the PDF's base name, so survey.pdf becomes survey.png in the temporary
            // folder.
            var outputPng = new FilePath(Path.Combine(tempDirectory, Path.GetFileNameWithoutExtension(pdfFile.FullPath) + ".png"));

            var progress = await ProgressMessage.ShowAsync(StringResources.GcpPdfRasterizing);
            try
            {
                // Only page 0 is rasterized, which is why multi-page documents are refused above.
                await rasterizer.RasterizePageToPngAsync(pdfFile, 0, PdfRasterizeDpi, PdfRasterizeMaxDimension, outputPng).ConfigureAwait(true);
                await Task.Run(() => PostProcessRasterizedPng(outputPng)).ConfigureAwait(true);
            }
            finally
            {
                // The progress message is hidden even when rasterizing throws, and the exception
                // then reaches the outer catch.
                await progress.Hide();
            }

            GeoImageMetaData metaData;
            // The stream closes before georeferencing starts, so the PNG is not held open during
            // it.
            await using (var stream = new FileStream((string)outputPng, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                metaData = await GeoImageMetaDataReader.TryRead(stream, SpatialReferenceServices, _logger);
            }

            if (metaData.ImageSize.IsEmpty)
            {
                await ToastNotification.ShowError(StringResources.GcpUnableToReadImage);
                TryDeleteDirectory(tempDirectory);
                return null;
            }

            var import = await TryGeoreferenceImageAsync(outputPng, metaData, map, null);
            if (import == null)
            {
                TryDeleteDirectory(tempDirectory);
                return null;
            }

            // The folder is kept and appended to the import's existing cleanup list because the
            // PNG inside it was passed to TryGeoreferenceImageAsync.
            return import with
            {
                TemporaryDirectoriesToCleanup = new List<string>(import.TemporaryDirectoriesToCleanup ?? Array.Empty<string>()) { tempDirectory }
            };
        }
        catch (Exception ex)
        {
            // Exceptions from georeferencing also arrive here and are reported as a rasterization
            // failure.
            _logger.LogError(ex, "Failed to rasterize PDF {Pdf}", pdfFile.Name);
            await ToastNotification.ShowError(StringResources.GcpPdfRasterizeFailed);
            TryDeleteDirectory(tempDirectory);
            return null;
        }
    }
}
