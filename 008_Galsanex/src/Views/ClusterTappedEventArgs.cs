/*
 * Event data carrying screen geometry view models, set once by the constructor and read through a
 * getter-only property.
 */
namespace Galsanex.Views;

using System;
using System.Collections.Generic;

using Galsanex.ViewModel.Map;

public class ClusterTappedEventArgs : EventArgs
{
    public ClusterTappedEventArgs(IEnumerable<ScreenGeometryViewModel> geometries)
    {
        Geometries = geometries;
    }

    public IEnumerable<ScreenGeometryViewModel> Geometries { get; }
}
