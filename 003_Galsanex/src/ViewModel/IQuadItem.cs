/*
 * An item that exposes a geographic bounding box.
 */
using DorneBex.DataSync.IO; using Galsanex.ViewModel.Map; using Galsanex.Services;

namespace Galsanex.ViewModel;

public interface IQuadItem
{
    GeographicBoundingBox Box { get; }
}
