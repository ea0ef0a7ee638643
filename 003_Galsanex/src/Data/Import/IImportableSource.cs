using GARRINIX.CoordinateSystems;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Galsanex.Storage.Model.MetaData;

namespace Galsanex.Data.Import
{
    /// <summary>
    /// Reading a source starts by validating it, then reading its fields and then its records.
    /// </summary>
    public interface IImportableSource
    {
        ImportableSourceDescriptor Descriptor { get; }

        SpatialReferenceConfigurability SpatialReferenceConfigurability { get; }

        /// <summary>
        /// A default set of spatial serivces to transform spatial-based traits into the required format
        /// for use in the Galsanex app.
        /// </summary>
        ISpatialReferenceServices SpatialServices { get; set; }

        /// <summary>
        /// Gets the fields that are available in this source.
        /// </summary>
        /// <returns>A fields list</returns>
        /// <exception cref="InvalidCastException">Invalid cast exception of the Underlying stream.</exception>
        Task<IReadOnlyList<ImportableField>> GetFields();

        /// <summary>
        /// Gets the metadata available for this source.
        /// </summary>
        /// <returns>A key-value list of meatdata</returns>
        Task<IReadOnlyDictionary<string, object>> GetMetadata();

        /// <summary>
        /// Gets the records contained in this source.
        /// </summary>
        /// <returns>A list of records.</returns>
        IAsyncEnumerable<IImportableRecord> GetRecords();

        /// <summary>
        /// Gets the validation status of this source.
        /// </summary>
        /// <returns>A source validation error if any errors or warnings are found; otherwise, null</returns>
        Task<ImportableSourceValidationError> ValidateSource();

        /// <summary>
        /// Gets the record count.
        /// </summary>
        /// <returns>Return the total recorded count.  Return zero, if not able to support this.</returns>
        Task<int> GetRecordCount();

        /// <summary>
        /// Returns the style from any underlying metadata or a default style for the source.
        /// </summary>
        Task<StyleMetaData> GetStyle();

        /// <summary>
        /// Occurs when a warning is found from any records being iterated from this source.
        /// </summary>
        event EventHandler<ImportWarningEventArgs> Warning;
    }
}
