/*
 * Lists PDF layouts: automatic, list or table.
 */
namespace Galsanex.ViewModel.ReportWizard;

public enum PdfLayout
{
    Auto,
    List,
    Table
}
