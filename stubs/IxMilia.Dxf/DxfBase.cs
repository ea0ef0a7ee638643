// Stand-in for IxMilia.Dxf: code pairs, points, colours, handles, extended data and the enums the exporter sets.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace IxMilia.Dxf
{
    /// <summary>
    /// This stub lists only six versions. IxMilia.Dxf's enum also names older releases such as R12
    /// and R14.
    /// </summary>
    public enum DxfAcadVersion
    {
        R2000,
        R2004,
        R2007,
        R2010,
        R2013,
        R2018,
    }

    public enum DxfDrawingUnits
    {
        English = 0,
        Metric = 1,
    }

    public readonly struct DxfPoint
    {
        public DxfPoint(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static DxfPoint Origin => new DxfPoint(0, 0, 0);
    }

    public readonly struct DxfHandle
    {
        public DxfHandle(ulong value)
        {
            Value = value;
        }

        public ulong Value { get; }

        public override string ToString() => Value.ToString("X", CultureInfo.InvariantCulture);
    }

    public sealed class DxfColor
    {
        private DxfColor(short index)
        {
            Index = index;
        }

        public short Index { get; }

        public static DxfColor FromIndex(short index) => new DxfColor(index);

        public static DxfColor ByLayer => new DxfColor(256);
    }

    public interface IDxfCodePairOrGroup
    {
    }

    public sealed class DxfCodePair : IDxfCodePairOrGroup
    {
        public DxfCodePair(int code, string value) : this(code, (object)value) { }
        public DxfCodePair(int code, short value) : this(code, (object)value) { }
        public DxfCodePair(int code, int value) : this(code, (object)value) { }
        public DxfCodePair(int code, long value) : this(code, (object)value) { }
        public DxfCodePair(int code, double value) : this(code, (object)value) { }
        public DxfCodePair(int code, bool value) : this(code, (object)(short)(value ? 1 : 0)) { }

        private DxfCodePair(int code, object value)
        {
            Code = code;
            Value = value;
        }

        public int Code { get; }
        public object Value { get; }

        /// <summary>The value as written: doubles keep a decimal point (50 is "50.0"), NaN stays "NaN".</summary>
        public string ValueText => Value switch
        {
            double d => FormatDouble(d),
            string s => s,
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => Value?.ToString() ?? string.Empty,
        };

        internal static string FormatDouble(double value)
        {
            var text = value.ToString("R", CultureInfo.InvariantCulture);
            return double.IsFinite(value) && text.IndexOfAny(new[] { '.', 'E' }) < 0 ? text + ".0" : text;
        }

        public override string ToString() => $"[{Code}: {ValueText}]";
    }

    /// <summary>A group of pairs written between "102 {NAME" and "102 }".</summary>
    public sealed class DxfCodePairGroup : IDxfCodePairOrGroup
    {
        public DxfCodePairGroup(string groupName, IEnumerable<IDxfCodePairOrGroup> items)
        {
            GroupName = groupName;
            Items = new List<IDxfCodePairOrGroup>(items);
        }

        public string GroupName { get; }
        public IList<IDxfCodePairOrGroup> Items { get; }

        internal void AddTo(List<DxfCodePair> pairs)
        {
            pairs.Add(new DxfCodePair(102, "{" + GroupName));
            foreach (var item in Items)
            {
                if (item is DxfCodePair pair) pairs.Add(pair);
                else if (item is DxfCodePairGroup group) group.AddTo(pairs);
            }
            pairs.Add(new DxfCodePair(102, "}"));
        }
    }

    /// <summary>
    /// The only kind of extended data item in this stub is a string. IxMilia.Dxf also has real,
    /// integer, handle and control-group items, among others.
    /// </summary>
    public abstract class DxfXDataItem
    {
        internal abstract DxfCodePair ToPair();
    }

    public sealed class DxfXDataString : DxfXDataItem
    {
        public DxfXDataString(string value)
        {
            Value = value;
        }

        public string Value { get; }

        internal override DxfCodePair ToPair() => new DxfCodePair(1000, Value);
    }

    public sealed class DxfXDataApplicationItemCollection : IEnumerable<DxfXDataItem>
    {
        private readonly List<DxfXDataItem> _items;

        public DxfXDataApplicationItemCollection(IEnumerable<DxfXDataItem> items)
        {
            _items = new List<DxfXDataItem>(items);
        }

        public void Add(DxfXDataItem item) => _items.Add(item);

        public IEnumerator<DxfXDataItem> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Extended data by application name, written at the end of the owning entity.</summary>
    public sealed class DxfXData : Dictionary<string, DxfXDataApplicationItemCollection>
    {
        internal void AddTo(List<DxfCodePair> pairs)
        {
            foreach (var application in this)
            {
                pairs.Add(new DxfCodePair(1001, application.Key));
                foreach (var item in application.Value) pairs.Add(item.ToPair());
            }
        }
    }
}
