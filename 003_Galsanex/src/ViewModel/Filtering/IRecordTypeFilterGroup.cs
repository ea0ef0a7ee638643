/*
 * Groups the editable trait filters of one record type and returns the trait filters currently
 * applied as a list.
 */
using System.Collections.Generic;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;

namespace Galsanex.ViewModel.Filtering;

public interface IRecordTypeFilterGroup
{
    RecordType RecordType { get; }

    IEnumerable<IEditableTraitFilter> TraitFilterOptions { get; }

    IList<IAppliedTraitFilter> GetAppliedTraitFilters();
}
