/*
 * Runs one record-type trait's conditional logic against a record editor. Each condition filter
 * gets a ConditionMonitor bound to the single field whose trait ID it names, and the monitor
 * re-evaluates its filter whenever that field's display value changes. The monitors report back,
 * and the executor combines their results with Any or All into one true/false state. Each change
 * of that state runs the "then" or "else" actions in order, which show, hide, require, unrequire
 * or set target fields, or set or clear the record's style. Evaluation begins once the editor has
 * loaded, and the monitors are rebuilt whenever the editor's RecordTraits property changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using GalaSoft.MvvmLight;
using LorroMex.Logging;
using Mvvm.Core.Notification;
using Newtonsoft.Json.Linq;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Logic;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Query;
using Galsanex.ViewModel.TraitDataValues.Editors;

namespace Galsanex.ViewModel {
    public class ConditionalLogicExecutor : IDisposable {
        /// <summary>
        /// Holds one monitor per condition filter that matched exactly one field. It is null until
        /// the first filter is monitored and is reset to null each time the monitors are rebuilt.
        /// </summary>
        private List<ConditionMonitor> _conditionMonitors;
        /// <summary>
        /// Combined result of the monitors. It stays null until every monitor has produced a value,
        /// and it is not reset when the monitors are rebuilt.
        /// </summary>
        private bool? _conditionsRequirementMet;
        /// <summary>
        /// Style most recently applied by this executor; a StyleClear action does nothing while
        /// this is null.
        /// </summary>
        private StyleMetaData _setStyle;

        /// <summary>
        /// Starts evaluation at once if the editor has loaded; otherwise OnRecordEditorLoaded
        /// starts it when LoadComplete fires.
        /// </summary>
        public ConditionalLogicExecutor(IRecordEditor recordEditor,
            RecordTypeTrait conditionalRecordTypeTrait) {
            RecordEditor = recordEditor;
            Logger = RecordEditor.Logger;
            ConditionalRecordTypeTrait = conditionalRecordTypeTrait;
            ConditionData = conditionalRecordTypeTrait.MetaData.ConditionalLogic;

            if (RecordEditor.Loaded) {
                StartConditionalLogicEvaluation();
            } else {
                RecordEditor.LoadComplete += OnRecordEditorLoaded;
            }
        }

        /// <summary>
        /// Only a change to a non-null value runs actions: going from false to true runs the then
        /// actions once, while setting true again runs nothing. The action run is fire-and-forget,
        /// so the setter returns before the actions finish.
        /// </summary>
        public bool? ConditionsRequirementMet {
            get => _conditionsRequirementMet;
            private set {
                if (value != _conditionsRequirementMet) {
                    _conditionsRequirementMet = value;
                    if (value != null) OnAllConditionsMetChanged(value.Value).SafeFireAndForget();
                }
            }
        }

        public IRecordEditor RecordEditor { get; }
        public RecordTypeTrait ConditionalRecordTypeTrait { get; }
        public ILogger Logger { get; set; }
        public ConditionalActionMetaData ConditionData { get; }

        /// <summary>
        /// When true, monitor results are combined with Any; when false, with All. It is set from
        /// the filters' ChainLogic in MonitorConditionMet.
        /// </summary>
        private bool IsAny { get; set; }

        /// <summary>
        /// Detaches both editor handlers; removing LoadComplete is a no-op if the handler has
        /// already removed itself.
        /// </summary>
        public void Dispose() {
            RecordEditor.PropertyChanged -= OnRecordEditorPropertyChanged;
            RecordEditor.LoadComplete -= OnRecordEditorLoaded;
        }

        /// <summary>
        /// Picks the then or else list by the new state; a missing list is only logged.
        /// </summary>
        private async Task OnAllConditionsMetChanged(bool conditionsMet) {
            ConditionalAction[] conditionalActions;
            if (conditionsMet) {
                conditionalActions = ConditionData.ThenActions;
                if (conditionalActions == null) {
                    Logger.Warn(
                        "No 'then' conditional actions found to execute on " + ConditionalRecordTypeTrait.GetTraitName());
                    return;
                }
            } else {
                conditionalActions = ConditionData.ElseActions;
                if (conditionalActions == null) {
                    Logger.Info(
                        "No 'else' conditional actions found to execute on " + ConditionalRecordTypeTrait
                            .GetTraitName());
                    return;
                }
            }

            // Actions run one at a time in array order, and an action that throws stops the rest
            // of the list.
            foreach (var conditionalAction in conditionalActions) {
                await ExecuteAction(conditionalAction);
            }
        }

        /// <summary>
        /// Style actions act on the whole record. Every other type acts on each field in
        /// RecordTraits whose trait ID equals TargetTraitId, so several matching fields are all
        /// changed.
        /// </summary>
        private async Task ExecuteAction(ConditionalAction action) {
            if (action.Type is ConditionalActionType.Style or ConditionalActionType.StyleClear) {
                await ExecuteStyleAction(action);
                return;
            }

            // all other actions use the target trait ID
            var targetRecordEditors = RecordEditor.RecordTraits.Where(t => t.Trait.Id == action.TargetTraitId).ToArray();
            // With no matching field the action is logged and skipped, and the next action in the
            // list still runs.
            if (targetRecordEditors.Length == 0) {
                Logger.Error("No target fields found to execute " + action.Type + " action");
                Logger.Warn(
                    "Failed to execute conditional action: " + ConditionalRecordTypeTrait.GetTraitName() +
                    " with target ID " + action.TargetTraitId);
                return;
            }

            Logger.Debug("Executing conditional action: " + ConditionalRecordTypeTrait.GetTraitName());
            // Show and Hide toggle IsShowing, and Require and Unrequire toggle Required. Set
            // awaits each target field in turn.
            switch (action.Type) {
                case ConditionalActionType.Show:
                    foreach (var recordEditor in targetRecordEditors) {
                        recordEditor.IsShowing = true;
                    }

                    break;
                case ConditionalActionType.Hide:
                    foreach (var recordEditor in targetRecordEditors) {
                        recordEditor.IsShowing = false;
                    }

                    break;
                case ConditionalActionType.Set:
                    foreach (var recordEditor in targetRecordEditors) {
                        await SetValue(recordEditor.TraitData, action.Data);
                    }

                    break;
                case ConditionalActionType.Require:
                    foreach (var recordEditor in targetRecordEditors) {
                        recordEditor.Required = true;
                    }

                    break;
                case ConditionalActionType.Unrequire:
                    foreach (var recordEditor in targetRecordEditors) {
                        recordEditor.Required = false;
                    }

                    break;
                // Any other type throws, which ends the fire-and-forget action run started by
                // ConditionsRequirementMet.
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// StyleClear clears the record style and then lets other executors re-apply their own
        /// styles; any other action sets the style it carries.
        /// </summary>
        private async Task ExecuteStyleAction(ConditionalAction action) {
            if (action.Type == ConditionalActionType.StyleClear) {
                // Nothing is cleared unless this executor has set a style before. _setStyle is
                // kept afterwards, so each later StyleClear clears again.
                if (_setStyle != null) {
                    Logger.Info("Resetting conditional record style");
                    RecordEditor.Record.Style = null;
                    RecordEditor.Invalidate();
                    // Re-applies styles from other executors on the same editor whose current
                    // state selects a list with Style actions, e.g. another executor that is true
                    // and has a Style then-action sets its style again. When several qualify, the
                    // last one in Conditions ends up on the record, since each one overwrites
                    // Record.Style in turn.
                    if (RecordEditor.Conditions?.Count > 0) {
                        foreach (var conditionalLogicExecutor in RecordEditor.Conditions) {
                            // Skipping this executor keeps the style just cleared from coming
                            // straight back.
                            if (conditionalLogicExecutor == this) continue;
                            if (conditionalLogicExecutor.ConditionData?.ThenActions?.Length > 0 &&
                                conditionalLogicExecutor.ConditionData.ThenActions.Any(
                                    a => a.Type == ConditionalActionType.Style) &&
                                conditionalLogicExecutor.ConditionsRequirementMet == true) {
                                // Only its style actions are re-run.
                                foreach (var styleAction in conditionalLogicExecutor.ConditionData.ThenActions.Where(a => a.Type == ConditionalActionType.Style)) {
                                    await conditionalLogicExecutor.ExecuteStyleAction(styleAction);
                                }
                            }

                            // Does the same for executors that are false and have Style
                            // else-actions; an executor whose state is still null re-applies
                            // nothing.
                            if (conditionalLogicExecutor.ConditionData?.ElseActions?.Length > 0 &&
                                conditionalLogicExecutor.ConditionData.ElseActions.Any(
                                    a => a.Type == ConditionalActionType.Style) &&
                                conditionalLogicExecutor.ConditionsRequirementMet == false) {
                                foreach (var styleAction in conditionalLogicExecutor.ConditionData.ElseActions.Where(a => a.Type == ConditionalActionType.Style)) {
                                    await conditionalLogicExecutor.ExecuteStyleAction(styleAction);
                                }
                            }
                        }
                    }
                }

                return;
            }

            // Data may already be a StyleMetaData or may be a JSON JObject; anything else leaves
            // the record style untouched.
            StyleMetaData style;
            if (action.Data is StyleMetaData metaData) {
                style = metaData;
            } else if (action.Data is JObject jObject) {
                // A JObject action is parsed into the style it carries.
                style = jObject.ToObject<StyleMetaData>();
            } else {
                Logger.Warn($"Unable to extract style from {action.Data}");
                Logger.Error("Failed to extract style from conditional action meta data");
                return;
            }

            // Recorded so a later StyleClear from this executor knows it has a style to clear.
            _setStyle = style;
            Logger.Info("Setting conditional record style");
            RecordEditor.Record.Style = style;
            RecordEditor.Invalidate();
        }

        /// <summary>
        /// Passes this executor along with the action data. A failure is logged and shown as an
        /// error toast instead of propagating, so the remaining targets and actions still run.
        /// </summary>
        private async Task SetValue(TraitDataEditor traitDataEditor, object actionData) {
            try {
                await traitDataEditor.ExecuteConditionalSetValueAction(this, actionData);
            } catch (Exception e) {
                Logger.Error("Failed to set conditional value", e);
                await ToastNotification.ShowError($"The 'set value' conditional logic failed for {traitDataEditor.TraitName}",
                    "Form Condition Failed");
            }
        }

        /// <summary>
        /// The value argument is not used; the combined state is recomputed from all monitors each
        /// time.
        /// </summary>
        private void OnIndividualConditionMetChanged(bool value) {
            // There is no overall state while any monitor is still undetermined or none exist.
            // With three filters, nothing runs until all three have been evaluated once.
            if (_conditionMonitors.Any(p => p.IsMet == null) || _conditionMonitors.Count == 0) {
                Logger.Debug("Indeterminant condition met state for " + ConditionalRecordTypeTrait.GetTraitName());
                return;
            }

            // For results [true, false], IsAny gives true and the then actions run; otherwise the
            // result is false and the else actions run.
            var overallMetState = IsAny
                ? _conditionMonitors.Any(p => p.IsMet.GetValueOrDefault())
                : _conditionMonitors.All(p => p.IsMet.GetValueOrDefault());
            ConditionsRequirementMet = overallMetState;
        }

        /// <summary>
        /// Without filters nothing is subscribed and no monitor is created, so the executor does
        /// nothing further.
        /// </summary>
        private void StartConditionalLogicEvaluation() {
            if (ConditionData?.ConditionFilters == null) {
                Logger.Warn("No conditional filter found on " + ConditionalRecordTypeTrait.GetTraitName());
                Logger.Error("Failed to find conditional logic to evaluate");
                return;
            }

            // Subscribes before building monitors so that later changes to RecordTraits rebuild
            // them.
            RecordEditor.PropertyChanged += OnRecordEditorPropertyChanged;
            InvalidateConditionMonitors();
        }

        /// <summary>
        /// Tears down the old monitors, builds one per filter against the current RecordTraits,
        /// then starts them all.
        /// </summary>
        private void InvalidateConditionMonitors() {
            if (_conditionMonitors != null) {
                foreach (var conditionMonitor in _conditionMonitors) {
                    conditionMonitor.Dispose();
                }

                // Only the old monitors are dropped; ConditionsRequirementMet keeps its value.
                // After a rebuild, actions therefore run only if the new combined state differs
                // from the old one.
                _conditionMonitors = null;
            }

            if (ConditionData?.ConditionFilters == null) {
                Logger.Warn("No condition filters found to monitor");
                return;
            }

            // A filter that fails to match a field adds no monitor, so the combined state is taken
            // over the remaining filters only.
            foreach (var condition in ConditionData.ConditionFilters) {
                MonitorConditionMet(condition);
            }

            // Monitoring starts only once every monitor exists, so the overall state is never
            // computed from a partial list.
            if (_conditionMonitors != null) {
                foreach (var conditionMonitor in _conditionMonitors) {
                    conditionMonitor.StartMonitoring();
                }
            }
        }

        /// <summary>
        /// Runs once: it unsubscribes itself before starting, so a repeated LoadComplete does not
        /// start a second evaluation.
        /// </summary>
        private void OnRecordEditorLoaded(object sender, EventArgs e) {
            RecordEditor.LoadComplete -= OnRecordEditorLoaded;
            StartConditionalLogicEvaluation();
        }

        /// <summary>
        /// Only a RecordTraits change triggers a rebuild, since the monitors hold the field editors
        /// taken from that collection.
        /// </summary>
        private void OnRecordEditorPropertyChanged(object sender, PropertyChangedEventArgs e) {
            if (e.PropertyName.Equals(nameof(RecordEditor.RecordTraits)))
                InvalidateConditionMonitors();
        }

        /// <summary>
        /// Adds a monitor for a filter only when exactly one field in RecordTraits has the filter's
        /// trait ID; otherwise it warns and skips the filter. Nothing happens while RecordTraits is
        /// null.
        /// </summary>
        private void MonitorConditionMet(TraitFilter condition) {
            if (condition?.TraitId == null) {
                Logger.Error("Cannot monitor conditional logic on null trait ID");
                return;
            }

            if (RecordEditor.RecordTraits != null) {
                var traitViewModels =
                    RecordEditor.RecordTraits.Where(t => t.Trait.Id == condition.TraitId).ToArray();

                void ShowError() {
                    Logger.Warn("Failed to find field on recordType that matches condition: '" +
                        condition.DisplayName + "'");
                    ToastNotification.ShowWarning("Failed to evaluate condition: " + condition.DisplayName,
                        "Conditional Logic Failed").SafeFireAndForget();
                }

                // Zero or several matching fields both count as a failure and are shown as a
                // warning toast.
                if (traitViewModels.Length != 1) {
                    ShowError();
                    return;
                }

                // The ChainLogic of every matched filter except the last of several overwrites
                // IsAny, so the last such filter wins. Filters A(Or), B(And), C(Or) leave IsAny
                // false, while a single filter uses its own ChainLogic.
                if (!(ConditionData.ConditionFilters?.Length > 1) ||
                    ConditionData.ConditionFilters.LastOrDefault() != condition) {
                    IsAny = condition.ChainLogic == LogicOperator.Or;
                }

                // Created lazily, so _conditionMonitors stays null when no filter matched a field.
                _conditionMonitors ??= new List<ConditionMonitor>();
                var monitor = new ConditionMonitor(this, traitViewModels[0], condition);
                _conditionMonitors.Add(monitor);
            }
        }

        /// <summary>
        /// Watches one field for one filter. It follows the field's current TraitData, re-evaluates
        /// the filter on each DisplayValue change and reports the result to the parent executor
        /// through IsMet.
        /// </summary>
        private class ConditionMonitor : IDisposable {
            private bool? _isMet;

            public ConditionMonitor(ConditionalLogicExecutor parent, RecordValueEditor traitViewModel,
                TraitFilter filter) {
                Parent = parent;
                TraitViewModel = traitViewModel;
                Filter = filter;
            }

            private ConditionalLogicExecutor Parent { get; }
            private ILogger Logger => Parent.Logger;
            private RecordValueEditor TraitViewModel { get; }
            private TraitFilter Filter { get; }
            private TraitDataEditor TraitData { get; set; }

            /// <summary>
            /// As with the parent's state, only a change to a non-null value notifies the parent.
            /// An evaluation that throws leaves the previous value in place.
            /// </summary>
            public bool? IsMet {
                get => _isMet;
                set {
                    if (value != _isMet) {
                        _isMet = value;
                        if (value != null) Parent.OnIndividualConditionMetChanged(value.Value);
                    }
                }
            }

            public void Dispose() {
                if (TraitData != null) TraitData.PropertyChanged -= OnTraitDataPropertyChanged;
                TraitViewModel.PropertyChanged -= OnTraitPropertyChanged;
            }

            /// <summary>
            /// Call this only after every monitor has been added, since the immediate evaluation
            /// can notify the parent.
            /// </summary>
            public void StartMonitoring() {
                TraitViewModel.PropertyChanged += OnTraitPropertyChanged;
                // If TraitData is not there yet, evaluation waits for OnTraitPropertyChanged to
                // report it.
                if (TraitViewModel.TraitData != null) MonitorTraitDataForCondition(TraitViewModel.TraitData);
            }

            /// <summary>
            /// Re-targets only when TraitData is replaced by a different non-null instance; a
            /// change to null keeps watching the old one.
            /// </summary>
            private void OnTraitPropertyChanged(object sender, PropertyChangedEventArgs e) {
                if (e.PropertyName.Equals(nameof(TraitViewModel.TraitData)) &&
                    TraitViewModel.TraitData != null &&
                    TraitViewModel.TraitData != TraitData) {
                    MonitorTraitDataForCondition(TraitViewModel.TraitData);
                }
            }

            private void MonitorTraitDataForCondition(TraitDataEditor traitData) {
                // Moves the DisplayValue subscription from the previous TraitData to the new one,
                // then evaluates at once so IsMet reflects the new data.
                if (TraitData != null) TraitData.PropertyChanged -= OnTraitDataPropertyChanged;
                TraitData = traitData;
                if (TraitData != null) TraitData.PropertyChanged += OnTraitDataPropertyChanged;

                EvaluateCondition();
            }

            /// <summary>
            /// Without TraitData, or with a mismatched trait ID, nothing is evaluated and IsMet
            /// keeps its value.
            /// </summary>
            private void EvaluateCondition() {
                var traitData = TraitData;
                if (traitData == null) {
                    Logger.Debug($"Condition '{Filter.DisplayName}' " +
                        $"cannot be evaluated because " +
                        $"the Trait Data for {TraitViewModel.RecordTypeTrait.GetTraitName()} " +
                        $"is not available");
                    return;
                }

                if (Filter.TraitId != TraitViewModel.Trait.Id) {
                    Logger.Error("Condition evaluation does not match the intended TraitId");
                    return;
                }

                // An evaluation that throws is logged and shown as an error toast, and IsMet is
                // not changed.
                try {
                    IsMet = traitData.EvaluateCondition(Filter);
                } catch (Exception e) {
                    Logger.Warn($"Failed to evaluate {Filter.DisplayName}");
                    Logger.Error("Failed to evaluate conditional logic", e);
                    ToastNotification.ShowError($"{traitData.TraitName} failed to evaluate {Filter.DisplayName}",
                        "Failed to Evaluate Condition").SafeFireAndForget();
                }
            }

            /// <summary>
            /// Only DisplayValue changes trigger evaluation; other property changes on the field
            /// data are ignored.
            /// </summary>
            private void OnTraitDataPropertyChanged(object sender, PropertyChangedEventArgs e) {
                if (e.PropertyName.Equals(nameof(TraitData.DisplayValue)))
                    EvaluateCondition();
            }
        }
    }
}
