using System.Collections.Generic;
using System.Threading.Tasks;

namespace Galsanex.Data.Import
{
    public interface IImportableSourceProvider
    {
        /// <summary>
        /// Gets the (Product) name of this source.
        /// </summary>
        /// <value>
        /// The product name.
        /// </value>
        string Name { get; }

        /// <summary>
        /// Gets the sources available from this source provider.
        /// </summary>
        IReadOnlyList<string> Sources { get; }

        /// <summary>
        /// The name is expected to come from Sources.
        /// </summary>
        Task<IImportableSource> GetSource(string name);

        /// <summary>
        /// Specifies the import options behavior for this importable provider.
        /// </summary>
        ImportOptions Options { get; }
    }
}
