/*
 * Records, alongside the IdMapper base, which record type trait each column header of a GeoPackage
 * export stands for, so that a later step can look the trait up by its header.
 */
using System.Collections.Generic;
using Galsanex.Storage.Data;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.ViewModel;
using RecordTypeTrait = Galsanex.Storage.Model.RecordTypeTrait;

namespace Galsanex.Data.Export;

public partial class GeoPackageDataStorageExporter
{
    public class ExportIdMap : IdMapper
    {
        public void MapHeaderToRecordTypeTrait(RecordDataColumnHeader header, RecordTypeTrait recordTypeTrait)
        {
            // Mapping the same header again replaces its earlier trait.
            _headerMap[header] = recordTypeTrait;
        }

        public bool TryGetRecordTypeTrait(RecordDataColumnHeader header, out RecordTypeTrait recordTypeTrait)
        {
            // An unmapped header gives false and leaves the trait at its default.
            return _headerMap.TryGetValue(header, out recordTypeTrait);
        }

        /// <summary>
        /// Headers are matched with the default equality of RecordDataColumnHeader.
        /// </summary>
        private readonly Dictionary<RecordDataColumnHeader, RecordTypeTrait> _headerMap = new();
    }
}
