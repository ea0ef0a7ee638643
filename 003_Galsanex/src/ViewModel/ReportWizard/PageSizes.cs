/*
 * Lists page sizes; Letter and Ledger are 0 and 1, and later members keep explicit values.
 */
namespace Galsanex.ViewModel.ReportWizard;

public enum PageSizes
{
    Letter,
    Ledger,
    CSheet = 24,
    DSheet = 25,
    ESheet = 26,
    A2 = 27
}
