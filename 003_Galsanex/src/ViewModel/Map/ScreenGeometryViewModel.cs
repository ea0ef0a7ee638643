using CommunityToolkit.Mvvm.Input;
using DorneBex.Gis.Devices;
using DorneBex.Gis.Geometry;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Options;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel.Controls;
using Microsoft.Extensions.Logging;

namespace Galsanex.ViewModel.Map;

public class ScreenGeometryViewModel<T> : ScreenGeometryViewModel
{
    public ScreenGeometryViewModel(T data,
                                   IGeoLocator geoLocator,
                                   IAppSettings settings,
                                   IGeometry geometry,
                                   ILogger logger
                                  ) : base(geoLocator, settings, geometry, logger) => Data = data;

    public T Data { get; }

    /// <summary>
    /// The key comes from the data's hash code, so equal-hashing data share a key. When Data is
    /// null the base key is used.
    /// </summary>
    public override string GetKey() => Data?.GetHashCode().ToString() ?? base.GetKey();
}
