/*
 * A report wizard step that raises ExportRequested with HandledEventArgs, so that handlers can
 * mark the request handled.
 */
using System.ComponentModel;

namespace Galsanex.ViewModel.ReportWizard;

public interface IPdfExportStep : IGenerateReportWizardStep
{
    event EventHandler<HandledEventArgs> ExportRequested;
}
