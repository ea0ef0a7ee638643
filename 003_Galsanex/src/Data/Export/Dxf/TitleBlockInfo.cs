using System;

namespace Galsanex.Data.Export.Dxf
{
    /// <summary>
    /// Information for creating DXF title block paperspace entities.
    /// </summary>
    public record TitleBlockInfo(
        string ProjectName,
        string CoordinateSystemName,
        int EpsgCode,
        bool IsImperialUnits,
        DateTime ExportDate);
}
