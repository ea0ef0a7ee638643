/*
 * Final wizard step for exporting a GeoPackage. It holds the attachment and metadata options and
 * hides the host's export buttons when it loads, and its own ExportCommand calls
 * Host.ExportGeoPackage.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;

namespace Galsanex.ViewModel.ReportWizard
{
    public class GeoPackageSetupStep : GenerateReportWizardStep
    {
        private AsyncRelayCommand? _exportCommand;
        /// <summary>
        /// Metadata is off by default while attachments are on, until the user changes them.
        /// </summary>
        private bool _includeMetaData;
        private bool _includeAttachments = true;
        
        public GeoPackageSetupStep(GenerateReportWizardStep previous, bool isFinalStep = true) : base(previous.Host, previous, isFinalStep)
        {
        }
        
        public AsyncRelayCommand ExportCommand => _exportCommand ??= new AsyncRelayCommand(ExportGeoPackage);
        public bool IncludeAttachments
        {
            get => _includeAttachments;
            set => SetProperty(ref _includeAttachments, value);
        }
        public bool IncludeMetaData 
        {
            get => _includeMetaData;
            set => SetProperty(ref _includeMetaData, value);
        }

        protected override async Task Load()
        {
            await base.Load();
            // Set after base.Load, so the export runs through ExportCommand rather than the host
            // buttons.
            Host.ShowExportButtons = false;
        }
        
        private async Task ExportGeoPackage()
        {
            await Host.ExportGeoPackage();
        }
    }
}
