/*
 * Declares the base C# view of a Java geometry, which only reports its type as a string;
 * IDataPolygon builds on it. Unlike the clustering interfaces, the Java type parameter T has no
 * bound here.
 */
using Android.Runtime;
using System;

namespace Android.Gms.Maps.Utils.Data
{
    // Metadata.xml XPath interface reference: path="/api/package[@name='com.google.maps.android.data']/interface[@name='Geometry']"
    [Register ("com/google/maps/android/data/Geometry", "", "Android.Gms.Maps.Utils.Data.IGeometryInvoker")]
    [global::Java.Interop.JavaTypeParameters (new string[]{"T"})]
    public interface IGeometry : global::Android.Runtime.IJavaObject, global::System.IDisposable, global::Java.Interop.IJavaPeerable {

        // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data']/interface[@name='Geometry']/method[@name='getGeometryType' and count(parameter)=0]"
        string GeometryType {
            // Binds getGeometryType, a Java method that takes no arguments and returns a
            // java.lang.String.
            [Register ("getGeometryType", "()Ljava/lang/String;", "GetGetGeometryTypeHandler:Android.Gms.Maps.Utils.Data.IGeometryInvoker, Android.Maps.Utils")]
            get;
        }
    }
}
