/*
 * Drives one wizard step that edits either the "then" or the "otherwise" action list in
 * Host.FormConditionMetaData. Load rebuilds action view models from the stored list, or adds one
 * default action. The action button validates, writes the list back, then moves the host onward. A
 * then-step moves to a new otherwise step seeded with inverse actions, and an otherwise step moves
 * to the overview step. The next step is created once and kept in _nextStep.
 */
using System;
using System.Collections.ObjectModel;
using Galsanex.Storage.Model.Logic;
using Mvvm.Core.Notification;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Command;
using System.Linq;
using Galsanex.Storage.Model.MetaData;
using System.Collections.Generic;
using Galsanex.Storage.Model.Data;

namespace Galsanex.ViewModel.FormDesign.Conditions
{
  public class EditConditionalActionsStep : EditFormConditionStep
  {
    public ObservableCollection<EditConditionalActionViewModel> Actions { get; } = new ObservableCollection<EditConditionalActionViewModel>();

    /// <summary>
    /// isElseCondition decides which metadata list is edited and the button and header text.
    /// </summary>
    public EditConditionalActionsStep(FormConditionEditorViewModel host, bool isElseCondition = false) : base(host)
    {
      IsElseCondition = isElseCondition;
      if (isElseCondition)
      {
        ActionButtonText = "complete";
        HeaderText = "Otherwise Actions";
      }
      else
      {
        ActionButtonText = "otherwise...";
        HeaderText = "Then Actions";
      }
    }

    public bool IsElseCondition { get; }

    private RelayCommand _addActionCommand;
    public RelayCommand AddActionCommand
      => _addActionCommand ?? (_addActionCommand = new RelayCommand(AddAction, false));

    private RelayCommand<EditConditionalActionViewModel> _deleteActionCommand;
    public RelayCommand<EditConditionalActionViewModel> DeleteActionCommand
      => _deleteActionCommand ?? (_deleteActionCommand = new RelayCommand<EditConditionalActionViewModel>(DeleteAction,
        false));

    public string StepLabel
    {
      get
      {
        if (!IsElseCondition)
          return "Then...";
        return "Otherwise...";
      }
    }

    private EditFormConditionStep _nextStep;
    private IList<ConditionalFilterOption> _selectableFields;

    /// <summary>
    /// Always enabled; the checks happen in OnActionButtonClick instead.
    /// </summary>
    protected override bool CanExecuteActionButton(object arg)
      => true;

    protected override async Task OnActionButtonClick()
    {
      // Validate actions
      if (Actions.Count == 0 && !IsElseCondition)
      {
        // Only the then-step needs at least one action; an otherwise step may be empty.
        await UserNotification.ShowWarning("Condition must have at least 1 action to perform",
          "No Actions Configured");
        return;
      }

      foreach (var action in Actions)
      {
        // Style actions have no target trait, so they skip the trait check. A null SelectedAction
        // fails the pattern and reaches the check below.
        if (action.SelectedAction?.Type is ConditionalActionType.Style or ConditionalActionType.RemoveStyle)
          continue;

        if (action.SelectedAction == null || action.SelectedTrait == null)
        {
          await UserNotification.ShowWarning("Actions must be completed before advancing to next step",
              "Invalid Actions Configured");
          return;
        }
      }

      // Committed before navigating, so the next step reads the current metadata.
      CommitActionsToMetaData();

      // Reused when the button is pressed again, so a step built earlier keeps its actions.
      if (_nextStep == null)
      {
        if (IsElseCondition)
          _nextStep = new EditFormConditionOverviewStep(Host);
        else
        {
          var overviewStep = new EditConditionalActionsStep(Host, true);
          InitializeElseActions(overviewStep);
          _nextStep = overviewStep;
        }
      }

      await Host.UpdateCurrentStep(_nextStep);
    }

    private void CommitActionsToMetaData()
    {
      // Only actions with a chosen type are stored, in list order. The `with` copy replaces the
      // metadata record rather than changing it.
      var actions = Actions.Where(a => a.SelectedAction != null)
                           .Select(ConvertToConditionalAction);
      if (IsElseCondition)
        Host.FormConditionMetaData = Host.FormConditionMetaData with
        {
          ElseActions = actions.ToArray()
        };
      else
        Host.FormConditionMetaData = Host.FormConditionMetaData with
        {
          ThenActions = actions.ToArray()
        };
    }

    /// <summary>
    /// Data and TargetTraitId stay null without a control or trait; a RemoveStyle action, for
    /// example, stores both as null.
    /// </summary>
    private static ConditionalAction ConvertToConditionalAction(EditConditionalActionViewModel a)
      => new ConditionalAction
      {
        Data = a.SelectedActionControl?.GetConditionalActionData(),
        TargetTraitId = a.SelectedTrait?.RecordTypeTrait.TraitId,
        Type = a.SelectedAction.Type
      };

    /// <summary>
    /// Skipped when else actions are already stored, since the otherwise step's Load adds those.
    /// Validation has already ensured every action has a type. RequireValue and OptionalValue swap
    /// on the same trait, Style becomes RemoveStyle, and other types add nothing.
    /// </summary>
    private void InitializeElseActions(EditConditionalActionsStep nextStep)
    {
      if (Host.FormConditionMetaData.ElseActions != null && Host.FormConditionMetaData.ElseActions.Length > 0)
        return;
      foreach (var action in Actions)
      {
        switch (action.SelectedAction.Type)
        {
          case ConditionalActionType.RequireValue:
          case ConditionalActionType.OptionalValue:
            var newAction = new EditConditionalActionViewModel(this, _selectableFields, Logger)
            {
              SelectedTrait = action.SelectedTrait
            };
            // For example, a then-action RequireValue on a trait gives an otherwise-action
            // OptionalValue on that same trait.
            newAction.SelectedAction = newAction.SelectableActions
                                                .FirstOrDefault(f => action.SelectedAction.Type ==
                                                                     ConditionalActionType.RequireValue
              ? f.Type == ConditionalActionType.OptionalValue
              : f.Type == ConditionalActionType.RequireValue);
            nextStep.Actions.Add(newAction);
            break;
          case ConditionalActionType.Style:
            var styleAction = new EditConditionalActionViewModel(this, _selectableFields, Logger);
            styleAction.SelectedAction = styleAction.SelectableActions
                                                    .FirstOrDefault(a => a.Type == ConditionalActionType.RemoveStyle);
            nextStep.Actions.Add(styleAction);
            break;
        }
      }
    }

    public override async Task Load()
    {
      // Fetched first because every action view model built below takes this list.
      _selectableFields = await Host.GetFieldOptions();
      await Host.InvalidateStyleProperties();
      if (Host.FormConditionMetaData != null)
      {
        var stepActions = IsElseCondition
          ? Host.FormConditionMetaData.ElseActions
          : Host.FormConditionMetaData.ThenActions;
        if (stepActions != null)
          foreach (var action in stepActions)
          {
            var actionViewModel = new EditConditionalActionViewModel(this, _selectableFields, Logger);
            actionViewModel.Load(action);
            Actions.Add(actionViewModel);
          }
      }

      // A default is added only when the list is empty. The otherwise step gets none if all
      // then-actions are Style, including an empty then list. If ThenActions is null, the
      // comparison gives null, so a default is still added.
      if (Actions.Count == 0 &&
          (!IsElseCondition || Host.FormConditionMetaData?.ThenActions?.All(a => a.Type == ConditionalActionType.Style) != true))
      {
        var defaultAction = new EditConditionalActionViewModel(this, _selectableFields, Logger);
        defaultAction.SelectedAction = IsElseCondition
          ? defaultAction.SelectableActions.FirstOrDefault(f => f.Type == ConditionalActionType.OptionalValue)
          : defaultAction.SelectableActions.FirstOrDefault(f => f.Type == ConditionalActionType.RequireValue);

        // Marshals the add onto the UI thread, since the awaits above may resume elsewhere.
        await App.InvokeOnUIAsync(() => Actions.Add(defaultAction)).ConfigureAwait(false);
      }
    }

    private void DeleteAction(EditConditionalActionViewModel actionToRemove)
      => Actions.Remove(actionToRemove);

    /// <summary>
    /// A new action starts with no type or trait selected.
    /// </summary>
    private void AddAction()
      => Actions.Add(new EditConditionalActionViewModel(this, _selectableFields, Logger));
  }
}
