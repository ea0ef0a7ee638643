/*
 * Wraps one record type trait as a field the user can choose in a form condition, with a display
 * name and a type description. Its filter methods build a new ConditionFilters array and assign a
 * copy of the host's FormConditionMetaData made with a with-expression, so every change goes
 * through the host's setter.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using Galsanex.Model;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Query;
using Galsanex.ViewModel.Filtering;

namespace Galsanex.ViewModel.FormDesign.Conditions
{
    public class ConditionalFilterOption : ViewModelBase, IEditableTraitFilter
    {
        private string _description;

        public ConditionalFilterOption(IFormConditionHost host, RecordTypeTrait recordTypeTrait)
        {
            Host = host;
            RecordTypeTrait = recordTypeTrait;
            RecordType = recordTypeTrait.RecordType;

            TraitName = recordTypeTrait.GetTraitName();
            // Falls back to the trait's own description when no display type name is returned.
            Description = ReservedTraits.ToDisplayTypeName(recordTypeTrait.Trait.DataType, recordTypeTrait.Trait.ValueType)
                          ?? recordTypeTrait.Trait.Description;
        }

        public IFormConditionHost Host { get; }

        public string TraitName { get; }

        public string Description
        {
            get => _description;
            set => Set(ref _description, value);
        }

        #region IEditableTraitFilter Implementation

        public RecordTypeTrait RecordTypeTrait { get; }
        public RecordType RecordType { get; }

        /// <summary>
        /// Removes only the filters matching both this trait's record type ID and its trait ID, and
        /// leaves a null filter list as is. The host metadata itself must be non-null.
        /// </summary>
        public Task ClearAppliedFilters()
        {
            if (Host.FormConditionMetaData.ConditionFilters == null)
            {
                return Task.CompletedTask;
            }

            var existingFilters = new List<TraitFilter>();
            foreach (var filter in Host.FormConditionMetaData.ConditionFilters)
            {
                if (filter.RecordTypeId != RecordTypeTrait.RecordTypeId || filter.TraitId != RecordTypeTrait.TraitId)
                {
                    existingFilters.Add(filter);
                }
            }

            Host.FormConditionMetaData = Host.FormConditionMetaData with
            {
                ConditionFilters = existingFilters.ToArray(),
            };

            return Task.CompletedTask;
        }

        public Task ApplyFilters(params TraitFilter[] filters)
        {
            var existingFilters =
                Host.FormConditionMetaData.ConditionFilters?.ToList() ?? new List<TraitFilter>();
            existingFilters.AddRange(filters);

            Host.FormConditionMetaData = Host.FormConditionMetaData with
            {
                ConditionFilters = existingFilters.Distinct().ToArray(),
            };
            return Task.CompletedTask;
        }

        #endregion IEditableTraitFilter Implementation
    }
}
