/*
 * Pairs a trait filter with the record type trait it applies to; both are read-only.
 */
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Query;

namespace Galsanex.ViewModel.Filtering;

public interface IAppliedTraitFilter
{
    TraitFilter TraitFilter { get; }

    RecordTypeTrait RecordTypeTrait { get; }
}
