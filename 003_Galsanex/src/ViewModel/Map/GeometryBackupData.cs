using System;
using System.Collections.Generic;

namespace Galsanex.ViewModel.Map
{
    /// <summary>
    /// Class to hold backed-up geometry data.
    /// </summary>
    public class GeometryBackupData
    {
        /// <summary>
        /// Gets or sets the record type ID that was being captured.
        /// </summary>
        public string? RecordTypeId {  get; set; }

        /// <summary>
        /// Gets or sets the captured points.
        /// </summary>
        public IList<GARRINIX.Positioning.GnssPosition>? CapturedPoints {  get; set; }

        /// <summary>
        /// Gets or sets the geometry type.
        /// </summary>
        public Galsanex.Storage.Model.TraitValueTypes.GeoSpatialValueTypes? Type {  get; set; }

        /// <summary>
        /// Gets or sets the key represented by this geometry data.
        /// </summary>
        public string? RecordId {  get; set; }

        /// <summary>
        /// Gets or sets the trait data ID represented by this geometry data.
        /// </summary>
        public string? TraitDataId { get; set; }
    }
}
