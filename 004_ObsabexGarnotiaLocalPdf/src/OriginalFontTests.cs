/*
 * Rewrites page 0 of the given source PDF so each Tj becomes a TJ array with a kerning value in
 * the middle. It then checks that the tools still see one editable run per string. Against that
 * file, it replaces the first run through a mark, and checks that the neighbouring run and its
 * content operator are unchanged. It then tries every local font from
 * LocalEditorFonts.Available(), four rejected font/text combinations, and the FitText shrinking
 * path. Rejected edits must throw InputException and leave no output file. The number of passing
 * checks is returned.
 */
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;

namespace Obsabex.Garnotia.LocalPdf;

internal static class OriginalFontTests
{
    internal static int Run(string source, string directory)
    {
        var count = 0;
        void Assert(bool value, string name)
        {
            if (!value) throw new InvalidOperationException(name);
            Console.WriteLine("PASS " + name);
            count++;
        }

        var tjPath = Path.Combine(directory, "tj-source.pdf");
        using (var document = PdfReader.Open(source, PdfDocumentOpenMode.Modify))
        {
            var content = ContentReader.ReadContent(document.Pages[0]);
            var replacement = new CSequence();
            foreach (var item in content)
            {
                if (item is COperator { Name: "Tj" } op && op.Operands[0] is CString value)
                {
                    // Parsing "[] TJ" yields a ready TJ operator with an empty array operand,
                    // which is then filled.
                    var kerned = (COperator)ContentReader.ReadContent(Encoding.ASCII.GetBytes("[] TJ\n"))[0];
                    var array = (CArray)kerned.Operands[0];
                    // The string is split after its first two characters with a kerning value of
                    // 20 between the halves, so every Tj string needs at least two characters.
                    array.Add(new CString { Value = value.Value[..2], CStringType = CStringType.String });
                    array.Add(new CInteger { Value = 20 });
                    array.Add(new CString { Value = value.Value[2..], CStringType = CStringType.String });
                    replacement.Add(kerned);
                }
                else replacement.Add(item);
            }
            document.Pages[0].Contents.ReplaceContent(replacement);
            document.Save(tjPath);
        }
        var runs = PdfOperations.Execute(new PdfRequest("edit-text-check", [tjPath], "unused", Rotation: 0)).TextRuns;
        // Exactly two runs are expected, and the first must join both halves despite the kerning
        // element.
        Assert(runs.Length == 2 && runs[0].Text == "OBSABEX GARNOTIA - EDITOR TEST", "TJ strings and kerning decode as one editable run");
        var source0 = runs[0];

        var mark = new EditorMark(0, "replace-text", source0.X, source0.Y, source0.Width, source0.Height, "OBSABEX GARNOTIA", source0.Size, "#111827", SourceId: source0.Id, OriginalText: source0.Text);
        var subset = Path.Combine(directory, "tj-subset.pdf");
        PdfOperations.Execute(new PdfRequest("edit", [tjPath], subset, Marks: [mark]));
        var updated = PdfOperations.Execute(new PdfRequest("edit-text-check", [subset], "unused", Rotation: 0)).TextRuns;
        // Characters is copied from the original before comparing, because record equality
        // compares arrays by reference and the re-extracted array is a new instance.
        Assert(updated[0].Text == mark.Text && updated[1] with { Characters = runs[1].Characters } == runs[1],
            "TJ replacement preserves all neighboring layout/text/font fields");
        // The run's Id is used as an index into the page's content sequence, so the operator at
        // that position must print identically before and after.
        using (var original = PdfReader.Open(tjPath, PdfDocumentOpenMode.Modify))
        using (var edited = PdfReader.Open(subset, PdfDocumentOpenMode.Modify))
            Assert(ContentReader.ReadContent(original.Pages[0])[runs[1].Id].ToString() == ContentReader.ReadContent(edited.Pages[0])[runs[1].Id].ToString(),
                "untouched TJ operand and kerning remain identical");

        // Each local font must show the new text and remove the old one, while the second run
        // keeps its text, origin and font.
        foreach (var local in LocalEditorFonts.Available())
        {
            var path = Path.Combine(directory, "local-font-" + local.Replace(' ', '-') + ".pdf");
            PdfOperations.Execute(new PdfRequest("edit", [tjPath], path, Marks: [mark with { Text = "Zqx 789", LocalFont = local }]));
            var changedRuns = PdfOperations.Execute(new PdfRequest("edit-text-check", [path], "unused", Rotation: 0)).TextRuns;
            Assert(changedRuns.Any(r => r.Text == "Zqx 789") &&
                   !changedRuns.Any(r => r.Text == runs[0].Text) &&
                   changedRuns.Any(r => r.Text == runs[1].Text && r.X == runs[1].X && r.Y == runs[1].Y && r.Font == runs[1].Font),
                "new characters using explicit local font: " + local);
        }
        // A relative path, an unknown font, a 200-character text and a Greek character with Arial
        // are each expected to be refused.
        foreach (var invalid in new[]
        {
            mark with { LocalFont = "../times.ttf" },
            mark with { LocalFont = "Missing Font" },
            mark with { LocalFont = "Arial", Text = new string('W', 200) },
            mark with { LocalFont = "Arial", Text = "Ω" },
        })
        {
            var rejected = false;
            // The current count makes each rejected output name distinct.
            var rejectedPath = Path.Combine(directory, "rejected-local-" + count + ".pdf");
            try { PdfOperations.Execute(new PdfRequest("edit", [tjPath], rejectedPath, Marks: [invalid])); }
            catch (InputException) { rejected = true; }
            Assert(rejected && !File.Exists(rejectedPath), "invalid local font/text rejected without publication");
        }

        // With FitText, 30 W characters must fit within the original width plus a 0.1 tolerance,
        // at a smaller size that is still at least 6.
        var fittedPath = Path.Combine(directory, "fitted-local.pdf");
        PdfOperations.Execute(new PdfRequest("edit", [tjPath], fittedPath,
            Marks: [mark with { LocalFont = "Arial", Text = new string('W', 30), FitText = true }]));
        var fitted = PdfOperations.Execute(new PdfRequest("edit-text-check", [fittedPath], "unused", Rotation: 0)).TextRuns.First();
        Assert(fitted.Text == new string('W', 30) && fitted.Width <= source0.Width + .1 &&
               fitted.Size < source0.Size && fitted.Size >= 6,
            "explicit fit option shrinks text within original region");
        // Even with FitText, 200 W characters must be refused rather than written at an unreadable
        // size.
        var tooSmallRejected = false;
        var tooSmallPath = Path.Combine(directory, "tiny-rejected.pdf");
        try
        {
            PdfOperations.Execute(new PdfRequest("edit", [tjPath], tooSmallPath,
                Marks: [mark with { LocalFont = "Arial", Text = new string('W', 200), FitText = true }]));
        }
        catch (InputException) { tooSmallRejected = true; }
        Assert(tooSmallRejected && !File.Exists(tooSmallPath), "fit rejects unreadably small text without output");
        return count;
    }
}
