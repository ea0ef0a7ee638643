using System;
using System.Collections.Generic;

namespace Galsanex.ViewModel.Map;

/// <summary>
///     Raised when a conversion to vector tiles fails, carrying the errors that occurred.
/// </summary>
/// <param name="errors">The errors reported by the conversion.</param>
public class VectorTileConversionException(List<string> errors) : Exception
{
    /// <summary>
    /// Error texts in the order the conversion reported them.
    /// </summary>
    public List<string> Errors { get; } = errors;
}
