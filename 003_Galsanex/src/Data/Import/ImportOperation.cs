/*
 * Runs a prepared import. Complete connects the options' progress notifier to the importer's
 * progress events, then has the data map import through the importer. It returns a general warning
 * text when the map reports multi-geometry, and null otherwise. Any messages go to the collection
 * passed to the constructor and are exposed through Messages.
 */
using System;
using System.Threading.Tasks;
using Galsanex.Storage.Model;

namespace Galsanex.Data.Import
{
    public sealed class ImportOperation
    {
        private readonly IDataObjectImporter _importer;
        private readonly ImportOperationOptions _importOptions;
        private readonly ImportedDataMap _map;

        /// <summary>
        /// Every argument is required; a null one throws ArgumentNullException naming that
        /// parameter.
        /// </summary>
        internal ImportOperation(
            IDataObjectImporter importer,
            ImportOperationOptions importOperationOptions,
            ImportedDataMap map,
            ImportMessageCollection messageCollection)
        {
            _importer = importer ?? throw new ArgumentNullException(nameof(importer));
            _importOptions = importOperationOptions ?? throw new ArgumentNullException(nameof(importOperationOptions));
            _map = map ?? throw new ArgumentNullException(nameof(map));
            Messages = messageCollection ?? throw new ArgumentNullException(nameof(messageCollection));
        }

        /// <summary>
        /// Gets a value indicating whether the <see cref="Messages"/> collection contains at least
        /// one <see cref="ImportSeverity.Error"/>.
        /// </summary>
        public bool HasErrors => Messages.HasErrors;

        /// <summary>
        /// Gets a value indicating whether the <see cref="Messages"/> collection contains at least
        /// one <see cref="ImportSeverity.Warning"/>.
        /// </summary>
        public bool HasWarnings => Messages.HasWarnings;

        /// <summary>
        /// Gets a collection containing the messages returned from this import operation.
        /// </summary>
        public ImportMessageCollection Messages { get; }

        public async Task<string> Complete()
        {
            ConfigureProgressNotification();
            string generalImportWarning = null;
            // The warning is decided from the map before the import runs, so it does not depend on
            // how the import turns out.
            if (_map.MultiGeometryDetected)
            {
                generalImportWarning = "Multi-geometry was detected. While Galsanex supports importing and viewing multi-geometry, it does not support editing this type of geometry. For future imports, consider separating features with multiple geometry parts into discrete records.";
            }

            // ConfigureAwait(false) lets the rest of the method resume off the caller's
            // synchronization context.
            await _map.Import(_importer).ConfigureAwait(false);
            return generalImportWarning;
        }

        /// <summary>
        /// With no notifier set this returns null and subscribes nothing. Otherwise it adds one
        /// handler to the importer's ProgressChanged event and returns that handler. For each
        /// event, the handler passes the caption on as the status and the progress value on as
        /// determinate progress.
        /// </summary>
        private EventHandler<ImportProgressEventArgs> ConfigureProgressNotification()
        {
            var progressNotifier = _importOptions.ProgressNotifier;
            if (progressNotifier is null)
            {
                return null;
            }

            EventHandler<ImportProgressEventArgs> progressNotificationHandler = (_, args) =>
            {
                progressNotifier.UpdateStatus(args.Caption);
                progressNotifier.UpdateProgress(Mvvm.Core.Progress.Determinate(args.Progress));
            };
            _importer.ProgressChanged += progressNotificationHandler;

            return progressNotificationHandler;
        }
    }
}
