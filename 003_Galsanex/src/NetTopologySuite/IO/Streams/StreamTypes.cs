/*
 * Constant stream type keys. Each value is the constant's name in upper case followed by STREAM,
 * for example "SHAPESTREAM" for Shape.
 */
namespace NetTopologySuite.IO.Streams
{
    public static class StreamTypes
    {
        public const string Shape = "SHAPESTREAM";
        public const string Index = "INDEXSTREAM";
        public const string Projection = "PROJECTIONSTREAM";
        public const string Data = "DATASTREAM";
        public const string DataEncoding = "DATAENCODINGSTREAM";
        public const string SpatialIndex = "SPATIALINDEXSTREAM";
        public const string SpatialIndexIndex = "SPATIALINDEXINDEXSTREAM";
    }
}
