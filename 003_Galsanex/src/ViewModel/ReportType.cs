namespace Galsanex.ViewModel;

/// <summary>
/// A list of Report Types that users can request to run
/// </summary>
public enum ReportType
{
    /// <summary>
    /// Report that summarizes all saved entries from a Search Result set for a faster summary
    /// </summary>
    Historical,

    /// <summary>
    /// Report engine will create a line out for each entry and create multiple pages out for each entry
    /// </summary>
    RecordDetail,

    /// <summary>
    /// Report engine will output the data into an existing template for the collected data
    /// </summary>
    ExistingReportTemplate
}
