// Stand-in for IxMilia.Dxf: the entities the exporter creates, each writing its own code pairs.
using System.Collections.Generic;
using System.Linq;

namespace IxMilia.Dxf.Entities
{
    public abstract class DxfEntity
    {
        public string Layer { get; set; } = "0";
        public DxfColor Color { get; set; } = DxfColor.ByLayer;
        /// <summary>0xRRGGBB; 0 leaves the colour to <see cref="Color"/>.</summary>
        public int Color24Bit { get; set; }
        /// <summary>The raw DXF transparency value (group 440); 0 writes none.</summary>
        public int Transparency { get; set; }
        public DxfXData XData { get; } = new DxfXData();
        public DxfHandle Handle { get; internal set; }

        internal abstract string EntityType { get; }
        internal abstract string SubclassMarker { get; }

        internal void AddTo(List<DxfCodePair> pairs, DxfHandle owner)
        {
            pairs.Add(new DxfCodePair(0, EntityType));
            pairs.Add(new DxfCodePair(5, Handle.ToString()));
            pairs.Add(new DxfCodePair(330, owner.ToString()));
            pairs.Add(new DxfCodePair(100, "AcDbEntity"));
            pairs.Add(new DxfCodePair(8, Layer));
            if (Color.Index != 256) pairs.Add(new DxfCodePair(62, Color.Index));
            if (Color24Bit != 0) pairs.Add(new DxfCodePair(420, Color24Bit));
            if (Transparency != 0) pairs.Add(new DxfCodePair(440, Transparency));
            pairs.Add(new DxfCodePair(100, SubclassMarker));
            AddValuePairs(pairs);
            XData.AddTo(pairs);
            AddTrailingPairs(pairs, owner);
        }

        internal abstract void AddValuePairs(List<DxfCodePair> pairs);

        /// <summary>Entities that own sub-entities (vertices, attributes) write them after themselves.</summary>
        internal virtual void AddTrailingPairs(List<DxfCodePair> pairs, DxfHandle owner) { }

        internal virtual IEnumerable<DxfEntity> Children => Enumerable.Empty<DxfEntity>();

        internal static void AddPoint(List<DxfCodePair> pairs, int code, DxfPoint point)
        {
            pairs.Add(new DxfCodePair(code, point.X));
            pairs.Add(new DxfCodePair(code + 10, point.Y));
            pairs.Add(new DxfCodePair(code + 20, point.Z));
        }
    }

    public sealed class DxfModelPoint : DxfEntity
    {
        public DxfModelPoint(DxfPoint location)
        {
            Location = location;
        }

        public DxfPoint Location { get; set; }

        internal override string EntityType => "POINT";
        internal override string SubclassMarker => "AcDbPoint";

        internal override void AddValuePairs(List<DxfCodePair> pairs) => AddPoint(pairs, 10, Location);
    }

    public sealed class DxfLine : DxfEntity
    {
        public DxfPoint P1 { get; set; }
        public DxfPoint P2 { get; set; }

        internal override string EntityType => "LINE";
        internal override string SubclassMarker => "AcDbLine";

        internal override void AddValuePairs(List<DxfCodePair> pairs)
        {
            AddPoint(pairs, 10, P1);
            AddPoint(pairs, 11, P2);
        }
    }

    public sealed class DxfText : DxfEntity
    {
        public string Value { get; set; } = string.Empty;
        public DxfPoint Location { get; set; }
        public double TextHeight { get; set; } = 1.0;

        internal override string EntityType => "TEXT";
        internal override string SubclassMarker => "AcDbText";

        internal override void AddValuePairs(List<DxfCodePair> pairs)
        {
            AddPoint(pairs, 10, Location);
            pairs.Add(new DxfCodePair(40, TextHeight));
            pairs.Add(new DxfCodePair(1, Value));
            pairs.Add(new DxfCodePair(100, "AcDbText"));
        }
    }

    public sealed class DxfVertex : DxfEntity
    {
        public DxfVertex(DxfPoint location)
        {
            Location = location;
        }

        public DxfPoint Location { get; set; }

        internal override string EntityType => "VERTEX";
        internal override string SubclassMarker => "AcDbVertex";

        internal override void AddValuePairs(List<DxfCodePair> pairs)
        {
            pairs.Add(new DxfCodePair(100, "AcDb3dPolylineVertex"));
            AddPoint(pairs, 10, Location);
            pairs.Add(new DxfCodePair(70, (short)32));
        }
    }

    /// <summary>A 3D polyline (POLYLINE, its VERTEX entities and SEQEND).</summary>
    public sealed class DxfPolyline : DxfEntity
    {
        public DxfPolyline(IEnumerable<DxfVertex> vertices)
        {
            Vertices = new List<DxfVertex>(vertices);
        }

        public List<DxfVertex> Vertices { get; }
        public bool IsClosed { get; set; }

        internal override string EntityType => "POLYLINE";
        internal override string SubclassMarker => "AcDb3dPolyline";
        internal override IEnumerable<DxfEntity> Children => Vertices.Cast<DxfEntity>().Append(Seqend);

        private DxfSeqend Seqend { get; } = new DxfSeqend();

        internal override void AddValuePairs(List<DxfCodePair> pairs)
        {
            pairs.Add(new DxfCodePair(66, (short)1));
            AddPoint(pairs, 10, DxfPoint.Origin);
            // The flag always includes 8, so the entity is always written as a 3D polyline.
            // IxMilia.Dxf's DxfPolyline leaves that choice to its Is3DPolyline property.
            pairs.Add(new DxfCodePair(70, (short)(8 | (IsClosed ? 1 : 0))));
        }

        internal override void AddTrailingPairs(List<DxfCodePair> pairs, DxfHandle owner)
        {
            foreach (var vertex in Vertices) vertex.AddTo(pairs, owner);
            Seqend.Layer = Layer;
            Seqend.AddTo(pairs, owner);
        }
    }

    internal sealed class DxfSeqend : DxfEntity
    {
        internal override string EntityType => "SEQEND";
        internal override string SubclassMarker => "AcDbEntity";

        internal override void AddValuePairs(List<DxfCodePair> pairs) => pairs.RemoveAt(pairs.Count - 1);
    }

    /// <summary>
    /// This vertex has only X and Y. IxMilia.Dxf's lightweight polyline vertex also carries a bulge
    /// and start and end widths, so every segment written here is straight with no width.
    /// </summary>
    public sealed class DxfLwPolylineVertex
    {
        public double X { get; set; }
        public double Y { get; set; }
    }

    public sealed class DxfLwPolyline : DxfEntity
    {
        public DxfLwPolyline(IEnumerable<DxfLwPolylineVertex> vertices)
        {
            Vertices = new List<DxfLwPolylineVertex>(vertices);
        }

        public List<DxfLwPolylineVertex> Vertices { get; }
        public bool IsClosed { get; set; }

        internal override string EntityType => "LWPOLYLINE";
        internal override string SubclassMarker => "AcDbPolyline";

        internal override void AddValuePairs(List<DxfCodePair> pairs)
        {
            pairs.Add(new DxfCodePair(90, Vertices.Count));
            pairs.Add(new DxfCodePair(70, (short)(IsClosed ? 1 : 0)));
            foreach (var vertex in Vertices)
            {
                pairs.Add(new DxfCodePair(10, vertex.X));
                pairs.Add(new DxfCodePair(20, vertex.Y));
            }
        }
    }

    public enum DxfHatchStyle
    {
        OddParity = 0,
        OutermostAreaOnly = 1,
        EntireArea = 2,
    }

    public enum DxfHatchPatternType
    {
        UserDefined = 0,
        Predefined = 1,
        Custom = 2,
    }

    public enum DxfHatchPatternFillMode
    {
        PatternFill = 0,
        SolidFill = 1,
    }

    public sealed class DxfHatch : DxfEntity
    {
        public DxfHatchStyle HatchStyle { get; set; }
        public DxfHatchPatternType PatternType { get; set; }
        public DxfHatchPatternFillMode FillMode { get; set; }
        public DxfColor FillColor { get; set; } = DxfColor.ByLayer;
        public string PatternName { get; set; } = "SOLID";
        public List<BoundaryPathBase> BoundaryPaths { get; } = new List<BoundaryPathBase>();

        internal override string EntityType => "HATCH";
        internal override string SubclassMarker => "AcDbHatch";

        internal override void AddValuePairs(List<DxfCodePair> pairs)
        {
            AddPoint(pairs, 10, DxfPoint.Origin);
            pairs.Add(new DxfCodePair(210, 0.0));
            pairs.Add(new DxfCodePair(220, 0.0));
            pairs.Add(new DxfCodePair(230, 1.0));
            pairs.Add(new DxfCodePair(2, PatternName));
            pairs.Add(new DxfCodePair(70, (short)FillMode));
            pairs.Add(new DxfCodePair(71, (short)0));
            pairs.Add(new DxfCodePair(91, BoundaryPaths.Count));
            foreach (var path in BoundaryPaths) path.AddTo(pairs);
            pairs.Add(new DxfCodePair(75, (short)HatchStyle));
            pairs.Add(new DxfCodePair(76, (short)PatternType));
            pairs.Add(new DxfCodePair(98, 0));
            pairs.Add(new DxfCodePair(63, FillColor.Index));
        }

        public abstract class BoundaryPathBase
        {
            internal abstract void AddTo(List<DxfCodePair> pairs);
        }

        public sealed class PolylineBoundaryPath : BoundaryPathBase
        {
            public bool IsClosed { get; set; }
            public List<DxfVertex> Vertices { get; } = new List<DxfVertex>();

            internal override void AddTo(List<DxfCodePair> pairs)
            {
                pairs.Add(new DxfCodePair(92, 2 | 1));
                pairs.Add(new DxfCodePair(72, (short)0));
                pairs.Add(new DxfCodePair(73, (short)(IsClosed ? 1 : 0)));
                pairs.Add(new DxfCodePair(93, Vertices.Count));
                foreach (var vertex in Vertices)
                {
                    pairs.Add(new DxfCodePair(10, vertex.Location.X));
                    pairs.Add(new DxfCodePair(20, vertex.Location.Y));
                }
                pairs.Add(new DxfCodePair(97, 0));
            }
        }
    }

    public sealed class DxfAttributeDefinition : DxfEntity
    {
        public string TextTag { get; set; } = string.Empty;
        public string Prompt { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
        public DxfPoint Location { get; set; }
        public double TextHeight { get; set; } = 1.0;

        internal override string EntityType => "ATTDEF";
        internal override string SubclassMarker => "AcDbText";

        internal override void AddValuePairs(List<DxfCodePair> pairs)
        {
            AddPoint(pairs, 10, Location);
            pairs.Add(new DxfCodePair(40, TextHeight));
            pairs.Add(new DxfCodePair(1, Value));
            pairs.Add(new DxfCodePair(100, "AcDbAttributeDefinition"));
            pairs.Add(new DxfCodePair(280, (short)0));
            pairs.Add(new DxfCodePair(3, Prompt));
            pairs.Add(new DxfCodePair(2, TextTag));
            pairs.Add(new DxfCodePair(70, (short)0));
        }
    }

    public sealed class DxfAttribute : DxfEntity
    {
        public string AttributeTag { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
        public DxfPoint Location { get; set; }
        public double TextHeight { get; set; } = 1.0;

        internal override string EntityType => "ATTRIB";
        internal override string SubclassMarker => "AcDbText";

        internal override void AddValuePairs(List<DxfCodePair> pairs)
        {
            AddPoint(pairs, 10, Location);
            pairs.Add(new DxfCodePair(40, TextHeight));
            pairs.Add(new DxfCodePair(1, Value));
            pairs.Add(new DxfCodePair(100, "AcDbAttribute"));
            pairs.Add(new DxfCodePair(280, (short)0));
            pairs.Add(new DxfCodePair(2, AttributeTag));
            pairs.Add(new DxfCodePair(70, (short)0));
        }
    }

    public sealed class DxfInsert : DxfEntity
    {
        private readonly DxfSeqend _seqend = new DxfSeqend();

        public string Name { get; set; } = string.Empty;
        public DxfPoint Location { get; set; }
        public bool HasAttributes { get; set; }
        public List<DxfAttribute> Attributes { get; } = new List<DxfAttribute>();

        internal override string EntityType => "INSERT";
        internal override string SubclassMarker => "AcDbBlockReference";
        internal override IEnumerable<DxfEntity> Children => HasAttributes ? Attributes.Cast<DxfEntity>().Append(_seqend) : Enumerable.Empty<DxfEntity>();

        /// <summary>
        /// Only the attribute flag, name and location are written, so every insert comes out at
        /// unit scale with no rotation. IxMilia.Dxf's DxfInsert also has scale factors and a
        /// rotation.
        /// </summary>
        internal override void AddValuePairs(List<DxfCodePair> pairs)
        {
            if (HasAttributes) pairs.Add(new DxfCodePair(66, (short)1));
            pairs.Add(new DxfCodePair(2, Name));
            AddPoint(pairs, 10, Location);
        }

        internal override void AddTrailingPairs(List<DxfCodePair> pairs, DxfHandle owner)
        {
            if (!HasAttributes) return;
            foreach (var attribute in Attributes) attribute.AddTo(pairs, owner);
            _seqend.Layer = Layer;
            _seqend.AddTo(pairs, owner);
        }
    }
}
