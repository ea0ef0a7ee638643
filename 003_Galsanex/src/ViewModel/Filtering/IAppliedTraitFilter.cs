using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Query;

namespace Galsanex.ViewModel.Filtering;

/// <summary>
/// An applied filter together with the form field it targets.
/// </summary>
public interface IAppliedTraitFilter
{
    TraitFilter TraitFilter { get; }

    RecordTypeTrait RecordTypeTrait { get; }
}
