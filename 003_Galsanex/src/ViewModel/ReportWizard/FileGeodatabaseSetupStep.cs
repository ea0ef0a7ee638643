/*
 * Final wizard step for exporting a file geodatabase. It holds the include-attachments option and
 * hides the host's export buttons on load, and its own ExportCommand calls
 * Host.ExportFileGeodatabase.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;

namespace Galsanex.ViewModel.ReportWizard
{
    public class FileGeodatabaseSetupStep : GenerateReportWizardStep
    {
        private AsyncRelayCommand? _exportCommand;
        /// <summary>
        /// Attachments are included unless the user turns them off.
        /// </summary>
        private bool _includeAttachments = true;
        
        public FileGeodatabaseSetupStep(GenerateReportWizardStep previous, bool isFinalStep = true) : base(previous.Host, previous, isFinalStep)
        {
        }
        
        public AsyncRelayCommand ExportCommand => _exportCommand ??= new AsyncRelayCommand(ExportFileGeodatabase);
        public bool IncludeAttachments
        {
            get => _includeAttachments;
            set => SetProperty(ref _includeAttachments, value);
        }

        protected override async Task Load()
        {
            await base.Load();
            // Set after base.Load, so the host buttons stay hidden while this step's ExportCommand
            // drives the export.
            Host.ShowExportButtons = false;
        }
        
        private async Task ExportFileGeodatabase()
        {
            await Host.ExportFileGeodatabase();
        }
    }
}
