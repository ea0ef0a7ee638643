/*
 * Editable filter for one trait of one record type; it clears its applied filters or applies any
 * number of new ones asynchronously.
 */
using System.Threading.Tasks;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Query;

namespace Galsanex.ViewModel.Filtering;

public interface IEditableTraitFilter
{
    RecordTypeTrait RecordTypeTrait { get; }

    RecordType RecordType { get; }

    Task ClearAppliedFilters();

    Task ApplyFilters(params TraitFilter[] filters);
}
