/*
 * Extends the viewport-aware map with the application, storage and search model, a nullable
 * selected record and origin, and all geometry of the current search. It also has a multi-select
 * mode and a way to clear all selections.
 */
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Galsanex.Model;

namespace Galsanex.ViewModel.Map;

public interface ISearchableMapViewModel : IViewportAwareMapViewModel
{
    IApplication App { get; }
    IProjectStorage Storage { get; }
    SearchViewModel SearchViewModel { get; }

    RecordScreenGeometry? SelectedRecord { get; set; }
    RecordViewModel? Origin { get; }
    IEnumerable<ScreenGeometryViewModel> AllCurrentSearchGeometry { get; }

    bool IsMultiSelectMode { get; set; }
    void ClearAllSelectedItems();
}
