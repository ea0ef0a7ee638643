using System.Collections.Generic;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.TraitData;

namespace Galsanex.Storage.Model.TraitData
{
    /// <summary>
    /// What a record and its editable copy have in common.
    /// </summary>
    public interface IRecord : IGalsanexData
    {
        string Name { get; }
        DateTimeOffset Date { get; }
        RecordType RecordType { get; }
        string RecordTypeId { get; }
        string? SubsectionParentId { get; }
        RecordMetaData MetaData { get; }
        global::Galsanex.BoundingBox? BoundingBox { get; }
        StyleMetaData? Style { get; }
        IReadOnlyDictionary<string, ITraitData> TraitData { get; }
        Task<IReadOnlyDictionary<RecordTypeTrait, TraitDataBase>> FetchTraitData();
    }

    /// <summary>
    /// Reads and writes the geometries of plain SQLite / GeoPackage tables (WKB blobs).
    /// </summary>
    public interface IGeospatialDataConverter
    {
        Task<GeospatialValue?[]?> Convert(byte[] rawValue, TraitValueTypes.GeoSpatialValueTypes? valueType = null);

        bool TryConvertToWkb(GeoSpatialTraitData traitData, out byte[]? wkb);

        Task<bool> IsCoordinateSystemSupported(int srid);
    }
}

namespace Galsanex.Storage.Model.Mutable
{
    /// <summary>
    /// What a record type and its editable copy have in common.
    /// </summary>
    public interface IRecordType
    {
        string Name { get; }
        string? Description { get; }
        string? GroupParentId { get; }
        string? SubsectionParentId { get; }
        RecordTypeMetaData MetaData { get; }
    }

    /// <summary>
    /// What a record type trait and its editable copy have in common.
    /// </summary>
    public interface IRecordTypeTrait
    {
        RecordType RecordType { get; }
        string RecordTypeId { get; }
        Trait Trait { get; }
        string TraitId { get; }
        int? SortOrder { get; }
        bool IsLabel { get; }
        bool Required { get; }
        bool Hidden { get; }
        RecordTypeTraitMetaData? MetaData { get; }
        string? RelatedRecordTypeId { get; }
    }

    /// <summary>
    /// What a trait and its editable copy have in common.
    /// </summary>
    public interface ITrait
    {
        string Name { get; }
        DataType DataType { get; }
        string? Description { get; }
        TraitMetaData? MetaData { get; }
        string? RelatedRecordTypeId { get; }
        int? ValueType { get; }
    }
}

namespace Galsanex.Storage.Model.Helpers
{
    /// <summary>
    /// An object handed out by a storage.
    /// </summary>
    public interface IGalsanexObject : IGalsanexData, IDisposable
    {
        bool IsActive { get; }
        bool IsDisposed { get; }
        event EventHandler Updated;
    }
}

namespace Galsanex
{
    /// <summary>
    /// A geographic extent; the constructor orders the corners, so any two opposite corners may be given.
    /// </summary>
    public record BoundingBox
    {
        public BoundingBox(double minY, double minX, double maxY, double maxX)
        {
            MinY = Math.Min(minY, maxY);
            MaxY = Math.Max(minY, maxY);
            MinX = Math.Min(minX, maxX);
            MaxX = Math.Max(minX, maxX);
        }

        public double MinX { get; init; }
        public double MinY { get; init; }
        public double MaxX { get; init; }
        public double MaxY { get; init; }

        public double North => MaxY;
        public double South => MinY;
        public double East => MaxX;
        public double West => MinX;
        public double Width => MaxX - MinX;
        public double Height => MaxY - MinY;
        public (double X, double Y) Center => (MinX + Width / 2, MinY + Height / 2);

        public bool Intersects(BoundingBox other) =>
            other != null && MinX <= other.MaxX && other.MinX <= MaxX && MinY <= other.MaxY && other.MinY <= MaxY;
    }
}
