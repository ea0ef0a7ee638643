/*
 * Evaluates the conditional-logic metadata of one record-type trait against a mutable record's
 * trait data, then runs the matching actions on that record. EvaluateCondition tests each
 * condition filter with an evaluator chosen by the trait data's runtime type, combines the results
 * and stores the outcome in ConditionsRequirementMet. OnAllConditionsMetChanged then runs either
 * the ThenActions or the ElseActions. SetValue actions write converted values into trait data,
 * creating missing trait data through storage. Style actions set the record's style, and a
 * DisplayStyle action clears it and replays the Style actions of sibling executors from the
 * supplied delegate, reading their stored results, so those siblings need to be evaluated first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using LorroMex.Logging;
using Mvvm.Core.Notification;
using Galsanex.Data.ConditionalLogic.TraitDataConditionEvaluators;
using Galsanex.Storage;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Logic;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitValueTypes;
using Galsanex.Storage.Template;

namespace Galsanex.Data.ConditionalLogic
{
    /// <summary>
    /// One instance handles one conditional record-type trait on one record; most writes to storage
    /// are skipped when no storage is given.
    /// </summary>
    public class EditorlessConditionalLogicExecutor
    {
        /// <summary>
        /// The trait whose metadata holds the conditional logic; its name also appears in log
        /// messages.
        /// </summary>
        private readonly RecordTypeTrait _conditionalRecordTypeTrait;
        private readonly MutableRecord _record;
        private readonly IDataStorage _storage;
        /// <summary>
        /// Called each time a DisplayStyle action runs, so it returns whatever executor list is
        /// current at that moment, possibly including this one.
        /// </summary>
        private readonly Func<List<EditorlessConditionalLogicExecutor>> _conditions;
        private readonly ILogger _logger;

        /// <summary>
        /// Throws ArgumentNullException when the trait has no MetaData or no ConditionalLogic; this
        /// check runs before storage and logger are assigned.
        /// </summary>
        public EditorlessConditionalLogicExecutor(
            Func<List<EditorlessConditionalLogicExecutor>> conditions,
            RecordTypeTrait conditionalRecordTypeTrait, 
            MutableRecord record, 
            ILogger logger,
            IDataStorage storage = null)
        {
            _conditions = conditions;
            _conditionalRecordTypeTrait = conditionalRecordTypeTrait;
            _record = record;
            
            var metaData = _conditionalRecordTypeTrait.MetaData?.ConditionalLogic;
            if (metaData is null)
            {
                throw new ArgumentNullException("FormConditionMetaData", "Record type trait must represent conditional logic");
            }

            FormConditionMetaData = metaData;
            _storage = storage;
            _logger = logger;
        }

        public ConditionalActionMetaData FormConditionMetaData { get; }
        /// <summary>
        /// Holds the outcome of the last parameterless EvaluateCondition call; it is false until
        /// the first call.
        /// </summary>
        public bool ConditionsRequirementMet { get; private set; }

        /// <summary>
        /// Returns null for any trait data type not listed, including any type whose evaluator is
        /// not mapped here; the caller logs that case and records a null result.
        /// </summary>
        private TraitDataConditionEvaluator GetEvaluator(IMutableTraitData traitData)
        {
            return traitData switch
            {
                MutableBoolTraitData td => new BoolTraitDataConditionEvaluator(td, _logger),
                MutableStringTraitData td => new StringTraitDataConditionEvaluator(td, _logger),
                MutableNumberTraitData td => new NumberTraitDataConditionEvaluator(td, _logger),
                MutableDecimalTraitData td => new DecimalTraitDataConditionEvaluator(td, _logger),
                MutableDateTimeTraitData td => new DateTimeTraitDataConditionEvaluator(td, _logger),
                MutableGeospatialTraitData td => new GeoSpatialTraitDataConditionEvaluator(td, _logger),
                MutableBlobTraitData td => new BlobTraitDataConditionEvaluator(td, _logger),
                _ => null
            };
        }

        public void EvaluateCondition()
        {
            // With no filter array, the condition counts as met and no trait data is read.
            if (FormConditionMetaData.ConditionFilters is null)
            {
                this.ConditionsRequirementMet = true;
                return;
            }

            // When true, the filters are combined as any-true; otherwise all results must be true.
            var evaluateToFalse = false;
            var conditionResults = new List<bool?>();
            var traitsData = _record.Data;
            foreach (var filter in FormConditionMetaData.ConditionFilters)
            {
                bool? result = null;
                try
                {
                    // On a dictionary, FirstOrDefault yields a default pair with a null Key when
                    // nothing matches, so a filter whose trait is absent from the record adds no
                    // result at all.
                    var traitData = traitsData.FirstOrDefault(x => x.Key.TraitId == filter.TraitId);
                    if (traitData.Key != null)
                    {
                        var matchingTraitData = traitsData[traitData.Key];

                        var evaluator = GetEvaluator(matchingTraitData);
                        if (evaluator != null)
                        {
                            result = EvaluateCondition(evaluator, filter);
                        }
                        else
                        {
                            _logger.Warn($"Failed to find condition evaluator for {matchingTraitData.GetType()}");
                        }

                        // A null entry comes from a missing evaluator or an undecidable
                        // evaluation; GetValueOrDefault later counts it as false.
                        conditionResults.Add(result);
                    }
                }
                catch (Exception e)
                {
                    _logger.Warn($"Failed to evaluate {filter.DisplayName}");
                    _logger.Error("Failed to evaluate conditional logic", e);
                    // The exception is rethrown after logging, so ConditionsRequirementMet keeps
                    // its previous value.
                    throw;
                }

                // Each filter except the last of a multi-filter array overwrites the mode, so the
                // second-to-last filter's ChainLogic decides. With filters A(Or), B(And), C(Or), B
                // wins and all results must be true. A lone filter uses its own ChainLogic.
                if (!(FormConditionMetaData.ConditionFilters?.Length > 1) ||
                    FormConditionMetaData.ConditionFilters[FormConditionMetaData.ConditionFilters.Length - 1] != filter)
                {
                    evaluateToFalse = filter.ChainLogic == LogicOperator.Or;
                }
            }

            // Results [true, null] give true in any-true mode and false in all-true mode; an empty
            // result list gives false in both modes.
            ConditionsRequirementMet = evaluateToFalse
                ? conditionResults.Any(p => p.GetValueOrDefault())
                : conditionResults.Any() && conditionResults.All(p => p.GetValueOrDefault());
        }

        /// <summary>
        /// Hide, Show, Enable and Disable are only logged here. An unknown type throws, which stops
        /// the remaining actions in the caller's loop.
        /// </summary>
        private async Task ExecuteAction(ConditionalAction action)
        {
            switch (action.Type)
            {
                case ConditionalActionType.Hide:
                case ConditionalActionType.Show:
                case ConditionalActionType.Enable:
                case ConditionalActionType.Disable:
                    _logger.Debug($"Action: {action.Type} skipped.");
                    break;
                case ConditionalActionType.SetValue:
                    await ExecuteSetValueAction(action).ConfigureAwait(false);
                    break;
                case ConditionalActionType.DisplayStyle:
                case ConditionalActionType.Style:
                    await ExecuteStyleAction(action);
                    break;
                default: throw new ArgumentOutOfRangeException();
            }
        }

        private async Task ExecuteSetValueAction(ConditionalAction action)
        {
            // Several trait data entries may share the target trait id; all of them receive the
            // value.
            var targetTraitDatas = _record.Data
                .Where(x => x.Key.TraitId == action.TargetTraitId).Select(x => x.Value)
                .ToList();

            _logger.Debug($"Executing conditional action: {_conditionalRecordTypeTrait.GetTraitName()}");

            //if for some reason we don't have a trait data was created on the record already (sometimes conditions are changed after a record has been created)...
            if (!targetTraitDatas.Any() && _storage is not null)
            {
                _logger.Debug($"Target trait: {action.TargetTraitId} wasn't found on the record trait data so adding it now.");

                //grab the target trait
                var recordTypeTraits = await _storage.GetRecordTypeTraits(_record.RecordType).ConfigureAwait(false);
                var targetRecordtypeTrait = recordTypeTraits.FirstOrDefault(x => x.TraitId == action.TargetTraitId);
                var targetTrait = targetRecordtypeTrait?.Trait;
                if (targetRecordtypeTrait != null && targetTrait != null)
                {
                    //create trait data and add it to the record and the target trait data list
                    IMutableTraitData traitData = null;
                    // Blob and any other data type throw NotSupportedException, which is not
                    // caught here and propagates out of the action.
                    switch (targetTrait.DataType)
                    {
                        case DataType.String:
                            traitData = new MutableStringTraitData(targetTrait, null);
                            break;
                        case DataType.Number:
                            traitData = new MutableNumberTraitData(targetTrait);
                            break;
                        case DataType.Decimal:
                            traitData = new MutableDecimalTraitData(targetTrait);
                            break;
                        case DataType.Bool:
                            traitData = new MutableBoolTraitData(new BoolTraitData(targetTrait));
                            break;
                        case DataType.DateTime:
                            traitData = new MutableDateTimeTraitData(targetTrait);
                            break;
                        case DataType.GeoSpatial:
                            traitData = new MutableGeospatialTraitData(targetTrait);
                            break;
                        default:
                            throw new NotSupportedException($"Cant set values for target conditions of type: {targetTrait.DataType}");
                    }

                    // The record is changed in memory first, then persisted as a whole, before the
                    // new value is set below.
                    _record.Add(targetRecordtypeTrait, traitData);
                    targetTraitDatas.Add(traitData);
                    await _storage.Update(_record.ToImmutableObject()).ConfigureAwait(false);
                }
            }

            // Without storage, a missing target cannot be created, so the list stays empty and
            // only a warning is logged.
            if (targetTraitDatas.Count > 0)
            {
                //now set the value on all of the trait data
                foreach (var traitData in targetTraitDatas)
                {
                    // Values are set one after another; SetValue catches its own failures, so one
                    // failing entry does not stop the rest.
                    await SetValue(traitData, action.Data);
                }
            }
            else
            {
                _logger.Warn($"Failed to find/create trait data for target trait: {action.TargetTraitId} and record: {_record.Id}.");
            }
        }

        /// <summary>
        /// DisplayStyle resets the record style and rebuilds it from sibling executors; Style
        /// applies the style carried in the action's data.
        /// </summary>
        private async Task ExecuteStyleAction(ConditionalAction action)
        {
            var currentStyle = _record.Style;

            if (action.Type == ConditionalActionType.DisplayStyle)
            {
                // After clearing, the siblings' Style actions are reapplied in list order, so the
                // last one that sets a style wins.
                _record.Style = null;

                if (_conditions.Invoke()?.Count > 0)
                {
                    foreach (var conditionalLogicExecutor in _conditions.Invoke())
                    {
                        // Skips itself so that this executor's own actions are not replayed here.
                        if (conditionalLogicExecutor == this) continue;
                    
                        // Only Style actions of siblings whose stored result selects that branch
                        // are replayed; their ConditionsRequirementMet is read as is, not
                        // re-evaluated.
                        if (conditionalLogicExecutor.FormConditionMetaData?.ThenActions?.Length > 0 &&
                            conditionalLogicExecutor.FormConditionMetaData.ThenActions.Any(a => a.Type == ConditionalActionType.Style) &&
                            conditionalLogicExecutor.ConditionsRequirementMet)
                        {
                            foreach (var styleAction in conditionalLogicExecutor.FormConditionMetaData.ThenActions.Where(a => a.Type == ConditionalActionType.Style))
                            {
                                await conditionalLogicExecutor.ExecuteStyleAction(styleAction);
                            }
                        }

                        if (conditionalLogicExecutor.FormConditionMetaData?.ElseActions?.Length > 0 &&
                            conditionalLogicExecutor.FormConditionMetaData.ElseActions.Any(a => a.Type == ConditionalActionType.Style) &&
                            !conditionalLogicExecutor.ConditionsRequirementMet)
                        {
                            foreach (var styleAction in conditionalLogicExecutor.FormConditionMetaData.ElseActions.Where(a => a.Type == ConditionalActionType.Style))
                            {
                                await conditionalLogicExecutor.ExecuteStyleAction(styleAction);
                            }
                        }
                    }
                }

                // Persists only when a style existed before and none was reapplied; a replayed
                // Style action persists through its own executor when it changes the style.
                if (currentStyle != null && _record.Style is null && _storage != null)
                {
                    await _storage.Update(_record.ToImmutableObject());
                }
            }
            else
            {
                StyleMetaData style = null;

                // Data is either a StyleMetaData or a Newtonsoft JObject that is converted to one;
                // anything else is logged and leaves the style untouched.
                switch (action.Data)
                {
                    case StyleMetaData sd:
                        style = sd;
                        break;
                    case JObject jo:
                        style = jo.ToObject<StyleMetaData>();
                        break;
                    default:
                        _logger.Warn($"Unable to extract style from {action.Data}");
                        _logger.Error("Failed to extract style from conditional action meta data");
                        return;
                }

                _logger.Info("Setting conditional record style");
                _record.Style = style;

                // Compares with the style that existed before this call and writes to storage only
                // when they differ and storage exists.
                if (currentStyle != style && _storage != null)
                {
                    await _storage.Update(_record.ToImmutableObject());
                }
            }
        }

        /// <summary>
        /// Converts setValue to the trait data's type and writes it with matching display text,
        /// persisting only on change except for dates. Any exception is logged and shown as an
        /// error toast instead of being rethrown.
        /// </summary>
        private async Task SetValue(IMutableTraitData traitData, object setValue)
        {
            try
            {
                switch (traitData)
                {
                    case MutableBoolTraitData td:
                        var boolValue = Convert.ToBoolean(setValue);
                        if (td.Value != boolValue)
                        {
                            td.Value = boolValue;
                            td.DisplayText = boolValue.ToString();
                            await UpdateTraitData(td);
                        }
                        break;
                    case MutableDateTimeTraitData td:

                        Func<DateTimeOffset, DateTimeValueTypes?, string> dateTimeStringConverter = (dateTime, dateTimeValueType) =>
                        {
                            switch (dateTimeValueType)
                            {
                                // A DateAndTime type shows the local time in short general form.
                                // Every other type, including null, shows only the date in
                                // MM/dd/yy form, from the offset's own clock time.
                                case DateTimeValueTypes.DateAndTime: return dateTime.LocalDateTime.ToString("g");
                                default: return dateTime.ToString("MM/dd/yy");
                            }
                        };

                        if (setValue is DateTimeOffset offset)
                        {
                            td.Value = offset;
                        }
                        else
                        {
                            // Values that are not already a DateTimeOffset go through
                            // Convert.ToDateTime and are then converted implicitly to
                            // DateTimeOffset on assignment.
                            var dt = Convert.ToDateTime(setValue);
                            td.Value = dt;
                        }

                        // Date values are always written and persisted, even when unchanged,
                        // unlike the other types.
                        td.DisplayText = dateTimeStringConverter(td.Value, td.DateType);
                        await UpdateTraitData(td);
                        
                        break;
                    case MutableDecimalTraitData td:
                        var dValue = Convert.ToDouble(setValue);
                        // float.Epsilon is the smallest positive single value, so almost any
                        // difference counts; 2.5 against 2.5 skips the update, 2.5 against 2.6
                        // writes.
                        if (Math.Abs(td.Value - dValue) > float.Epsilon)
                        {
                            td.Value = dValue;
                            // Display text follows the current culture, so 1234.5 may show as
                            // 1234,5.
                            td.DisplayText = dValue.ToString(System.Globalization.CultureInfo.CurrentCulture);
                            await UpdateTraitData(td);
                        }
                        break;
                    case MutableNumberTraitData td:
                        // Convert.ToInt64 rounds fractional input to the nearest even integer, so
                        // 2.5 becomes 2 and 3.5 becomes 4.
                        var iValue = Convert.ToInt64(setValue);
                        if (td.Value != iValue)
                        {
                            td.Value = iValue;
                            td.DisplayText = iValue.ToString();
                            await UpdateTraitData(td);
                        }
                        break;
                    case MutableStringTraitData td:
                        var stringValue = Convert.ToString(setValue);
                        if (td.Value != stringValue)
                        {
                            // Select-list strings are kept in Values and use the option's own
                            // text, not the raw input.
                            if (td.StringType == StringValueTypes.SelectList)
                            {
                                // The lookup is case-insensitive, so "yes" selects an option
                                // stored as "Yes" and stores "Yes".
                                var newSelectedOptionText = await GetMatchingSelectListItem(traitData.Trait, stringValue);
                                if (newSelectedOptionText is not null)
                                {
                                    td.Values = new[] { newSelectedOptionText.Text };
                                    td.DisplayText = newSelectedOptionText.Text;
                                }
                                else
                                {
                                    _logger.Warn($"Failed to find matching select list option for text: {stringValue}");
                                    // When no option matches, the selection and its display text
                                    // are cleared rather than left at their old values.
                                    td.Values = null;
                                    td.DisplayText = null;
                                }
                            }
                            else
                            {
                                td.Value = stringValue;
                                td.DisplayText = stringValue;
                            }

                            await UpdateTraitData(td);
                        }
                        break;
                    // Reached for trait data types without a case here, such as blob data; nothing
                    // is written.
                    default:
                        _logger.Error($"Nothing handled the set value action for {_conditionalRecordTypeTrait.GetTraitName()}");
                        _logger.Warn($"Failed to set conditional value {setValue} on {traitData.Trait.Name} ({GetType().Name})");
                        break;
                }
            }
            catch (Exception e)
            {
                _logger.Error("Failed to set conditional value", e);

                await ToastNotification.ShowError($"The 'set value' conditional logic failed for {traitData.Trait.Name}", "Form Condition Failed");
            }
        }

        /// <summary>
        /// Persists only the single trait data, not the whole record, and does nothing without
        /// storage.
        /// </summary>
        private async Task UpdateTraitData<T>(T traitData) where T : IMutableTraitData
        {
            if (_storage is not null)
            {
                await _storage.Update(traitData.ToImmutableObject());
            }
        }

        /// <summary>
        /// Runs the Then branch when the flag is true and the Else branch otherwise, each action
        /// awaited in array order.
        /// </summary>
        public async Task OnAllConditionsMetChanged(bool conditionsMet)
        {
            if (conditionsMet)
            {
                // A missing Then list is logged as a warning, while a missing Else list below is
                // only informational.
                if (FormConditionMetaData.ThenActions is null)
                {
                    _logger.Warn($"No 'then' conditional actions found to execute on {_conditionalRecordTypeTrait.GetTraitName()}");
                    return;
                }

                foreach (var thenActions in FormConditionMetaData.ThenActions)
                {
                    await ExecuteAction(thenActions);
                }
            }
            else
            {
                if (FormConditionMetaData.ElseActions is null)
                {
                    _logger.Info($"No 'else' conditional actions found to execute on {_conditionalRecordTypeTrait.GetTraitName()}");
                    return;
                }

                foreach (var elseActions in FormConditionMetaData.ElseActions)
                {
                    await ExecuteAction(elseActions);
                }
            }
        }

        /// <summary>
        /// Evaluates a filter and its nested filters recursively against the same trait data, since
        /// the one evaluator passed in is reused for every nested filter. A null root result
        /// returns null at once.
        /// </summary>
        public virtual bool? EvaluateCondition(TraitDataConditionEvaluator conditionEvaluator, TraitFilter filter)
        {
            var rootResult = conditionEvaluator.InternalEvaluateCondition(filter);
            if (!rootResult.HasValue) return null;

            if (filter.NestedFilters is null) return rootResult;

            // Short-circuits before the nested filters: And with a false root is false, Or with a
            // true root is true.
            if (filter.NestedLogic == LogicOperator.And && rootResult == false)
            {
                return false;
            }

            if (filter.NestedLogic == LogicOperator.Or && rootResult == true)
            {
                return true;
            }

            foreach (var nestedFilter in filter.NestedFilters)
            {
                // Nested null results match neither case below and are ignored.
                var nestedResult = EvaluateCondition(conditionEvaluator, nestedFilter);

                // Falls back to ChainLogic when NestedLogic is null; any operator other than Or or
                // And throws. For example, And with root true and nested [true, false] gives
                // false, while Or with root false and nested [false, null] falls through to the
                // root's false.
                switch (filter.NestedLogic ?? filter.ChainLogic)
                {
                    case LogicOperator.Or:
                        if (nestedResult == true) return true;
                        break;
                    case LogicOperator.And:
                        if (nestedResult == false) return false;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            // Reached when no nested result decided the outcome, so the root result stands.
            return rootResult;
        }

        /// <summary>
        /// Queries selectable template values whose metadata contains the text, then returns the
        /// first option whose text equals it, ignoring case; returns null when none matches.
        /// </summary>
        private async Task<SelectListItem> GetMatchingSelectListItem(Trait trait, string rawOptionText)
        {
            var list = await _storage.GetTemplateData(new TemplateDataQuery
            {
                TraitId = trait.Id,
                Type = TemplateDataType.SelectableValue,
                MetaDataContains = rawOptionText
            });
            
            foreach (var templateData in list)
            {
                var selectListData = templateData.ToSelectListData();
                if (selectListData.Value.Text.Equals(rawOptionText, StringComparison.CurrentCultureIgnoreCase))
                {
                    return selectListData.Value;
                }
            }
            
            return null;
        }
    }
}
