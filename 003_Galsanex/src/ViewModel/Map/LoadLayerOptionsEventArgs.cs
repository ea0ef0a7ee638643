/*
 * Event data carrying the observable collection of map layer options.
 */
using System;
using System.Collections.ObjectModel;

namespace Galsanex.ViewModel.Map;

/// <inheritdoc />
public class LoadLayerOptionsEventArgs(ObservableCollection<MapLayerOption> options) : EventArgs
{
    public ObservableCollection<MapLayerOption> Options { get; } = options;
}
