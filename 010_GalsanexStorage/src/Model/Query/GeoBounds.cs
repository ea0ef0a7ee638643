using Newtonsoft.Json;

namespace Galsanex.Storage.Model.Query;

/// <summary>
/// Defines a geographic bounding box.
/// </summary>
/// <param name="MinX">Western coordinate.</param>
/// <param name="MinY">Southern coordinate.</param>
/// <param name="MaxX">Eastern coordinate.</param>
/// <param name="MaxY">Northern coordinate.</param>
public record GeoBounds(double MinX, double MinY, double MaxX, double MaxY);
