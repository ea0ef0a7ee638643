/*
 * A screen geometry view model that also carries one data object of any type, set once at
 * construction, and takes its key from that object's hash code.
 */
using CommunityToolkit.Mvvm.Input;
using GARRINIX.Devices;
using GARRINIX.Geometry; using Galsanex.Data;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Galsanex.Model;
using Galsanex.Properties;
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
    /// A null Data falls back to the base class's key; otherwise a Data whose hash code is 42 gives
    /// the key "42".
    /// </summary>
    public override string GetKey() => Data?.GetHashCode().ToString() ?? base.GetKey();
}
