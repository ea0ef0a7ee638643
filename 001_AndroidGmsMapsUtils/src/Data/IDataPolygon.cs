/*
 * Declares a Java polygon geometry as seen from C#: an outer boundary as a list of LatLng points,
 * and any inner boundaries as a list of such lists. It extends IGeometry, so it also reports a
 * geometry type string.
 */
using Android.Gms.Maps.Model;
using Android.Runtime;
using System.Collections.Generic;

namespace Android.Gms.Maps.Utils.Data
{
    // Metadata.xml XPath interface reference: path="/api/package[@name='com.google.maps.android.data']/interface[@name='DataPolygon']"
    [Register ("com/google/maps/android/data/DataPolygon", "", "Android.Gms.Maps.Utils.Data.IDataPolygonInvoker")]
    [global::Java.Interop.JavaTypeParameters (new string[]{"T"})]
    public interface IDataPolygon : IGeometry {

        // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data']/interface[@name='DataPolygon']/method[@name='getInnerBoundaryCoordinates' and count(parameter)=0]"
        global::System.Collections.Generic.IList<global::System.Collections.Generic.IList<LatLng>>? InnerBoundaryCoordinates {
            // A list of lists, where each inner list is one boundary ring of points; the Java
            // getter returns a java.util.List, and the property is declared nullable.
            [Register ("getInnerBoundaryCoordinates", "()Ljava/util/List;", "GetGetInnerBoundaryCoordinatesHandler:Android.Gms.Maps.Utils.Data.IDataPolygonInvoker, Android.Maps.Utils")] get;
        }

        // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data']/interface[@name='DataPolygon']/method[@name='getOuterBoundaryCoordinates' and count(parameter)=0]"
        global::System.Collections.Generic.IList<LatLng>? OuterBoundaryCoordinates {
            // Declared nullable, so a caller must allow for a null list.
            [Register ("getOuterBoundaryCoordinates", "()Ljava/util/List;", "GetGetOuterBoundaryCoordinatesHandler:Android.Gms.Maps.Utils.Data.IDataPolygonInvoker, Android.Maps.Utils")] get;
        }
    }
}
