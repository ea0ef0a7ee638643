/*
 * Event data that carries an offline layer, which may be null.
 */
using System;
using Galsanex.ViewModel.Map; using Galsanex;

namespace Galsanex.Services;

public class OfflineLayerEventArgs : EventArgs
{
    public OfflineLayer? OfflineLayer { get; set; }
}
