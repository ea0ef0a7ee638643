/*
 * Edits one conditional action of a form-condition step. It offers a view model for each defined
 * ConditionalActionType value, plus the step's selectable traits, and swaps the data control
 * whenever the base class reports a changed action or trait. Set-value actions get a control
 * chosen by the trait's data type. Style actions share one cached style configuration control, and
 * remove-style actions get none. Load restores a saved ConditionalAction by selecting its type,
 * matching its target trait by ID and rebuilding its data control.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Humanizer;
using LorroMex.Logging;
using Galsanex.Controls.Conditional;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Data;
using Galsanex.Storage.Model.Logic;
using Galsanex.Storage.Model.MetaData;
using DataType = Galsanex.Storage.Model.DataType;
using Newtonsoft.Json.Linq;
using Galsanex.Storage;

namespace Galsanex.ViewModel.FormDesign.Conditions
{
  public class EditConditionalActionViewModel : ConditionalActionViewModel
  {
    public EditConditionalActionViewModel(EditFormConditionStep step, IList<ConditionalFilterOption> selectableTraits, ILogger logger)
    {
      Step = step;
      SelectableTraits = selectableTraits;
      Logger = logger;
      SelectableActions = Enum.GetValues(typeof(ConditionalActionType))
                              .OfType<ConditionalActionType>()
                              .Select(t => new ConditionalActionTypeViewModel(t))
                              .ToList();
    }

    public IList<ConditionalActionTypeViewModel> SelectableActions { get; }

    public EditFormConditionStep Step { get; }

    public IList<ConditionalFilterOption> SelectableTraits { get; }

    public ILogger Logger { get; }

    /// <summary>
    /// Starts true, so the trait picker is visible until a Style or RemoveStyle action hides it.
    /// </summary>
    private bool _showSelectableTraits = true;
    public bool ShowSelectableTraits
    {
      get { return _showSelectableTraits; }
      set { Set(ref _showSelectableTraits, value); }
    }

    protected override void OnSelectedActionOrTraitChanged(ConditionalActionTypeViewModel selectedActionType, ConditionalFilterOption selectedTrait)
    {
      // Cleared first so any error shown belongs only to the new selection.
      Step.ErrorMessage = null;

      if (selectedActionType == null)
      {
        SelectedActionControl = null;
        return;
      }

      switch (selectedActionType.Type)
      {
        case ConditionalActionType.SetValue:
          // With no trait chosen yet, the current control is left as it is.
          if (selectedTrait != null)
          {
            SelectedActionControl = GetSelectedActionControl(selectedTrait.RecordTypeTrait);
            // A null control means the trait's data type has no set-value control, such as a type
            // outside the five handled below.
            Step.ErrorMessage = SelectedActionControl == null
              ? $"'{selectedTrait.TraitName}' does not support set value actions"
              : null;
          }
          ShowSelectableTraits = true;
          break;
        case ConditionalActionType.Style:
          ShowSelectableTraits = false;
          // Cached in _setStyleControls, so switching to another action and back reuses the same
          // control and its edits.
          SelectedActionControl = _setStyleControls ?? (_setStyleControls = CreateConditionalStyleOptions());
          break;
        case ConditionalActionType.RemoveStyle:
          ShowSelectableTraits = false;
          SelectedActionControl = null;
          break;
        default:
          SelectedActionControl = null;
          ShowSelectableTraits = true;
          break;
      }
    }

    private ConditionalStyleConfigurationControl _setStyleControls;
    /// <summary>
    /// Reuses a style control already in SelectedActionControl. Otherwise it builds one loaded with
    /// the action's saved style, or with the host record type's style when the action is null or
    /// has no data.
    /// </summary>
    private ConditionalStyleConfigurationControl CreateConditionalStyleOptions(ConditionalAction action = null)
    {
      if (SelectedActionControl is ConditionalStyleConfigurationControl result)
        return result;

      var styleControl = new ConditionalStyleConfigurationControl(Step.Storage, Logger, Step.App.GetAnalytics());
      var styleMetaData = action?.Data != null
        ? ExtractStyleMetaData(action, Logger)
        : Step.Host.RecordType.Style;
      styleControl.StyleViewModel.Load(Step.Host.StyleProperties, styleMetaData, false);
      return styleControl;
    }

    /// <summary>
    /// Style data arrives either as a Newtonsoft JObject, converted with ToObject, or as a
    /// StyleMetaData already. Any other value is logged and gives null.
    /// </summary>
    internal static StyleMetaData ExtractStyleMetaData(ConditionalAction action, ILogger logger)
    {
      switch (action.Data)
      {
        case JObject rawData:
          return rawData.ToObject<StyleMetaData>();
        case StyleMetaData metaData:
          return metaData;
        default:
          logger.Warn("Unexpected format for conditional style: \n" + action.Data);
          logger.Error("Unable to deserialize conditional style action");
          return null;
      }
    }

    /// <summary>
    /// Returns a new control on each call, or null when the trait is missing or its data type has
    /// no matching control.
    /// </summary>
    private IConditionalActionDataViewModel GetSelectedActionControl(RecordTypeTrait targetField)
    {
      if (targetField?.Trait == null)
        return null;

      switch (targetField.Trait.DataType)
      {
        case DataType.String:
          return new TextConditionalActionControl();
        case DataType.Integer:
          return new NumericConditionalActionControl();
        case DataType.Decimal:
          return new DecimalConditionalActionControl();
        case DataType.Bool:
          return new BoolConditionalActionControl();
        case DataType.Date:
          return new DateConditionalActionControl();
        default:
          break;
      }

      return null;
    }

    public void Load(ConditionalAction action)
    {
      var selectedActionType = SelectableActions.FirstOrDefault(a => a.Type == action.Type);
      if (action.Type == ConditionalActionType.Style)
      {
        // Setting the control before the action means a later CreateConditionalStyleOptions call
        // finds and returns this loaded control rather than the record type's default style.
        SelectedActionControl = CreateConditionalStyleOptions(action);
        SelectedAction = selectedActionType;
        return;
      }
      SelectedAction = selectedActionType;

      // RemoveStyle carries no trait or data, so selecting its type is enough.
      if (action.Type == ConditionalActionType.RemoveStyle)
        return;

      var selectedTrait = SelectableTraits
        .Where(t => t.RecordTypeTrait.TraitId == action.TargetTraitId)
        .ToArray();
      // With no match, the trait and control stay unset; with several, a warning is logged and the
      // first is used.
      if (selectedTrait.Length == 0)
      {
        Logger.Warn($"Trait ID {action.TargetTraitId} for {action.Type} action is not found among {SelectableTraits.Count} selectable traits");
        Logger.Error("Failed to find matching trait ID to edit conditional action");
        return;
      }

      if (selectedTrait.Length > 1)
        Logger.Warn($"Multiple Traits found that could match the {action.Type} action");

      SelectedTrait = selectedTrait.FirstOrDefault();
      // Assigned after SelectedTrait, so the control built from the saved action is the one that
      // remains.
      var controlViewModel = GetActionDataViewModel(action, Logger);
      SelectedActionControl = controlViewModel;
    }
  }
}
