/*
 * Decorates an import source provider with cached mapped views. GetSourceMap and GetProviderMap
 * fetch a named source from the inner provider on first use and keep a mapped wrapper or nested
 * mapped provider under that name. GetSource then prefers these cached entries, combining a nested
 * provider with its mapped source when both exist, and otherwise falls back to the inner
 * provider's unmapped source. Sources lists only names that have been mapped, not everything the
 * inner provider offers.
 */
using Galsanex.Storage;
using Galsanex.Storage.Model;
using LorroMex.Logging;

namespace Galsanex.Data.Import
{
    public sealed class MappedImportableSourceProvider : IImportableSourceProvider
    {
        private readonly ILogger _logger;
        private readonly IImportableSourceProvider _provider;
        public IDataStorage DataStorage { get; }
        /// <summary>
        /// Mapped wrappers for leaf sources, keyed by the name used to fetch them.
        /// </summary>
        private readonly Dictionary<string, MappedImportableSource> _mappedSources = new Dictionary<string, MappedImportableSource>();
        /// <summary>
        /// Nested mapped providers for sources that are themselves providers; they share this
        /// provider's storage and logger.
        /// </summary>
        private readonly Dictionary<string, MappedImportableSourceProvider> _mappedProviders = new Dictionary<string, MappedImportableSourceProvider>();

        public MappedImportableSourceProvider(IImportableSourceProvider provider, IDataStorage dataStorage, ILogger logger)
        {
            this.DataStorage = dataStorage;
            _provider = provider ?? throw new ArgumentNullException(nameof(provider));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public string Name => _provider.Name;

        /// <summary>
        /// Union removes duplicates, so a name held both as a mapped source and a nested provider
        /// appears once.
        /// </summary>
        public IReadOnlyList<string> Sources => _mappedProviders.Keys.Union(_mappedSources.Keys).ToList();

        public async Task<IImportableSource> GetSource(string name)
        {
            var hasSource = _mappedSources.TryGetValue(name, out var skippedSource);
            var hasProvider = _mappedProviders.TryGetValue(name, out var provider);

            // When a name has both entries, the nested provider and the mapped source are returned
            // together as one combined source.
            if (hasProvider && hasSource)
            {
                return new CombinedImportableSourceAndProvider(provider!, skippedSource!);
            }
            else if (hasProvider)
            {
                // A provider without a mapped source is paired with an empty source whose
                // descriptor uses the provider's name for both id and name.
                return new CombinedImportableSourceAndProvider(provider!, new EmptyImportableSource(new ImportableSourceDescriptor(provider!.Name, provider.Name, string.Empty)));
            }
            else if (hasSource)
            {
                return skippedSource!;
            }
            else
            {
                if (_mappedSources.TryGetValue(name, out var source))
                {
                    return source;
                }
                // Unmapped names go straight to the inner provider, and its result is returned as
                // is.
                var originalSource = await _provider.GetSource(name);
                return originalSource!;
            }
        }

        public ImportOptions Options => _provider.Options;

        public void Clear()
        {
            // Only mapped sources are dropped; nested providers and their mappings survive.
            _mappedSources.Clear();
        }

        public async Task<MappedImportableSourceProvider> GetProviderMap(string name)
        {
            if (!_mappedProviders.TryGetValue(name, out var source))
            {
                var originalSource = await _provider.GetSource(name);
                // The inner source must itself be a provider; otherwise nothing is cached and the
                // call throws.
                if (originalSource is not IImportableSourceProvider provider)
                {
                    throw new ArgumentException("The sepcified source is not a provider");
                }
                source = new MappedImportableSourceProvider(provider, this.DataStorage, _logger);
                _mappedProviders.Add(name, source);
            }
            return source;
        }

        public async Task<MappedImportableSource> GetSourceMap(string name, RecordType? recordType = null)
        {
            // The record type is used only when the wrapper is first created. A later call with a
            // different record type returns the cached wrapper with its original descriptor.
            if (!_mappedSources.TryGetValue(name, out var source))
            {
                var originalSource = await _provider.GetSource(name);
                source = new MappedImportableSource(originalSource!, _logger, recordType, this.DataStorage);
                _mappedSources.Add(name, source);
            }
            return source;
        }

        public Task<ImportableSourceValidationError?> ValidateSource()
        {
            // Always completes with null without consulting the inner provider.
            return Task.FromResult<ImportableSourceValidationError?>(null);
        }
    }
}
