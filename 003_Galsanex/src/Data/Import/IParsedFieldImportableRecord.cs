/*
 * Reads typed, parsed values from an import record by field name. Booleans come back as one
 * awaited value, while date-time, decimal, geometry, number and string reads are async streams, so
 * one field name can yield several values.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Galsanex.Storage.Model.TraitData;
using GeoJsonGeometry = GeoJSON.Net.Geometry;

namespace Galsanex.Data.Import
{
    /// <summary>
    /// An importable record that utilizes a fields to parse appropriate data.
    /// </summary>
    public interface IParsedFieldImportableRecord : IImportableRecord
    {
        Task<ParsedFieldValue<bool>> GetBoolean(string name);
        IAsyncEnumerable<ParsedFieldValue<DateTime>> GetDateTime(string name);
        IAsyncEnumerable<ParsedFieldValue<double>> GetDecimal(string name);
        IAsyncEnumerable<ImportableGeometry> GetGeometry(string name);
        IAsyncEnumerable<ParsedFieldValue<long>> GetNumber(string name);
        IAsyncEnumerable<ParsedFieldValue<string>> GetString(string name);
    }
}
