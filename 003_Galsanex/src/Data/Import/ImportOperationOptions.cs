using System.Threading;
using Mvvm.Core;
using Galsanex.Storage.Model;
namespace Galsanex.Data.Import
{
    /// <summary>
    /// Mode and Behavior are fixed when constructed; all other settings can be changed afterward.
    /// </summary>
    public class ImportOperationOptions
    {
        /// <summary>
        /// Behavior defaults to BatchOnComplete when the caller does not pass one.
        /// </summary>
        public ImportOperationOptions(
            ImportMode mode,
            ImportOperationBehavior behavior = ImportOperationBehavior.BatchOnComplete)
        {
            this.Mode = mode;
            this.Behavior = behavior;
        }

        /// <summary>
        /// Gets a <see cref="ImportMode"/> value indicating whether database save operations are permitted.
        /// </summary>
        public ImportMode Mode { get; }

        /// <summary>
        /// Gets a <see cref="ImportOperationBehavior"/> value indicating when the import operation processes changes.
        /// </summary>
        public ImportOperationBehavior Behavior { get; }

        /// <summary>
        /// Gets or sets the cancellation token for the import process.
        /// </summary>
        public CancellationToken? CancellationToken { get; set; }

        /// <summary>
        /// Gets or sets the common options for all import types.
        /// </summary>
        public ImportOptions Options { get; set; }

        /// <summary>
        /// Gets or sets the parent record type to restrict the import into.
        /// </summary>
        public RecordType ParentRecordType { get; set; }

        /// <summary>
        /// Gets or sets the origin record. Typically this is only applicable to
        /// individual-record imports, and is <strong>always</strong> disregarded when
        /// importing a container record.
        /// </summary>
        public Record Origin { get; set; }

        /// <summary>
        /// Optional. When null, ImportOperation attaches no progress handler and no status or
        /// progress is reported.
        /// </summary>
        public IProgressNotifier ProgressNotifier { get; set; }

        /// <summary>
        /// Optional. Called before each source is imported; it can stop the import.
        /// </summary>
        public IImportOperationInterceptor Interceptor { get; set; }
    }
}
