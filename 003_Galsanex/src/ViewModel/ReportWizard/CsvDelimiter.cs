/*
 * Lists the delimiters a CSV export can use to separate fields.
 */
namespace Galsanex.ViewModel.ReportWizard;

public enum CsvDelimiter
{
    Comma,
    SemiColon,
    Space,
    Tab
}
