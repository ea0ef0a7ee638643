using System.Globalization;

namespace Galsanex;

/// <summary>
/// Resolves the decimal separator and parse settings for user-entered decimal numbers.
/// </summary>
public static class DecimalInput
{
    /// <summary>
    /// Returns <see langword="true"/> when the current culture's decimal separator is not a point and the
    /// text holds exactly one point and no decimal separator of the current culture. Such text follows the
    /// invariant culture even if the current culture's decimal separator differs.
    /// </summary>
    /// <param name="text">The text entered by the user.</param>
    public static bool ReadsDotAsDecimal(string? text) =>
        NumberFormatInfo.CurrentInfo.NumberDecimalSeparator != "." &&
        text?.Count(c => c == '.') == 1 &&
        !text.Contains(NumberFormatInfo.CurrentInfo.NumberDecimalSeparator);

    /// <summary>
    /// Returns the decimal separator appropriate for the text the user has entered so far.
    /// </summary>
    /// <param name="text">The text entered by the user.</param>
    public static string GetDecimalSeparator(string text) =>
        ReadsDotAsDecimal(text) ? CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator :
            NumberFormatInfo.CurrentInfo.NumberDecimalSeparator;

    /// <summary>
    /// Tries to read the text as a number with the parse settings appropriate for it.
    /// </summary>
    /// <param name="text">The text to read.</param>
    /// <param name="value">The number that was read.</param>
    public static bool TryParse(string? text, out double value) =>
        double.TryParse(text, NumberStyles.Float,
            CultureInfo.CurrentCulture, out value) ||
        ReadsDotAsDecimal(text) &&
            double.TryParse(text, NumberStyles.Float,
                CultureInfo.InvariantCulture, out value) ||
        double.TryParse(text, out value);
}
