/*
 * Shows the report name and the record types a chosen report will include, and loads the host
 * wizard's settings from the selected saved template. Load calls Host.InitFromTemplate only when
 * the selected template differs from the one loaded last; otherwise it just rebuilds the record
 * type list. On desktop platforms with geospatial data, it watches screen-change requests so the
 * wizard can hide while a spatial reference is picked and show itself again afterwards. Checking
 * or opening a record type item moves the wizard on to a RelatedRecordTypeDetailsStep. All report
 * state lives on Host, which this step reads and writes.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Microsoft.Extensions.Logging;
using Galsanex.Properties;
using Galsanex.ViewModel.Configuration;

namespace Galsanex.ViewModel.ReportWizard;

public class ReportOverviewStep : GenerateReportWizardStep
{
  private AsyncRelayCommand _editReportNameCommand;
  private IList<IncludedRecordTypeItem> _includedRecordTypes;
  /// <summary>
  /// Template last passed to InitFromTemplate; Load compares against it to avoid re-initialising
  /// the host for the same template.
  /// </summary>
  private ReportTemplateViewModel _lastLoaded;
  private ReportTemplateViewModel _lastSelected;
  private bool _selectAll;
  private ReportTemplateViewModel _selectedReportTemplate;
  /// <summary>
  /// Records whether OnPreviewScreenChange was subscribed, so Dispose only unsubscribes what Load
  /// added.
  /// </summary>
  private bool _spatialSearchHooked;

  public ReportOverviewStep(GenerateReportWizardStep previous) : base(previous.Host, previous)
  {
  }

  public ReportTemplateViewModel SelectedReportTemplate
  {
    get => _selectedReportTemplate;
    set
    {
      // Captured before SetProperty overwrites the field, so the previous template can have
      // IsSelected cleared.
      _lastSelected = _selectedReportTemplate;
      if (SetProperty(ref _selectedReportTemplate, value))
      {
        Host.SelectedReportType = ReportType.ExistingReportTemplate;
        if (_lastSelected != null)
          _lastSelected.IsSelected = false;
        if (value != null)
          value.IsSelected = true;
      }
    }
  }

  public string ReportName
  {
    get => Host.ExportName;
    set
    {
      if (Host.ExportName != value)
      {
        Host.ExportName = value;
        // The name typed here is also the name an export profile is saved under.
        Host.ExportProfileName = value;
        // Path and Header are only updated when they already exist; a null Header stays null.
        if (Host.Path != null)
          Host.Path.ReportName = value;
        if (Host.Header != null)
          Host.Header = value;
      }
    }
  }

  public ICommand EditReportNameCommand => _editReportNameCommand ??= new AsyncRelayCommand(EditReportName);

  public IList<IncludedRecordTypeItem> IncludedRecordTypes
  {
    get => _includedRecordTypes;
    set => SetProperty(ref _includedRecordTypes, value);
  }

  public bool SelectAll
  {
    get => _selectAll;
    set
    {
      // After every item is toggled, the list is rebuilt, which recomputes _selectAll from the
      // items' actual field selections.
      if (SetProperty(ref _selectAll, value))
      {
        foreach (IncludedRecordTypeItem recordType in IncludedRecordTypes)
          recordType.Key.ToggleSelectAll(value);
        InvalidateIncludedRecordTypes();
      }
    }
  }

  private async Task EditReportName()
  {
    // The validator rejects null or empty names, so the dialog cannot return an empty ReportName.
    var textEditMessage = new TextInputMessage(StringResources.ReportWizard_ReportNameLabel, ReportName, GetValidationErrorForReportName);
    await textEditMessage.ShowDialog();
    if (textEditMessage.IsOkSelected)
      ReportName = textEditMessage.TextValue;
  }

  private string GetValidationErrorForReportName(string reportName)
  {
    if (string.IsNullOrEmpty(reportName))
      return StringResources.Report_SpecifyName;
    return null;
  }

  protected override void OnReshow()
  {
    Host.ShowExportButtons = true;
    OnPropertyChanged(nameof(ReportName));
    InvalidateIncludedRecordTypes();
    base.OnReshow();
  }

  protected override async Task Load()
  {
    OnPropertyChanged(nameof(ReportName));
    Host.ShowExportButtons = true;
    if (Host.HasGeospatialData && App.Platform != ApplicationPlatform.Android)
    {
      _spatialSearchHooked = true;
      ScreenChangerHub.PreviewShowScreenRequested += OnPreviewScreenChange;
    }

    // Also true when both are null, in which case only the list is rebuilt.
    if (SelectedReportTemplate == _lastLoaded)
    {
      InvalidateIncludedRecordTypes();
      return;
    }

    ReportTemplateViewModel value = SelectedReportTemplate;
    if (value is null)
      return;

    _lastLoaded = SelectedReportTemplate;
    // Runs on a worker thread and polls every 300 ms until Host.IsLoading is false, so
    // InitFromTemplate does not run against half-initialised wizard controls.
    await Task.Run(async () =>
    {
      Logger.LogInformation($"Loading selected report template {value.Text}");
      // Wait for any pending wizard controls to be initialized
      while (Host.IsLoading)
        await Task.Delay(300);

      if (value.Text != null)
        Host.Header = value.Text;
      await Host.InitFromTemplate(value.Template);

      value.IsSelected = true;
      InvalidateIncludedRecordTypes();
    });
    await base.Load();
  }

  protected override void Dispose(bool disposing)
  {
    base.Dispose(disposing);
    if (_spatialSearchHooked)
    {
      Logger.LogInformation("Cleaning up spatial options");
      ScreenChangerHub.PreviewShowScreenRequested -= OnPreviewScreenChange;
    }
  }

  /// <summary>
  /// For a spatial reference search, the wizard message is hidden and shown again when the search
  /// closes, with SkipReload set and this step made current. Any other request, made while the
  /// wizard is not showing and not for another quick report, ends the subscription.
  /// </summary>
  private void OnPreviewScreenChange(object sender, PreviewScreenRequestEventArgs e)
  {
    ScreenChangeMessage currentMessage = Host.Message;
    if (e.Request.Message is SpatialReferenceSearchMessage msg)
    {
      // Declared before it is assigned so the lambda can remove itself from msg.Hidden, making it
      // run once.
      EventHandler<AsyncEventArgs> onHidden = null;
      onHidden = (o, args) =>
      {
        Logger.LogInformation("Re-showing report wizard after selecting CRS");
        Host.SkipReload = true;
        args.HandleAsync(async () =>
        {
          await currentMessage.Show();
        }).SafeFireAndForget(Logger);
        msg.Hidden -= onHidden;
        currentMessage.ViewContext = ViewContext.None;
        Host.CurrentWizardStep = this;
      };
      msg.Hidden += onHidden;
      // CleanOnMain applies only while the wizard is hidden for the search; the handler resets it
      // to None.
      currentMessage.ViewContext = ViewContext.CleanOnMain;
      e.HandleAsync(async () => await currentMessage.Hide()).SafeFireAndForget(Logger);
    }
    else
    {
      if (currentMessage?.IsShowing != true && e.Request.Message is not GenerateQuickReportMessage)
      {
        Logger.LogDebug("Unsubscribing from preview screen changes after host hide");
        ScreenChangerHub.PreviewShowScreenRequested -= OnPreviewScreenChange;
      }
    }
  }

  /// <summary>
  /// Prefers the record types that have selected fields. When there are none, it falls back to
  /// every related record type and sorts them.
  /// </summary>
  private void InvalidateIncludedRecordTypes()
  {
    var allSelected = true;
    var generated = false;

    IReadOnlyList<ReportRecordTypeFieldsViewModel> selectedReportRecordTypes = Host.GetAllSelectedReportRecordTypes();
    if (selectedReportRecordTypes is null || selectedReportRecordTypes.Count <= 0)
    {
      selectedReportRecordTypes = Host.RelatedRecordTypes?.ToList();
      generated = true;
    }

    if (selectedReportRecordTypes is null)
    {
      Logger.LogInformation("No related record types to show for report overview");
      return;
    }

    var found =
      selectedReportRecordTypes.Select(f =>
      {
        if (!f.HasSelectedFields)
          allSelected = false;
        return new IncludedRecordTypeItem(OnRecordTypeSelected, f, f.Text, f.Icon)
        {
          IsSelected = f.HasSelectedFields
        };
      }).ToList();
    // Sets the field directly rather than through SelectAll, whose setter would toggle every item;
    // the change is then announced by hand.
    _selectAll = allSelected;
    OnPropertyChanged(nameof(SelectAll));
    if (generated)
    {
      // Items with selected fields come first, then natural text order, so "Plot 2" sorts before
      // "Plot 10".
      found.Sort((r1, r2) =>
      {
        if (r1.Key.HasSelectedFields && !r2.Key.HasSelectedFields)
          return -1;
        if (!r1.Key.HasSelectedFields && r2.Key.HasSelectedFields)
          return 1;
        return NaturalSort.Compare(r1.Text, r2.Text);
      });
    }

    IncludedRecordTypes = found;
  }

  private async void OnRecordTypeSelected(MenuItem<ReportRecordTypeFieldsViewModel> menuItem)
  {
    // Checking an item with no selected fields selects it, which also makes it current; any other
    // change makes it current directly. Either way its details open next, on the UI thread.
    if (menuItem.IsSelected && !menuItem.Key.HasSelectedFields)
    {
      // SelectAsync is awaited before navigating, so the item is current by the time the details
      // step opens.
      await menuItem.Key.SelectAsync();
    }
    else
    {
      Host.CurrentRelatedRecordType = menuItem.Key;
    }

    // The existing details step is reused when it is already Next.
    var details = Next as RelatedRecordTypeDetailsStep ?? new RelatedRecordTypeDetailsStep(this);
    GoNext(details).SafeFireAndForget(Logger);
  }
}
