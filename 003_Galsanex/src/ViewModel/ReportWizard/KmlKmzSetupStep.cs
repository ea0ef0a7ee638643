/*
 * Final wizard step for KML/KMZ export. It holds the maximize-compatibility option and hides the
 * host's export buttons on load, and its ExportCommand calls the host's general Export method.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;

namespace Galsanex.ViewModel.ReportWizard
{
    public class KmlKmzSetupStep : GenerateReportWizardStep
    {
        private AsyncRelayCommand? _exportCommand;
        /// <summary>
        /// Compatibility mode is on by default.
        /// </summary>
        private bool _maximizeCompatibility = true;
        
        public KmlKmzSetupStep(GenerateReportWizardStep previous, bool isFinalStep = true) : base(previous.Host, previous, isFinalStep)
        {
        }
        
        public AsyncRelayCommand ExportCommand => _exportCommand ??= new AsyncRelayCommand(ExportKml);
        public bool MaximizeCompatibility
        {
            get => _maximizeCompatibility;
            set => SetProperty(ref _maximizeCompatibility, value);
        }

        protected override async Task Load()
        {
            await base.Load();
            // Set after base.Load, so the host buttons stay hidden for this step.
            Host.ShowExportButtons = false;
        }
        
        private async Task ExportKml()
        {
            await Host.Export();
        }
    }
}
