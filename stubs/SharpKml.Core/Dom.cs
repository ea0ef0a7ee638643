// Stand-in for SharpKml.Core: the KML elements the program reads and writes, each reading itself
// from and writing itself to System.Xml.Linq.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using SharpKml.Base;

namespace SharpKml.Dom
{
    public abstract class Element
    {
        internal static readonly XNamespace Kml22 = "http://www.opengis.net/kml/2.2";
        internal static readonly XNamespace Gx = "http://www.google.com/kml/ext/2.2";

        internal virtual XName TagName => Kml22 + GetType().Name;

        internal virtual void Read(XElement xml) { }

        internal virtual void Write(XElement xml) { }

        internal XElement ToXml()
        {
            var xml = new XElement(TagName);
            Write(xml);
            return xml;
        }

        internal static Element? FromXml(XElement xml)
        {
            // Any element name not listed here gives null, and every caller's OfType filter then
            // drops it, so a read followed by a write loses it. TimeSpan is missing from this
            // list, so a feature with a TimeSpan gets no Time, unlike the library, which reads
            // both TimeStamp and TimeSpan. Overlays and network links, which the library parses as
            // features, are dropped in the same way.
            Element? element = xml.Name.LocalName switch
            {
                "kml" => new Kml(),
                "Document" => new Document(),
                "Folder" => new Folder(),
                "Placemark" => new Placemark(),
                "Point" => new Point(),
                "LineString" => new LineString(),
                "LinearRing" => new LinearRing(),
                "Polygon" => new Polygon(),
                "MultiGeometry" => new MultipleGeometry(),
                "Track" => new GX.Track(),
                "Style" => new Style(),
                "StyleMap" => new StyleMapCollection(),
                "Schema" => new Schema(),
                "TimeStamp" => new Timestamp(),
                _ => null,
            };
            element?.Read(xml);
            return element;
        }

        internal static XElement? Child(XElement xml, string localName) => xml.Elements().FirstOrDefault(e => e.Name.LocalName == localName);

        internal static IEnumerable<XElement> Children(XElement xml, string localName) => xml.Elements().Where(e => e.Name.LocalName == localName);

        internal static string? Text(XElement xml, string localName) => Child(xml, localName)?.Value.Trim();

        internal static double? Number(XElement xml, string localName) =>
            double.TryParse(Text(xml, localName), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;

        internal static bool? Bool(XElement xml, string localName) => Text(xml, localName) switch
        {
            "1" or "true" => true,
            "0" or "false" => false,
            _ => null,
        };

        internal static void Add(XElement xml, string localName, object? value)
        {
            if (value is null) return;
            var text = value switch
            {
                bool b => b ? "1" : "0",
                double d => d.ToString("R", CultureInfo.InvariantCulture),
                DateTime t => t.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                _ => value.ToString(),
            };
            xml.Add(new XElement(Kml22 + localName, text));
        }
    }

    public abstract class KmlObject : Element
    {
        public string? Id { get; set; }

        internal override void Read(XElement xml) => Id = (string?)xml.Attribute("id");

        internal override void Write(XElement xml)
        {
            if (!string.IsNullOrEmpty(Id)) xml.SetAttributeValue("id", Id);
        }
    }

    public sealed class Kml : Element
    {
        private readonly Dictionary<string, string> _namespaces = new();

        internal override XName TagName => Kml22 + "kml";

        public Feature? Feature { get; set; }

        public string? Hint { get; set; }

        public void AddNamespacePrefix(string prefix, string uri) => _namespaces[prefix] = uri;

        /// <summary>
        /// Only the first feature is kept. A NetworkLinkControl, which the library's Kml also
        /// holds, is neither read nor written by this stub.
        /// </summary>
        internal override void Read(XElement xml)
        {
            Hint = (string?)xml.Attribute("hint");
            Feature = xml.Elements().Select(FromXml).OfType<Feature>().FirstOrDefault();
        }

        internal override void Write(XElement xml)
        {
            foreach (var ns in _namespaces) xml.SetAttributeValue(XNamespace.Xmlns + ns.Key, ns.Value);
            if (Hint != null) xml.SetAttributeValue("hint", Hint);
            if (Feature != null) xml.Add(Feature.ToXml());
        }
    }

    public sealed class Description
    {
        public string? Text { get; set; }
    }

    public abstract class Feature : KmlObject
    {
        private readonly List<StyleSelector> _styles = new();

        public string? Name { get; set; }
        public bool? Visibility { get; set; }
        public bool? Open { get; set; }
        public Description? Description { get; set; }
        public TimePrimitive? Time { get; set; }
        public Uri? StyleUrl { get; set; }
        public IEnumerable<StyleSelector> Styles => _styles;
        public ExtendedData? ExtendedData { get; set; }

        public void AddStyle(StyleSelector style) => _styles.Add(style ?? throw new ArgumentNullException(nameof(style)));

        /// <summary>
        /// Snippet, address, region and the LookAt or Camera view, which the library's Feature
        /// carries, are not read or written here, so they are lost when a feature is read and
        /// written again.
        /// </summary>
        internal override void Read(XElement xml)
        {
            base.Read(xml);
            Name = Text(xml, "name");
            Visibility = Bool(xml, "visibility");
            Open = Bool(xml, "open");
            var description = Child(xml, "description");
            if (description != null) Description = new Description { Text = description.Value };
            Time = xml.Elements().Select(FromXml).OfType<TimePrimitive>().FirstOrDefault();
            var styleUrl = Text(xml, "styleUrl");
            if (!string.IsNullOrEmpty(styleUrl)) StyleUrl = new Uri(styleUrl, UriKind.RelativeOrAbsolute);
            _styles.AddRange(xml.Elements().Select(FromXml).OfType<StyleSelector>());
            var extended = Child(xml, "ExtendedData");
            if (extended != null)
            {
                ExtendedData = new ExtendedData();
                ExtendedData.Read(extended);
            }
        }

        internal override void Write(XElement xml)
        {
            base.Write(xml);
            Add(xml, "name", Name);
            Add(xml, "visibility", Visibility);
            Add(xml, "open", Open);
            if (Description?.Text != null) xml.Add(new XElement(Kml22 + "description", new XCData(Description.Text)));
            if (Time != null) xml.Add(Time.ToXml());
            Add(xml, "styleUrl", StyleUrl?.OriginalString);
            foreach (var style in _styles) xml.Add(style.ToXml());
            if (ExtendedData != null) xml.Add(ExtendedData.ToXml());
        }
    }

    public abstract class Container : Feature
    {
        private readonly List<Feature> _features = new();

        public IEnumerable<Feature> Features => _features;

        public void AddFeature(Feature feature) => _features.Add(feature ?? throw new ArgumentNullException(nameof(feature)));

        /// <summary>The direct child feature with the id; children of nested containers are not searched.</summary>
        public Feature? FindFeature(string id) => _features.FirstOrDefault(f => f.Id == id);

        internal override void Read(XElement xml)
        {
            base.Read(xml);
            _features.AddRange(xml.Elements().Select(FromXml).OfType<Feature>());
        }

        internal override void Write(XElement xml)
        {
            base.Write(xml);
            foreach (var feature in _features) xml.Add(feature.ToXml());
        }
    }

    public sealed class Document : Container
    {
        private readonly List<Schema> _schemas = new();

        public IEnumerable<Schema> Schemas => _schemas;

        public void AddSchema(Schema schema) => _schemas.Add(schema ?? throw new ArgumentNullException(nameof(schema)));

        internal override void Read(XElement xml)
        {
            _schemas.AddRange(xml.Elements().Select(FromXml).OfType<Schema>());
            base.Read(xml);
        }

        internal override void Write(XElement xml)
        {
            KmlObjectWrite(xml);
        }

        // Schemas come before the features of the document.
        private void KmlObjectWrite(XElement xml)
        {
            var features = new XElement("features");
            base.Write(features);
            foreach (var attribute in features.Attributes()) xml.SetAttributeValue(attribute.Name, attribute.Value);
            var children = features.Elements().ToList();
            int firstFeature = children.FindIndex(c => c.Name.LocalName is "Document" or "Folder" or "Placemark");
            if (firstFeature < 0) firstFeature = children.Count;
            xml.Add(children.Take(firstFeature));
            foreach (var schema in _schemas) xml.Add(schema.ToXml());
            xml.Add(children.Skip(firstFeature));
        }
    }

    public sealed class Folder : Container
    {
    }

    public sealed class Placemark : Feature
    {
        public Geometry? Geometry { get; set; }

        internal override void Read(XElement xml)
        {
            base.Read(xml);
            Geometry = xml.Elements().Select(FromXml).OfType<Geometry>().FirstOrDefault();
        }

        internal override void Write(XElement xml)
        {
            base.Write(xml);
            if (Geometry != null) xml.Add(Geometry.ToXml());
        }
    }

    public abstract class TimePrimitive : KmlObject
    {
    }

    public sealed class Timestamp : TimePrimitive
    {
        internal override XName TagName => Kml22 + "TimeStamp";

        public DateTime? When { get; set; }

        internal override void Read(XElement xml)
        {
            base.Read(xml);
            if (DateTime.TryParse(Text(xml, "when"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var when))
                When = when;
        }

        internal override void Write(XElement xml)
        {
            base.Write(xml);
            Add(xml, "when", When);
        }
    }

    public sealed class ExtendedData : Element
    {
        private readonly List<Data> _data = new();
        private readonly List<SchemaData> _schemaData = new();

        public IReadOnlyCollection<Data> Data => _data;
        public IEnumerable<SchemaData> SchemaData => _schemaData;

        public void AddData(Data data) => _data.Add(data ?? throw new ArgumentNullException(nameof(data)));

        public void AddSchemaData(SchemaData data) => _schemaData.Add(data ?? throw new ArgumentNullException(nameof(data)));

        internal override void Read(XElement xml)
        {
            foreach (var child in Children(xml, "Data"))
            {
                var data = new Data();
                data.Read(child);
                _data.Add(data);
            }
            foreach (var child in Children(xml, "SchemaData"))
            {
                var data = new SchemaData();
                data.Read(child);
                _schemaData.Add(data);
            }
        }

        internal override void Write(XElement xml)
        {
            foreach (var data in _data) xml.Add(data.ToXml());
            foreach (var data in _schemaData) xml.Add(data.ToXml());
        }
    }

    public sealed class Data : KmlObject
    {
        public string? Name { get; set; }
        public string? DisplayName { get; set; }
        public string? Value { get; set; }

        internal override void Read(XElement xml)
        {
            base.Read(xml);
            Name = (string?)xml.Attribute("name");
            DisplayName = Text(xml, "displayName");
            Value = Child(xml, "value")?.Value;
        }

        internal override void Write(XElement xml)
        {
            base.Write(xml);
            if (Name != null) xml.SetAttributeValue("name", Name);
            Add(xml, "displayName", DisplayName);
            Add(xml, "value", Value ?? string.Empty);
        }
    }

    public sealed class SchemaData : KmlObject
    {
        private readonly List<SimpleData> _simpleData = new();

        public Uri? SchemaUrl { get; set; }
        public IEnumerable<SimpleData> SimpleData => _simpleData;

        public void AddData(SimpleData data) => _simpleData.Add(data ?? throw new ArgumentNullException(nameof(data)));

        internal override void Read(XElement xml)
        {
            base.Read(xml);
            var url = (string?)xml.Attribute("schemaUrl");
            if (!string.IsNullOrEmpty(url)) SchemaUrl = new Uri(url, UriKind.RelativeOrAbsolute);
            foreach (var child in Children(xml, "SimpleData"))
            {
                _simpleData.Add(new SimpleData { Name = (string?)child.Attribute("name"), Text = child.Value });
            }
        }

        internal override void Write(XElement xml)
        {
            base.Write(xml);
            if (SchemaUrl != null) xml.SetAttributeValue("schemaUrl", SchemaUrl.OriginalString);
            foreach (var data in _simpleData) xml.Add(data.ToXml());
        }
    }

    public sealed class SimpleData : Element
    {
        public string? Name { get; set; }
        public string? Text { get; set; }

        internal override void Write(XElement xml)
        {
            if (Name != null) xml.SetAttributeValue("name", Name);
            xml.Value = Text ?? string.Empty;
        }
    }

    public sealed class Schema : Element
    {
        private readonly List<SimpleField> _fields = new();

        public string? Id { get; set; }
        public string? Name { get; set; }
        public IEnumerable<SimpleField> Fields => _fields;

        public void AddField(SimpleField field) => _fields.Add(field ?? throw new ArgumentNullException(nameof(field)));

        internal override void Read(XElement xml)
        {
            Id = (string?)xml.Attribute("id");
            Name = (string?)xml.Attribute("name");
            foreach (var child in Children(xml, "SimpleField"))
            {
                _fields.Add(new SimpleField
                {
                    Name = (string?)child.Attribute("name"),
                    FieldType = (string?)child.Attribute("type"),
                    DisplayName = Text(child, "displayName"),
                });
            }
        }

        internal override void Write(XElement xml)
        {
            if (Id != null) xml.SetAttributeValue("id", Id);
            if (Name != null) xml.SetAttributeValue("name", Name);
            foreach (var field in _fields) xml.Add(field.ToXml());
        }
    }

    public sealed class SimpleField : Element
    {
        public string? Name { get; set; }
        public string? FieldType { get; set; }
        public string? DisplayName { get; set; }

        internal override void Write(XElement xml)
        {
            if (Name != null) xml.SetAttributeValue("name", Name);
            if (FieldType != null) xml.SetAttributeValue("type", FieldType);
            Add(xml, "displayName", DisplayName);
        }
    }

    public abstract class StyleSelector : KmlObject
    {
    }

    public enum StyleState
    {
        Normal,
        Highlight,
    }

    public sealed class Pair : KmlObject
    {
        public StyleState? State { get; set; }
        public Uri? StyleUrl { get; set; }

        internal override void Read(XElement xml)
        {
            base.Read(xml);
            State = Text(xml, "key") switch { "normal" => StyleState.Normal, "highlight" => StyleState.Highlight, _ => null };
            var url = Text(xml, "styleUrl");
            if (!string.IsNullOrEmpty(url)) StyleUrl = new Uri(url, UriKind.RelativeOrAbsolute);
        }

        internal override void Write(XElement xml)
        {
            base.Write(xml);
            Add(xml, "key", State?.ToString().ToLowerInvariant());
            Add(xml, "styleUrl", StyleUrl?.OriginalString);
        }
    }

    public sealed class StyleMapCollection : StyleSelector, IEnumerable<Pair>
    {
        private readonly List<Pair> _pairs = new();

        internal override XName TagName => Kml22 + "StyleMap";

        public IReadOnlyCollection<Pair> Children => _pairs;

        public void Add(Pair pair) => _pairs.Add(pair ?? throw new ArgumentNullException(nameof(pair)));

        public IEnumerator<Pair> GetEnumerator() => _pairs.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal override void Read(XElement xml)
        {
            base.Read(xml);
            foreach (var child in Children(xml, "Pair"))
            {
                var pair = new Pair();
                pair.Read(child);
                _pairs.Add(pair);
            }
        }

        internal override void Write(XElement xml)
        {
            base.Write(xml);
            foreach (var pair in _pairs) xml.Add(pair.ToXml());
        }
    }

    public abstract class ColorStyle : KmlObject
    {
        public Color32? Color { get; set; }

        /// <summary>
        /// Only the colour is read and written. The colorMode that the library's ColorStyle keeps
        /// is ignored by this stub.
        /// </summary>
        internal override void Read(XElement xml)
        {
            base.Read(xml);
            var color = Text(xml, "color");
            if (!string.IsNullOrEmpty(color))
            {
                try { Color = Color32.Parse(color); }
                catch (FormatException) { Color = null; }
                catch (OverflowException) { Color = null; }
            }
        }

        internal override void Write(XElement xml)
        {
            base.Write(xml);
            Add(xml, "color", Color?.ToString());
        }
    }

    public sealed class IconStyle : ColorStyle
    {
        public double? Scale { get; set; }
        public IconLink? Icon { get; set; }

        /// <summary>
        /// The library's IconStyle also carries heading and hotSpot. This stub reads and writes
        /// only colour, scale and the icon href.
        /// </summary>
        internal override void Read(XElement xml)
        {
            base.Read(xml);
            Scale = Number(xml, "scale");
            var href = Child(xml, "Icon") is { } icon ? Text(icon, "href") : null;
            if (!string.IsNullOrEmpty(href)) Icon = new IconLink(new Uri(href, UriKind.RelativeOrAbsolute));
        }

        internal override void Write(XElement xml)
        {
            base.Write(xml);
            Add(xml, "scale", Scale);
            if (Icon?.Href != null) xml.Add(new XElement(Kml22 + "Icon", new XElement(Kml22 + "href", Icon.Href.OriginalString)));
        }

        public sealed class IconLink
        {
            public IconLink(Uri href)
            {
                Href = href;
            }

            public Uri Href { get; set; }
        }
    }

    public sealed class LabelStyle : ColorStyle
    {
        public double? Scale { get; set; }

        internal override void Read(XElement xml)
        {
            base.Read(xml);
            Scale = Number(xml, "scale");
        }

        internal override void Write(XElement xml)
        {
            base.Write(xml);
            Add(xml, "scale", Scale);
        }
    }

    public sealed class LineStyle : ColorStyle
    {
        public double? Width { get; set; }

        internal override void Read(XElement xml)
        {
            base.Read(xml);
            Width = Number(xml, "width");
        }

        internal override void Write(XElement xml)
        {
            base.Write(xml);
            Add(xml, "width", Width);
        }
    }

    public sealed class PolygonStyle : ColorStyle
    {
        public bool? Fill { get; set; }
        public bool? Outline { get; set; }

        internal override void Read(XElement xml)
        {
            base.Read(xml);
            Fill = Bool(xml, "fill");
            Outline = Bool(xml, "outline");
        }

        internal override void Write(XElement xml)
        {
            base.Write(xml);
            Add(xml, "fill", Fill);
            Add(xml, "outline", Outline);
        }
    }

    public sealed class Style : StyleSelector
    {
        public IconStyle? Icon { get; set; }
        public LabelStyle? Label { get; set; }
        public LineStyle? Line { get; set; }
        public PolygonStyle? Polygon { get; set; }

        /// <summary>
        /// Only these four sub-styles are read and written. BalloonStyle and ListStyle, which the
        /// library's Style keeps, are dropped.
        /// </summary>
        internal override void Read(XElement xml)
        {
            base.Read(xml);
            Icon = ReadStyle<IconStyle>(xml, "IconStyle");
            Label = ReadStyle<LabelStyle>(xml, "LabelStyle");
            Line = ReadStyle<LineStyle>(xml, "LineStyle");
            Polygon = ReadStyle<PolygonStyle>(xml, "PolyStyle");
        }

        internal override void Write(XElement xml)
        {
            base.Write(xml);
            WriteStyle(xml, "IconStyle", Icon);
            WriteStyle(xml, "LabelStyle", Label);
            WriteStyle(xml, "LineStyle", Line);
            WriteStyle(xml, "PolyStyle", Polygon);
        }

        private static T? ReadStyle<T>(XElement xml, string localName) where T : ColorStyle, new()
        {
            var child = Child(xml, localName);
            if (child == null) return null;
            var style = new T();
            style.Read(child);
            return style;
        }

        private static void WriteStyle(XElement xml, string localName, ColorStyle? style)
        {
            if (style == null) return;
            var child = new XElement(Kml22 + localName);
            style.Write(child);
            xml.Add(child);
        }
    }

    public abstract class Geometry : KmlObject
    {
    }

    /// <summary>The coordinates of a line or ring, written as "lon,lat[,alt]" tuples separated by white space.</summary>
    public sealed class CoordinateCollection : Element, ICollection<Vector>
    {
        private readonly List<Vector> _points = new();

        internal override XName TagName => Kml22 + "coordinates";

        public CoordinateCollection() { }

        public CoordinateCollection(IEnumerable<Vector> points)
        {
            _points.AddRange(points ?? throw new ArgumentNullException(nameof(points)));
        }

        public int Count => _points.Count;
        public bool IsReadOnly => false;
        public void Add(Vector item) => _points.Add(item ?? throw new ArgumentNullException(nameof(item)));
        public void Clear() => _points.Clear();
        public bool Contains(Vector item) => _points.Contains(item);
        public void CopyTo(Vector[] array, int arrayIndex) => _points.CopyTo(array, arrayIndex);
        public bool Remove(Vector item) => _points.Remove(item);
        public IEnumerator<Vector> GetEnumerator() => _points.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal override void Read(XElement xml)
        {
            foreach (var tuple in xml.Value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            {
                var vector = Vector.Parse(tuple, ',');
                if (vector != null) _points.Add(vector);
            }
        }

        internal override void Write(XElement xml) => xml.Value = string.Join(" ", _points.Select(p => p.ToKml()));

        internal static CoordinateCollection ReadFrom(XElement xml)
        {
            var collection = new CoordinateCollection();
            var child = Child(xml, "coordinates");
            if (child != null) collection.Read(child);
            return collection;
        }
    }

    public sealed class Point : Geometry
    {
        public Vector? Coordinate { get; set; }

        /// <summary>
        /// Only the coordinate is kept here. Extrude and altitudeMode, which the library's Point,
        /// LineString and Polygon read and write, are ignored by this stub.
        /// </summary>
        internal override void Read(XElement xml)
        {
            base.Read(xml);
            Coordinate = CoordinateCollection.ReadFrom(xml).FirstOrDefault();
        }

        internal override void Write(XElement xml)
        {
            base.Write(xml);
            if (Coordinate != null) xml.Add(new CoordinateCollection(new[] { Coordinate }).ToXml());
        }
    }

    public sealed class LineString : Geometry
    {
        public bool? Tessellate { get; set; }
        public CoordinateCollection? Coordinates { get; set; }

        internal override void Read(XElement xml)
        {
            base.Read(xml);
            Tessellate = Bool(xml, "tessellate");
            Coordinates = CoordinateCollection.ReadFrom(xml);
        }

        internal override void Write(XElement xml)
        {
            base.Write(xml);
            Add(xml, "tessellate", Tessellate);
            if (Coordinates != null) xml.Add(Coordinates.ToXml());
        }
    }

    public sealed class LinearRing : Geometry
    {
        public bool? Tessellate { get; set; }
        public CoordinateCollection? Coordinates { get; set; }

        internal override void Read(XElement xml)
        {
            base.Read(xml);
            Tessellate = Bool(xml, "tessellate");
            Coordinates = CoordinateCollection.ReadFrom(xml);
        }

        internal override void Write(XElement xml)
        {
            base.Write(xml);
            Add(xml, "tessellate", Tessellate);
            if (Coordinates != null) xml.Add(Coordinates.ToXml());
        }
    }

    public abstract class Boundary : Element
    {
        public LinearRing? LinearRing { get; set; }

        internal override void Read(XElement xml)
        {
            var ring = Child(xml, "LinearRing");
            if (ring == null) return;
            LinearRing = new LinearRing();
            LinearRing.Read(ring);
        }

        internal override void Write(XElement xml)
        {
            if (LinearRing != null) xml.Add(LinearRing.ToXml());
        }
    }

    public sealed class OuterBoundary : Boundary
    {
        internal override XName TagName => Kml22 + "outerBoundaryIs";
    }

    public sealed class InnerBoundary : Boundary
    {
        internal override XName TagName => Kml22 + "innerBoundaryIs";
    }

    public sealed class Polygon : Geometry
    {
        private readonly List<InnerBoundary> _inner = new();

        public bool? Tessellate { get; set; }
        public OuterBoundary? OuterBoundary { get; set; }
        public IEnumerable<InnerBoundary> InnerBoundary => _inner;

        public void AddInnerBoundary(InnerBoundary boundary) => _inner.Add(boundary ?? throw new ArgumentNullException(nameof(boundary)));

        internal override void Read(XElement xml)
        {
            base.Read(xml);
            Tessellate = Bool(xml, "tessellate");
            var outer = Child(xml, "outerBoundaryIs");
            if (outer != null)
            {
                OuterBoundary = new OuterBoundary();
                OuterBoundary.Read(outer);
            }
            foreach (var child in Children(xml, "innerBoundaryIs"))
            {
                var inner = new InnerBoundary();
                inner.Read(child);
                _inner.Add(inner);
            }
        }

        internal override void Write(XElement xml)
        {
            base.Write(xml);
            Add(xml, "tessellate", Tessellate);
            if (OuterBoundary != null) xml.Add(OuterBoundary.ToXml());
            foreach (var inner in _inner) xml.Add(inner.ToXml());
        }
    }

    public sealed class MultipleGeometry : Geometry
    {
        private readonly List<Geometry> _geometry = new();

        internal override XName TagName => Kml22 + "MultiGeometry";

        public IReadOnlyCollection<Geometry> Geometry => _geometry;

        public void AddGeometry(Geometry geometry) => _geometry.Add(geometry ?? throw new ArgumentNullException(nameof(geometry)));

        internal override void Read(XElement xml)
        {
            base.Read(xml);
            _geometry.AddRange(xml.Elements().Select(FromXml).OfType<Geometry>());
        }

        internal override void Write(XElement xml)
        {
            base.Write(xml);
            foreach (var geometry in _geometry) xml.Add(geometry.ToXml());
        }
    }
}

namespace SharpKml.Dom.GX
{
    /// <summary>The orientation of a track point, written as gx:angles "heading tilt roll".</summary>
    public sealed class Angle
    {
        public Angle() { }

        public Angle(double pitch, double heading, double roll)
        {
            Pitch = pitch;
            Heading = heading;
            Roll = roll;
        }

        public double Pitch { get; set; }
        public double Heading { get; set; }
        public double Roll { get; set; }
    }

    /// <summary>gx:Track: parallel lists of times (when), positions (gx:coord) and angles (gx:angles).</summary>
    public sealed class Track : Geometry
    {
        private readonly List<Vector> _coordinates = new();
        private readonly List<DateTime> _when = new();
        private readonly List<Angle> _angles = new();

        internal override XName TagName => Gx + "Track";

        public IEnumerable<Vector> Coordinates => _coordinates;
        public IEnumerable<DateTime> When => _when;
        public IEnumerable<Angle> Angles => _angles;

        public void AddCoordinate(Vector vector) => _coordinates.Add(vector ?? throw new ArgumentNullException(nameof(vector)));
        public void AddWhen(DateTime when) => _when.Add(when);
        public void AddAngle(Angle angle) => _angles.Add(angle ?? throw new ArgumentNullException(nameof(angle)));

        internal override void Read(XElement xml)
        {
            base.Read(xml);
            foreach (var child in Children(xml, "when"))
            {
                if (DateTime.TryParse(child.Value.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var when))
                    _when.Add(when);
            }
            foreach (var child in Children(xml, "coord"))
            {
                var vector = Vector.Parse(child.Value.Trim(), ' ');
                if (vector != null) _coordinates.Add(vector);
            }
            foreach (var child in Children(xml, "angles"))
            {
                var parts = child.Value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                    .Select(p => double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0).ToArray();
                _angles.Add(new Angle(parts.ElementAtOrDefault(1), parts.ElementAtOrDefault(0), parts.ElementAtOrDefault(2)));
            }
        }

        internal override void Write(XElement xml)
        {
            base.Write(xml);
            foreach (var when in _when) xml.Add(new XElement(Kml22 + "when", when.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)));
            foreach (var c in _coordinates)
            {
                var text = c.Altitude.HasValue
                    ? string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", c.Longitude, c.Latitude, c.Altitude.Value)
                    : string.Format(CultureInfo.InvariantCulture, "{0} {1}", c.Longitude, c.Latitude);
                xml.Add(new XElement(Gx + "coord", text));
            }
            foreach (var a in _angles)
                xml.Add(new XElement(Gx + "angles", string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", a.Heading, a.Pitch, a.Roll)));
        }
    }
}
