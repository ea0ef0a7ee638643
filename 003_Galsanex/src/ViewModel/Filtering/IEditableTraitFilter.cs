using System.Threading.Tasks;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Query;

namespace Galsanex.ViewModel.Filtering;

/// <summary>
/// Filters on one field; ApplyFilters replaces the applied set.
/// </summary>
public interface IEditableTraitFilter
{
    RecordTypeTrait RecordTypeTrait { get; }

    RecordType RecordType { get; }

    Task ClearAppliedFilters();

    Task ApplyFilters(params TraitFilter[] filters);
}
