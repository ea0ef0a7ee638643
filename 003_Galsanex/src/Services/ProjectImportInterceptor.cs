/*
 * Checks each source before it is imported and, on mobile when creating more than 1000 records,
 * shows a blocking warning that offers import as a reference layer instead. The warning is shown
 * at most once per interceptor instance. Choosing the reference layer shows an ImportLayerMessage
 * and then aborts the import by throwing OperationCanceledException.
 */
using DorneBex.DataSync.IO.Import; using Galsanex.Data.Import;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using System.Reactive.Linq;
using Galsanex.Properties;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Map; using Galsanex;

namespace Galsanex.Services;

public sealed class ProjectImportInterceptor : IImportOperationInterceptor
{
    private readonly IApplication _application;
    /// <summary>
    /// Set to true before the warning is awaited, so a later qualifying source is not prompted
    /// again.
    /// </summary>
    private bool _importAsReferenceLayerNotificationHasBeenShown = false;

    public ProjectImportInterceptor(IApplication application)
    {
        _application = application ?? throw new ArgumentNullException(nameof(application));
    }

    public async Task BeforeSourceImport(IImportableSource source, ImportOperationOptions options)
    {
        int recordCount = await source.GetRecordCount().ConfigureAwait(false);

        // Example: 1000 records does not trigger the warning, but 1001 does if the mode is Create
        // and the platform is Mobile.
        if (_importAsReferenceLayerNotificationHasBeenShown == false
            && options.Mode == ImportMode.Create
            && recordCount > 1000
            && _application.Platform == Mvvm.Core.ApplicationPlatform.Mobile)
        {
            _importAsReferenceLayerNotificationHasBeenShown = true;

            var userSelectedToImportAsAReferenceLayer = false;
            // Both awaits finish before the flag is read; only the reference-layer action's
            // callback sets it.
            await await BlockingUserNotification.ShowWarning(
                StringResources.ProjectImport_PerformanceRecommendation,
                StringResources.ProjectImport_PerformanceRecommendationTitle,
                NotificationAction.NoOp(StringResources.ProjectImport_ImportAsEditableRecords),
                NotificationAction.ForAction(() => userSelectedToImportAsAReferenceLayer = true, StringResources.ProjectImport_ImportAsReferenceLayer, true));

            if (userSelectedToImportAsAReferenceLayer)
            {
                var screenNotification = new ImportLayerMessage(null, null);
                await screenNotification.Show().ConfigureAwait(false);

                // Throwing here stops this import instead of letting it continue as editable
                // records.
                throw new OperationCanceledException();
            }
        }
    }
}
