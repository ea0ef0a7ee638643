/*
 * Base for the quick report wizard steps, which are chained as a linked list: each step gets its
 * Previous at construction and records its Next when it moves forward. Moving forward or back sets
 * the host's CurrentWizardStep and decides whether the host shows export buttons. By default OK is
 * enabled only on the final step, and Back only when there is a previous step.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Model;

namespace Galsanex.ViewModel.ReportWizard
{
    public abstract class GenerateReportWizardStep : ViewModelBase
    {
        private ICommand _backCommand;
        private ICommand _okCommand;

        protected GenerateReportWizardStep(GenerateQuickReportViewModel host,
            GenerateReportWizardStep previous = null,
            bool isFinalStep = false) : base(host.Logger)
        {
            Host = host;
            Previous = previous;
            IsFinalStep = isFinalStep;
        }

        public GenerateQuickReportViewModel Host { get; }
        public GenerateReportWizardStep Previous { get; }
        public GenerateReportWizardStep Next { get; private set; }
        public bool IsFinalStep { get; }
        public IApplication App => Host.App;
        public IProjectStorage Storage => Host.Storage;

        public ICommand OkCommand => _okCommand ??
                                     (_okCommand = new AsyncRelayCommand(SelectOk, CanSelectOk));

        public ICommand BackCommand => _backCommand ??
                                       (_backCommand = new AsyncRelayCommand(GoBack, CanGoBack));

        public bool ShowBack => Previous != null;

        protected virtual bool CanSelectOk()
        {
            return IsFinalStep;
        }

        protected virtual Task SelectOk()
        {
            return Task.CompletedTask;
        }

        protected virtual bool CanGoBack()
        {
            return Previous != null;
        }

        protected virtual Task GoBack()
        {
            // The previous step keeps its Next pointing at this step, and GoToReportOverview uses
            // that link to reuse an existing overview step.
            Previous?.OnReshow();
            Host.CurrentWizardStep = Previous;

            return Task.CompletedTask;
        }

        protected virtual void OnReshow()
        {
            // Export buttons come back only when returning to the first step.
            if (Previous == null)
            {
                Host.ShowExportButtons = true;
            }

            OnShow();
        }

        protected virtual void OnShow()
        {

        }

        protected Task GoToReportOverview()
        {
            // Reuses an overview step on either side of this step, and otherwise creates a new one
            // that links back to this step.
            var overview = (Previous as ReportOverviewStep) ??
                           (Next as ReportOverviewStep) ??
                           new ReportOverviewStep(this);

            return GoNext(overview);
        }

        public async Task GoNext(GenerateReportWizardStep step)
        {
            Host.CurrentWizardStep = Next = step;
            // Export buttons show on the first and final steps and are hidden on steps in between,
            // so a step with a Previous and isFinalStep false hides them.
            Host.ShowExportButtons = step.Previous == null || step.IsFinalStep;
            await step.Load();
        }

        protected virtual Task Load()
        {
            Logger.LogInformation($"Loading report wizard step {GetType().Name}");
            OnShow();
            // Completes at once, because OnShow has already run synchronously.
            return Task.FromResult(this);
        }
    }
}
