/*
 * Runs a functional self-check of PdfOperations.Execute against a synthetic three-page PDF built
 * in a fresh temporary folder. It makes the source PDF, hashes it, then sends one request per
 * operation and reopens each result with PdfSharp to check page count, order, rotation and
 * geometry. Requests that should fail must throw InputException and leave no output file. The last
 * check confirms the source bytes never changed, and the method returns 0 only when every check
 * passes.
 */
namespace Obsabex.Garnotia.LocalPdf;

internal static class WorkerTests
{
    internal static int Run()
    {
        // The N-format GUID gives each run its own folder. The folder is not deleted, and its path
        // is printed at the end so the output files can be inspected.
        var root = Path.Combine(Path.GetTempPath(), "garnotia-functional-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var source = Path.Combine(root, "source.pdf");
        using (var document = new PdfSharp.Pdf.PdfDocument())
        {
            // Widths of 400, 410 and 420 points let later checks identify a page by its width; for
            // example, a 420-point page came from source page 3.
            for (var i = 0; i < 3; i++) document.AddPage().Width = PdfSharp.Drawing.XUnit.FromPoint(400 + i * 10);
            document.Save(source);
        }
        // The hash is taken before any operation runs, so the final comparison shows that no
        // operation wrote to the source file.
        var originalHash = System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(source));
        var tests = 0;
        // The first failed check throws and ends the run, so tests counts only checks that passed.
        void Check(bool condition, string name) { if (!condition) throw new InvalidOperationException("FAIL " + name); Console.WriteLine("PASS " + name); tests++; }
        string P(string name) => Path.Combine(root, name + ".pdf");
        PdfReply RunRequest(PdfRequest request) => PdfOperations.Execute(request);

        Check(RunRequest(new("merge", [source, source], P("merge"), "")).Pages == 6, "merge repeated source: six pages");
        // The last array gives one angle per source: 90 for the first copy and 270 for the second.
        // The next check expects pages 0–2 at 90 and pages 3–5 at 270.
        Check(RunRequest(new("merge", [source, source], P("merge-rotated"), "", "", 90, 20, "", "", null, new[] { 90, 270 })).Pages == 6, "merge rotated sources");
        using (var merged = PdfSharp.Pdf.IO.PdfReader.Open(P("merge-rotated"), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
            Check(Enumerable.Range(0, 6).All(i => merged.Pages[i].Rotate == (i < 3 ? 90 : 270)), "merge rotates every page in each source");
        // One angle for two sources and a 45-degree angle are both expected to throw before any
        // file is written.
        foreach (var bad in new[] { new[] { 90 }, new[] { 45, 0 } })
        {
            var rejected = false;
            try { RunRequest(new("merge", [source, source], P("bad-merge-angle"), "", "", 90, 20, "", "", null, bad)); } catch (InputException) { rejected = true; }
            Check(rejected && !File.Exists(P("bad-merge-angle")), "invalid merge rotations rejected");
        }
        Check(RunRequest(new("extract", [source], P("extract"), "3,1")).Pages == 2, "extract selected pages");
        // "3,1" must yield the 420-point page first and the 400-point page second, so the
        // selection order is kept, not sorted.
        using (var extracted = PdfSharp.Pdf.IO.PdfReader.Open(P("extract"), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import)) Check(extracted.Pages[0].Width.Point == 420 && extracted.Pages[1].Width.Point == 400, "extract order");
        Check(RunRequest(new("remove", [source], P("remove"), "2")).Pages == 2, "remove page");
        Check(RunRequest(new("organize", [source], P("organize"), "3,1,1")).Pages == 3, "organize including duplicate");
        // Judging by the widths checked below, PagePlacement(1, 2, …) is the zero-based third page
        // of source 1. It is placed twice with separate rotations of 90 and 180.
        Check(RunRequest(new("organize", [source, source], P("layout"), "", "", 90, 20, "", "", new[] { new PagePlacement(1, 2, 90), new PagePlacement(0, 0, 0), new PagePlacement(1, 2, 180) })).Pages == 3, "visual layout multi-source duplicate");
        using (var layout = PdfSharp.Pdf.IO.PdfReader.Open(P("layout"), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
            Check(layout.Pages[0].Width.Point == 420 && layout.Pages[1].Width.Point == 400 && layout.Pages[0].Rotate == 90 && layout.Pages[2].Rotate == 180, "visual layout order and independent rotations");
        // The (-1, -1, 90) entry inserts a blank page, which the check below expects to be about
        // A4 size (595 by 842 points, within 2) and turned 90 degrees.
        Check(RunRequest(new("organize", [source, source, source], P("blank-layout"), "", "", 90, 20, "", "", new[] { new PagePlacement(2, 2, 270), new PagePlacement(-1, -1, 90), new PagePlacement(0, 0, 0) })).Pages == 3, "organizer three sources and blank insertion");
        using (var blank = PdfSharp.Pdf.IO.PdfReader.Open(P("blank-layout"), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
        {
            Check(blank.Pages[0].Width.Point == 420 && blank.Pages[0].Rotate == 270 && blank.Pages[2].Width.Point == 400, "organizer reordered sources preserve geometry");
            Check(Math.Abs(blank.Pages[1].Width.Point - 595) < 2 && Math.Abs(blank.Pages[1].Height.Point - 842) < 2 && blank.Pages[1].Rotate == 90, "blank A4 dimensions and rotation");
        }
        // A layout holding only a blank page is valid even though every original page is dropped.
        Check(RunRequest(new("organize", [source], P("only-blank"), "", "", 90, 20, "", "", [new(-1, -1)])).Pages == 1, "remove all originals and retain blank");
        // Each layout is expected to be rejected: an empty list, source 2 when only one source
        // exists, page -1 or 3 outside the range 0–2, 45-degree turns, and -1 or -2 markers not in
        // the (-1, -1) blank form.
        foreach (var invalid in new[] { [], new[] { new PagePlacement(2) }, new[] { new PagePlacement(0, -1) }, new[] { new PagePlacement(0, 3) }, new[] { new PagePlacement(0, 0, 45) }, new[] { new PagePlacement(-1) }, new[] { new PagePlacement(-1, -1, 45) }, new[] { new PagePlacement(-2, -1) } })
        {
            var rejected = false;
            try { RunRequest(new("organize", [source], P("invalid-layout"), "", "", 90, 20, "", "", invalid)); } catch (InputException) { rejected = true; }
            Check(rejected && !File.Exists(P("invalid-layout")), "invalid visual layout rejected without output");
        }
        RunRequest(new("rotate", [source], P("rotate"), "2"));
        using (var rotated = PdfSharp.Pdf.IO.PdfReader.Open(P("rotate"), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import)) Check(rotated.Pages[0].Rotate == 0 && rotated.Pages[1].Rotate == 90, "rotate only selected page");
        RunRequest(new("crop", [source], P("crop"), "1"));
        // The first page is 400 points wide, so a CropBox width of 360 means the crop removed 40
        // points.
        using (var cropped = PdfSharp.Pdf.IO.PdfReader.Open(P("crop"), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import)) Check(cropped.Pages[0].CropBox.Width == 360, "crop geometry");
        Check(RunRequest(new("numbers", [source], P("numbers"), "")).Pages == 3, "page numbers save/reopen");
        Check(RunRequest(new("watermark", [source], P("watermark"), "", "SYNTHETIC")).Pages == 3, "watermark save/reopen");
        Check(RunRequest(new("compress", [source], P("compress"), "")).Pages == 3, "lossless compression save/reopen");
        RunRequest(new("protect", [source], P("protect"), "", "", 90, 20, "", "synthetic-only-password"));
        var wrong = false;
        // Opening with the wrong password must throw PdfReaderException, which shows the output
        // really is encrypted.
        try { using (PdfSharp.Pdf.IO.PdfReader.Open(P("protect"), "wrong", PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import)) { } } catch (PdfSharp.Pdf.IO.PdfReaderException) { wrong = true; }
        Check(wrong, "protected result rejects wrong password");
        // The input here is the protected output from above, and the password goes in a different
        // argument slot than for protect.
        Check(RunRequest(new("unlock", [P("protect")], P("unlock"), "", "", 90, 20, "synthetic-only-password")).Pages == 3, "unlock with authorized password");
        using (var unlocked = PdfSharp.Pdf.IO.PdfReader.Open(P("unlock"), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import)) Check(unlocked.PageCount == 3, "unlocked opens without password");
        var splitZip = Path.Combine(root, "split.zip");
        RunRequest(new("split", [source], splitZip, ""));
        // A split writes a ZIP with one entry per page, so three pages give three entries.
        using (var zip = System.IO.Compression.ZipFile.OpenRead(splitZip)) Check(zip.Entries.Count == 3, "split ZIP contains three PDFs");
        var emptyRejected = false;
        // "1-3" would remove every page, so an empty result must be refused before any file is
        // created.
        try { RunRequest(new("remove", [source], P("empty"), "1-3")); } catch (InputException) { emptyRejected = true; }
        Check(emptyRejected && !File.Exists(P("empty")), "remove all rejected without output");
        var overwrite = false;
        // Using the source as the output path must throw, which also keeps the final hash check
        // meaningful.
        try { RunRequest(new("compress", [source], source, "")); } catch (InputException) { overwrite = true; }
        Check(overwrite, "source overwrite rejected");
        // Each input is parsed against a page count of 3: 0 and 4 fall outside it, 2-1 is
        // reversed, 1,1 repeats a page with the third argument false, "a" is not a number, and the
        // last range runs far past the end.
        foreach (var bad in new[] { "0", "4", "2-1", "1,1", "a", "1-999999999" })
        {
            var invalid = false;
            try { PdfOperations.ParsePages(bad, 3, false); } catch (InputException) { invalid = true; }
            Check(invalid, "invalid selection " + bad);
        }
        Check(originalHash.SequenceEqual(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(source))), "source SHA256 unchanged");
        // Invariant culture keeps the count formatting the same on every machine.
        Console.WriteLine(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{tests} checks passed. Synthetic artifacts: {root}"));
        return 0;
    }
}
