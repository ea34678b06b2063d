/*
 * Positional records hold the editor's data: page marks with optional point lists, extracted text
 * runs, page sizes, and page placements by source, page and rotation.
 */
namespace Obsabex.Garnotia.LocalPdf;

internal sealed record EditorPoint(double X, double Y);
/// <summary>
/// Points defaults to null even though its type is non-nullable, so code that reads a mark must
/// check Points before iterating it.
/// </summary>
internal sealed record EditorMark(int Page, string Kind, double X, double Y, double Width, double Height, string Text = "", double Size = 14, string Color = "#111827", EditorPoint[] Points = null!, int ImageIndex = 0, int SourceId = -1, string OriginalText = "", string LocalFont = "", bool FitText = false);
internal sealed record EditorTextRun(int Id, string Text, string Font, double X, double Y, double Width, double Height, double Size, string Characters, string MatchingLocalFont = "");
internal sealed record EditorPageSize(double Width, double Height);
internal sealed record PagePlacement(int Source, int Page = 0, int Rotation = 0);
