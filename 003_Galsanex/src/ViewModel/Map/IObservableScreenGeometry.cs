/*
 * Defines an enumerable, countable set of screen geometry that announces changes through an event.
 */
using System.Collections;

namespace Galsanex.ViewModel.Map;

public interface IObservableScreenGeometry : IEnumerable<ScreenGeometryViewModel>
{
    event EventHandler<ScreenGeometryCacheChangedEventArgs> Changed;

    int Count { get; }
}
