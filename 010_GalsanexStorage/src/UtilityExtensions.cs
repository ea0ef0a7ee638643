using Newtonsoft.Json.Linq;
using SQLite;
using Galsanex.Storage.Model.Entity;
using Galsanex.Storage.Model.Helpers;

namespace Galsanex.Storage;

/// <summary>
/// A class containing extensions that are useful across the whole of Galsanex.
/// </summary>
internal static class UtilityExtensions
{
    /// <summary>
    /// GetColor picks an entry by hash modulo this length, so adding, removing or reordering
    /// entries changes the colour of every object.
    /// </summary>
    private static readonly string[] ColorOptions = new[]
    {
        "#2196F3",
        "#F44336",
        "#4CAF50",
        "#FFC107",
        "#673AB7",
        "#00BCD4",
        "#27AE60",
        "#2980B9",
        "#F39C12"
    };

    /// <summary>
    /// Adjusts a date to be relative to another date.
    /// </summary>
    /// <param name="value">The date to adjust</param>
    /// <param name="relativeDate">The relative date to use</param>
    /// <returns>The adjusted date</returns>
    public static DateTimeOffset AdjustToRelativeDate(this DateTimeOffset value,
        DateTimeOffset? relativeDate = null)
    {
        // Moves value by the gap between relativeDate's day (default today) and today, then
        // restores value's own time of day and offset. For example, four days and 14:30 after
        // relativeDate's midnight becomes four days after today at 14:30.
        var now = DateTimeOffset.Now.Date;
        var offset = value.Date - (relativeDate?.Date ?? now);
        var date = now.Add(offset);
        return new DateTimeOffset(date.Year, date.Month, date.Day, value.Hour, value.Minute, value.Second,
            value.Offset);
    }

    /// <summary>
    /// Normalizes an ID for Galsanex.
    /// </summary>
    /// <param name="id">the ID to normalize</param>
    /// <returns>The normalized ID</returns>
    internal static string? NormalizeId(string? id)
    {
        if (id is null)
            return null;

        // IDs that already match ValidIdRegex are returned unchanged. Only non-matching IDs are
        // rewritten.
        if (!JsonSerializeHelper.ValidIdRegex.IsMatch(id))
            id = JsonSerializeHelper.NormalizeId(id, false, false);

        return id;
    }

    /// <summary>
    /// Returns a color code for a given data type.
    /// </summary>
    /// <param name="thing">The data type to convert</param>
    /// <returns>A color</returns>
    public static string GetColor(object thing)
    {
        var hashCode = thing.GetHashCode();
        // Negative hash codes are made positive so the modulo index stays within ColorOptions.
        if (hashCode < 0)
            hashCode = Math.Abs(hashCode);
        var index = hashCode % ColorOptions.Length;
        return ColorOptions[index];
    }
}
