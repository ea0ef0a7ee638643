/*
 * Event data carrying the bounding box to zoom to, plus a Handled flag.
 */
using MapControl;

namespace Galsanex.Wpf.Views;
using BoundingBox = MapControl.BoundingBox;

public class ZoomToBoundsEventArgs(BoundingBox bounds) : HandledEventArgs
{
    public BoundingBox Bounds { get; } = bounds;
}
