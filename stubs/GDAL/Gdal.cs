// Stand-in for GDAL's .NET bindings (OSGeo.GDAL, OSGeo.OGR, OSGeo.OSR). The native GDAL library is
// not here: objects keep the values they are given, and every call that would read, write,
// warp or transform data fails with NotSupportedException.
namespace OSGeo
{
    internal static class StandIn
    {
        internal static NotSupportedException Unavailable() =>
            new NotSupportedException("GDAL's native library is not available (stand-in).");
    }
}

namespace OSGeo.GDAL
{
    using OSGeo.OSR;

    public enum Access { GA_ReadOnly = 0, GA_Update = 1 }

    public enum CPLErr { CE_None = 0, CE_Debug = 1, CE_Warning = 2, CE_Failure = 3, CE_Fatal = 4 }

    public enum DataType
    {
        GDT_Unknown = 0, GDT_Byte = 1, GDT_UInt16 = 2, GDT_Int16 = 3, GDT_UInt32 = 4, GDT_Int32 = 5,
        GDT_Float32 = 6, GDT_Float64 = 7
    }

    public enum RelationshipCardinality { GRC_ONE_TO_ONE = 0, GRC_ONE_TO_MANY = 1, GRC_MANY_TO_ONE = 2, GRC_MANY_TO_MANY = 3 }

    public enum RelationshipType { GRT_COMPOSITE = 0, GRT_ASSOCIATION = 1, GRT_AGGREGATION = 2 }

    public class GDALWarpAppOptions : IDisposable
    {
        public GDALWarpAppOptions(string[] options) { Options = options; }
        public string[] Options { get; }
        public void Dispose() { GC.SuppressFinalize(this); }
    }

    public class GDALTranslateOptions : IDisposable
    {
        public GDALTranslateOptions(string[] options) { Options = options; }
        public string[] Options { get; }
        public void Dispose() { GC.SuppressFinalize(this); }
    }

    public class Band : IDisposable
    {
        public DataType DataType { get; internal set; }
        public void Dispose() { GC.SuppressFinalize(this); }
    }

    public class Dataset : IDisposable
    {
        public int RasterCount => throw StandIn.Unavailable();
        public int RasterXSize => throw StandIn.Unavailable();
        public int RasterYSize => throw StandIn.Unavailable();
        public Band GetRasterBand(int index) => throw StandIn.Unavailable();
        public CPLErr SetGeoTransform(double[] transform) => throw StandIn.Unavailable();
        public void GetGeoTransform(double[] transform) => throw StandIn.Unavailable();
        public CPLErr SetProjection(string wkt) => throw StandIn.Unavailable();
        public bool AddRelationship(Relationship relationship) => throw StandIn.Unavailable();
        public void Dispose() { GC.SuppressFinalize(this); }
    }

    public class Relationship : IDisposable
    {
        public Relationship(string name, string leftTableName, string rightTableName, RelationshipCardinality cardinality)
        {
            Name = name;
            LeftTableName = leftTableName;
            RightTableName = rightTableName;
            Cardinality = cardinality;
        }

        public string Name { get; }
        public string LeftTableName { get; }
        public string RightTableName { get; }
        public RelationshipCardinality Cardinality { get; }
        public RelationshipType Type { get; private set; }
        public string[] LeftTableFields { get; private set; } = [];
        public string[] RightTableFields { get; private set; } = [];
        public string RelatedTableType { get; private set; }
        public string ForwardPathLabel { get; private set; }
        public string BackwardPathLabel { get; private set; }

        public void SetType(RelationshipType type) => Type = type;
        public void SetLeftTableFields(string[] fields) => LeftTableFields = fields;
        public void SetRightTableFields(string[] fields) => RightTableFields = fields;
        public void SetRelatedTableType(string type) => RelatedTableType = type;
        public void SetForwardPathLabel(string label) => ForwardPathLabel = label;
        public void SetBackwardPathLabel(string label) => BackwardPathLabel = label;
        public void Dispose() { GC.SuppressFinalize(this); }
    }

    public static class Gdal
    {
        public delegate void GDALErrorHandlerDelegate(int eErrClass, int err_no, IntPtr msg);
        public delegate int GDALProgressFuncDelegate(double complete, IntPtr message, IntPtr data);

        private static readonly Stack<GDALErrorHandlerDelegate> ErrorHandlers = new();
        private static readonly Dictionary<string, string> ConfigOptions = new();

        /// <summary>
        /// These do nothing here. Real GDAL registers its drivers and switches errors to
        /// exceptions.
        /// </summary>
        public static void AllRegister() { }
        public static void UseExceptions() { }
        /// <summary>
        /// Handlers are only stacked and never called, since no GDAL error is ever raised through
        /// them.
        /// </summary>
        public static void PushErrorHandler(GDALErrorHandlerDelegate handler) => ErrorHandlers.Push(handler);
        public static void PopErrorHandler() { if (ErrorHandlers.Count > 0) ErrorHandlers.Pop(); }
        /// <summary>
        /// Options live in this dictionary only. GetConfigOption never falls back to environment
        /// variables, as real GDAL does.
        /// </summary>
        public static void SetConfigOption(string key, string value) => ConfigOptions[key] = value;
        public static string GetConfigOption(string key, string defaultValue) =>
            ConfigOptions.TryGetValue(key, out var value) ? value : defaultValue;

        public static Dataset Open(string path, Access access) => throw StandIn.Unavailable();
        public static Dataset OpenEx(string path, uint openFlags, string[] allowedDrivers, string[] openOptions, string[] siblingFiles) =>
            throw StandIn.Unavailable();
        public static Dataset Warp(string destination, Dataset[] sources, GDALWarpAppOptions options, GDALProgressFuncDelegate callback, string callbackData) =>
            throw StandIn.Unavailable();
        public static Dataset wrapper_GDALTranslate(string destination, Dataset source, GDALTranslateOptions options, GDALProgressFuncDelegate callback, string callbackData) =>
            throw StandIn.Unavailable();
    }
}

namespace OSGeo.OSR
{
    public enum AxisMappingStrategy { OAMS_TRADITIONAL_GIS_ORDER = 0, OAMS_AUTHORITY_COMPLIANT = 1, OAMS_CUSTOM = 2 }

    public class SpatialReference : IDisposable
    {
        private string _wkt;

        public SpatialReference(string wkt) { _wkt = wkt; }

        public int ImportFromEPSG(int code) => throw StandIn.Unavailable();
        /// <summary>
        /// The WKT is stored without parsing and 0 is always returned, so an invalid definition is
        /// not reported. ExportToWkt gives the same string back unchanged, where GDAL would write
        /// its own WKT.
        /// </summary>
        public int ImportFromWkt(ref string wkt) { _wkt = wkt; return 0; }
        public int ExportToWkt(out string wkt, string[] options) { wkt = _wkt; return 0; }
        public string GetName() => throw StandIn.Unavailable();
        public int ImportFromProj4(string proj4) => throw StandIn.Unavailable();
        public int ExportToProj4(out string proj4) => throw StandIn.Unavailable();
        public string GetAttrValue(string name, int child) => throw StandIn.Unavailable();
        public int SetFromUserInput(string definition) => throw StandIn.Unavailable();
        /// <summary>
        /// The strategy is ignored here.
        /// </summary>
        public void SetAxisMappingStrategy(AxisMappingStrategy strategy) { }
        public void Dispose() { GC.SuppressFinalize(this); }
    }

    public class CoordinateTransformation : IDisposable
    {
        public CoordinateTransformation(SpatialReference source, SpatialReference target)
        {
            Source = source;
            Target = target;
        }

        public SpatialReference Source { get; }
        public SpatialReference Target { get; }
        public void Dispose() { GC.SuppressFinalize(this); }
    }
}

namespace OSGeo.OGR
{
    using OSGeo.OSR;

    public enum wkbGeometryType
    {
        wkbUnknown = 0, wkbPoint = 1, wkbLineString = 2, wkbPolygon = 3, wkbMultiPoint = 4,
        wkbMultiLineString = 5, wkbMultiPolygon = 6, wkbGeometryCollection = 7, wkbNone = 100,
        wkbPoint25D = unchecked((int)0x80000001), wkbLineString25D = unchecked((int)0x80000002),
        wkbPolygon25D = unchecked((int)0x80000003), wkbMultiPoint25D = unchecked((int)0x80000004),
        wkbMultiLineString25D = unchecked((int)0x80000005), wkbMultiPolygon25D = unchecked((int)0x80000006)
    }

    public enum FieldType
    {
        OFTInteger = 0, OFTIntegerList = 1, OFTReal = 2, OFTRealList = 3, OFTString = 4, OFTStringList = 5,
        OFTBinary = 8, OFTDate = 9, OFTTime = 10, OFTDateTime = 11, OFTInteger64 = 12
    }

    public enum FieldSubType { OFSTNone = 0, OFSTBoolean = 1, OFSTInt16 = 2, OFSTFloat32 = 3, OFSTJSON = 4, OFSTUUID = 5 }

    public static class Ogr
    {
        public const int OGRERR_NONE = 0;

        public static void RegisterAll() { }
        public static Driver GetDriverByName(string name) => throw StandIn.Unavailable();
        public static DataSource Open(string path, int update) => throw StandIn.Unavailable();
    }

    public class Driver : IDisposable
    {
        public DataSource CreateDataSource(string path, string[] options) => throw StandIn.Unavailable();
        public void Dispose() { GC.SuppressFinalize(this); }
    }

    public class DataSource : IDisposable
    {
        public Layer CreateLayer(string name, SpatialReference srs, wkbGeometryType geometryType, string[] options) =>
            throw StandIn.Unavailable();
        public int GetLayerCount() => throw StandIn.Unavailable();
        public Layer GetLayerByIndex(int index) => throw StandIn.Unavailable();
        public void Dispose() { GC.SuppressFinalize(this); }
    }

    public class Layer : IDisposable
    {
        public int CreateField(FieldDefn field, int approxOk) => throw StandIn.Unavailable();
        public int CreateFeature(Feature feature) => throw StandIn.Unavailable();
        public FeatureDefn GetLayerDefn() => throw StandIn.Unavailable();
        public Feature GetNextFeature() => throw StandIn.Unavailable();
        public Feature GetFeature(long fid) => throw StandIn.Unavailable();
        public void ResetReading() => throw StandIn.Unavailable();
        public long GetFeatureCount(int force) => throw StandIn.Unavailable();
        public SpatialReference GetSpatialRef() => throw StandIn.Unavailable();
        public wkbGeometryType GetGeomType() => throw StandIn.Unavailable();
        public void Dispose() { GC.SuppressFinalize(this); }
    }

    public class FieldDefn : IDisposable
    {
        public FieldDefn(string name, FieldType type)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; }
        public FieldType Type { get; }
        public int Width { get; private set; }
        public FieldSubType SubType { get; private set; }

        public string GetName() => Name;
        public FieldType GetFieldType() => Type;
        public void SetWidth(int width) => Width = width;
        public void SetSubType(FieldSubType subType) => SubType = subType;
        public void Dispose() { GC.SuppressFinalize(this); }
    }

    public class FeatureDefn : IDisposable
    {
        private readonly List<FieldDefn> _fields = new();

        public FeatureDefn(string name) { Name = name; }

        public string Name { get; }
        public string GetName() => Name;
        public int GetFieldCount() => _fields.Count;
        public FieldDefn GetFieldDefn(int index) => _fields[index];
        /// <summary>
        /// Names are matched case-sensitively here. OGR matches field names without regard to case.
        /// </summary>
        public int GetFieldIndex(string name) => _fields.FindIndex(f => f.Name == name);
        public void AddFieldDefn(FieldDefn field) => _fields.Add(field);
        public void Dispose() { GC.SuppressFinalize(this); }
    }

    /// <summary>Keeps its field values and geometry; it is written only through a layer.</summary>
    public class Feature : IDisposable
    {
        private readonly Dictionary<string, object> _values = new();
        private Geometry _geometry;

        public Feature(FeatureDefn definition) { Definition = definition; }

        public FeatureDefn Definition { get; }
        public long FID { get; set; } = -1;

        public long GetFID() => FID;
        public int SetFID(long fid) { FID = fid; return Ogr.OGRERR_NONE; }
        public int SetFrom(Feature other, int forgiving) => throw StandIn.Unavailable();
        public int GetFieldIndex(string name) => Definition.GetFieldIndex(name);
        public string GetFieldAsString(int index) => _values.TryGetValue(Definition.GetFieldDefn(index).Name, out var value) ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
        public void SetField(string name, string value) => _values[name] = value;
        public void SetField(string name, int value) => _values[name] = value;
        public void SetField(string name, double value) => _values[name] = value;
        /// <summary>
        /// The parts are stored as a tuple, so GetFieldAsString gives the tuple's text form, not
        /// OGR's date format.
        /// </summary>
        public void SetField(string name, int year, int month, int day, int hour, int minute, float second, int tzFlag) =>
            _values[name] = (year, month, day, hour, minute, second, tzFlag);
        public void SetFieldInteger64(int index, long value) => _values[Definition.GetFieldDefn(index).Name] = value;
        /// <summary>
        /// GetFieldAsString then gives the byte array's type name, where OGR returns the hex
        /// string.
        /// </summary>
        public void SetFieldBinaryFromHexString(string name, string hex) => _values[name] = Convert.FromHexString(hex);
        public int SetGeometry(Geometry geometry) { _geometry = geometry; return Ogr.OGRERR_NONE; }
        public Geometry GetGeometryRef() => _geometry;
        public void Dispose() { GC.SuppressFinalize(this); }
    }

    public class Geometry : IDisposable
    {
        public static Geometry CreateFromWkb(byte[] wkb) => throw StandIn.Unavailable();
        public int GetGeometryCount() => throw StandIn.Unavailable();
        public Geometry GetGeometryRef(int index) => throw StandIn.Unavailable();
        public int GetPointCount() => throw StandIn.Unavailable();
        public void GetPoint(int index, double[] point) => throw StandIn.Unavailable();
        public void SetPoint(int index, double x, double y, double z) => throw StandIn.Unavailable();
        public void CloseRings() => throw StandIn.Unavailable();
        public int Transform(CoordinateTransformation transformation) => throw StandIn.Unavailable();
        public void Dispose() { GC.SuppressFinalize(this); }
    }
}
