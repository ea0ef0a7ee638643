/*
 * One step of the quick report wizard, linked to its host and to its previous and next steps, with
 * OK and back commands, a flag for the final step and a flag for showing back.
 */
using System.ComponentModel;
using System.Windows.Input;
using Galsanex.ViewModel.ReportWizard;

namespace Galsanex.ViewModel;

public interface IGenerateReportWizardStep : INotifyPropertyChanged
{
    public GenerateQuickReportViewModel Host { get; }
    public GenerateReportWizardStep Previous { get; }
    public GenerateReportWizardStep Next { get; }
    public bool IsFinalStep { get; }
    public ICommand OkCommand { get; }
    public ICommand BackCommand { get; }
    public bool ShowBack { get; }

    public Task GoNext(GenerateReportWizardStep step);
}
