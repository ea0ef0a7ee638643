using DorneBex.Core.IO;
using Galsanex.Diagnostics.Contracts;

namespace Galsanex.Services.Pdf;

/// <summary>
/// A stub implementation of <see cref="IPdfRasterizer"/> that throws <see cref="NotSupportedException"/> for all operations.
/// </summary>
public sealed class UnsupportedPdfRasterizer : IPdfRasterizer
{
    /// <inheritdoc/>
    public bool IsSupported => false;

    /// <inheritdoc/>
    [Pure]
    public Task<PdfDocumentInfo> ReadInfoAsync(FilePath pdfFile, CancellationToken cancellationToken = default)
    {
        // Callers should check IsSupported first; this type never returns a document and both
        // operations throw instead.
        throw new NotSupportedException("PDF rasterization is not supported on this platform.");
    }

    /// <inheritdoc/>
    [Pure]
    public Task<FilePath> RasterizePageToPngAsync(FilePath pdfFile, int pageIndex, int dpi, int maxDimension, FilePath outputPng, CancellationToken cancellationToken = default)
    {
        // Thrown before any file is touched, so outputPng is never created or overwritten.
        throw new NotSupportedException("PDF rasterization is not supported on this platform.");
    }
}
