using System.Threading.Tasks;
using ProjNet.CoordinateSystems;

namespace DorneBex.DataSync.IO.Import.Dxf
{
    /// <summary>
    /// The questions a DXF import asks the user: which coordinate system the drawing is in, and
    /// the errors it reports.
    /// </summary>
    public interface IDxfImportUserInteraction
    {
        /// <summary>The coordinate system to import with, or null to abort the import.</summary>
        Task<CoordinateSystem?> ResolveCoordinateSystem(int? suggestedEpsg, string? suggestedName, DxfCrsDetector.CrsConfidence confidence);

        Task ShowError(string message, string title);
    }

    public static class DxfCrsDetector
    {
        /// <summary>How sure the detection of a drawing's coordinate system is, from none to a positive indication.</summary>
        public enum CrsConfidence
        {
            None,
            Possible,
            Clue,
            PositiveIndication,
        }
    }
}
