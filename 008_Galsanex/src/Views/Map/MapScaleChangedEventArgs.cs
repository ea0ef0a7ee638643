/*
 * Event argument types that carry a new MapScale or a new geographic bounding box to handlers;
 * each only stores the value it was constructed with.
 */
#nullable enable
using System;

namespace Galsanex.Views.Map;

public class MapScaleChangedEventArgs : EventArgs
{
    public MapScaleChangedEventArgs(MapScale mapScale)
    {
        MapScale = mapScale;
    }

    public MapScale MapScale { get; }
}

public class MapBoundsChangedEventArgs : EventArgs
{
    public MapBoundsChangedEventArgs(Galsanex.ViewModel.Map.GeographicBoundingBox bounds)
    {
        Bounds = bounds;
    }

    public Galsanex.ViewModel.Map.GeographicBoundingBox Bounds { get; }
}
