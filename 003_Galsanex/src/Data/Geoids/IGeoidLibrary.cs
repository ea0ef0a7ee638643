using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Galsanex.Data.Geoids;

/// <summary>
/// Lists, downloads, loads, imports and deletes geoid models kept under GeoidsDirectory.
/// </summary>
public interface IGeoidLibrary
{
    string GeoidsDirectory { get; }
    Task<IReadOnlyList<GeoidInfo>> GetDownloadedGeoidsAsync();
    Task<IReadOnlyList<GeoidInfo>> GetOnlineGeoidsAsync();
    /// <summary>
    /// Returns null when no downloaded geoid matches the given model name.
    /// </summary>
    Task<GeoidInfo?> FindDownloadedByModelNameAsync(string geoidId);
    Task<IGeoid> LoadByModelNameAsync(string geoidId);
    Task<IGeoid> LoadFromFileAsync(string filePath);
    Task<GeoidInfo> DownloadAsync(GeoidInfo geoid, IProgress<int>? progress = null, CancellationToken token = default);
    /// <summary>
    /// Nullable result: callers must handle the case where the model could not be made available.
    /// </summary>
    Task<GeoidInfo?> EnsureModelDownloadedAsync(string geoidId, IProgress<int>? progress = null, CancellationToken token = default);
    Task DeleteAsync(GeoidInfo geoid);
    /// <summary>
    /// Copies an external geoid file into the managed geoids directory and
    /// returns the destination path. Used when the user picks a geoid from
    /// outside Galsanex's sandbox (eg. via a file picker) so the file is owned
    /// by Galsanex and survives later moves / permission revocations.
    /// </summary>
    Task<string?> ImportFromFileAsync(string sourceFilePath);
}
