using System;

namespace Galsanex.Ioc;

/// <summary>
/// Thrown when project storage is unavailable.
/// </summary>
public class ProjectStorageUnavailableException(string message) : InvalidOperationException(message);
