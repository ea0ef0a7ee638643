/*
 * Drives the first step of the form-condition editor, where the user builds the "if" part of a
 * conditional action. Load fetches the host's field options without hidden traits and rebuilds the
 * saved condition filters as AppliedConditionFilterViewModel items. It then hands this step to the
 * trait filter editor as its IFormFilterGroup. On the action button, each applied filter in the
 * editor is checked, the filters are applied, and the host moves on to the step that edits the
 * actions. GetAppliedTraitFilters needs Load to have run first, because the applied list is only
 * created there.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using LorroMex.Logging;
using Mvvm.Core.Notification;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Logic;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Template;
using Galsanex.ViewModel.Filtering;

namespace Galsanex.ViewModel.FormDesign.Conditions
{
    /// <summary>
    /// Read-only view of one saved condition filter, paired with the trait it resolves to and its
    /// position among all the conditions.
    /// </summary>
    public class AppliedConditionFilterViewModel : ViewModelBase, IAppliedTraitFilter
    {
        public AppliedConditionFilterViewModel(RecordTypeTrait recordTypeTrait, TraitFilter traitFilter, IList<TraitFilter> allConditions)
        {
            RecordTypeTrait = recordTypeTrait;
            TraitFilter = traitFilter;
            // Position and count come from the full metadata list, so filters that
            // LoadConditionFilters skips for having no matching trait still count. If an equal
            // filter appears twice, IndexOf gives both the first position.
            Index = allConditions.IndexOf(traitFilter);
            TotalConditions = allConditions.Count;
        }

        public int Index { get; }
        public int TotalConditions { get; }
        /// <summary>
        /// True for every condition except the last. For example, with three conditions, indexes 0
        /// and 1 show chain logic and index 2 does not.
        /// </summary>
        public bool ShowChainLogic => TotalConditions > Index + 1;
        public string DisplayText => ShowChainLogic ? $"{TraitFilter.DisplayName} {ChainLogicText}" : TraitFilter.DisplayName;
        public string ChainLogicText => TraitFilter.ChainLogic.ToString().ToLower();

        public TraitFilter TraitFilter { get; }
        public RecordTypeTrait RecordTypeTrait { get; }
    }


    public class AddFormConditionStep : EditFormConditionStep, IFormFilterGroup
    {
        private List<AppliedConditionFilterViewModel> _appliedFilters;

        public AddFormConditionStep(FormConditionEditorViewModel host) : base(host)
        {
            FilterEditorViewModel = App.Ioc.Get<TraitFilterEditorViewModel>();

            ActionButtonText = "Then...";
            // The header depends on whether the host was opened with an existing condition to
            // edit.
            HeaderText = host.Message.ConditionToEdit != null ? "Edit Conditional Logic" : "Add Conditional Logic";
        }

        public TraitFilterEditorViewModel FilterEditorViewModel { get; }


        #region IFormFilterGroup Implementation

        public RecordType RecordType => Host.RecordType;
        public IEnumerable<IEditableTraitFilter> TraitFilterOptions { get; set; }

        public IList<IAppliedTraitFilter> GetAppliedTraitFilters()
        {
            return _appliedFilters.Cast<IAppliedTraitFilter>().ToArray();
        }

        #endregion IFormFilterGroup Implementation


        public override async Task Load()
        {
            var fieldOptions = await Host.GetFieldOptions();

            // This is a deferred query, so hidden traits are filtered out each time the options
            // are enumerated, not once here.
            TraitFilterOptions = fieldOptions.Where(f => !f.RecordTypeTrait.Hidden);

            var metaData = Host.FormConditionMetaData;
            if (metaData?.ConditionFilters != null)
            {
                _appliedFilters = await LoadConditionFilters(metaData, Logger, Storage, RecordType);
            }
            else
            {
                _appliedFilters = new List<AppliedConditionFilterViewModel>();
            }

            // Runs last so the options and applied filters are in place when the editor receives
            // this group.
            await FilterEditorViewModel.Load(this);
        }

        /// <summary>
        /// Resolves each stored filter to the record type trait with its trait ID on this record
        /// type. A filter with no match is logged and left out, and when several match, the first
        /// is used.
        /// </summary>
        public static async Task<List<AppliedConditionFilterViewModel>> LoadConditionFilters(
            ConditionalActionMetaData formConditionMetaData, ILogger logger, ITemplateStorage storage, RecordType recordType)
        {
            var conditionFilters = new List<AppliedConditionFilterViewModel>();
            if (formConditionMetaData.ConditionFilters != null)
            {
                foreach (var filter in formConditionMetaData.ConditionFilters)
                {
                    // A mismatched record type ID is only logged; the lookup below still uses the
                    // current record type.
                    if (filter.RecordTypeId != null && filter.RecordTypeId != recordType.Id)
                    {
                        storage.Logger.Warn("Conditional logic was specified for a different RecordType ID");
                    }

                    var recordTypeTraitsWithTraitId = (await storage.GetRecordTypeTraits(
                        new RecordTraitQuery(filter.TraitId, recordType.Id))).ToArray();
                    if (recordTypeTraitsWithTraitId.Length == 0)
                    {
                        logger.Error("Failed to find recordType trait that matched condition filter");
                        continue;
                    }

                    if (recordTypeTraitsWithTraitId.Length > 1)
                    {
                        logger.Warn("Multiple recordType traits matched the condition filter on trait filter: " + (filter.DisplayName ?? filter.TraitId));
                    }

                    var recordTypeTrait = recordTypeTraitsWithTraitId.First();
                    conditionFilters.Add(new AppliedConditionFilterViewModel(recordTypeTrait, filter, formConditionMetaData.ConditionFilters));
                }
            }

            return conditionFilters;
        }

        /// <summary>
        /// Always enabled; validation happens on click, where any failure shows a warning.
        /// </summary>
        protected override bool CanExecuteActionButton(object arg)
        {
            return true;
        }

        protected override async Task OnActionButtonClick()
        {
            // Stops at the first problem: no filters at all, a filter with no field chosen, or a
            // field whose condition is invalid. Each case shows a warning and leaves the current
            // step in place.
            if (!FilterEditorViewModel.HasExistingFilters)
            {
                await UserNotification.ShowWarning($"If condition must be set to continue", "Invalid Condition");
                return;
            }

            foreach (var filter in FilterEditorViewModel.AppliedFilters)
            {
                if (filter.CurrentFilterControl == null)
                {
                    await UserNotification.ShowWarning(
                        $"Field must be selected before applying actions to the condition statement",
                        "Invalid Condition");
                    return;
                }

                if (filter.CurrentFilterControl?.IsValid == false)
                {
                    await UserNotification.ShowWarning(
                        $"Condition statement set on field {filter.CurrentFilterControl.RecordTypeTrait.GetTraitName()} is invalid",
                        "Invalid Condition");
                    return;
                }
            }

            // Applied before the step change, so the editor's filters are committed before
            // EditConditionalActionsStep is created.
            await FilterEditorViewModel.ApplyFilters();

            var nextStep = new EditConditionalActionsStep(Host);
            await Host.UpdateCurrentStep(nextStep);
        }
    }
}
