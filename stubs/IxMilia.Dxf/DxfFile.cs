// Stand-in for IxMilia.Dxf: the drawing (header, tables, blocks, entities, objects) and its ASCII DXF writer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using IxMilia.Dxf.Blocks;
using IxMilia.Dxf.Entities;
using IxMilia.Dxf.Objects;

namespace IxMilia.Dxf
{
    public sealed class DxfHeader
    {
        public DxfAcadVersion Version { get; set; } = DxfAcadVersion.R2018;
        public short PointDisplayMode { get; set; }
        public double PointDisplaySize { get; set; }
        public DxfDrawingUnits DrawingUnits { get; set; } = DxfDrawingUnits.Metric;

        internal string VersionString => Version switch
        {
            DxfAcadVersion.R2000 => "AC1015",
            DxfAcadVersion.R2004 => "AC1018",
            DxfAcadVersion.R2007 => "AC1021",
            DxfAcadVersion.R2010 => "AC1024",
            DxfAcadVersion.R2013 => "AC1027",
            _ => "AC1032",
        };
    }

    public sealed class DxfAppId
    {
        public DxfAppId(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public DxfHandle Handle { get; internal set; }
    }

    public sealed class DxfBlockRecord
    {
        public DxfBlockRecord(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public DxfHandle Handle { get; internal set; }
        public List<DxfCodePairGroup> ExtensionDataGroups { get; } = new List<DxfCodePairGroup>();
    }

    public sealed class DxfViewPort
    {
        public DxfViewPort(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public DxfPoint ViewCenter { get; set; }
        public DxfHandle Handle { get; internal set; }
    }

    public sealed class DxfFile
    {
        public const string ModelSpaceName = "*MODEL_SPACE";
        public const string PaperSpaceName = "*PAPER_SPACE";

        public DxfFile()
        {
            BlockRecords.Add(new DxfBlockRecord(ModelSpaceName));
            BlockRecords.Add(new DxfBlockRecord(PaperSpaceName));
            ApplicationIds.Add(new DxfAppId("ACAD"));
        }

        public DxfHeader Header { get; } = new DxfHeader();
        public List<DxfEntity> Entities { get; } = new List<DxfEntity>();
        public List<DxfBlock> Blocks { get; } = new List<DxfBlock>();
        public List<DxfBlockRecord> BlockRecords { get; } = new List<DxfBlockRecord>();
        public List<DxfAppId> ApplicationIds { get; } = new List<DxfAppId>();
        public List<DxfObject> Objects { get; } = new List<DxfObject>();
        public DxfViewPort ActiveViewPort { get; set; } = new DxfViewPort("*ACTIVE");

        public void Save(string path)
        {
            using var stream = new FileStream(path, FileMode.Create, FileAccess.Write);
            Save(stream);
        }

        /// <summary>
        /// Writes ASCII DXF: each pair as the code right-aligned in three columns, then the value,
        /// lines ending in CRLF. Handles are assigned here.
        /// </summary>
        public void Save(Stream stream)
        {
            // This stub writes only ASCII DXF. IxMilia.Dxf's Save can also write binary DXF.
            ulong next = 1;
            DxfHandle NewHandle() => new DxfHandle(next++);

            // Every application named in extended data must be registered.
            foreach (var name in AllEntities().SelectMany(e => e.XData.Keys).Distinct())
            {
                if (!ApplicationIds.Any(a => a.Name == name)) ApplicationIds.Add(new DxfAppId(name));
            }

            // This stub has no Layers list. It builds the LAYER table from the layer names that
            // entities and blocks use, and every layer gets colour 7 and the Continuous line type,
            // whereas IxMilia.Dxf writes the layers held in its DxfFile.Layers collection.
            var layerNames = new List<string> { "0" };
            layerNames.AddRange(AllEntities().Select(e => e.Layer).Concat(Blocks.Select(b => b.Layer))
                .Where(l => !string.IsNullOrEmpty(l)).Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(l => !string.Equals(l, "0", StringComparison.Ordinal)));

            var tableHandles = new Dictionary<string, DxfHandle>();
            foreach (var table in new[] { "VPORT", "LTYPE", "LAYER", "STYLE", "VIEW", "UCS", "APPID", "DIMSTYLE", "BLOCK_RECORD" })
                tableHandles[table] = NewHandle();
            ActiveViewPort.Handle = NewHandle();
            var lineTypeHandles = new[] { "ByBlock", "ByLayer", "Continuous" }.ToDictionary(n => n, _ => NewHandle());
            var layerHandles = layerNames.ToDictionary(n => n, _ => NewHandle(), StringComparer.OrdinalIgnoreCase);
            var styleHandle = NewHandle();
            var dimStyleHandle = NewHandle();
            foreach (var appId in ApplicationIds) appId.Handle = NewHandle();
            foreach (var record in BlockRecords) record.Handle = NewHandle();

            var modelSpace = BlockRecords.First(r => r.Name == ModelSpaceName);
            var paperSpace = BlockRecords.First(r => r.Name == PaperSpaceName);
            var blockHandles = new List<(string Name, DxfHandle Owner, DxfHandle Begin, DxfHandle End, DxfBlock? Block)>
            {
                (ModelSpaceName, modelSpace.Handle, NewHandle(), NewHandle(), null),
                (PaperSpaceName, paperSpace.Handle, NewHandle(), NewHandle(), null),
            };
            foreach (var block in Blocks)
            {
                var owner = BlockRecords.FirstOrDefault(r => r.Name == block.Name)?.Handle ?? default;
                blockHandles.Add((block.Name, owner, NewHandle(), NewHandle(), block));
            }
            foreach (var entity in AllEntities()) entity.Handle = NewHandle();
            var rootDictionary = NewHandle();
            var groupDictionary = NewHandle();

            var pairs = new List<DxfCodePair>();
            void Add(int code, object value) => pairs.Add(value switch
            {
                string s => new DxfCodePair(code, s),
                short s => new DxfCodePair(code, s),
                int i => new DxfCodePair(code, i),
                double d => new DxfCodePair(code, d),
                DxfHandle h => new DxfCodePair(code, h.ToString()),
                _ => new DxfCodePair(code, value.ToString() ?? string.Empty),
            });
            void Section(string name) { Add(0, "SECTION"); Add(2, name); }
            void EndSection() => Add(0, "ENDSEC");
            void Table(string name, int count)
            {
                Add(0, "TABLE"); Add(2, name); Add(5, tableHandles[name]); Add(330, "0");
                Add(100, "AcDbSymbolTable"); Add(70, (short)count);
            }
            void Record(string type, DxfHandle handle, string table, string subclass, string name)
            {
                Add(0, type); Add(5, handle); Add(330, tableHandles[table]);
                Add(100, "AcDbSymbolTableRecord"); Add(100, subclass); Add(2, name); Add(70, (short)0);
            }

            // HEADER ($HANDSEED is filled in once every handle is known)
            Section("HEADER");
            // Only these six header variables are written, whereas IxMilia.Dxf writes the full set
            // of header variables for the chosen version.
            Add(9, "$ACADVER"); Add(1, Header.VersionString);
            Add(9, "$HANDSEED"); int handSeedIndex = pairs.Count; Add(5, "0");
            Add(9, "$INSUNITS"); Add(70, (short)(Header.DrawingUnits == DxfDrawingUnits.English ? 2 : 6));
            Add(9, "$MEASUREMENT"); Add(70, (short)Header.DrawingUnits);
            Add(9, "$PDMODE"); Add(70, Header.PointDisplayMode);
            Add(9, "$PDSIZE"); Add(40, Header.PointDisplaySize);
            EndSection();

            Section("CLASSES");
            EndSection();

            Section("TABLES");
            Table("VPORT", 1);
            Record("VPORT", ActiveViewPort.Handle, "VPORT", "AcDbViewportTableRecord", ActiveViewPort.Name);
            Add(10, 0.0); Add(20, 0.0); Add(11, 1.0); Add(21, 1.0);
            Add(12, ActiveViewPort.ViewCenter.X); Add(22, ActiveViewPort.ViewCenter.Y);
            Add(13, 0.0); Add(23, 0.0); Add(14, 1.0); Add(24, 1.0); Add(15, 1.0); Add(25, 1.0);
            Add(16, 0.0); Add(26, 0.0); Add(36, 1.0); Add(17, 0.0); Add(27, 0.0); Add(37, 0.0);
            Add(42, 50.0); Add(43, 0.0); Add(44, 0.0); Add(50, 0.0); Add(51, 0.0);
            Add(71, (short)0); Add(72, (short)100); Add(73, (short)1); Add(74, (short)3);
            Add(75, (short)0); Add(76, (short)0); Add(77, (short)0); Add(78, (short)0);
            Add(0, "ENDTAB");

            Table("LTYPE", lineTypeHandles.Count);
            foreach (var lineType in lineTypeHandles)
            {
                Record("LTYPE", lineType.Value, "LTYPE", "AcDbLinetypeTableRecord", lineType.Key);
                Add(3, lineType.Key == "Continuous" ? "Solid line" : ""); Add(72, (short)65); Add(73, (short)0); Add(40, 0.0);
            }
            Add(0, "ENDTAB");

            Table("LAYER", layerHandles.Count);
            foreach (var layer in layerHandles)
            {
                Record("LAYER", layer.Value, "LAYER", "AcDbLayerTableRecord", layer.Key);
                Add(62, (short)7); Add(6, "Continuous"); Add(370, (short)-3); Add(390, "0");
            }
            Add(0, "ENDTAB");

            Table("STYLE", 1);
            Record("STYLE", styleHandle, "STYLE", "AcDbTextStyleTableRecord", "Standard");
            Add(40, 0.0); Add(41, 1.0); Add(50, 0.0); Add(71, (short)0); Add(42, 0.2); Add(3, "txt"); Add(4, "");
            Add(0, "ENDTAB");

            Table("VIEW", 0); Add(0, "ENDTAB");
            Table("UCS", 0); Add(0, "ENDTAB");

            Table("APPID", ApplicationIds.Count);
            foreach (var appId in ApplicationIds) Record("APPID", appId.Handle, "APPID", "AcDbRegAppTableRecord", appId.Name);
            Add(0, "ENDTAB");

            Table("DIMSTYLE", 1);
            Add(100, "AcDbDimStyleTable"); Add(71, (short)0);
            Add(0, "DIMSTYLE"); Add(105, dimStyleHandle); Add(330, tableHandles["DIMSTYLE"]);
            Add(100, "AcDbSymbolTableRecord"); Add(100, "AcDbDimStyleTableRecord"); Add(2, "Standard"); Add(70, (short)0);
            Add(0, "ENDTAB");

            Table("BLOCK_RECORD", BlockRecords.Count);
            foreach (var record in BlockRecords)
            {
                Add(0, "BLOCK_RECORD"); Add(5, record.Handle);
                foreach (var group in record.ExtensionDataGroups) group.AddTo(pairs);
                Add(330, tableHandles["BLOCK_RECORD"]);
                Add(100, "AcDbSymbolTableRecord"); Add(100, "AcDbBlockTableRecord"); Add(2, record.Name);
            }
            Add(0, "ENDTAB");
            EndSection();

            Section("BLOCKS");
            foreach (var (name, owner, begin, end, block) in blockHandles)
            {
                Add(0, "BLOCK"); Add(5, begin); Add(330, owner); Add(100, "AcDbEntity"); Add(8, block?.Layer ?? "0");
                Add(100, "AcDbBlockBegin"); Add(2, name); Add(70, (short)(block?.HasAttributeDefinitions == true ? 2 : 0));
                var basePoint = block?.BasePoint ?? DxfPoint.Origin;
                Add(10, basePoint.X); Add(20, basePoint.Y); Add(30, basePoint.Z); Add(3, name); Add(1, "");
                if (block != null)
                {
                    foreach (var entity in block.Entities) entity.AddTo(pairs, owner);
                }
                Add(0, "ENDBLK"); Add(5, end); Add(330, owner); Add(100, "AcDbEntity"); Add(8, block?.Layer ?? "0"); Add(100, "AcDbBlockEnd");
            }
            EndSection();

            Section("ENTITIES");
            foreach (var entity in Entities) entity.AddTo(pairs, modelSpace.Handle);
            EndSection();

            Section("OBJECTS");
            Add(0, "DICTIONARY"); Add(5, rootDictionary); Add(330, "0"); Add(100, "AcDbDictionary"); Add(281, (short)1);
            Add(3, "ACAD_GROUP"); Add(350, groupDictionary);
            Add(0, "DICTIONARY"); Add(5, groupDictionary); Add(330, rootDictionary); Add(100, "AcDbDictionary"); Add(281, (short)1);
            foreach (var obj in Objects) pairs.AddRange(obj.GetValuePairs(Header.Version));
            EndSection();
            Add(0, "EOF");

            // The seed is past every handle written, including those objects chose themselves.
            ulong seed = next;
            foreach (var pair in pairs.Where(p => p.Code == 5 || p.Code == 105))
            {
                if (ulong.TryParse(pair.ValueText, System.Globalization.NumberStyles.HexNumber, null, out var handle) && handle >= seed)
                    seed = handle + 1;
            }
            pairs[handSeedIndex] = new DxfCodePair(5, new DxfHandle(seed).ToString());

            var text = new StringBuilder();
            foreach (var pair in pairs)
            {
                text.Append(pair.Code.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(3)).Append("\r\n");
                text.Append(pair.ValueText).Append("\r\n");
            }
            var bytes = new UTF8Encoding(false).GetBytes(text.ToString());
            stream.Write(bytes, 0, bytes.Length);
        }

        private IEnumerable<DxfEntity> AllEntities()
        {
            IEnumerable<DxfEntity> WithChildren(DxfEntity e) => new[] { e }.Concat(e.Children.SelectMany(WithChildren));
            return Entities.Concat(Blocks.SelectMany(b => b.Entities)).SelectMany(WithChildren);
        }
    }
}

namespace IxMilia.Dxf.Blocks
{
    public sealed class DxfBlock
    {
        public DxfBlock(string name, string layer = "0")
        {
            Name = name;
            Layer = layer;
        }

        public string Name { get; set; }
        public string Layer { get; set; }
        public DxfPoint BasePoint { get; set; }
        public bool HasAttributeDefinitions { get; set; }
        public List<DxfEntity> Entities { get; } = new List<DxfEntity>();
    }
}

namespace IxMilia.Dxf.Objects
{
    /// <summary>
    /// This stub names only four object kinds, whereas IxMilia.Dxf's enum lists every object type
    /// it supports.
    /// </summary>
    public enum DxfObjectType
    {
        Dictionary,
        XRecord,
        GeoData,
        SortentsTable,
    }

    /// <summary>An object of the OBJECTS section; each writes its own pairs, starting with its 0 pair.</summary>
    public abstract class DxfObject
    {
        public abstract DxfObjectType ObjectType { get; }

        protected abstract void AddValuePairs(List<DxfCodePair> pairs, DxfAcadVersion version, bool outputHandles, bool writeXData);

        internal List<DxfCodePair> GetValuePairs(DxfAcadVersion version)
        {
            var pairs = new List<DxfCodePair>();
            AddValuePairs(pairs, version, true, true);
            return pairs;
        }
    }
}
