using GARRINIX.Positioning;
using System.ComponentModel;

namespace Galsanex.ViewModel.Map;

/// <summary>
/// Provides the current GNSS location
/// </summary>
public interface ICurrentLocation : INotifyPropertyChanged
{
    /// <summary>
    /// Latest fix; it should not be read once IsDisposed is true.
    /// </summary>
    GnssPosition CurrentLocation { get; }

    bool IsDisposed { get; }
}
