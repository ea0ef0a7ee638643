/*
 * Declares GeoTIFF processing steps. From image metadata it decides whether warping to WGS84 is
 * needed or can be skipped within a metre threshold. It also covers warping and 8-bit conversion,
 * both with optional progress callbacks.
 */
using System;
using System.Threading.Tasks;
using DorneBex.Core; using Galsanex.Ioc; using Mvvm.Core;
using OSGeo.GDAL;
using Galsanex.Services;

namespace Galsanex.Wpf.Services.GDAL;

public interface IGeoTiffWarpService
{
    Task<string> WarpToWgs84Async(string inputPath, GeoImageMetaData metadata, Action<string, long?, long?>? progressNotifier);
    bool RequiresWarp(GeoImageMetaData metadata);
    Task<bool> ShouldSkipWarpAsync(GeoImageMetaData metadata, double thresholdMeters = 1.0);
    Task<string> ConvertTo8BitAsync(string inputPath, Action<string, long?, long?>? progressNotifier);
}
