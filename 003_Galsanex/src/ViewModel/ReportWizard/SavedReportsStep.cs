/*
 * Lists the saved report templates that fit the wizard's current record or related record types,
 * and opens the chosen one in a ReportOverviewStep. The list is rebuilt on first load and again on
 * every reshow. Each rebuild loads all templates through SavedReportsViewModel and filters them
 * with IsMatchingTemplate, which queries Storage for record type ancestry.
 */
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Query;
using Microsoft.Extensions.Logging;
using Galsanex.Model;

namespace Galsanex.ViewModel.ReportWizard;

public class SavedReportsStep : GenerateReportWizardStep
{
  private IList<ReportTemplateViewModel> _existingReportTemplates;

  public SavedReportsStep(GenerateQuickReportViewModel host, GenerateReportWizardStep previous) : base(host, previous)
  {
  }

  public bool HasSelectableTemplates => ExistingReportTemplates?.Count > 0;

  public IList<ReportTemplateViewModel> ExistingReportTemplates
  {
    get => _existingReportTemplates;
    set
    {
      if (SetProperty(ref _existingReportTemplates, value))
        OnPropertyChanged(nameof(HasSelectableTemplates));
    }
  }

  protected override async Task Load()
  {
    await RefreshExistingTemplates();
  }

  protected override void OnReshow()
  {
    base.OnReshow();
    RefreshExistingTemplates().SafeFireAndForget(Logger);
  }

  private async Task RefreshExistingTemplates()
  {
    RecordType[] relatedRecordTypes;
    // Level-one related types take priority, then the single filter type; otherwise null, which
    // fails any template that filters by record type.
    if (Host.Level1RelatedRecordTypes is not null)
      relatedRecordTypes = Host.Level1RelatedRecordTypes.Select(f => f.RecordType).ToArray();
    else if (Host.RelatedFilterRecordType is not null)
      relatedRecordTypes = [Host.RelatedFilterRecordType];
    else
      relatedRecordTypes = null;
    await LoadExistingTemplates(relatedRecordTypes);
  }

  private async Task LoadExistingTemplates(RecordType[] relatedRecordTypes)
  {
    var vm = new SavedReportsViewModel(App, Storage, Logger);
    await vm.Load();
    if (vm.ReportTemplates == null)
      return;

    var reportTemplates = new List<ReportTemplateViewModel>();
    foreach (ReportTemplateViewModel template in vm.ReportTemplates)
    {
      // Every loaded template gets the handler, including templates that are then filtered out.
      template.OverrideAction = OnReportTemplateSelected;
      var isMatch = await IsMatchingTemplate(template, relatedRecordTypes);
      if (isMatch)
        reportTemplates.Add(template);
    }

    ExistingReportTemplates = reportTemplates;
  }

  private async Task<bool> IsMatchingTemplate(ReportTemplateViewModel template, RecordType[] relatedRecordTypes)
  {
    RecordViewModel recordView = Host.ReportItems?.FirstOrDefault();

    RecordQuery query;
    if (template.IsQuickFilter)
    {
      // A quick filter tied to a record only matches when that record is the first report item;
      // one with a null RecordId matches any record.
      if(template.QuickFilter.Query.RecordId != recordView?.RecordId)
      {
        if(template.QuickFilter.Query.RecordId != null)
        {
          return false;
        }
      }

      query = template.QuickFilter.Query;
    }
    else
    {
      // With a current record, a filter record type decides the match alone, through its ancestry
      // check.
      if (recordView is not null && template.Template.FilterRecordTypeId is not null)
      {
        return await Storage.IsDescendent(recordView.RecordType, template.Template.FilterRecordTypeId);
      }

      query = template.Template.Path?.Filter.Query;
    }

    // A template without record type filters always matches.
    if (query?.RecordTypeFilters?.Length > 0)
    {
      if (relatedRecordTypes is null || relatedRecordTypes.Length == 0)
        return false;

      // With a record, every filter type must pass IsDescendent against at least one related type.
      // Without one, a single passing pair of related type and filter type is enough.
      if (recordView is not null)
      {
        foreach (var filterForm in query.RecordTypeFilters)
        {
          var queryFilterMatchRelated = false;
          foreach (RecordType relatedForm in relatedRecordTypes)
          {
            // A filter id that does not resolve to a RecordType never matches, so the template is
            // rejected.
            var queryForm = await Storage.LookupAsync<RecordType>(filterForm);
            if (queryForm is not null && await Storage.IsDescendent(queryForm, relatedForm.Id))
            {
              queryFilterMatchRelated = true;
              break;
            }
          }

          if (!queryFilterMatchRelated)
            return false;
        }
      }
      else
      {
        foreach (RecordType relatedForm in relatedRecordTypes)
        {
          foreach (var filterForm in query.RecordTypeFilters)
          {
            if (await Storage.IsDescendent(relatedForm, filterForm))
            {
              return true;
            }
          }
        }

        return false;
      }
    }

    return true;
  }

  private void OnReportTemplateSelected(ReportTemplateViewModel obj)
  {
    // Reuses the following overview step when one exists, so its last-loaded template is kept.
    if (Next is not ReportOverviewStep next)
      next = new ReportOverviewStep(this);

    next.SelectedReportTemplate = obj;
    GoNext(next).SafeFireAndForget(Logger);
    Host.App.TrackEvent("Report Template Selected");
  }
}
