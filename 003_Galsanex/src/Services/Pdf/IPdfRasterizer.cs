using DorneBex.Core.IO;

namespace Galsanex.Services.Pdf;

/// <summary>
/// Renders a page of a PDF document to a PNG image file on the local filesystem. Used by the
/// georeferencing wizard to display the source document behind the neatline crop; this service is
/// strictly for visualization.
/// Declared in Core so Core's ViewModels don't depend on a platform-specific graphics implementation;
/// platform projects provide the implementation and register it.
/// </summary>
public interface IPdfRasterizer
{
    /// <summary>False on platforms where no implementation is registered (or the registered one is
    /// a no-op). The wizard hides the document-view toggle rather than showing an empty surface.</summary>
    bool IsSupported { get; }

    /// <summary>Total pixel size (at 72 DPI) and page count, without rendering. Used to compute the
    /// target render size and to check the page index is in range before raster cost is paid.</summary>
    /// <param name="pdfFile">PDF on disk.</param>
    /// <param name="cancellationToken">Standard async cancellation.</param>
    Task<PdfDocumentInfo> ReadInfoAsync(FilePath pdfFile, CancellationToken cancellationToken = default);

    /// <summary>Renders <paramref name="pageIndex"/> at the requested DPI and writes the result as a
    /// PNG to <paramref name="outputPng"/>. The caller picks one path per render and overwrites it
    /// with each subsequent call so we don't leak a temp file per re-render.
    ///
    /// <para><paramref name="dpi"/> is the actual rasterizer DPI; <paramref name="maxDimension"/> is
    /// a defensive cap applied after the DPI render (so if someone calls with a sub-optimal ratio we
    /// scale down rather than allocating an unbounded bitmap).</para></summary>
    /// <param name="pdfFile">PDF on disk.</param>
    /// <param name="pageIndex">0-based page index inside the PDF.</param>
    /// <param name="dpi">Rasterization DPI; passed straight to the underlying rasterizer's setting.</param>
    /// <param name="maxDimension">Defensive upper bound on the rendered width OR height in pixels;
    /// implementations scale to fit when the natural render exceeds this.</param>
    /// <param name="outputPng">Destination PNG path; overwritten if it exists.</param>
    /// <param name="cancellationToken">Standard async cancellation.</param>
    /// <returns>Path to the rendered PNG (same value as <paramref name="outputPng"/>).</returns>
    Task<FilePath> RasterizePageToPngAsync(
        FilePath pdfFile,
        int pageIndex,
        int dpi,
        int maxDimension,
        FilePath outputPng,
        CancellationToken cancellationToken = default);
}
