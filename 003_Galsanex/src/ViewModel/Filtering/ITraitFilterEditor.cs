/*
 * Edits the trait filters of one record type filter group. It keeps an observable list of applied
 * filter options, builds a filter control for a trait, either new or asynchronously from an
 * existing filter, deletes options, and exposes a MatchAll flag.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Query;

namespace Galsanex.ViewModel.Filtering;

public interface ITraitFilterEditor : INotifyPropertyChanged
{
    ObservableCollection<EditableTraitFilterOption> AppliedFilters { get; }

    IRecordTypeFilterGroup RecordTypeFilterGroup { get; }

    Task<TraitFilterControlViewModel> LoadFilterControl(RecordTypeTrait recordTypeTrait, TraitFilter existingFilter);

    TraitFilterControlViewModel CreateFilterControl(RecordTypeTrait recordTypeTrait);

    void DeleteFilter(EditableTraitFilterOption item);

    bool MatchAll { get; }
}
