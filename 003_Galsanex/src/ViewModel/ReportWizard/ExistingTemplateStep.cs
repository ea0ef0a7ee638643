/*
 * First wizard step, with no previous step and not final. It edits the report date range and
 * starts the custom report path. The date setters write through to Host, so the host always holds
 * the current range. CustomReportCommand chooses the next step from the host's report items and
 * level-1 related record types, and reuses Next when it is already the right type.
 */
using System;
using CommunityToolkit.Mvvm.Input;

namespace Galsanex.ViewModel.ReportWizard
{
    public class ExistingTemplateStep : GenerateReportWizardStep
    {
        private RelayCommand? _customReportCommand;
        private DateTime? _endDate;
        private DateTime? _startDate;

        public ExistingTemplateStep(GenerateQuickReportViewModel host) : base(host, null, false)
        {
            // Assigning through the properties copies the host's dates back to Host, but only when
            // they differ from the initial null.
            StartDate = host.StartDate;
            EndDate = host.EndDate;
        }

        public RelayCommand CustomReportCommand => _customReportCommand ??= new RelayCommand(StartCustomReportWizard);

        public DateTime? StartDate
        {
            get => _startDate;
            set
            {
                if (SetProperty(ref _startDate, value)) Host.StartDate = value;
            }
        }

        public DateTime? EndDate
        {
            get => _endDate;
            set
            {
                if (SetProperty(ref _endDate, value)) Host.EndDate = value;
            }
        }

        private void StartCustomReportWizard()
        {
            GenerateReportWizardStep? nextStep;
            // Report items lead to RecordDetailsStep. Exactly one level-1 related record type
            // leads to RelatedRecordTypeDetailsStep, and anything else leads to
            // ReportOverviewStep. A null list compares false, so it counts as empty.
            if (Host.ReportItems?.Count > 0)
            {
                // Reusing an existing Next of the same type keeps that step instance instead of
                // creating a new one.
                nextStep = Next as RecordDetailsStep ?? new RecordDetailsStep(this);
            }
            else if (Host.Level1RelatedRecordTypes?.Count > 0)
            {
                if (Host.Level1RelatedRecordTypes.Count == 1)
                {
                    nextStep = Next as RelatedRecordTypeDetailsStep ?? new RelatedRecordTypeDetailsStep(this);
                }
                else
                {
                    nextStep = Next as ReportOverviewStep ?? new ReportOverviewStep(this);
                }
            }
            else
            {
                nextStep = Next as ReportOverviewStep ?? new ReportOverviewStep(this);
            }
            // Navigation is not awaited, and exceptions are passed with the Logger to
            // SafeFireAndForget.
            GoNext(nextStep).SafeFireAndForget(Logger);
        }
    }
}
