/*
 * Chooses the DataTemplate that displays each report wizard step by testing the step object's
 * runtime type against a fixed list of step classes. The templates are plain settable properties,
 * so whoever creates the selector must assign them. A step with no matching type, or whose
 * template was never assigned, falls back to DefaultTemplate.
 */
using Galsanex.ViewModel.ReportWizard;
using Xamarin.Forms;

namespace Galsanex.Views.ReportWizard
{
    public class ReportWizardTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Used for unknown item types and for any step whose own template property is null; if
        /// this is null too, the selector returns null.
        /// </summary>
        public DataTemplate DefaultTemplate { get; set; }

        public DataTemplate ReportOverviewStepTemplate { get; set; }

        public DataTemplate SavedReportsStepTemplate { get; set; }

        public DataTemplate StartReportWizardStepTemplate { get; set; }

        public DataTemplate RelatedFormTypeDetailsStepTemplate { get; set; }

        public DataTemplate GeoPackageSetupStepTemplate { get; set; }

        public DataTemplate KmlSetupStepTemplate { get; set; }

        public DataTemplate CsvSetupStepTemplate { get; set; }

        public DataTemplate RecordDetailsStepTemplate { get; set; }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // Checks run top to bottom and the first match wins, so a step class deriving from
            // another listed class must be tested before its base. Property names differ from step
            // names here: RelatedRecordTypeDetailsStep uses RelatedFormTypeDetailsStepTemplate,
            // and KmlKmzSetupStep uses KmlSetupStepTemplate. Example: a CsvSetupStep with
            // CsvSetupStepTemplate unset gives null, which the trailing ?? replaces with
            // DefaultTemplate.
            return (item is StartReportWizardStep ? StartReportWizardStepTemplate :
                                                    item is ReportOverviewStep ? ReportOverviewStepTemplate :
                                                                                 item is SavedReportsStep ? SavedReportsStepTemplate :
                                                                                                            item is RelatedRecordTypeDetailsStep ? RelatedFormTypeDetailsStepTemplate :
                                                                                                                                                 item is GeoPackageSetupStep ? GeoPackageSetupStepTemplate :
                                                                                                                                                                               item is KmlKmzSetupStep ? KmlSetupStepTemplate :
                                                                                                                                                                                                         item is CsvSetupStep ? CsvSetupStepTemplate :
                                                                                                                                                                                                         item is RecordDetailsStep ? RecordDetailsStepTemplate : DefaultTemplate) ?? DefaultTemplate;
        }
    }
}
