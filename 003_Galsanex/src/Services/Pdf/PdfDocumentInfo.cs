namespace Galsanex.Services.Pdf;

/// <summary>
/// Represents basic information about a PDF document.
/// </summary>
/// <param name="PageCount">The total number of pages in the document.</param>
public sealed record PdfDocumentInfo(int PageCount);
