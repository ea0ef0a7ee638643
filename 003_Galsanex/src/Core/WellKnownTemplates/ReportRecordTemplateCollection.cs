using System.Collections.ObjectModel;
using Galsanex.ViewModel;

namespace Galsanex.Core.WellKnownTemplates
{
    /// <summary>
    /// The related record types a quick report includes, kept with the report they belong to.
    /// </summary>
    public class ReportRecordTemplateCollection : ObservableCollection<ReportRecordTypeFieldsViewModel>
    {
        public ReportRecordTemplateCollection(GenerateQuickReportViewModel report)
        {
            Report = report;
        }

        public GenerateQuickReportViewModel Report { get; }
    }
}
