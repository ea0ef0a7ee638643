using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AsyncAwaitBestPractices.MVVM;

namespace Galsanex.ViewModel.ReportWizard;

/// <summary>
/// Step where the user can chose related form types for composite reports and exports.
/// </summary>
public class RelatedFormTypeDetailsStep : GenerateReportWizardStep
{
    /// <summary>
    /// Field for <see cref="NextCommand"/>
    /// </summary>
    private AsyncCommand _nextCommand;

    /// <summary>
    /// Field for <see cref="RelatedFormTypes"/>
    /// </summary>
    private List<MenuItem<ReportFormFieldsViewModel>> _relatedFormTypes;

    /// <summary>
    /// Field for <see cref="TransitionText"/>
    /// </summary>
    private string _transitionText = "next";

    /// <inheritdoc />
    public RelatedFormTypeDetailsStep(GenerateReportWizardStep previous) : base(previous.Host, previous, false) { }

    /// <inheritdoc />
    public AsyncCommand NextCommand => _nextCommand ??= new AsyncCommand(OnNextClick);

    /// <summary>
    /// Gets the current form type.
    /// </summary>
    public ReportFormFieldsViewModel SelectedFormType => Host.CurrentRelatedForm;

    /// <summary>
    /// Gets all the related form types that can be attached to this report or export.
    /// </summary>
    public List<MenuItem<ReportFormFieldsViewModel>> RelatedFormTypes
    {
        get => _relatedFormTypes;
        set => Set(ref _relatedFormTypes, value);
    }

    /// <summary>
    /// Gets the text that defines where the 'next' button will transition to when clicked.
    /// </summary>
    public string TransitionText
    {
        get => _transitionText;
        set => Set(ref _transitionText, value);
    }

    /// <inheritdoc />
    protected override void OnShow()
    {
        // The null-conditional comparison is false when either the selected form or its list is
        // null. The list is then set to null, which also makes InvalidateIncludedRecordTypes do
        // nothing.
        if (SelectedFormType?.RelatedFormTypes?.Count > 0)
        {
            // I'm creating a new key object since the icon for form type item could at one point change.
            RelatedFormTypes = SelectedFormType.RelatedFormTypes.Select(f => new MenuItem<ReportFormFieldsViewModel>(
                OnRelatedTypeSelected, f, f.Text, f.Icon) {Color = f.Color, IsSelected = f.HasSelectedFields}).ToList();
        }
        else { RelatedFormTypes = null; }

        Host.ShowExportButtons = false;
        // When this step was reached from the overview, the button returns there, so its label
        // reads "back".
        if (Previous is ReportOverviewStep) { TransitionText = "back"; }

        base.OnShow();
    }

    /// <summary>
    /// Handles form type has selected events
    /// </summary>
    /// <param name="obj">The selected form type menu item</param>
    private void OnRelatedTypeSelected(MenuItem<ReportFormFieldsViewModel> obj) => obj.IsSelected = !obj.IsSelected;

    /// <inheritdoc />
    protected override async Task GoBack()
    {
        // Selections are applied to the form types before leaving this step in either direction.
        await InvalidateIncludedRecordTypes();
        await base.GoBack();
    }

    /// <summary>
    /// Handle navigating to the next step in the generate report workflow 
    /// </summary>
    /// <returns>An async task that the caller can await until the method completes</returns>
    private async Task OnNextClick()
    {
        await InvalidateIncludedRecordTypes();
        await GoToReportOverview();
    }

    /// <summary>
    /// Checks if the form types that are currently selected for inclusion as their form type selected fields that will be included
    /// </summary>
    /// <returns>An async task that the caller can await until the method completes</returns>
    private async Task InvalidateIncludedRecordTypes()
    {
        if (RelatedFormTypes is not null)
        {
            // This polls every 50 ms until another load finishes. The check and the set below are
            // separate steps, so this only orders callers that run on the same context.
            while (Host.IsLoading) { await Task.Delay(50); }

            Host.IsLoading = true;

            // Update our available form type fields for inclusion in the report
            foreach (var relatedFormType in RelatedFormTypes)
            {
                // Only mismatched items are touched: selecting an item with no fields selects all
                // of them, and deselecting an item that has fields clears all of them. Items that
                // already match are left alone.
                if (relatedFormType.IsSelected && !relatedFormType.Key.HasSelectedFields) { await relatedFormType.Key.SelectAll(); }
                else if (!relatedFormType.IsSelected && relatedFormType.Key.HasSelectedFields) { await relatedFormType.Key.DeselectAll(); }
            }

            // The flag is not reset if SelectAll or DeselectAll throws, so any later waiter would
            // keep polling.
            Host.IsLoading = false;
        }
    }
}
