/*
 * Removes the characters the platform does not allow in file names from a report name.
 */
namespace Galsanex.Data.Export;

public static class DataHelpers
{
    /// <summary>
    /// Null or empty input is returned as it is, and all other characters keep their order.
    /// </summary>
    public static string RemoveInvalidFileChars(string reportGeneratorReportName)
    {
        if (string.IsNullOrEmpty(reportGeneratorReportName))
        {
            return reportGeneratorReportName;
        }
        var invalidChars = Path.GetInvalidFileNameChars();
        return new string(reportGeneratorReportName.Where(c => !invalidChars.Contains(c)).ToArray());
    }
}
