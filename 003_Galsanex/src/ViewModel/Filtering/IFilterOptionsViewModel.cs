/*
 * Screen view model for filter options that also hosts a cascading selection tree of selectable
 * filters. It holds additional applied filters, form filters and an origin record, loads its
 * options and recomputes the applied set asynchronously, and raises an event when that set
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel.Filtering;

public interface IFilterOptionsViewModel : ICascadingSelectionHost, IScreenViewModel<FilterOptionsMessage>, IScreenViewModel, IViewModel, IDisposable, INotifyPropertyChanged
{
    ObservableCollection<CascadingSelectionItem> SelectableFilters { get; }

    IList<CascadingSelectionItem> AdditionalAppliedFilter { get; }

    IList<RecordType> AffixedFormFilters { get; set; }

    Record OriginRecordFilter { get; }

    Task LoadFilterOptions();

    Task InvalidateAppliedFilters();

    event EventHandler<AsyncEventArgs> AppliedFiltersChanged;

    /// <summary>
    /// Read-only view, separate from the mutable AdditionalAppliedFilter list.
    /// </summary>
    IReadOnlyList<CascadingSelectionItem> AppliedFilters { get; }
}
