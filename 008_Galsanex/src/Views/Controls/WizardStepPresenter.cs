/*
 * CurrentStep is the only input that drives this view. Each change runs ShowStep, which copies the
 * nine template properties into a new ReportWizardTemplateSelector, asks it for a template and
 * builds the view from it. The template properties are read only at that moment. Setting them
 * while a step is shown changes nothing until CurrentStep takes a different value.
 */
using Galsanex.Views.ReportWizard;
using Xamarin.Forms;

namespace Galsanex.Views.Controls
{
    /// <summary>
    /// Shows the current report wizard step through the template of its step type (the same choice
    /// ReportWizardTemplateSelector makes); the step becomes the binding context of the built view.
    /// A step with no template of its own uses DefaultTemplate, and no step shows nothing.
    /// </summary>
    public class WizardStepPresenter : ContentView
    {
        /// <summary>
        /// The callback uses only the new value. The null default leaves the presenter empty until
        /// a step is assigned.
        /// </summary>
        public static readonly BindableProperty CurrentStepProperty = BindableProperty.Create(nameof(CurrentStep), typeof(object), typeof(WizardStepPresenter), null,
            propertyChanged: (b, o, n) => ((WizardStepPresenter)b).ShowStep(n));

        public object CurrentStep
        {
            get => GetValue(CurrentStepProperty);
            set => SetValue(CurrentStepProperty, value);
        }

        public DataTemplate StartTemplate { get; set; }
        public DataTemplate ReportOverviewTemplate { get; set; }
        public DataTemplate SavedReportsTemplate { get; set; }
        public DataTemplate RelatedFormTypeDetailsTemplate { get; set; }
        public DataTemplate GeoPackageSetupTemplate { get; set; }
        public DataTemplate KmlSetupTemplate { get; set; }
        public DataTemplate CsvSetupTemplate { get; set; }
        public DataTemplate RecordDetailsTemplate { get; set; }
        public DataTemplate DefaultTemplate { get; set; }

        private void ShowStep(object step)
        {
            if (step == null)
            {
                Content = null;
                return;
            }

            // The selector is rebuilt on every step change, so it always picks from the template
            // values the properties hold at that moment.
            var selector = new ReportWizardTemplateSelector
            {
                DefaultTemplate = DefaultTemplate,
                StartReportWizardStepTemplate = StartTemplate,
                ReportOverviewStepTemplate = ReportOverviewTemplate,
                SavedReportsStepTemplate = SavedReportsTemplate,
                RelatedFormTypeDetailsStepTemplate = RelatedFormTypeDetailsTemplate,
                GeoPackageSetupStepTemplate = GeoPackageSetupTemplate,
                KmlSetupStepTemplate = KmlSetupTemplate,
                CsvSetupStepTemplate = CsvSetupTemplate,
                RecordDetailsStepTemplate = RecordDetailsTemplate
            };
            var template = selector.SelectTemplate(step, this);
            // If the selector returns null, or the template builds something other than a View,
            // the content is cleared rather than kept from the previous step.
            if (template?.CreateContent() is View view)
            {
                // Set explicitly so the built view binds to the step object rather than inheriting
                // the presenter's own binding context.
                view.BindingContext = step;
                Content = view;
            }
            else
            {
                Content = null;
            }
        }
    }
}
