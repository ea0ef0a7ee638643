/*
 * Stores coordinate display choices (angular format, coordinate system type, and an optional SRID
 * with its name) and round-trips them as JSON through Newtonsoft.Json.
 */
using Newtonsoft.Json;
using DorneBex.Gis; using Galsanex.ViewModel;

namespace Galsanex.Model;

public record CoordinateSystemSettings(GeographicPositionFormat AngularCoordinateFormat,
    CoordinateSystemType DisplayCoordinateSystem,
    int? DisplaySrid,
    string? DisplaySridName)
{
    public static CoordinateSystemSettings? Deserialize(string serialized)
    {
        // A null or empty string returns null instead of raising a deserialization error.
        if(!string.IsNullOrEmpty(serialized))
        {
            return JsonConvert.DeserializeObject<CoordinateSystemSettings>(serialized);
        }//if

        return null;
    }//Deserialize()

    public string Serialize() => JsonConvert.SerializeObject(this);

    /// <summary>
    /// The default is decimal degrees in latitude/longitude, with SRID 4326 named WGS84.
    /// </summary>
    public static CoordinateSystemSettings GetDefault() => new (GeographicPositionFormat.DecimalDegree,
        CoordinateSystemType.LatitudeLongitude,
        4326,
        "WGS84");
}//CoordinateSystemSettings
