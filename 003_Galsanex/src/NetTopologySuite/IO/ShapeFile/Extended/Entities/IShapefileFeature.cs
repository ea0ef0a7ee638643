/*
 * A feature that also carries a 64-bit FeatureId.
 */
namespace NetTopologySuite.IO.ShapeFile.Extended.Entities
{
    public interface IShapefileFeature : Features.IFeature
    {
        long FeatureId { get; }
    }
}
