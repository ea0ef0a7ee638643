/*
 * Defines the shared base for import sources. Derived classes supply the descriptor, metadata,
 * fields, records, record count, style and validation. The base keeps the logger, the spatial
 * reference services set by callers, and a Warn helper that sends each warning both to Warning
 * subscribers and to the log.
 */
using LorroMex.Logging;
using GARRINIX.CoordinateSystems;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Galsanex.Storage.Model.MetaData;

namespace Galsanex.Data.Import
{
    public abstract class ImportableSource : IImportableSource
    {
        private ISpatialReferenceServices _spatialReferenceSettings;


        protected ImportableSource(ILogger logger)
        {
            // A null logger is rejected here, so Logger is non-null for every derived class from
            // construction on.
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }


        public event EventHandler<ImportWarningEventArgs> Warning;

        protected ILogger Logger { get; }

        public abstract ImportableSourceDescriptor Descriptor { get; }
        
        public abstract SpatialReferenceConfigurability SpatialReferenceConfigurability { get; }
        
        
        public ISpatialReferenceServices SpatialServices 
        { 
            get => _spatialReferenceSettings; 
            set
            {
                // The value is stored whatever the configurability. This check only logs a
                // warning, and setting null never warns.
                if (SpatialReferenceConfigurability != SpatialReferenceConfigurability.UserDefined && value != null)
                {
                    Logger.Warn("Spatial reference system set but user configurability is not allowed");
                }

                _spatialReferenceSettings = value;
            }
        }


        public abstract Task<IReadOnlyDictionary<string, object>> GetMetadata();

        public abstract Task<IReadOnlyList<ImportableField>> GetFields();
        
        public abstract IAsyncEnumerable<IImportableRecord> GetRecords();

        public abstract Task<int> GetRecordCount();

        public abstract Task<StyleMetaData> GetStyle();

        public abstract Task<ImportableSourceValidationError> ValidateSource();


        protected void Warn(string warning)
        {
            // Subscribers are notified before the warning is logged. With no subscribers, the
            // warning is only logged.
            Warning?.Invoke(this, new ImportWarningEventArgs(warning));
            Logger?.Warn(warning);
        }
    }
}
