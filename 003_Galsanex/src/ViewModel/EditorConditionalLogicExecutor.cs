/*
 * Evaluates one conditional-logic rule of a record type against a record editor's fields and runs
 * the rule's actions when its outcome changes. Each condition filter gets a ConditionMonitor bound
 * to the single field editor with that trait. The monitor re-evaluates when that field's display
 * value changes and reports to the parent, which combines all results with Or or And. When the
 * combined result becomes true or false, the then or else actions run in order: showing or hiding
 * fields, making them required or optional, writing values, or setting and resetting the record's
 * style.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.ComponentModel;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Logic;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Query;
using Mvvm.Core.Notification;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Galsanex.Properties;
using Galsanex.ViewModel.TraitDataValues.Editors;

namespace Galsanex.ViewModel;

public partial class EditorConditionalLogicExecutor : IDisposable
{
    /// <summary>
    /// Null until the first monitor is added, and set back to null before each rebuild; a null or
    /// empty list keeps the combined result undetermined.
    /// </summary>
    private List<ConditionMonitor>? _conditionMonitors;
    /// <summary>
    /// Null means not yet determined; no actions run until every monitor has a result.
    /// </summary>
    private bool? _conditionsRequirementMet;
    /// <summary>
    /// The style this rule last set; a reset action does nothing while it is null.
    /// </summary>
    private StyleMetaData? _setStyle;

    /// <summary>
    /// If the editor hasn't loaded yet, evaluation waits for its LoadComplete event, so monitors
    /// are built only from a loaded editor's fields.
    /// </summary>
    public EditorConditionalLogicExecutor(IRecordEditor recordEditor, RecordTypeTrait conditionalRecordTypeTrait)
    {
        RecordEditor = recordEditor;
        Logger = RecordEditor.Logger;
        ConditionalRecordTypeTrait = conditionalRecordTypeTrait;
        ConditionData = conditionalRecordTypeTrait.MetaData.ConditionalLogic;

        if (RecordEditor.Loaded)
        {
            StartConditionalLogicEvaluation();
        }
        else
        {
            RecordEditor.LoadComplete += OnRecordEditorLoaded;
        }
    }

    public bool? ConditionsRequirementMet
    {
        get => _conditionsRequirementMet;
        private set
        {
            // Actions run only on a real change, so reaching the same result again after a rebuild
            // doesn't run them a second time.
            if (_conditionsRequirementMet == value)
            {
                return;
            }

            _conditionsRequirementMet = value;
            if (value != null)
            {
                // The actions are started without being awaited, so the setter returns before they
                // finish; going back to null runs nothing.
                OnAllConditionsMetChanged(value.Value).SafeFireAndForget();
            }
        }
    }

    public IRecordEditor RecordEditor { get; }

    public RecordTypeTrait ConditionalRecordTypeTrait { get; }

    public ILogger? Logger { get; set; }

    public ConditionalActionMetaData? ConditionData { get; }

    /// <summary>
    /// True when the filters are chained with Or; it is set while monitors are built in
    /// MonitorConditionMet.
    /// </summary>
    private bool IsAny { get; set; }

    public void Dispose()
    {
        // Removing a handler that was never added has no effect on a C# event, so both events are
        // unhooked whichever path construction took.
        RecordEditor.PropertyChanged -= OnRecordEditorPropertyChanged;
        RecordEditor.LoadComplete -= OnRecordEditorLoaded;
        _conditionMonitors?.ForEach(m => m.Dispose());
        _conditionMonitors = null;
    }

    /// <summary>
    /// Resetting the style clears this rule's style, then runs the set-style actions of every other
    /// rule whose style action currently applies again, so a style set by another rule is restored.
    /// </summary>
    private async Task ExecuteStyleAction(ConditionalAction action)
    {
        if (action.Type == ConditionalActionType.ResetStyle)
        {
            if (_setStyle != null)
            {
                Logger.LogInformation("Resetting conditional record style");
                RecordEditor.Record!.Style = null;
                RecordEditor.Invalidate();

                // Only the SetStyle actions of other rules are rerun, so this reset can't be
                // reached again through another rule.
                if (RecordEditor.Conditions?.Count > 0)
                {
                    foreach (var condition in RecordEditor.Conditions)
                    {
                        // This rule's own style has just been cleared, so it is skipped.
                        if (condition == this)
                        {
                            continue;
                        }

                        var conditionData = condition.ConditionData;
                        if (conditionData?.ThenActions?.Length > 0 && conditionData.ThenActions.Any(a => a.Type == ConditionalActionType.SetStyle) &&
                            condition.ConditionsRequirementMet == true)
                        {
                            foreach (var styleAction in conditionData.ThenActions.Where(a => a.Type == ConditionalActionType.SetStyle))
                            {
                                await condition.ExecuteStyleAction(styleAction);
                            }
                        }

                        if (condition.ConditionData?.ElseActions?.Length > 0 && condition.ConditionData.ElseActions.Any(a => a.Type == ConditionalActionType.SetStyle) &&
                            condition.ConditionsRequirementMet == false)
                        {
                            foreach (var styleAction in condition.ConditionData.ElseActions.Where(a => a.Type == ConditionalActionType.SetStyle))
                            {
                                await condition.ExecuteStyleAction(styleAction);
                            }
                        }
                    }
                }
            }

            return;
        }

        StyleMetaData? style;
        // Every style action type other than ResetStyle takes this path, so its data must be a
        // style or a JSON object holding one.
        if (action.Data is StyleMetaData data)
        {
            style = data;
        }
        else if (action.Data is JObject jObject)
        {
            // The data is read into a style each time the action runs, so each branch applies its
            // own style.
            style = jObject.ToObject<StyleMetaData>();
        }
        else
        {
            Logger.LogWarning($"Unable to extract style from {action.Data}");
            Logger.LogError("Failed to extract style from conditional action meta data");
            return;
        }

        // Keeping the style lets a later ResetStyle from this rule know there is something to
        // clear.
        _setStyle = style;
        Logger.LogInformation("Setting conditional record style");
        RecordEditor.Record!.Style = style;
        RecordEditor.Invalidate();
    }

    private async Task SetValue(TraitDataEditor traitDataEditor, object actionData)
    {
        try
        {
            await traitDataEditor.ExecuteConditionalSetValueAction(this, actionData);
        }
        catch (Exception e)
        {
            // Failures are logged and shown rather than thrown, so one failing field doesn't stop
            // the other targets of the same action.
            Logger.LogError(e, "Failed to set conditional value");
            await ToastNotification.ShowError(string.Format(StringResources.ConditionalLogic_SetValueFailedFormat, actionData, traitDataEditor.TraitName));
        }
    }

    private void InvalidateConditionMonitors()
    {
        if (_conditionMonitors != null)
        {
            // Old monitors are disposed first so their handlers stop reporting into the rebuilt
            // list.
            foreach (var monitor in _conditionMonitors)
            {
                monitor.Dispose();
            }

            _conditionMonitors = null;
        }

        if (ConditionData?.ConditionFilters == null)
        {
            Logger.LogWarning("No condition filters found to monitor");
            return;
        }

        foreach (var condition in ConditionData.ConditionFilters)
        {
            MonitorConditionMet(condition);
        }

        // Monitoring starts only once every monitor exists, so the overall state is never
        // computed from a partial list.
        _conditionMonitors?.ForEach(m => m.StartMonitoring());
    }

    private void OnRecordEditorLoaded(object? sender, EventArgs e)
    {
        // The handler unhooks itself, so evaluation starts only once even if the event is raised
        // again.
        RecordEditor.LoadComplete -= OnRecordEditorLoaded;
        StartConditionalLogicEvaluation();
    }

    private void OnRecordEditorPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a replaced field list needs new monitors; each monitor follows its own field's
        // changes.
        if (e.PropertyName!.Equals(nameof(IRecordEditor.RecordTraits)))
        {
            InvalidateConditionMonitors();
        }
    }

    private void MonitorConditionMet(TraitFilter condition)
    {
        // A filter without a trait ID gets no monitor, so it has no part in the combined result.
        if (condition?.TraitId == null)
        {
            Logger.LogError("Cannot monitor conditional logic on null trait ID");
            return;
        }

        // With no field list yet, no monitor is made and nothing is logged; a later RecordTraits
        // change builds them.
        if (RecordEditor.RecordTraits != null)
        {
            var editors = RecordEditor.RecordTraits.Where(t => t.Trait.Id == condition.TraitId).ToArray();
            // Exactly one field must match. With none or several, the filter is skipped after a
            // warning, and the combined result comes from the remaining monitors only.
            if (editors.Length != 1)
            {
                Logger.LogWarning("Failed to find field on recordType that matches condition: '" + condition.DisplayName + "'");
                ToastNotification.ShowWarning(string.Format(StringResources.ConditionalLogic_EvaluationFailedFormat, condition.DisplayName)).SafeFireAndForget();
                return;
            }

            // The chain logic of every filter except the last is read in turn, and each overwrites
            // IsAny, so the last one read decides. Trace: filters chained Or, And, Or give IsAny
            // false, because the final Or isn't read; a single filter uses its own chain logic.
            if (ConditionData!.ConditionFilters?.Length is not > 1 || ConditionData.ConditionFilters!.LastOrDefault() != condition)
            {
                IsAny = condition.ChainLogic == LogicOperator.Or;
            }

            _conditionMonitors ??= [];
            var monitor = new ConditionMonitor(this, editors[0], condition);
            _conditionMonitors.Add(monitor);
        }
    }

    /// <summary>
    /// Values still to be written by this rule's set-value actions; a set-value action adds its
    /// value to Once and the field editor removes it once written.
    /// </summary>
    public ConditionalSetValues Set { get; } = new();

    /// <summary>
    /// Runs the then actions when the conditions are met and the else actions when they are not;
    /// a missing action list is logged and nothing runs.
    /// </summary>
    private async Task OnAllConditionsMetChanged(bool conditionsMet)
    {
        var conditionalActions = conditionsMet ? ConditionData?.ThenActions : ConditionData?.ElseActions;
        if (conditionalActions == null)
        {
            Logger.LogInformation("No '{Branch}' conditional actions found to execute on {Trait}", conditionsMet ? "then" : "else", ConditionalRecordTypeTrait.GetTraitName());
            return;
        }

        // Actions run one after another in list order, each awaited before the next starts.
        foreach (var conditionalAction in conditionalActions)
        {
            await ExecuteAction(conditionalAction);
        }
    }

    /// <summary>
    /// Style actions change the record; every other action works on the fields of the target
    /// trait. An unknown action type throws.
    /// </summary>
    private async Task ExecuteAction(ConditionalAction action)
    {
        if (action.Type is ConditionalActionType.Style or ConditionalActionType.SetStyle or ConditionalActionType.DisplayStyle
            or ConditionalActionType.ResetStyle or ConditionalActionType.RemoveStyle or ConditionalActionType.ClearStyle or ConditionalActionType.StyleClear)
        {
            await ExecuteStyleAction(action);
            return;
        }

        // Every field with the target trait is changed, unlike monitors, which need exactly one
        // match.
        var targetEditors = RecordEditor.RecordTraits.Where(t => t.Trait.Id == action.TargetTraitId).ToArray();
        if (targetEditors.Length == 0)
        {
            Logger.LogWarning("Failed to execute conditional action {Type}: {Trait} with target ID {Target}", action.Type, ConditionalRecordTypeTrait.GetTraitName(), action.TargetTraitId);
            return;
        }

        Logger.LogDebug("Executing conditional action: {Trait}", ConditionalRecordTypeTrait.GetTraitName());
        switch (action.Type)
        {
            case ConditionalActionType.Show:
            case ConditionalActionType.ShowFields:
                foreach (var editor in targetEditors)
                {
                    editor.IsShowing = true;
                }

                break;
            case ConditionalActionType.Hide:
            case ConditionalActionType.HideFields:
                foreach (var editor in targetEditors)
                {
                    editor.IsShowing = false;
                }

                break;
            case ConditionalActionType.SetValue:
            case ConditionalActionType.Set:
                // The skip marker skips the field; any other data is written as display text.
                object setValue = Equals(action.Data, TraitDataEditor.SkipDisplay)
                    ? SkipValue.Instance
                    : new DisplayValue(Convert.ToString(action.Data, System.Globalization.CultureInfo.CurrentCulture));
                foreach (var editor in targetEditors)
                {
                    // The value is added to Set.Once again for each target field, just before that
                    // field's write, so there is one entry per pending write.
                    Set.Once.Add(setValue);
                    await SetValue(editor.TraitData, setValue);
                }

                break;
            case ConditionalActionType.RequireValue:
            case ConditionalActionType.Require:
            case ConditionalActionType.MakeRequired:
                foreach (var editor in targetEditors)
                {
                    editor.Required = true;
                }

                break;
            case ConditionalActionType.OptionalValue:
            case ConditionalActionType.MakeUnrequired:
            case ConditionalActionType.MakeNotRequired:
            case ConditionalActionType.Unrequire:
                foreach (var editor in targetEditors)
                {
                    editor.Required = false;
                }

                break;
            default:
                // An unknown type throws out of the action loop, so the later actions of the same
                // branch don't run.
                throw new ArgumentOutOfRangeException(nameof(action), action.Type, null);
        }
    }

    /// <summary>
    /// The overall result is only decided when every monitor has a result: any met (Or chain) or
    /// all met (And chain).
    /// </summary>
    private void OnIndividualConditionMetChanged(bool value)
    {
        if (_conditionMonitors == null || _conditionMonitors.Count == 0 || _conditionMonitors.Any(p => p.IsMet == null))
        {
            Logger.LogDebug("Indeterminate condition met state for {Trait}", ConditionalRecordTypeTrait.GetTraitName());
            return;
        }

        // Trace: three monitors with results true, false, true give true when IsAny is set and
        // false otherwise; while any result is null, the combined result is left unchanged.
        ConditionsRequirementMet = IsAny
            ? _conditionMonitors.Any(p => p.IsMet.GetValueOrDefault())
            : _conditionMonitors.All(p => p.IsMet.GetValueOrDefault());
    }

    /// <summary>
    /// Watches the record's fields for the rule's filters; the monitors are rebuilt whenever the
    /// field list is replaced.
    /// </summary>
    private void StartConditionalLogicEvaluation()
    {
        if (ConditionData?.ConditionFilters == null)
        {
            Logger.LogError("Failed to find conditional logic to evaluate on {Trait}", ConditionalRecordTypeTrait.GetTraitName());
            return;
        }

        // Subscribing before the first build means a field list replaced later also rebuilds the
        // monitors.
        RecordEditor.PropertyChanged += OnRecordEditorPropertyChanged;
        InvalidateConditionMonitors();
    }

    private partial class ConditionMonitor : IDisposable
    {
        /// <summary>
        /// Null until the filter has been evaluated successfully at least once.
        /// </summary>
        private bool? _isMet;

        public ConditionMonitor(EditorConditionalLogicExecutor parent, RecordValueEditor traitViewModel, TraitFilter filter)
        {
            Parent = parent;
            TraitViewModel = traitViewModel;
            Filter = filter;
        }

        private EditorConditionalLogicExecutor Parent { get; }

        private ILogger? Logger => Parent.Logger;

        private RecordValueEditor TraitViewModel { get; }

        private TraitFilter Filter { get; }

        private TraitDataEditor? TraitData { get; set; }

        public bool? IsMet
        {
            get => _isMet;
            set
            {
                // Only a change to a non-null value is reported, and the parent then recomputes
                // the combined result from all monitors.
                if (_isMet == value)
                {
                    return;
                }

                _isMet = value;
                if (value != null)
                {
                    Parent.OnIndividualConditionMetChanged(value.Value);
                }
            }
        }

        public void Dispose()
        {
            if (TraitData != null)
            {
                TraitData.PropertyChanged -= OnTraitDataPropertyChanged;
            }

            TraitViewModel.PropertyChanged -= OnTraitPropertyChanged;
        }

        public void StartMonitoring()
        {
            // The field is watched first so a later replacement of its value editor is caught; a
            // value editor already present is hooked and evaluated right away.
            TraitViewModel.PropertyChanged += OnTraitPropertyChanged;
            if (TraitViewModel.TraitData != null)
            {
                MonitorTraitDataForCondition(TraitViewModel.TraitData);
            }
        }

        private void OnTraitPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only a new, different, non-null value editor is taken up; a repeat notification for
            // the same editor is ignored.
            if (e.PropertyName!.Equals(nameof(TraitViewModel.TraitData)) && TraitViewModel.TraitData != null && TraitViewModel.TraitData != TraitData)
            {
                MonitorTraitDataForCondition(TraitViewModel.TraitData);
            }
        }

        private void MonitorTraitDataForCondition(TraitDataEditor traitData)
        {
            // Unhooking the previous value editor stops it from triggering evaluations after it
            // has been replaced.
            if (TraitData != null)
            {
                TraitData.PropertyChanged -= OnTraitDataPropertyChanged;
            }

            TraitData = traitData;

            if (TraitData != null)
            {
                TraitData.PropertyChanged += OnTraitDataPropertyChanged;
            }
            
            // Evaluating at once gives the monitor a result without waiting for the first value
            // change.
            EvaluateCondition();
        }

        /// <summary>
        /// Evaluates the filter against the current value editor; a failed evaluation is logged
        /// and shown, and leaves the result unchanged.
        /// </summary>
        private void EvaluateCondition()
        {
            var traitData = TraitData;
            if (traitData == null)
            {
                Logger.LogDebug("Condition '{Filter}' cannot be evaluated because the trait data for {Trait} is not available", Filter.DisplayName, TraitViewModel.RecordTypeTrait.GetTraitName());
                return;
            }

            // Guards against a filter for one trait being evaluated against another trait's field.
            if (Filter.TraitId != TraitViewModel.Trait.Id)
            {
                Logger.LogError("Condition evaluation does not match the intended TraitId");
                return;
            }

            try
            {
                IsMet = traitData.EvaluateCondition(Filter);
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Failed to evaluate {Filter}", Filter.DisplayName);
                ToastNotification.ShowError(string.Format(StringResources.ConditionalLogic_EvaluationFailedFormat, Filter.DisplayName)).SafeFireAndForget();
            }
        }

        private void OnTraitDataPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only display value changes re-evaluate the filter; the value editor's other property
            // changes are ignored.
            if (e.PropertyName!.Equals(nameof(TraitData.DisplayValue)))
            {
                EvaluateCondition();
            }
        }
    }
}
