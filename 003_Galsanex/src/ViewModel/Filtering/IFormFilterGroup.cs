/*
 * Filter group for one record type: editable trait filter options plus the filters currently
 * applied.
 */
using System.Collections.Generic;
using Galsanex.Storage.Model;

namespace Galsanex.ViewModel.Filtering
{
    public interface IFormFilterGroup
    {
        RecordType RecordType { get; }
        IEnumerable<IEditableTraitFilter> TraitFilterOptions { get; }
        IList<IAppliedTraitFilter> GetAppliedTraitFilters();
    }
}
