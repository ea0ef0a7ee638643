/*
 * Runs a three-step wizard for adding a field (trait) to a record type: pick a field kind or an
 * existing form field, name it, then configure its values if the kind needs it. Field kinds are
 * built once from the value-type enums into a sorted master list, which the type filter narrows
 * into the displayed collection. CurrentScreen drives which step is visible, the help text and, on
 * entering the configuration step, loading of edit controls. Every input change funnels through
 * InvalidateCommands, which re-evaluates Next, OK, Previous and the combined advance command.
 * SelectOk writes names, metadata and edit-control changes onto Trait and RecordTypeTrait, saves
 * through the chosen configuration and closes with the result.
 */
using System.Collections.ObjectModel;
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.Abstractions;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Mutable;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging; using TraitValueTypes = Galsanex.Storage.Model.TraitValueTypes;
// ReSharper disable VariableLengthStringInterpolation

namespace Galsanex.ViewModel;

public class NewTraitViewModel : ScreenViewModel<NewTraitMessage>, ITraitConfiguration
{
  /// <summary>
  /// Every offered field kind, sorted by name; never changed after construction, so each filter
  /// change rebuilds NewTraitDataTypes from it.
  /// </summary>
  private readonly List<NewTraitSetupViewModel> _masterTraitDataTypes;
  /// <summary>
  /// One group per TraitDataTypeFilters value, in enum order; shown as FieldTypeGroups while
  /// creating a new field.
  /// </summary>
  private readonly List<TraitDataTypeGroup> _newTraitTypeGroups;

  private string? _abbreviation;
  private AsyncRelayCommand? _advanceStepCommand;
  private AsyncRelayCommand? _closeCommand;
  private AsyncRelayCommand? _createNewCommand;

  private Screen _currentScreen;
  private string? _currentScreenHelp;
  private string? _description;
  private IEnumerable<EditControlViewModel>? _editControls;
  private string? _exportName;
  private IEnumerable<FieldTypeGroup> _fieldTypeGroups;
  private AsyncRelayCommand? _fromExistingCommand;
  private bool _isAdvanced = true;
  private bool _isExistingFormField;

  private string? _name;
  private AsyncRelayCommand? _navigateNextCommand;
  /// <summary>
  /// The blank trait made in the constructor, kept so NavigateNext can switch back to it after an
  /// existing field was chosen, and so SelectOk can tell Save whether the trait is new.
  /// </summary>
  private readonly MutableTrait _newTrait;
  private ObservableCollection<NewTraitSetupViewModel>? _newTraitDataTypes;
  private AsyncRelayCommand? _previousCommand;
  private bool _required;
  private FieldTypeGroup? _selectedFieldTypeGroup;
  private TraitDataTypeFilters _selectedTypeFilter = TraitDataTypeFilters.Standard;
  private NewTraitSetupViewModel? _selectedTraitDataType;
  private AsyncRelayCommand? _selectOkCommand;
  private MutableTrait _trait;
  private IList<TraitDataTypeFilters> _typeFilterOptions;
  private AppIcon? _advanceStepIcon;

  /// <summary>
  /// The order matters: the groups must exist before InvalidateFilter marks the selected one, and
  /// the master list must be loaded before the filter is applied.
  /// </summary>
  public NewTraitViewModel(ILogger logger, ITemplateStorage storage, IApplication app) : base(logger)
  {
    Storage = storage;
    App = app;

    Existing = new SelectExistingTraitViewModel(this);
    // _currentScreen still holds its default, Screen.DataType, so this sets the first step's help.
    InvalidateHelpText();
    TypeFilterOptions = Enum.GetValues(typeof(TraitDataTypeFilters)).Cast<TraitDataTypeFilters>().ToList();
    _fieldTypeGroups = _newTraitTypeGroups =
      TypeFilterOptions.Select(f => new TraitDataTypeGroup(f, this)).ToList();
    _selectedFieldTypeGroup = _newTraitTypeGroups.First(f => f.GroupType == TraitDataTypeFilters.Standard);
    _masterTraitDataTypes = LoadTraitDataTypes();
    NewTraitDataTypes = new ObservableCollection<NewTraitSetupViewModel>(_masterTraitDataTypes);
    // Passing All as the previous filter makes InvalidateFilter remove non-Standard kinds from the
    // full collection just created, so the screen opens on the Standard filter.
    InvalidateFilter(_selectedTypeFilter, TraitDataTypeFilters.All);

    // RecordTypeTrait is still null here, so the Trait setter skips syncing; the next line builds
    // RecordTypeTrait from the same trait instead.
    _newTrait = Trait = new MutableTrait(string.Empty, DataType.String);

    RecordTypeTrait = new MutableRecordTypeTrait(null, Trait.ToImmutableObject());
  }

  public IReadOnlyList<NewTraitSetupViewModel>? MasterTraitDataTypes => _masterTraitDataTypes;
  
  public SelectExistingTraitViewModel? Existing { get; }

  public string? FormName => Message?.RecordType?.Name;

  public bool ShowNew
  {
    get => !IsExistingFormField;
    set => IsExistingFormField = !value;
  }

  public bool IsExistingFormField
  {
    get => _isExistingFormField;
    // Switching modes swaps the group list between the new-kind filters and the existing form
    // groups, and re-evaluates commands because the selection they read changes with the mode.
    set
    {
      if (!SetProperty(ref _isExistingFormField, value)) return;
      OnPropertyChanged(nameof(ShowNew));
      OnPropertyChanged(nameof(IsNewTraitTypeStepVisible));
      OnPropertyChanged(nameof(IsSharedTraitStepVisible));
      InvalidateCommands();

      FieldTypeGroups = !value ? _newTraitTypeGroups : Existing!.FormGroups;
    }
  }

  public bool IsNamingStepVisible => CurrentScreen == Screen.Name;

  public AsyncRelayCommand FromExistingCommand => _fromExistingCommand ??= new AsyncRelayCommand(ShowExistingTraitTemplates);
  public AsyncRelayCommand CreateNewCommand => _createNewCommand ??= new AsyncRelayCommand(ShowCreateNew);
  public AsyncRelayCommand CloseCommand => _closeCommand ??= new AsyncRelayCommand(Close);

  public Screen CurrentScreen
  {
    get => _currentScreen;
    // Entering ConfigureValueType loads the edit controls before InvalidateCommands runs, so
    // CanSelectOk and the advance icon already see their validity.
    set
    {
      if (!SetProperty(ref _currentScreen, value)) return;
      OnPropertyChanged(nameof(IsFieldTypeSelectionStepVisible));
      OnPropertyChanged(nameof(IsNamingStepVisible));
      OnPropertyChanged(nameof(IsNewTraitTypeStepVisible));
      OnPropertyChanged(nameof(IsSharedTraitStepVisible));
      OnPropertyChanged(nameof(IsFinalConfigurationStepVisible));
      InvalidateHelpText();
      if (value is Screen.ConfigureValueType) SetupConfigureValueTypeScreen();
      InvalidateCommands();
    }
  }

  public bool IsFieldTypeSelectionStepVisible => CurrentScreen == Screen.DataType;
  public AsyncRelayCommand PreviousCommand => _previousCommand ??= new AsyncRelayCommand(MovePrevious, CanGoPrevious);
  public AsyncRelayCommand SelectOkCommand => _selectOkCommand ??= new AsyncRelayCommand(SelectOk, CanSelectOk);

  public AsyncRelayCommand NavigateNextCommand =>
    _navigateNextCommand ??= new AsyncRelayCommand(NavigateNext, CanNavigateNext);

  public string? CurrentScreenHelp
  {
    get => _currentScreenHelp;
    set => SetProperty(ref _currentScreenHelp, value);
  }

  public bool IsNewTraitTypeStepVisible => CurrentScreen == Screen.DataType && ShowNew;
  public bool IsSharedTraitStepVisible => CurrentScreen == Screen.DataType && IsExistingFormField;
  public bool IsFinalConfigurationStepVisible => CurrentScreen == Screen.ConfigureValueType;


  public IList<TraitDataTypeFilters> TypeFilterOptions
  {
    get => _typeFilterOptions;
    set => SetProperty(ref _typeFilterOptions, value);
  }

  public ObservableCollection<NewTraitSetupViewModel> NewTraitDataTypes
  {
    get => _newTraitDataTypes!;
    set => SetProperty(ref _newTraitDataTypes, value);
  }

  public TraitDataTypeFilters SelectedTypeFilter
  {
    get => _selectedTypeFilter;
    // InvalidateFilter needs the old filter to choose between trimming the current collection and
    // rebuilding it.
    set
    {
      var previous = _selectedTypeFilter;
      if (SetProperty(ref _selectedTypeFilter, value)) InvalidateFilter(value, previous);
    }
  }

  public NewTraitSetupViewModel? SelectedTraitDataType
  {
    get => _selectedTraitDataType;
    // Keeps IsSelected set on the newly selected kind and cleared on the one it replaces.
    set
    {
      var previous = _selectedTraitDataType;
      if (!SetProperty(ref _selectedTraitDataType, value)) return;

      if (previous != null) previous.IsSelected = false;
      if (value != null) value.IsSelected = true;
      InvalidateCommands();
    }
  }

  /// <summary>
  /// The selection that Save and the configuration step use: the new field kind or the chosen
  /// existing form field, depending on the mode.
  /// </summary>
  public NewTraitSetupViewModel? SelectedTraitConfiguration =>
    !IsExistingFormField ? SelectedTraitDataType : Existing?.SelectedFormField;

  /// <summary>
  /// First error text among the edit controls, or null when none are loaded or none report an
  /// error.
  /// </summary>
  public string? ErrorMessage => EditControls?.Where(c => c.ErrorMessage != null).Select(c => c.ErrorMessage!)
    .FirstOrDefault();

  public bool IsAdvanced
  {
    // The global advanced-features flag overrides whatever the message or the setter chose.
    get => _isAdvanced || TemplateDesignerViewModel.AllowAdvancedFormFeatures;
    set => SetProperty(ref _isAdvanced, value);
  }

  private bool IsSaving { get; set; }

  public string? SubTitleText => string.Format(Galsanex.Properties.StringResources.NewTrait_AddFieldToFormat, FormName);

  public IEnumerable<FieldTypeGroup> FieldTypeGroups
  {
    get => _fieldTypeGroups;
    protected internal set => SetProperty(ref _fieldTypeGroups, value);
  }

  public FieldTypeGroup? SelectedFieldTypeGroup
  {
    get => _selectedFieldTypeGroup;
    set
    {
      var previous = _selectedFieldTypeGroup;
      if (!SetProperty(ref _selectedFieldTypeGroup, value)) return;

      if (previous != null) previous.IsSelected = false;
      if (value != null) value.IsSelected = true;
    }
  }

  public AsyncRelayCommand AdvanceStepCommand => _advanceStepCommand ??= new AsyncRelayCommand(AdvanceStep, CanAdvanceStep);
  
  public AppIcon? AdvanceStepIcon
  {
    get => _advanceStepIcon;
    private set => SetProperty(ref _advanceStepIcon, value);
  }

  public ITemplateStorage Storage { get; }

  public IApplication? App { get; }

  public string? Name
  {
    get => _name;
    set
    {
      if (SetProperty(ref _name, value)) InvalidateCommands();
    }
  }

  public string? Description
  {
    get => _description;
    set => SetProperty(ref _description, value);
  }

  public string? Abbreviation
  {
    get => _abbreviation;
    set => SetProperty(ref _abbreviation, value);
  }

  public string? ExportName
  {
    get => _exportName;
    set => SetProperty(ref _exportName, value);
  }

  public bool ShowAdvancedDesignFeatures => TemplateDesignerViewModel.AllowAdvancedFormFeatures;

  public bool Required
  {
    get => _required;
    set => SetProperty(ref _required, value);
  }

  public MutableTrait Trait
  {
    get => _trait;
    // Keeps RecordTypeTrait.Trait an immutable snapshot of the trait being edited whenever a
    // different trait object is assigned.
    private set
    {
      if (!SetProperty(ref _trait, value)) return;
      if (value != null && RecordTypeTrait != null) RecordTypeTrait.Trait = value.ToImmutableObject();
    }
  }
  
  public MutableRecordTypeTrait RecordTypeTrait { get; private set; }

  public RecordType? RecordType => Message?.RecordType;

  public IEnumerable<EditControlViewModel>? EditControls
  {
    get => _editControls;
    set => SetProperty(ref _editControls, value);
  }

  /// <summary>
  /// Called after any change that affects step validity; besides the commands it raises
  /// ErrorMessage, SelectedTraitConfiguration and IsValid, and shows a check icon when the current
  /// step can save, otherwise an arrow.
  /// </summary>
  public void InvalidateCommands()
  {
    _navigateNextCommand?.InvalidateCanExecute();
    _selectOkCommand?.InvalidateCanExecute();
    _advanceStepCommand?.InvalidateCanExecute();
    _previousCommand?.InvalidateCanExecute();
    OnPropertyChanged(nameof(ErrorMessage));
    OnPropertyChanged(nameof(SelectedTraitConfiguration));
    AdvanceStepIcon = CanSelectOk() ? AppIcon.ThickCheck : AppIcon.RightArrow;
    OnPropertyChanged(nameof(IsValid));
  }

  /// <summary>
  /// ITraitConfiguration members fixed for a brand-new field: it applies to all forms, is not
  /// shared, and its only shared record-type trait is the one being built.
  /// </summary>
  public TraitEditMode EditMode => TraitEditMode.ApplyToAllForms;
  public bool IsSharedTrait => false;
  public IReadOnlyCollection<RecordTypeTrait> SharedRecordTypeTraits => new[] { RecordTypeTrait.ToImmutableObject() };
  /// <summary>
  /// With no edit controls loaded the configuration counts as valid.
  /// </summary>
  public bool IsValid => EditControls?.All(f => f.IsValid) ?? true;

  Task ITraitConfiguration.PromptUserForEditModeSaveDecision() => Task.CompletedTask;

  Task ITraitConfiguration.UnshareTrait() => Task.CompletedTask;

  /// <summary>
  /// Handler for each kind's Selected event; a sender that is not a NewTraitSetupViewModel yields a
  /// null selection.
  /// </summary>
  private async void OnFieldTypeSelected(object? sender, EventArgs e)
  {
    var selected = sender as NewTraitSetupViewModel;

    await HandleFieldTypeSelection(selected).ConfigureAwait(false);
  }

  /// <summary>
  /// Stores the pick in the slot for the current mode, then advances straight to the naming step
  /// when the selection allows Next.
  /// </summary>
  protected internal async Task HandleFieldTypeSelection(NewTraitSetupViewModel? selected)
  {
    if (IsExistingFormField) Existing!.SelectedFormField = selected;
    else SelectedTraitDataType = selected;

    if (CanNavigateNext()) await NavigateNext().ConfigureAwait(false);
  }

  /// <summary>
  /// One button that prefers Next over OK, so on the naming step a kind needing configuration moves
  /// on instead of saving.
  /// </summary>
  private Task AdvanceStep()
  {
    if (NavigateNextCommand?.CanExecute(null) == true) return NavigateNext();
    if (SelectOkCommand?.CanExecute(null) == true) return SelectOk();
    return Task.CompletedTask;
  }

  private bool CanAdvanceStep()
  {
    if (NavigateNextCommand?.CanExecute(null) == true) return true;
    if (SelectOkCommand?.CanExecute(null) == true) return true;
    return false;
  }

  /// <summary>
  /// If nothing is selected, a warning is shown without awaiting it and no edit controls are
  /// loaded, so the step stays valid with nothing to configure.
  /// </summary>
  private void SetupConfigureValueTypeScreen()
  {
    var traitConfiguration = IsExistingFormField ? Existing!.SelectedFormField : SelectedTraitDataType;

    if (traitConfiguration == null)
    {
      UserNotification.ShowWarning(Galsanex.Properties.StringResources.NewTrait_UnableToConfigure,
        Galsanex.Properties.StringResources.NewTrait_ConfigurationFailed).SafeFireAndForget();
      return;
    }

    // DataType and ValueType must be copied onto Trait before the edit controls are loaded, since
    // Load receives this view model.
    Trait.DataType = traitConfiguration.DataType;
    Trait.ValueType = traitConfiguration.ValueType;

    EditControls = EditControlViewModel.Load(this);
  }

  /// <summary>
  /// Three cases: from All, the displayed collection holds the full master list, so removing
  /// non-matching kinds is enough; to All, the full list is restored; between two specific filters,
  /// a new filtered list is built. For example, going from Text to Numeric keeps only kinds whose
  /// Types contain Numeric, such as NumericText and the number kinds.
  /// </summary>
  private void InvalidateFilter(TraitDataTypeFilters currentFilter, TraitDataTypeFilters previous)
  {
    if (previous == TraitDataTypeFilters.All)
    {
      foreach (var t in _masterTraitDataTypes)
      {
        if (!t.Types.Contains(currentFilter)) NewTraitDataTypes.Remove(t);
      }
    }
    else if(currentFilter == TraitDataTypeFilters.All)
    {
      NewTraitDataTypes = new ObservableCollection<NewTraitSetupViewModel>(_masterTraitDataTypes);
    }
    else
    {
      var newDataTypes = new List<NewTraitSetupViewModel>();
      foreach (var t in _masterTraitDataTypes)
      {
        if (t.Types.Contains(currentFilter)) newDataTypes.Add(t);
      }
      
      NewTraitDataTypes = new ObservableCollection<NewTraitSetupViewModel>(newDataTypes);
    }
    
    // Mirrors the filter onto the group chips so only the active group shows as selected.
    foreach (var group in _newTraitTypeGroups)
    {
      group.IsSelected = group.GroupType == currentFilter;
    }
  }

  private List<NewTraitSetupViewModel> LoadTraitDataTypes()
  {
    var newTraitDataTypes = new List<NewTraitSetupViewModel>();

    // Every DataType member is visited. A member not handled below is logged and skipped rather
    // than failing the screen.
    // Distinct: Date is another name of DateTime, whose kinds are made once.
    foreach (DataType dataType in Enum.GetValues(typeof(DataType)).Cast<DataType>().Distinct())
    {
      IList<NewTraitSetupViewModel>? values;
      switch (dataType)
      {
        case DataType.String:
          values = ToTraitDataTypeViewModels<TraitValueTypes.StringValueTypes>(CreateValueType);
          break;
        case DataType.Number:
          values = ToTraitDataTypeViewModels<TraitValueTypes.NumberValueTypes>(CreateValueType);
          break;
        case DataType.Decimal:
          values = ToTraitDataTypeViewModels<TraitValueTypes.DecimalValueTypes>(CreateValueType);
          break;
        case DataType.Bool:
          values = ToTraitDataTypeViewModels<TraitValueTypes.BoolValueTypes>(CreateValueType);
          break;
        case DataType.DateTime:
          values = ToTraitDataTypeViewModels<TraitValueTypes.DateTimeValueTypes>(CreateValueType);
          break;
        case DataType.Logic:
          values = ToTraitDataTypeViewModels<TraitValueTypes.LogicValueTypes>(CreateValueType);
          break;
        case DataType.Link:
          values = ToTraitDataTypeViewModels<TraitValueTypes.LinkValueTypes>(CreateValueType);
          break;
        case DataType.Blob:
          values = ToTraitDataTypeViewModels<TraitValueTypes.BlobValueTypes>(CreateValueType);
          break;
        case DataType.Attachment:
          values = ToTraitDataTypeViewModels<TraitValueTypes.AttachmentValueTypes>(CreateValueType);
          break;
        case DataType.GeoSpatial:
          values = ToTraitDataTypeViewModels<TraitValueTypes.GeoSpatialValueTypes>(CreateValueType);
          break;
        default:
          Logger.LogError($"Unsupported data type {dataType}");
          continue;
      }

      // Each value-type enum contributes its supported kinds; a builder returning null drops that
      // kind.
      newTraitDataTypes.AddRange(values);
    }

    // NaturalSort orders the names; the Selected subscription is made once here for every kind in
    // the master list.
    newTraitDataTypes.Sort((v1, v2) => NaturalSort.Compare(v1.Name, v2.Name));
    foreach (var traitDataType in newTraitDataTypes) traitDataType.Selected += OnFieldTypeSelected;
    return newTraitDataTypes;
  }

  #region NewTraitSetupViewModel builders for each data type

  /// <summary>
  /// All three geospatial kinds share the GeoSpatial and Standard filters and differ only in
  /// description; any other member yields null.
  /// </summary>
  private NewTraitSetupViewModel? CreateValueType(TraitValueTypes.GeoSpatialValueTypes arg)
  {
    return arg switch
    {
      TraitValueTypes.GeoSpatialValueTypes.Point => new NewTraitSetupViewModel(
        DataType.GeoSpatial, arg.ToDisplayTypeName(), (int)arg, false,
        TraitDataTypeFilters.GeoSpatial, TraitDataTypeFilters.Standard)
      {
        Description = Galsanex.Properties.StringResources.FieldType_GeoPointDescription
      },
      TraitValueTypes.GeoSpatialValueTypes.Line => new NewTraitSetupViewModel(
        DataType.GeoSpatial, arg.ToDisplayTypeName(), (int)arg, false,
        TraitDataTypeFilters.GeoSpatial, TraitDataTypeFilters.Standard)
      {
        Description = Galsanex.Properties.StringResources.FieldType_GeoDistanceDescription
      },
      TraitValueTypes.GeoSpatialValueTypes.Polygon => new NewTraitSetupViewModel(
        DataType.GeoSpatial, arg.ToDisplayTypeName(), (int)arg, false,
        TraitDataTypeFilters.GeoSpatial, TraitDataTypeFilters.Standard)
      {
        Description = Galsanex.Properties.StringResources.FieldType_GeoAreaDescription
      },
      _ => null
    };
  }

  /// <summary>
  /// No blob kinds are offered.
  /// </summary>
  private NewTraitSetupViewModel? CreateValueType(TraitValueTypes.BlobValueTypes arg) => null;

  /// <summary>
  /// Only the Attachments member produces a kind, tagged Advanced and Standard.
  /// </summary>
  private NewTraitSetupViewModel? CreateValueType(TraitValueTypes.AttachmentValueTypes arg)
  {
    if (arg == TraitValueTypes.AttachmentValueTypes.Attachments)
    {
      return new NewTraitSetupViewModel(DataType.Attachment, arg.ToDisplayTypeName(), (int)arg, false,
        TraitDataTypeFilters.Advanced, TraitDataTypeFilters.Standard)
      {
        Description = Galsanex.Properties.StringResources.FieldType_AttachmentDescription
      };
    }

    return null;
  }

  /// <summary>
  /// Both link kinds are listed under the Advanced filter only.
  /// </summary>
  private NewTraitSetupViewModel? CreateValueType(TraitValueTypes.LinkValueTypes arg)
  {
    switch (arg)
    {
      case TraitValueTypes.LinkValueTypes.Default:
        return new NewTraitSetupViewModel(DataType.Link, arg.ToDisplayTypeName(), (int)arg, true,
          TraitDataTypeFilters.Advanced)
        {
          Description = Galsanex.Properties.StringResources.FieldType_RelationshipDescription
        };

      case TraitValueTypes.LinkValueTypes.List:
        return new NewTraitSetupViewModel(DataType.Link, arg.ToDisplayTypeName(), (int)arg, true,
          TraitDataTypeFilters.Advanced)
        {
          Description = Galsanex.Properties.StringResources.FieldType_RelationshipListDescription
        };

      default:
        Logger.LogError($"Unsupported value type {arg}");
        return null;
    }
  }

  /// <summary>
  /// Every logic value type is logged and skipped, so no logic kinds appear.
  /// </summary>
  private NewTraitSetupViewModel? CreateValueType(TraitValueTypes.LogicValueTypes arg)
  {
    switch (arg)
    {
      default:
        Logger.LogError($"Unsupported value type {arg}");
        return null;
    }
  }

  /// <summary>
  /// Date is tagged with both Date and Standard, while DateAndTime appears only under the Date
  /// filter.
  /// </summary>
  private NewTraitSetupViewModel? CreateValueType(TraitValueTypes.DateTimeValueTypes arg)
  {
    switch (arg)
    {
      case TraitValueTypes.DateTimeValueTypes.Date:
        return new NewTraitSetupViewModel(DataType.DateTime, arg.ToDisplayTypeName(), (int)arg, true,
          TraitDataTypeFilters.Date, TraitDataTypeFilters.Standard)
        {
          Description = Galsanex.Properties.StringResources.FieldType_DateDescription
        };
      case TraitValueTypes.DateTimeValueTypes.DateAndTime:
        return new NewTraitSetupViewModel(DataType.DateTime, arg.ToDisplayTypeName(), (int)arg, true,
          TraitDataTypeFilters.Date)
        {
          Description = Galsanex.Properties.StringResources.FieldType_DateTimeDescription
        };

      case TraitValueTypes.DateTimeValueTypes.DateRange:
      case TraitValueTypes.DateTimeValueTypes.Timespan:
      case TraitValueTypes.DateTimeValueTypes.Stopwatch:
      case TraitValueTypes.DateTimeValueTypes.Alarm:
        return null; // Not supported yet

      default:
        Logger.LogError($"Unsupported value type {arg}");
        return null;
    }
  }

  /// <summary>
  /// Only the Default member becomes the toggle kind; any other member is logged and skipped.
  /// </summary>
  private NewTraitSetupViewModel? CreateValueType(TraitValueTypes.BoolValueTypes arg)
  {
    if (arg == TraitValueTypes.BoolValueTypes.Default)
    {
      return new NewTraitSetupViewModel(DataType.Bool, arg.ToDisplayTypeName(), (int)arg, true,
        TraitDataTypeFilters.Standard)
      {
        Description = Galsanex.Properties.StringResources.FieldType_ToggleDescription
      };
    }

    Logger.LogError($"Unsupported value type {arg}");
    return null;
  }

  /// <summary>
  /// Decimal Default is tagged Numeric and Standard; the List variant is Numeric only.
  /// </summary>
  private NewTraitSetupViewModel? CreateValueType(TraitValueTypes.DecimalValueTypes arg)
  {
    switch (arg)
    {
      case TraitValueTypes.DecimalValueTypes.Default:
        return new NewTraitSetupViewModel(DataType.Decimal, arg.ToDisplayTypeName(), (int)arg, true,
          TraitDataTypeFilters.Numeric, TraitDataTypeFilters.Standard)
        {
          Description = Galsanex.Properties.StringResources.FieldType_DecimalDescription
        };
      case TraitValueTypes.DecimalValueTypes.List:
        return new NewTraitSetupViewModel(DataType.Decimal, arg.ToDisplayTypeName(), (int)arg, true,
          TraitDataTypeFilters.Numeric)
        {
          Description = Galsanex.Properties.StringResources.FieldType_MultiDecimalDescription
        };

      default:
        Logger.LogError($"Unsupported value type {arg}");
        return null;
    }
  }

  /// <summary>
  /// Number Default and List are tagged Numeric only; Sequence is also tagged Advanced.
  /// </summary>
  private NewTraitSetupViewModel? CreateValueType(TraitValueTypes.NumberValueTypes arg)
  {
    switch (arg)
    {
      case TraitValueTypes.NumberValueTypes.Default:
        return new NewTraitSetupViewModel(DataType.Number, arg.ToDisplayTypeName(), (int)arg, true,
          TraitDataTypeFilters.Numeric)
        {
          Description = Galsanex.Properties.StringResources.FieldType_IntegerDescription
        };
      case TraitValueTypes.NumberValueTypes.List:
        return new NewTraitSetupViewModel(DataType.Number, arg.ToDisplayTypeName(), (int)arg, true,
          TraitDataTypeFilters.Numeric)
        {
          Description = Galsanex.Properties.StringResources.FieldType_MultiIntegerDescription
        };
      case TraitValueTypes.NumberValueTypes.Sequence:
        return new NewTraitSetupViewModel(DataType.Number, arg.ToDisplayTypeName(), (int)arg, false,
          TraitDataTypeFilters.Numeric, TraitDataTypeFilters.Advanced)
        {
          Description = Galsanex.Properties.StringResources.FieldType_SequenceNumberDescription
        };

      case TraitValueTypes.NumberValueTypes.Rating:
      case TraitValueTypes.NumberValueTypes.Slider:
        return null; // Not supported yet

      default:
        Logger.LogError($"Unsupported value type {arg}");
        return null;
    }
  }

  /// <summary>
  /// String kinds spread across the Text, Standard and Advanced filters; Checkboxes passes no
  /// filter values at all, and NumericText is tagged Numeric, Text and Advanced.
  /// </summary>
  private NewTraitSetupViewModel? CreateValueType(TraitValueTypes.StringValueTypes arg)
  {
    switch (arg)
    {
      case TraitValueTypes.StringValueTypes.Default:
        return new NewTraitSetupViewModel(DataType.String, arg.ToDisplayTypeName(), (int)arg, true,
          TraitDataTypeFilters.Text, TraitDataTypeFilters.Standard)
        {
          Description = Galsanex.Properties.StringResources.FieldType_TextDescription
        };
      case TraitValueTypes.StringValueTypes.MultilineText:
        return new NewTraitSetupViewModel(DataType.String, arg.ToDisplayTypeName(), (int)arg, false,
          TraitDataTypeFilters.Advanced)
        {
          Description = Galsanex.Properties.StringResources.FieldType_MultiTextDescription
        };
      case TraitValueTypes.StringValueTypes.PickList:
        return new NewTraitSetupViewModel(DataType.String, arg.ToDisplayTypeName(), (int)arg, true,
          TraitDataTypeFilters.Advanced)
        {
          Description = Galsanex.Properties.StringResources.FieldType_PickListDescription
        };
      case TraitValueTypes.StringValueTypes.ReadonlyText:
        return new NewTraitSetupViewModel(DataType.String, arg.ToDisplayTypeName(), (int)arg, false,
          TraitDataTypeFilters.Text)
        {
          Description = Galsanex.Properties.StringResources.FieldType_MemoDescription
        };
      case TraitValueTypes.StringValueTypes.SelectList:
        return new NewTraitSetupViewModel(DataType.String, arg.ToDisplayTypeName(), (int)arg, true,
          TraitDataTypeFilters.Text, TraitDataTypeFilters.Standard)
        {
          Description = Galsanex.Properties.StringResources.FieldType_SelectListDescription
        };
      case TraitValueTypes.StringValueTypes.Checkboxes:
        return new NewTraitSetupViewModel(DataType.String, arg.ToDisplayTypeName(), (int)arg, true)
        {
          Description = Galsanex.Properties.StringResources.FieldType_CheckListDescription
        };
      case TraitValueTypes.StringValueTypes.NumericText:
        return new NewTraitSetupViewModel(DataType.String, arg.ToDisplayTypeName(), (int)arg, true,
          TraitDataTypeFilters.Numeric, TraitDataTypeFilters.Text, TraitDataTypeFilters.Advanced)
        {
          Description = Galsanex.Properties.StringResources.FieldType_NumericKeypadDescription
        };

      case TraitValueTypes.StringValueTypes.Url:
        return null; // Not supported yet

      default:
        Logger.LogError($"Unsupported value type {arg}");
        return null;
    }
  }

  /// <summary>
  /// Calls the builder for each member of T in enum order and keeps only non-null results.
  /// </summary>
  private List<NewTraitSetupViewModel> ToTraitDataTypeViewModels<T>(
    Func<T, NewTraitSetupViewModel?> addAction)
    where T : Enum
  {
    var list = new List<NewTraitSetupViewModel>();

    foreach (T valueType in Enum.GetValues(typeof(T)).Cast<T>())
    {
      var option = addAction(valueType);
      if (option != null) list.Add(addAction(valueType)!);
    }

    return list;
  }

  #endregion

  /// <summary>
  /// Screen values outside the enum throw.
  /// </summary>
  private void InvalidateHelpText()
  {
    switch (CurrentScreen)
    {
      case Screen.DataType:
        CurrentScreenHelp = Galsanex.Properties.StringResources.NewTrait_Step1SelectFieldType;
        break;
      case Screen.Name:
        CurrentScreenHelp = Galsanex.Properties.StringResources.NewTrait_Step2NameTheField;
        break;
      case Screen.ConfigureValueType:
        CurrentScreenHelp = Galsanex.Properties.StringResources.NewTrait_Step3ConfigureField;
        break;
      default:
        throw new ArgumentOutOfRangeException();
    }
  }

  /// <summary>
  /// Saving is allowed only from the naming step or the configuration step. On the naming step, an
  /// existing field can save directly, while a new kind can save only when it needs no
  /// configuration; on the configuration step every loaded edit control must be valid.
  /// </summary>
  private bool CanSelectOk()
  {
    // Fails when nothing is chosen in the active mode: the new kind in new mode, the existing form
    // field in existing mode.
    if (SelectedTraitConfiguration == null && (!IsExistingFormField || Existing?.SelectedFormField == null))
      return false;

    switch (CurrentScreen)
    {
      case Screen.DataType:
        return false;

      case Screen.Name:
        if (string.IsNullOrEmpty(Name)) return false;
        if (IsExistingFormField)
        {
          if (Existing == null) return false;
          return true;
        }

        return SelectedTraitDataType is { RequiresConfiguration: false };

      case Screen.ConfigureValueType:
        if (EditControls != null)
        {
          if (EditControls.Any(c => !c.IsValid))
          {
            return false;
          }
        }

        return true;

      default:
        throw new ArgumentOutOfRangeException();
    }
  }

  /// <summary>
  /// Save the newly created trait.
  /// </summary>
  private async Task SelectOk()
  {
    // Proceeds only while the dialog's message is showing and no hide was requested.
    if ((Message?.IsHideRequested ?? false) || Message?.IsShowing != true || Message == null) return;

    // Validate
    if (EditControls != null && EditControls.Any(c =>
        {
          c.ValidateValue();
          return !c.IsValid;
        }))
    {
      Logger.LogWarning("Cannot save trait with invalid configurations");
      return;
    }

    // Guards against a second save starting while one is awaiting; the flag is cleared in the
    // finally block.
    if (IsSaving)
    {
      Logger.LogWarning($"Save '{Name}' is already in progress");
      return;
    }

    Logger.LogInformation($"Creating new trait '{Name}' on the '{FormName}' recordType");
    IsSaving = true;
    var progressState = await ProgressMessage.ShowAsync().ConfigureAwait(false);

    try
    {
      // For an existing field, changed name and description are stored as per-form overrides on
      // RecordTypeTrait, leaving the shared trait's own values as they are.
      if (IsExistingFormField)
      {
        if (Name != Trait.Name)
        {
          var meta = RecordTypeTrait.MetaData ?? new RecordTypeTraitMetaData();
          RecordTypeTrait.MetaData = meta with { NameOverride = Name };
        }

        if (Description != Trait.Description)
        {
          var meta = RecordTypeTrait.MetaData ?? new RecordTypeTraitMetaData();
          RecordTypeTrait.MetaData = meta with { DescriptionOverride = Description };
        }
      }
      else
      {
        // No metadata is created just to hold an empty abbreviation: with empty Abbreviation and
        // null MetaData it stays null, otherwise Abbreviation is written into a copy.
        var traitMeta = Trait.MetaData ?? new TraitMetaData();
        if (string.IsNullOrEmpty(Abbreviation) && Trait.MetaData == null) traitMeta = null;
        else traitMeta = traitMeta with { Abbreviation = Abbreviation };

        Trait.Name = Name;
        Trait.Description = Description;
        Trait.MetaData = traitMeta;
      }

      // Only turns Required on; an already required record-type trait is not changed.
      if (Required && !RecordTypeTrait.Required)
      {
        var meta = RecordTypeTrait.MetaData ?? new RecordTypeTraitMetaData();
        RecordTypeTrait.MetaData = meta with { Required = Required };
      }

      // Writes ExportName when one is entered or one already exists; an empty entry then clears
      // the stored value to null.
      if (!string.IsNullOrEmpty(ExportName) || Trait.MetaData?.ExportName != null)
      {
        var meta = Trait.MetaData ?? new TraitMetaData();
        Trait.MetaData = meta with { ExportName = string.IsNullOrEmpty(ExportName) ? null : ExportName };
      }

      // Edit controls commit before Save and get AfterSave afterwards, and only when the
      // configuration step is showing.
      if (EditControls != null && IsFinalConfigurationStepVisible)
      {
        foreach (var control in EditControls) await control.CommitChanges().ConfigureAwait(false);
      }

      var configuration = SelectedTraitConfiguration!;
      RecordTypeTrait.RecordType = RecordType;
      RecordTypeTrait.Trait = Trait.ToImmutableObject();
      // The last argument is true only while the blank trait from the constructor is being saved,
      // and false when an existing template's trait was swapped in.
      var newRecordTypeTrait = await configuration.Save(RecordTypeTrait.ToImmutableObject(), Storage, _newTrait == Trait);

      if (EditControls != null && IsFinalConfigurationStepVisible)
      {
        foreach (var control in EditControls) await control.AfterSave().ConfigureAwait(false);
      }

      // The saved record-type trait becomes the dialog result before it closes.
      Message.Result = newRecordTypeTrait;
      await Close().ConfigureAwait(false);
    }
    finally
    {
      await progressState.Hide().ConfigureAwait(false);
      IsSaving = false;
    }
  }

  /// <summary>
  /// Next exists on the naming step only for a new kind that requires configuration, on the first
  /// step once something is selected, and never on the last step.
  /// </summary>
  protected bool CanNavigateNext()
  {
    switch (CurrentScreen)
    {
      case Screen.Name:
        if (string.IsNullOrEmpty(Name)) return false;
        if (IsExistingFormField) return false;
        if (SelectedTraitDataType == null) return false;
        return SelectedTraitDataType.RequiresConfiguration;
      case Screen.DataType:
        if (IsExistingFormField) return Existing?.SelectedFormField!= null;
        return SelectedTraitDataType != null;

      case Screen.ConfigureValueType:
        return false;

      default:
        throw new ArgumentOutOfRangeException();
    }
  }

  private Task NavigateNext()
  {
    // Only DataType and Name are valid starting points; CanNavigateNext keeps the command off on
    // the last step, where this would throw.
    switch (CurrentScreen)
    {
      case Screen.DataType:
        // An existing field replaces Trait with an editable copy of its template and prefills the
        // naming inputs from it.
        if (IsExistingFormField)
        {
          Trait = Existing!.SelectedFormField!.TraitTemplate.ToEditableObject();
          Name = Trait.Name;
          Abbreviation = Trait.MetaData?.Abbreviation;
          Description = Trait.Description;
          Required = RecordTypeTrait?.Required == true;
          ExportName = Trait.MetaData?.ExportName;
        }
        else if (_newTrait != Trait)
        {
          Trait = _newTrait;
          Name = null;
          Abbreviation = null;
          Description = null;
          Required = false;
          ExportName = null;
        }

        CurrentScreen = Screen.Name;
        break;
      case Screen.Name:
        CurrentScreen = Screen.ConfigureValueType;
        break;
      default:
        throw new ArgumentOutOfRangeException();
    }

    return Task.CompletedTask;
  }

  private bool CanGoPrevious()
  {
    if (CurrentScreen == Screen.DataType) return false;
    return true;
  }

  /// <summary>
  /// Configuration goes back to naming; naming goes back to field kind. CanGoPrevious disables this
  /// on the first step.
  /// </summary>
  private Task MovePrevious()
  {
    CurrentScreen = CurrentScreen == Screen.ConfigureValueType ? Screen.Name : Screen.DataType;
    return Task.CompletedTask;
  }

  private async Task Close()
  {
    await Message!.TryHide(null).ConfigureAwait(false);
  }
  
  /// <summary>
  /// Form groups load only when none are present yet, and the selected group loads its fields only
  /// when they are still null.
  /// </summary>
  private async Task ShowExistingTraitTemplates()
  {
    IsExistingFormField = true;

    // Load the existing templates
    if(Existing!.FormGroups == null || Existing.FormGroups.Count == 0)
      await Existing.Load();

    FieldTypeGroups = Existing.FormGroups;
    // Keeps the current group if it belongs to the existing form groups; otherwise selects the
    // remembered group or the first one.
    if (SelectedFieldTypeGroup == null || !Existing.FormGroups.Contains(SelectedFieldTypeGroup))
    {
      SelectedFieldTypeGroup = Existing.SelectedFormGroup ?? Existing.FormGroups.FirstOrDefault();
      if (SelectedFieldTypeGroup is ExistingFormFieldsGroup formGroup && formGroup.FormFields == null)
        await formGroup.Load();
    }
  }
  
  /// <summary>
  /// Keeps the current group when it is one of the new-kind groups; otherwise selects the first.
  /// </summary>
  private Task ShowCreateNew()
  {
    ShowNew = true;

    FieldTypeGroups = _newTraitTypeGroups;
    if (SelectedFieldTypeGroup == null || !_newTraitTypeGroups.Contains(SelectedFieldTypeGroup))
    {
      SelectedFieldTypeGroup = _newTraitTypeGroups.FirstOrDefault();
    }

    return Task.CompletedTask;
  }

  /// <summary>
  /// SubTitleText is raised before the base call; Message is read only after base.OnAppeared
  /// returns.
  /// </summary>
  public override async Task OnAppeared(NewTraitMessage message)
  {
    OnPropertyChanged(nameof(SubTitleText));
    await base.OnAppeared(message).ConfigureAwait(false);
    RecordTypeTrait.RecordType = Message!.RecordType;
    IsAdvanced = Message.IsAdvanced;
  }

  /// <summary>
  /// Members are in wizard order; DataType, being the default value, is the first step.
  /// </summary>
  public enum Screen
  {
    DataType,
    Name,
    ConfigureValueType
  }

  /// <summary>
  /// All means no filtering; the member order sets the order of TypeFilterOptions and of the
  /// new-kind groups.
  /// </summary>
  public enum TraitDataTypeFilters
  {
    All,
    Standard,
    Text,
    Numeric,
    Date,
    GeoSpatial,
    Advanced
  }
}
