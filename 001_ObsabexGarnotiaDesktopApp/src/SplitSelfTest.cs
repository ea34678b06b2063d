/*
 * Writes an eight-page sample PDF into a fresh folder under the app directory, then runs
 * SplitPlan's grouping and selection parsing and SplitExport's file output against it. Each
 * expectation goes through Check or ExpectInvalid, which add a PASS line or throw
 * InvalidOperationException. The outer catch turns the first failure into one FAIL line, so the
 * checks after it do not run. Exported files are reopened with Windows.Data.Pdf to compare their
 * page counts and widths with the source. The report is written to split-selftest.txt whether the
 * run passes or fails.
 */
using System.Security.Cryptography;
using System.Text;
using Windows.Data.Pdf;
using Windows.Storage;

namespace Obsabex.Garnotia.Desktop.App;

internal static class SplitSelfTest
{
    /// <summary>
    /// Fixed grouping of 8 pages by 3 gives 3, 3 and then a remainder group of 2.
    /// </summary>
    private static readonly int[] FixedSizes = [3, 3, 2];

    internal static async Task RunAsync()
    {
        var report = new List<string>();
        // The "N" Guid format gives a new folder name on each run, so repeated runs do not share
        // outputs.
        var folder = Path.Combine(AppContext.BaseDirectory, "split-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            var source = Path.Combine(folder, "Contoh-8-halaman.pdf");
            CreateSample(source);
            var file = await StorageFile.GetFileFromPathAsync(source);
            var original = await PdfDocument.LoadFromFileAsync(file);
            // The source is hashed before any export so the last check can confirm that no export
            // rewrote it.
            var sourceHash = SHA256.HashData(File.ReadAllBytes(source));
            // These ranges leave pages 4 and 8 unselected, which the custom and combined checks
            // rely on.
            SplitRange[] ranges = [new(1, 3), new(5, 7)];
            var customGroups = SplitPlan.Create(8, SplitMode.Custom, ranges, 3, "", false);
            Check(customGroups.Length == 2 && customGroups[1].SequenceEqual([5, 6, 7]),
                "custom groups omit unselected pages", ref report);
            var fixedGroups = SplitPlan.Create(8, SplitMode.Fixed, ranges, 3, "", false);
            Check(fixedGroups.Select(group => group.Length).SequenceEqual(FixedSizes),
                "fixed groups keep remainder", ref report);
            Check(SplitPlan.Create(8, SplitMode.AllPages, ranges, 3, "", false).Length == 8,
                "extract all produces eight groups", ref report);
            // The input is out of order, repeats 3 and uses an en dash for its range, yet the
            // expected result is ascending and has no duplicates.
            Check(SplitPlan.ParseSelection("7, 1, 3–5, 3", 8).SequenceEqual([1, 3, 4, 5, 7]),
                "selection normalized and deduplicated in source order", ref report);
            var combined = SplitPlan.Create(8, SplitMode.Custom, ranges, 3, "", true);
            Check(combined.Length == 1 && combined[0].SequenceEqual([1, 2, 3, 5, 6, 7]),
                "combined custom preserves range order", ref report);
            ExpectInvalid(() => SplitPlan.ParseSelection("0", 8), "reject page zero", ref report);
            ExpectInvalid(() => SplitPlan.ParseSelection("9", 8), "reject missing page", ref report);
            ExpectInvalid(() => SplitPlan.ParseSelection("3-2", 8), "reject reversed range", ref report);
            ExpectInvalid(() => SplitPlan.ParseSelection("1,", 8), "reject trailing separator", ref report);
            ExpectInvalid(() => SplitPlan.ParseSelection("", 8), "reject empty selection", ref report);
            ExpectInvalid(() => SplitPlan.Create(8, SplitMode.Fixed, ranges, 0, "", false),
                "reject zero fixed size", ref report);
            // Combining 1000 pages with 2 more gives 1002 output pages, which is over the limit
            // the label names.
            ExpectInvalid(
                () => SplitPlan.Create(1000, SplitMode.Custom, new SplitRange[] { new(1, 1000), new(1, 2) }, 1, "", true),
                "reject output exceeding 1000 pages", ref report);
            var actual = await SplitExport.RunAsync(source, folder, "", fixedGroups, CancellationToken.None);
            Check(actual.Success && actual.Files.Length == 3, "real worker fixed split direct PDF files", ref report);
            for (var file_index = 0; file_index < actual.Files.Length; file_index++)
            {
                var outputFile = await StorageFile.GetFileFromPathAsync(actual.Files[file_index]);
                var output = await PdfDocument.LoadFromFileAsync(outputFile);
                Check(output.PageCount == fixedGroups[file_index].Length, $"reopen output count {file_index}", ref report);
                for (ulong page_index = 0; page_index < output.PageCount; page_index++)
                {
                    using var outputPage = output.GetPage((uint)page_index);
                    // Group entries are 1-based page numbers and GetPage is 0-based, hence the
                    // minus one. CreateSample makes page n 200 + 10n wide, so a width within 1.0
                    // identifies the exact source page.
                    using var sourcePage = original.GetPage((uint)fixedGroups[file_index][page_index] - 1);
                    Check(Math.Abs(outputPage.Size.Width - sourcePage.Size.Width) < 1.0,
                        $"source page identity {file_index}/{page_index}", ref report);
                }
            }
            // A second export of the same groups into the same folder must land in a different
            // directory than the first.
            var second = await SplitExport.RunAsync(source, folder, "", fixedGroups, CancellationToken.None);
            Check(second.Success && Path.GetDirectoryName(second.Files[0]) != Path.GetDirectoryName(actual.Files[0]),
                "existing folder preserved by unique suffix", ref report);
            // A single combined group is expected as a PDF directly in the destination folder, not
            // in a subfolder.
            var directPdf = await SplitExport.RunAsync(source, folder, "", combined, CancellationToken.None);
            Check(directPdf.Success && Path.GetDirectoryName(directPdf.Files[0]) == folder,
                "combined direct PDF at destination", ref report);
            var outputPdf = await StorageFile.GetFileFromPathAsync(directPdf.Files[0]);
            var combinedPdf = await PdfDocument.LoadFromFileAsync(outputPdf);
            Check(combinedPdf.PageCount == 6, "combined PDF reopens with six pages", ref report);
            // Exporting the same combined group again must pick a new file name and leave the
            // earlier PDF in place.
            var secondPdf = await SplitExport.RunAsync(source, folder, "", combined, CancellationToken.None);
            Check(secondPdf.Success && secondPdf.Files[0] != directPdf.Files[0] && File.Exists(directPdf.Files[0]),
                "existing PDF preserved by unique suffix", ref report);
            using var preCancel = new CancellationTokenSource();
            preCancel.Cancel();
            var cancelledBefore = await SplitExport.RunAsync(source, folder, "", fixedGroups, preCancel.Token);
            Check(!cancelledBefore.Success && cancelledBefore.Files.Length == 0,
                "pre-cancel has no published output", ref report);
            using var midway = new CancellationTokenSource();
            // The progress callback cancels once the first group is reported done, so cancellation
            // happens between groups.
            var cancelledAfter = await SplitExport.RunAsync(source, folder, "", fixedGroups, midway.Token,
                (done, _) => { if (done == 1) midway.Cancel(); });
            Check(!cancelledAfter.Success && cancelledAfter.Files.Length == 0,
                "mid-batch cancel does not publish partial results", ref report);
            // Page 99 does not exist in the eight-page sample, so the second group fails after the
            // first has already been written.
            var failed = await SplitExport.RunAsync(source, folder, "", [[1], [99]], CancellationToken.None);
            Check(!failed.Success && failed.Files.Length == 0,
                "later group failure does not publish earlier group", ref report);
            // Folders matching this pattern are where exports stage their output, and none may
            // remain after the runs above.
            Check(Directory.GetDirectories(folder, ".garnotia-split-*").Length == 0,
                "no staging remnants after success cancellation or failure", ref report);
            Check(sourceHash.SequenceEqual(SHA256.HashData(File.ReadAllBytes(source))),
                "source SHA256 unchanged", ref report);
            report.Add("SAMPLE " + source);
        }
        catch (Exception error)
        {
            // Failed checks throw with their label as the message, so this line names the first
            // expectation that failed.
            report.Add("FAIL " + error.GetType().Name + ": " + error.Message);
        }
        File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "split-selftest.txt"), report);
    }

    /// <summary>
    /// Writes a minimal PDF 1.4 by hand. Object 1 is the catalog, 2 the page tree, 3 to 10 the
    /// pages, 11 the Helvetica font and 12 to 19 the content streams. Page n points to stream 11 +
    /// n.
    /// </summary>
    private static void CreateSample(string path)
    {
        var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R 4 0 R 5 0 R 6 0 R 7 0 R 8 0 R 9 0 R 10 0 R] /Count 8 >>" };
        for (var page = 1; page <= 8; page++)
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {200 + page * 10} 300] " +
                $"/Resources << /Font << /F1 11 0 R >> >> /Contents {11 + page} 0 R >>");
        objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
        for (var page = 1; page <= 8; page++)
        {
            var text = $"BT /F1 22 Tf 25 210 Td (Halaman {page}) Tj ET";
            // Length counts characters, which equals the byte count only because the file is
            // written as ASCII.
            objects.Add($"<< /Length {text.Length} >>\nstream\n{text}\nendstream");
        }
        var result = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var index = 0; index < objects.Count; index++)
        {
            // The offset is taken before an object is appended, so it points at that object's
            // "obj" header for the xref table.
            offsets.Add(result.Length);
            result.Append(System.Globalization.CultureInfo.InvariantCulture, $"{index + 1} 0 obj\n{objects[index]}\nendobj\n");
        }
        var xref = result.Length;
        // The xref table starts with the free entry for object 0, so its count and the trailer's
        // /Size are the object count plus one.
        result.Append(System.Globalization.CultureInfo.InvariantCulture, $"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets)
            result.Append(offset.ToString("D10", System.Globalization.CultureInfo.InvariantCulture) + " 00000 n \n");
        result.Append(System.Globalization.CultureInfo.InvariantCulture, $"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF");
        File.WriteAllText(path, result.ToString(), Encoding.ASCII);
    }

    /// <summary>
    /// Passes only when the action throws ArgumentException or a subclass. A normal return fails
    /// the check, and any other exception type goes up to RunAsync's catch.
    /// </summary>
    private static void ExpectInvalid(Action action, string label, ref List<string> report)
    {
        try { action(); }
        catch (ArgumentException) { report.Add("PASS " + label); return; }
        throw new InvalidOperationException(label);
    }
    private static void Check(bool condition, string label, ref List<string> report)
    {
        // The PASS line is added only when the condition holds, because the throw leaves the
        // method first.
        if (!condition) throw new InvalidOperationException(label); report.Add("PASS " + label);
    }
}
