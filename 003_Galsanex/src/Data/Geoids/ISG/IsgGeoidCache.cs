/*
 * Holds a rectangular block of grid values, one row per latitude index starting at
 * MinLatitudeIndex, and looks them up by grid indices that IsCached confirms lie within the
 * inclusive bounds.
 */
namespace Galsanex.Data.Geoids.ISG;

internal class IsgGeoidCache
{
    public int MinLatitudeIndex { get; set; } = -1;

    public int MaxLatitudeIndex { get; set; } = -1;

    public int MinLongitudeIndex { get; set; } = -1;

    public int MaxLongitudeIndex { get; set; } = -1;

    public List<Memory<float>> Cache { get; set; } = [];

    public bool IsCached(int latIndex, int lonIndex)
    {
        return MinLatitudeIndex <= latIndex && latIndex <= MaxLatitudeIndex &&
               MinLongitudeIndex <= lonIndex && lonIndex <= MaxLongitudeIndex;
    }

    /// <summary>
    /// Offsets both indices by the minimums, so with minimums 10 and 4, indices (12, 7) read row 2,
    /// element 3; call only after IsCached returns true.
    /// </summary>
    public float GetValue(int latIndex, int lonIndex)
    {
        var arr = Cache[latIndex - MinLatitudeIndex];

        return arr.Slice(lonIndex - MinLongitudeIndex, 1).Span[0];
    }
}
