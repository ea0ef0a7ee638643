/*
 * CapturePhoto returns a disposable result or null, and the file path is then fetched from it
 * separately. PickPhoto returns a nullable path directly.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DorneBex.Core.IO;

namespace Galsanex.Services;

public interface IMediaService
{
    Task<IPhotoCaptureResult?> CapturePhoto(CancellationToken cancellationToken);
    Task<FilePath?> PickPhoto();
}

/// <summary>
/// IDisposable, so whoever receives a capture result must dispose it.
/// </summary>
public interface IPhotoCaptureResult : IDisposable
{
    Task<FilePath?> GetFilePath();
}
