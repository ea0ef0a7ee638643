/*
 * Imports an offline map layer from a file path or a shared file and reports the result as a toast
 * notification. Both public overloads reduce their input to a name and a stream, then call the
 * private overload, which runs the import and turns each failure into an error toast.
 */
using System.Globalization;
using DorneBex.Core.IO;
using Mvvm.Core.Notification;
using Galsanex.Properties;
using Galsanex.Services;

namespace Galsanex.ViewModel.Map;

public static class MapLayerServiceExtensions
{
    public static async Task TryImportOfflineLayer(this IMapLayerService mapLayerService, FilePath filePath)
    {
        // The file is opened outside the try block, so a missing or unreadable file throws to the
        // caller instead of showing a toast.
        await using var stream = new FileStream((string)filePath, FileMode.Open, FileAccess.Read);
        await mapLayerService.TryImportOfflineLayer((string)filePath, stream).ConfigureAwait(false);
    }

    public static async Task TryImportOfflineLayer(
        this IMapLayerService mapLayerService,
        SharedFile sharedFile)
    {
        // The shared file's stream is not disposed here.
        await mapLayerService.TryImportOfflineLayer(sharedFile.FileName, sharedFile.Stream).ConfigureAwait(false);
    }

    private static async Task TryImportOfflineLayer(this IMapLayerService mapLayerService, string name, Stream stream)
    {
        try
        {
            var layer = await mapLayerService.ImportOfflineLayer(name, stream, false, false).ConfigureAwait(false);
            await ToastNotification.Show(
                string.Format(
                    CultureInfo.CurrentCulture,
                    StringResources.ImportedAndReadyToUseFormatMessage,
                    layer.Name)).ConfigureAwait(false);
        }
        catch (AlreadyExistsException)
        {
            // The passed-in name is shown because no layer object exists when the import fails.
            await ToastNotification.ShowError(
                string.Format(
                    CultureInfo.CurrentCulture,
                    StringResources.OfflineLayerAlreadyExistsMessageFormat,
                    name)).ConfigureAwait(false);
        }
        catch (NotSupportedException)
        {
            await ToastNotification.ShowError(StringResources.UnsupportedOfflineLayerFile).ConfigureAwait(false);
        }
        catch
        {
            // Any other exception ends in a generic error message, so import failures do not fault
            // the returned task.
            await ToastNotification.ShowError(StringResources.Map_OfflineLayerImportUnsuccessful).ConfigureAwait(false);
        }
    }
}
