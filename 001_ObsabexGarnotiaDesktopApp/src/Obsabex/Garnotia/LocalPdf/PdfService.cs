namespace Obsabex.Garnotia.LocalPdf;

/// <summary>
/// Deterministic character box recovered from PDFium text geometry.
/// </summary>
internal sealed record PdfSearchBox(double X, double Y, double Width, double Height);

/// <summary>
/// One admitted page and its geometrically recovered match boxes.
/// </summary>
internal sealed record PdfSearchHit(
    int Page,
    string Snippet,
    int Id = 0,
    int SnippetMatch = 0,
    int MatchLength = 0,
    PdfSearchBox[]? Boxes = null);

/// <summary>
/// Summary of one page-local search.
/// </summary>
internal sealed record PdfSearchResult(
    PdfSearchHit[] Hits,
    int TextPages,
    int PartialPages,
    bool Truncated);

/// <summary>
/// Reply to a PDF open, save or edit request.
/// `Search` is populated for a page-local search request.
/// </summary>
internal sealed record PdfReply(
    bool Success,
    string Message,
    int Pages = 0,
    long Bytes = 0,
    EditorPageSize[]? PageSizes = null,
    EditorTextRun[]? TextRuns = null,
    string[]? LocalFonts = null,
    PdfSearchResult? Search = null);
