/*
 * Carries one tool invocation: tool name, input paths, output path, and optional per-tool settings
 * that have defaults.
 */
namespace Obsabex.Garnotia.LocalPdf;

sealed record PdfRequest(
    string Tool,
    string[] Inputs,
    string Output,
    string Pages = "",
    string Text = "",
    int Rotation = 90,
    double Margin = 20,
    string Password = "",
    string NewPassword = "",
    PagePlacement[]? Layout = null,
    int[]? FileRotations = null,
    EditorMark[]? Marks = null,
    string Quality = "original");
