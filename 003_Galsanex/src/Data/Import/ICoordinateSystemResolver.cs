using System.Threading.Tasks;
using ProjNet.CoordinateSystems;

namespace DorneBex.DataSync.IO.Import
{
    /// <summary>
    /// Turns the projection text of an import file (a .prj WKT) into a coordinate system; null
    /// when the text is blank or cannot be read.
    /// </summary>
    public interface ICoordinateSystemResolver
    {
        Task<CoordinateSystem?> GetCoordinateSystem(string projectionWkt);
    }
}
