/*
 * Builds small one-page PDFs whose only font is one hand-made dictionary, and runs them through
 * the "edit-text-check" tool to see which text runs it reports as editable. For twelve standard
 * font names, each run is also replaced through the "edit" tool, and the result is reopened to
 * confirm that the font and position held. Every other case changes one font entry or the content
 * tail, and must yield no runs at all. A TrueType font with a ToUnicode map is admitted, and five
 * broken copies of it are then refused. Each passing check adds to a counter that is returned, and
 * the first failure throws.
 */
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.IO;

namespace Obsabex.Garnotia.LocalPdf;

internal static class OriginalFontBoundaryTests
{
    internal static int Run(string directory)
    {
        // Incremented only by Assert, so the returned value is the number of checks that passed.
        var count = 0;
        foreach (var name in new[]
        {
            "Helvetica", "Helvetica-Bold", "Helvetica-Oblique", "Helvetica-BoldOblique",
                 "Times-Roman", "Times-Bold", "Times-Italic", "Times-BoldItalic",
                 "Courier", "Courier-Bold", "Courier-Oblique", "Courier-BoldOblique",
        })
        {
            var path = Create("standard-" + name, name);
            var runs = ExtractTextRuns(path);
            // Create's default tail "T* ET" leaves T* as the last text operator, so exactly one
            // run is expected.
            Assert(runs.Length == 1 && runs[0].Text == "RINA HARTONO", "standard WinAnsi and terminal T-star: " + name);
            var run = runs[0];
            var changed = Path.Combine(directory, "changed-" + name + ".pdf");
            // The mark reuses the extracted run's geometry, size and Id, and passes the old text
            // as OriginalText so the edit can be matched to that run.
            PdfOperations.Execute(new PdfRequest("edit", [path], changed, Marks:
            [
                new(0, "replace-text", run.X, run.Y, run.Width, run.Height,
                    "RINA", run.Size, "#111827", SourceId: run.Id, OriginalText: run.Text)
            ]));
            var replaced = ExtractTextRuns(changed);
            // The list pattern requires exactly one run, and its font and origin must equal those
            // of the run it replaced.
            Assert(replaced is [var out1] && out1.Text == "RINA" && out1.Font == run.Font && out1.X == run.X && out1.Y == run.Y,
                "standard font original replacement reopens: " + name);
        }
        // Names outside the twelve accepted above, including a prefixed subset-style name, must
        // produce no editable run.
        foreach (var name in new[] { "Symbol", "ZapfDingbats", "CustomFont", "AAAAAA+Helvetica" })
            Assert(ExtractTextRuns(Create("reject-" + name, name)).Length == 0, "nonstandard Type1 rejected: " + name);
        // An empty /Widths array overrides the font's built-in metrics, so the run must not be
        // treated as a standard font.
        Assert(ExtractTextRuns(Create("custom-widths", "Helvetica", change: f => f.Elements["/Widths"] = new PdfArray())).Length == 0,
            "standard font override is not assigned built-in metrics");
        Assert(ExtractTextRuns(Create("missing-encoding", "Helvetica", change: f => f.Elements.Remove("/Encoding"))).Length == 0,
            "standard built-in encoding not guessed as WinAnsi");
        Assert(ExtractTextRuns(Create("encoding-dictionary", "Helvetica", change: f => f.Elements["/Encoding"] = new PdfDictionary())).Length == 0,
            "custom encoding dictionary rejected without reader exception");
        // A second Tj directly follows the first, so its position depends on the first string's
        // advance width.
        Assert(ExtractTextRuns(Create("dependent", "Helvetica", tail: "(FOLLOW) Tj ET")).Length == 0,
            "dependent horizontal text advance rejected");
        // Here T* comes before more text instead of ending the object, so the line advance is no
        // longer the final operator.
        Assert(ExtractTextRuns(Create("line-follow", "Helvetica", tail: "T* (FOLLOW) Tj ET")).Length == 0,
            "nonterminal line advance remains conservative");

        // Converts the font into a TrueType font with no /Encoding. It gets widths starting at
        // code 32, an embedded program referenced through a descriptor, and a ToUnicode map
        // sending codes 0x20–0x7E to U+0020 onward.
        var mapped = Create("mapped-simple", "Helvetica", change: font =>
        {
            font.Elements.SetName("/Subtype", "/TrueType");
            font.Elements.Remove("/Encoding");
            font.Elements.SetInteger("/FirstChar", 32);
            var widths = new PdfArray();
            // Codes 32 through 126 give 95 entries, one per code from FirstChar.
            for (var code = 32; code <= 126; code++) widths.Elements.Add(new PdfInteger(600));
            font.Elements["/Widths"] = widths;
            var descriptor = new PdfDictionary();
            var program = new PdfDictionary(font.Owner);
            program.CreateStream([0, 1, 0, 0]);
            // Registering the stream as an indirect object gives it the reference stored in the
            // descriptor on the next line.
            font.Owner.Internals.AddObject(program);
            descriptor.Elements["/FontFile2"] = program.Reference;
            font.Elements["/FontDescriptor"] = descriptor;
            var map = new PdfDictionary(font.Owner);
            map.CreateStream(Encoding.ASCII.GetBytes("1 beginbfrange <20> <7E> <0020> endbfrange"));
            font.Owner.Internals.AddObject(map);
            font.Elements["/ToUnicode"] = map.Reference;
        });
        Assert(ExtractTextRuns(mapped).Length == 1, "embedded simple font code mapping admitted without encoding substitution");
        // Each mutation reopens the admitted file and breaks exactly one part: the map, the
        // program, the widths, or the uniqueness of the mapping.
        foreach (var mutation in new[] { "no-map", "no-program", "no-widths", "duplicate-code", "duplicate-unicode" })
        {
            var path = Path.Combine(directory, "mapped-" + mutation + ".pdf");
            using (var document = PdfReader.Open(mapped, PdfDocumentOpenMode.Modify))
            {
                var font = document.Pages[0].Resources.Elements.GetDictionary("/Font")!.Elements.GetDictionary("/F1")!;
                if (mutation == "no-map") font.Elements.Remove("/ToUnicode");
                if (mutation == "no-program") font.Elements.Remove("/FontDescriptor");
                if (mutation == "no-widths") font.Elements.Remove("/Widths");
                // "duplicate-code" maps code 0x42 to two different characters and covers it again
                // in the range; "duplicate-unicode" maps codes 0x42 and 0x55 to the same U+0055.
                if (mutation.StartsWith("duplicate-", StringComparison.Ordinal))
                    font.Elements.GetDictionary("/ToUnicode")!.Stream.Value = Encoding.ASCII.GetBytes(
                        mutation == "duplicate-code"
                            ? "2 beginbfchar <42> <0042> <42> <0043> endbfchar 1 beginbfrange <20> <7E> <0020> endbfrange"
                            : "2 beginbfchar <42> <0055> <55> <0055> endbfchar");
                document.Save(path);
            }
            Assert(ExtractTextRuns(path).Length == 0, "ambiguous/incomplete simple font rejected: " + mutation);
        }
        return count;

        // Throwing stops the run, so later checks never execute after a failure.
        void Assert(bool value, string label)
        {
            if (!value) throw new InvalidOperationException(label);
            count++;
            Console.WriteLine("PASS " + label);
        }

        // The change callback edits the font before it is registered as /F1. The content sets 12
        // pt at 40,700 and shows "RINA HARTONO" followed by the tail. An existing file with the
        // same name is overwritten.
        string Create(string name, string fontName = "Helvetica", string tail = "T* ET", Action<PdfDictionary>? change = null)
        {
            var path = Path.Combine(directory, name + ".pdf");
            using var document = new PdfDocument();
            var page = document.AddPage();
            var font = new PdfDictionary(document);
            font.Elements.SetName("/Type", "/Font");
            font.Elements.SetName("/Subtype", "/Type1");
            font.Elements.SetName("/BaseFont", "/" + fontName);
            font.Elements.SetName("/Encoding", "/WinAnsiEncoding");
            change?.Invoke(font);
            var fonts = new PdfDictionary(document);
            fonts.Elements["/F1"] = font;
            page.Resources.Elements["/Font"] = fonts;
            page.Contents.ReplaceContent(ContentReader.ReadContent(Encoding.ASCII.GetBytes(
                "BT /F1 12 Tf 1 0 0 1 40 700 Tm (RINA HARTONO) Tj " + tail)));
            document.Save(path);
            return path;
        }
    }

    /// <summary>
    /// The output path is a placeholder string, and Rotation is set to 0 in place of the record's
    /// default of 90.
    /// </summary>
    internal static EditorTextRun[] ExtractTextRuns(string file) =>
        PdfOperations.Execute(new PdfRequest("edit-text-check", [file], "unused", Rotation: 0)).TextRuns;
}
