/*
 * Presents one provider and one of its sources as a single object implementing both interfaces.
 * The members for fields, records, count, style, metadata, descriptor, spatial settings,
 * validation and warnings forward to the wrapped source. Name, Sources, GetSource and Options
 * forward to the wrapped provider. The class holds only these two references, fixed at
 * construction, and keeps no other state.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Galsanex.Storage.Model.MetaData;

namespace Galsanex.Data.Import
{
    public class CombinedImportableSourceAndProvider : IImportableSourceProvider, IImportableSource
    {
        private readonly IImportableSourceProvider _provider;
        private readonly IImportableSource _source;

        public CombinedImportableSourceAndProvider( IImportableSourceProvider provider, IImportableSource source)
        {
            // Rejecting null here means every forwarding member can dereference its target without
            // checks of its own.
            this._provider = provider ?? throw new ArgumentNullException(nameof(provider));
            this._source = source ?? throw new ArgumentNullException(nameof(source));
        }

        public ImportableSourceDescriptor Descriptor => _source.Descriptor;

        public SpatialReferenceConfigurability SpatialReferenceConfigurability => _source.SpatialReferenceConfigurability;


        /// <summary>
        /// The setter writes through to the wrapped source, so an assignment here changes what the
        /// source itself uses.
        /// </summary>
        public GARRINIX.CoordinateSystems.ISpatialReferenceServices SpatialServices { get => _source.SpatialServices; set => _source.SpatialServices = value; }

        public Task<IReadOnlyDictionary<string, object>> GetMetadata()
        {
            return _source.GetMetadata();
        }

        public Task<IReadOnlyList<ImportableField>> GetFields()
        {
            return _source.GetFields();
        }

        public IAsyncEnumerable<IImportableRecord> GetRecords()
        {
            return _source.GetRecords();
        }

        public Task<int> GetRecordCount()
        {
            return _source.GetRecordCount();
        }

        public Task<StyleMetaData> GetStyle()
        {
            return _source.GetStyle();
        }

        /// <summary>
        /// Handlers are attached directly to the source's event. Removal only works with a delegate
        /// equal to the one that was added.
        /// </summary>
        public event EventHandler<ImportWarningEventArgs> Warning
        {
            add
            {
                _source.Warning += value;
            }
            remove
            {
                _source.Warning -= value;
            }
        }

        public string Name => _provider.Name;

        public IReadOnlyList<string> Sources => _provider.Sources;

        /// <summary>
        /// Returns whatever the provider yields for the name; it never hands back this combined
        /// object or _source.
        /// </summary>
        public Task<IImportableSource> GetSource(string name)
        {
            return _provider.GetSource(name);
        }

        /// <summary>
        /// Validation goes to the source, not the provider.
        /// </summary>
        public Task<ImportableSourceValidationError> ValidateSource()
        {
            return _source.ValidateSource();
        }

        public ImportOptions Options => _provider.Options;
    }
}
