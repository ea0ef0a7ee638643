/*
 * Presents one importable source as a provider that offers only that source. GetSource hands back
 * the wrapped instance when the requested name matches the source's name under EqualsIgnoreCase,
 * and rejects any other name.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Galsanex.Data.Import
{
    public class ImportableSourceProviderWrapper : IImportableSourceProvider
    {
        private readonly IImportableSource _importableSource;

        public ImportableSourceProviderWrapper(IImportableSource importableSource)
        {
            _importableSource = importableSource ?? throw new ArgumentNullException(nameof(importableSource));

            // Sources is captured once here, while Name rereads the descriptor on every access.
            Sources = new[] { _importableSource.Descriptor.Name };
        }

        public string Name => _importableSource.Descriptor.Name;

        public IReadOnlyList<string> Sources { get; }

        public Task<IImportableSource> GetSource(string name)
        {
            if (!Name.EqualsIgnoreCase(name))
            {
                throw new ArgumentException("The source is not recognized");
            }

            return Task.FromResult(_importableSource);
        }

        public ImportOptions Options => ImportOptions.Default;
    }
}
