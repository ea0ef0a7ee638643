/*
 * Implements an import source that holds nothing: metadata, fields and records come back empty,
 * the record count is 0 and the style is StyleMetaData.Empty. Only the descriptor passed in and
 * the settable SpatialServices carry state.
 */
using GARRINIX.CoordinateSystems;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Data.Import;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.MetaData;

namespace Galsanex.Data
{
    public class EmptyImportableSource : IImportableSource
    {
        #region Lifecycle

        public EmptyImportableSource(ImportableSourceDescriptor descriptor)
        {
            Descriptor = descriptor;
        }

        #endregion
        
        #region IImportableSource

        public ImportableSourceDescriptor Descriptor { get; }

        public SpatialReferenceConfigurability SpatialReferenceConfigurability => SpatialReferenceConfigurability.None;

        public ISpatialReferenceServices? SpatialServices { get; set; }

        public Task<IReadOnlyDictionary<string, object?>> GetMetadata() =>
            Task.FromResult((IReadOnlyDictionary<string, object?>) new Dictionary<string, object?>());
            
        public Task<IReadOnlyList<ImportableField>> GetFields() =>
            Task.FromResult((IReadOnlyList<ImportableField>) new ImportableField[] { });

        public IAsyncEnumerable<IImportableRecord> GetRecords() => new IImportableRecord[] { }.ToAsyncEnumerable();

        public Task<int> GetRecordCount() => Task.FromResult(0);

        public Task<StyleMetaData> GetStyle() => Task.FromResult(StyleMetaData.Empty);

        /// <summary>
        /// Handlers are discarded on add and remove, so no warning ever reaches a subscriber.
        /// </summary>
        public event EventHandler<ImportWarningEventArgs>? Warning
        {
            add { }
            remove { }
        }

        /// <summary>
        /// No trait is accepted as an import target.
        /// </summary>
        public bool CanImportInto(Trait trait) => false;

        /// <summary>
        /// A null result means there is no validation error to report for this source.
        /// </summary>
        public Task<ImportableSourceValidationError?> ValidateSource() => Task.FromResult((ImportableSourceValidationError?) null);

        #endregion
        
    }
}
