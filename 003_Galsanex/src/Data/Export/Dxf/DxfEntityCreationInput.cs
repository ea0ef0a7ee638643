using System.Collections.Generic;

using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Gis.Geometry; using GARRINIX.Geometry; using Galsanex.Data;

namespace Galsanex.Data.Export.Dxf
{
    /// <summary>
    /// Input parameters for creating DXF entities from geometry data.
    /// </summary>
    public record DxfEntityCreationInput(
        Record Record,
        List<IGeometry> Geometries,
        string FormattedRecordFieldsData,
        List<(string Attribute, string Value)> TraitAttributes,
        string? DxfLayerOverride = null);
}
