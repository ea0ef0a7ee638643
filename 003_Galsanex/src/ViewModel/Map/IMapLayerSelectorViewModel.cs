/*
 * Layer selector that hosts a cascading selection of map layer options and finds, asynchronously,
 * the option matching a record or a screen geometry.
 */
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.ViewModel.Filtering;

namespace Galsanex.ViewModel.Map;

public interface IMapLayerSelectorViewModel : INotifyPropertyChanged, ICascadingSelectionHost
{
    ObservableCollection<MapLayerOption> LayerOptions { get; }

    Task<IRecordTypeLayerOption> FindMatchingLayerOption(RecordViewModel item);

    Task<IMapLayerOption> FindMatchingLayerOption(ScreenGeometryViewModel geometry);
}
