/*
 * Shares files through the Xamarin.Essentials share sheet on the UI thread. Files shared into the
 * app go to the import flow, except loose shapefiles, which are refused. SharingLogExtractor wraps
 * another log extraction service so that extracted logs are offered for sharing once they are
 * written.
 */
using LorroMex.IO; using DorneBex.Core.IO;
using LorroMex.Logging;
using Mvvm.Core.Notification;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading.Tasks;
using Galsanex.Properties;
using Galsanex.ViewModel;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Galsanex.Services
{
    [UsedImplicitly]
    [SuppressMessage("ReSharper", "PossibleNullReferenceException")]
    public class ShareService : IShareService
    {
        private readonly IApplication _application;
        private readonly IImportFlowSelector _importFlowSelector;
        private readonly ILogger _logger;

        public ShareService(
            IApplication application,
            IImportFlowSelector importFlowSelector,
            ILogger logger)
        {
            _application = application ?? throw new ArgumentNullException(nameof(application));
            _importFlowSelector = importFlowSelector
                ?? throw new ArgumentNullException(nameof(importFlowSelector));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public Task ShareFile(FilePath file) => _application.InvokeOnUIAsync(()
            => Share.RequestAsync(new ShareFileRequest(new ShareFile(file))));

        public virtual async Task HandleSharedFile(SharedFile sharedFile, ShareAction shareAction)
        {
            // Only the file name's extension is checked. A lone .shp file is refused with the
            // shapefile message and never reaches the import flow.
            if (new FilePath(sharedFile.FileName).HasExtension("shp"))
            {
                await UserNotification.ShowError(
                    StringResources.LooseShapefileMessage,
                    string.Empty);

                return;
            }

            // Every other file, including zipped shapefiles, goes to the import flow selector with
            // the share action unchanged.
            await _importFlowSelector.StartSharedImport(sharedFile, shareAction)
                .ConfigureAwait(false);
        }
    }

    public sealed class SharingLogExtractor : ILogExtractionService
    {
        private readonly ILogExtractionService _logExtractionService;

        public SharingLogExtractor(ILogExtractionService logExtractionService)
        {
            _logExtractionService = logExtractionService ?? throw new ArgumentNullException(nameof(logExtractionService));
        }

        /// <summary>
        /// Passes the call straight through, keeping the 2000-line default when no count is given.
        /// </summary>
        public System.Collections.Generic.IEnumerable<string> TailLog(int lines = 2000)
        {
            return _logExtractionService.TailLog(lines);
        }

        public async Task ExtractLogs(FilePath filePath)
        {
            // Extraction is awaited first so the zip exists before the share sheet opens for it.
            // The share request runs on the main thread and labels the file as application/zip.
            await _logExtractionService.ExtractLogs(filePath).ConfigureAwait(false);

            await Device.InvokeOnMainThreadAsync(() => Share.RequestAsync(new ShareFileRequest
            {
                Title = "Galsanex Logs",
                File = new ShareFile(filePath, "application/zip")
            })).ConfigureAwait(false);
        }
    }
}
