/*
 * Lists CSV export layouts: all columns, or one of two named layouts.
 */
namespace Galsanex.ViewModel.ReportWizard;

public enum CsvExportFormat
{
    AllColumns,
    PNEZD,
    PENZD
}
