// Stand-in for NetTopologySuite.IO.ShapeFile: ShapefileDataReader, ShapefileDataWriter and the dBase header,
// with the members the program calls. Reading and writing are handed on to NetTopologySuite.IO.Esri.Shapefile.
using System;
using System.Collections.Generic;
using System.Linq;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO.Esri.Dbf;
using NetTopologySuite.IO.Esri.Dbf.Fields;
using NetTopologySuite.IO.Esri.Shapefiles.Readers;
using NetTopologySuite.IO.Esri.Shapefiles.Writers;
using Esri = NetTopologySuite.IO.Esri;

namespace NetTopologySuite.IO
{
    public static class Shapefile
    {
        /// <summary>Opens the shapefile set whose path without extension is <paramref name="filename"/>.</summary>
        public static ShapefileDataReader CreateDataReader(string filename, GeometryFactory geometryFactory) =>
            new ShapefileDataReader(filename, geometryFactory);
    }

    public class ShapefileHeader
    {
        public ShapefileHeader(ShapeGeometryType shapeType, Envelope bounds)
        {
            ShapeType = shapeType;
            Bounds = bounds;
        }

        public ShapeGeometryType ShapeType { get; }
        public Envelope Bounds { get; }
    }

    public class DbaseFieldDescriptor
    {
        public string Name { get; set; }
        public Type Type { get; set; }
        public int Length { get; set; }
        public int DecimalCount { get; set; }
    }

    public class DbaseFileHeader
    {
        private readonly List<DbaseFieldDescriptor> _fields = new List<DbaseFieldDescriptor>();

        public int NumFields => _fields.Count;
        public DbaseFieldDescriptor[] Fields => _fields.ToArray();
        public int NumRecords { get; set; }

        public void AddColumn(string fieldName, Type type, int fieldLength, int decimalCount)
        {
            _fields.Add(new DbaseFieldDescriptor { Name = fieldName, Type = type, Length = fieldLength, DecimalCount = decimalCount });
        }
    }

    /// <summary>Forward-only reader of a shapefile set: the geometry and the dBase values of the current record.</summary>
    public class ShapefileDataReader : IDisposable
    {
        private readonly ShapefileReader _reader;
        private readonly DbaseFieldDescriptor[] _fields;

        public ShapefileDataReader(string filename, GeometryFactory geometryFactory)
        {
            _reader = Esri.Shapefile.OpenRead(filename + ".shp", new ShapefileReaderOptions { Factory = geometryFactory });
            ShapeHeader = new ShapefileHeader((ShapeGeometryType)(int)_reader.ShapeType, _reader.BoundingBox);
            DbaseHeader = new DbaseFileHeader { NumRecords = _reader.RecordCount };
            foreach (var field in _reader.Fields)
            {
                DbaseHeader.AddColumn(field.Name, GetClrType(field), field.Length, field.NumericScale);
            }
            _fields = DbaseHeader.Fields;
        }

        public ShapefileHeader ShapeHeader { get; }
        public DbaseFileHeader DbaseHeader { get; }
        public int RecordCount => _reader.RecordCount;
        public Geometry Geometry => _reader.Geometry;

        public bool Read() => _reader.Read();

        /// <summary>
        /// Ordinals here start at the first dBase field. In the library's ShapefileDataReader,
        /// ordinal 0 is the geometry column and the dBase fields follow from 1, so ordinals do not
        /// carry over between the two.
        /// </summary>
        public int GetOrdinal(string name)
        {
            for (int i = 0; i < _fields.Length; i++)
            {
                if (string.Equals(_fields[i].Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            throw new IndexOutOfRangeException($"No field named {name}");
        }

        public Type GetFieldType(int ordinal) => _fields[ordinal].Type;
        public object GetValue(int ordinal) => _reader.Fields[ordinal].Value ?? DBNull.Value;
        public bool IsDBNull(int ordinal) => _reader.Fields[ordinal].Value is null;
        public string GetString(int ordinal) => Convert.ToString(_reader.Fields[ordinal].Value, System.Globalization.CultureInfo.InvariantCulture);
        public long GetInt64(int ordinal) => Convert.ToInt64(_reader.Fields[ordinal].Value, System.Globalization.CultureInfo.InvariantCulture);
        public double GetDouble(int ordinal) => Convert.ToDouble(_reader.Fields[ordinal].Value, System.Globalization.CultureInfo.InvariantCulture);
        public bool GetBoolean(int ordinal) => Convert.ToBoolean(_reader.Fields[ordinal].Value, System.Globalization.CultureInfo.InvariantCulture);
        public DateTime GetDateTime(int ordinal) => Convert.ToDateTime(_reader.Fields[ordinal].Value, System.Globalization.CultureInfo.InvariantCulture);

        public void Dispose() => _reader.Dispose();

        private static Type GetClrType(DbfField field) => field.FieldType switch
        {
            DbfType.Character => typeof(string),
            DbfType.Date => typeof(DateTime),
            DbfType.Logical => typeof(bool),
            DbfType.Float => typeof(double),
            DbfType.Numeric => field.NumericScale > 0 ? typeof(double) : field.Length > 9 ? typeof(long) : typeof(int),
            _ => typeof(string),
        };
    }

    /// <summary>Writes features to a shapefile set (.shp, .shx, .dbf) whose path without extension is given.</summary>
    public class ShapefileDataWriter
    {
        private readonly string _fileName;
        private readonly GeometryFactory _geometryFactory;

        public ShapefileDataWriter(string fileName, GeometryFactory geometryFactory)
        {
            _fileName = fileName;
            _geometryFactory = geometryFactory;
        }

        public DbaseFileHeader Header { get; set; }

        /// <summary>A header with one column per attribute of <paramref name="feature"/>, typed by its value.</summary>
        public static DbaseFileHeader GetHeader(IFeature feature, int count)
        {
            var header = new DbaseFileHeader { NumRecords = count };
            foreach (var name in feature.Attributes.GetNames())
            {
                var type = feature.Attributes[name]?.GetType() ?? typeof(string);
                if (type == typeof(string))
                    header.AddColumn(name, type, 254, 0);
                else if (type == typeof(bool))
                    header.AddColumn(name, type, 1, 0);
                else if (type == typeof(DateTime))
                    header.AddColumn(name, type, 8, 0);
                else if (type == typeof(double) || type == typeof(float) || type == typeof(decimal))
                    header.AddColumn(name, typeof(double), 18, 8);
                else
                    header.AddColumn(name, typeof(long), 18, 0);
            }
            return header;
        }

        public void Write(IEnumerable<IFeature> featureCollection)
        {
            var features = featureCollection.ToList();
            if (features.Count == 0)
            {
                return;
            }
            var header = Header ?? GetHeader(features[0], features.Count);
            var fields = header.Fields.Select(f => f.Type == typeof(string)
                    ? new DbfCharacterField(f.Name, f.Length)
                    : DbfField.Create(f.Name, f.Type))
                .ToArray();
            var shapeType = Esri.Shapefile.GetShapeType(features.First(f => f.Geometry != null).Geometry);
            using var writer = Esri.Shapefile.OpenWrite(_fileName + ".shp", new ShapefileWriterOptions(shapeType, fields));
            foreach (var feature in features)
            {
                writer.Geometry = feature.Geometry;
                for (int i = 0; i < fields.Length; i++)
                {
                    var field = fields[i];
                    var value = feature.Attributes.Exists(field.Name) ? feature.Attributes[field.Name] : null;
                    if (value is string s && s.Length > field.Length)
                        value = s.Substring(0, field.Length);
                    else if (value != null && header.Fields[i].Type != typeof(string))
                        value = Convert.ChangeType(value, header.Fields[i].Type, System.Globalization.CultureInfo.InvariantCulture);
                    else if (value != null && header.Fields[i].Type == typeof(string))
                        value = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                    field.Value = value;
                }
                writer.Write();
            }
        }
    }
}
