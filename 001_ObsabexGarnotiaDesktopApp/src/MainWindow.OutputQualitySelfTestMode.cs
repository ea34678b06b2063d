/*
 * Runs an end-to-end audit of the output-quality feature and writes one PASS, FAIL or MEASURE line
 * per check to audit.txt in a fresh folder under the app's base directory. It first probes the
 * quality segment controls directly, then converts a generated photo-like PNG to PDF at each
 * preset and the resulting PDF to JPEG at each preset. It also builds a small text PDF by hand to
 * check lossless compression and text search, and sends invalid, duplicate and cancelled requests
 * that must be rejected without altering the sources. Last, it drives the real tool pages and
 * reads the separate JPG self-test's report.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Data.Pdf;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.BulkAccess;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;
using WinRT.Interop;
using System.Globalization;
using Obsabex.Garnotia.LocalPdf;
namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    internal async Task RunQualitySelfTestAsync()
    {
        // A GUID suffix gives each run its own folder, so outputs from earlier runs never collide
        // with the CreateNew and existing-output checks below.
        string directory = Path.Combine(AppContext.BaseDirectory, "quality-audit-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        // The folder path is written to a fixed file name so whatever reads the audit can find
        // this run's folder.
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "quality-audit-path.txt"), directory);
        var report = new List<string>();
        // These local wrappers give the checks short names for the three export routines they
        // exercise.
        Task<PdfReply> ExportImagesWithQualityAsync(PdfRequest request, CancellationToken token) => ConvertImageWithQualityAsync(request, token);
        Task<PdfReply> ExportJpgAsync(PdfRequest request, CancellationToken token) => RunJpgExportAsync(request, token);
        Task TestJpgExportAsync() => RunJpgSelfTestAsync();
        // First throws when no element has that name; the catch below then records one FAIL line
        // and skips every remaining check.
        T Find<T>(string name) where T : FrameworkElement => Descendants(root).OfType<T>().First(element => element.Name == name);

        async Task VerifySegmentsAsync(string name)
        {
            // Yielding lets the rest of this method run as a later continuation, after work
            // already queued on the current context.
            await Task.Yield();
            var toggles = Find<StackPanel>(name).Children.OfType<ToggleButton>().ToArray();
            // Passes when the panel has at least one toggle and no more than one is checked.
            report.Add(toggles.Length > 0 && toggles.Count(b => b.IsChecked == true) <= 1
                ? "PASS " + name + " segments rendered"
                : "FAIL " + name + " segments rendered");
        }

        try
        {
            AppWindow.Resize(new Windows.Graphics.SizeInt32(1400, 1000));
            // Setting the field before building the options makes medium the expected preselected
            // segment.
            outputQuality = "medium";
            var options = BuildQualityOptions(true);
            // Children[1] is taken as the panel holding the segment toggles; the direct children
            // are searched separately for the bypass toggle.
            var panel = (Panel)options.Children[1];
            var first = panel.Children.OfType<ToggleButton>().ToArray();
            // Expects exactly three segments with the middle one, medium, as the only checked
            // toggle.
            report.Add(first.Length == 3 && first[1].IsChecked == true && first.Count(b => b.IsChecked == true) == 1
                ? "PASS three segments default medium"
                : "FAIL three segments default medium");
            report.Add(first.All(b => b.IsTabStop && AutomationProperties.GetName(b).StartsWith("Kualitas ", StringComparison.Ordinal))
                ? "PASS keyboard focus and accessible toggle names"
                : "FAIL keyboard focus and accessible toggle names");
            // Checking the third segment must switch the pipeline value to high and uncheck the
            // others.
            first[2].IsChecked = true;
            report.Add(outputQuality == "high" && first.Count(b => b.IsChecked == true) == 1
                ? "PASS accessible checked state updates pipeline and remains exclusive"
                : "FAIL accessible checked state updates pipeline and remains exclusive");
            first[2].IsChecked = false; // guard must prevent an all-empty state
            report.Add(first[2].IsChecked == true && outputQuality == "high"
                ? "PASS selected segment cannot leave an empty selection"
                : "FAIL selected segment cannot leave an empty selection");
            // Medium is selected again before the bypass check, so that check runs with a normal
            // preset active.
            first[1].IsChecked = true;
            report.Add(options.Children.OfType<ToggleButton>().Single().Content.ToString().StartsWith("Asli", StringComparison.Ordinal)
                ? "PASS original encoding bypass available"
                : "FAIL original encoding bypass available");
            // With false, the options must contain no direct ToggleButton child.
            report.Add(!BuildQualityOptions(false).Children.OfType<ToggleButton>().Any()
                ? "PASS JPG has no misleading original PDF quality option"
                : "FAIL JPG has no misleading original PDF quality option");

            string source = Path.Combine(directory, "synthetic-photo.png");
            // 3000 × 2000 pixels × 4 bytes (BGRA) = 24,000,000 bytes.
            byte[] png = new byte[24_000_000];
            var noise = new Random(42);
            // Each pass fills one pixel; for example p = 12004 is pixel 3001, so x = 1 and y = 1.
            for (int p = 0; p < png.Length; p += 4)
            {
                int x = p / 4 % 3000, y = p / 4 / 3000;
                // Blue ramps with x and green with y, while red is seeded noise (seed 42), so the
                // image is the same on every run yet hard to compress, and lossy presets produce
                // different sizes.
                png[p] = (byte)(x * 255 / 3000);
                png[p + 1] = (byte)(y * 255 / 2000);
                png[p + 2] = (byte)noise.Next(256);
                png[p + 3] = 255;
            }
            // CreateNew fails if the file exists; the GUID folder keeps it from existing.
            using (var writer = new FileStream(source, FileMode.CreateNew, FileAccess.ReadWrite))
            using (IRandomAccessStream IS_stream = writer.AsRandomAccessStream())
            {
                var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, IS_stream);
                encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight, 3000, 2000, 96, 96, png);
                await encoder.FlushAsync();
            }
            // The hash is taken before any export so the later comparison shows the conversions
            // left the source bytes untouched.
            byte[] sourceHash = System.Security.Cryptography.SHA256.HashData(await File.ReadAllBytesAsync(source));
            var imageBytes = new List<long>();
            string[] presets = ["low", "medium", "high", "original"];
            foreach (var preset in presets)
            {
                string output = Path.Combine(directory, preset + ".pdf");
                // The last argument carries the preset; "original" is included to measure the
                // encoding bypass alongside the three lossy presets.
                var reply = await ExportImagesWithQualityAsync(new PdfRequest("images", [source], output,
                    "", "", 90, 20, "", "", null, null, null, preset), CancellationToken.None);
                report.Add(reply.Success && reply.Pages == 1 ? "PASS " + preset + " image PDF validates by reopening" : "FAIL " + preset + " image PDF validates by reopening");
                imageBytes.Add(reply.Bytes);
                report.Add("MEASURE " + preset + " PDF bytes=" + reply.Bytes);
                var storage = await StorageFile.GetFileFromPathAsync(output);
                // Reopening with Windows.Data.Pdf checks the output independently of the reply's
                // own page count.
                var pdf = await PdfDocument.LoadFromFileAsync(storage);
                report.Add(pdf.PageCount == 1 ? "PASS " + preset + " Windows PDF reopen" : "FAIL " + preset + " Windows PDF reopen");
            }
            // All four sizes must differ and low < medium < high; the original preset's size is
            // only required to be distinct.
            report.Add(imageBytes.Distinct().Count() == 4 && imageBytes[0] < imageBytes[1] && imageBytes[1] < imageBytes[2]
                ? "PASS photo-like fixture preset encoding changes results"
                : "FAIL photo-like fixture preset encoding changes results");
            // The PDF produced by the high preset above becomes the source for the JPEG and
            // compression checks, so the image loop must run first.
            string pdfSource = Path.Combine(directory, "high.pdf");
            byte[] pdfHash = System.Security.Cryptography.SHA256.HashData(await File.ReadAllBytesAsync(pdfSource));
            var pdfBytes = new List<uint>();
            foreach (var preset in new[] { "low", "medium", "high" })
            {
                var reply = await ExportJpgAsync(new PdfRequest("pdf-jpg", [pdfSource], Path.Combine(directory, preset + ".jpg"),
                    "", "", 0, 20, "", "", null, null, null, preset), CancellationToken.None);
                report.Add(reply.Success ? "PASS " + preset + " JPG export" : "FAIL " + preset + " JPG export");
                var storage = await StorageFile.GetFileFromPathAsync(Path.Combine(directory, preset + ".jpg"));
                using var input = await storage.OpenReadAsync();
                var decoder = await BitmapDecoder.CreateAsync(input);
                // The longest edge of the decoded JPEG is recorded, so the list holds pixel sizes,
                // not byte counts.
                pdfBytes.Add(Math.Max(decoder.PixelWidth, decoder.PixelHeight));
                report.Add(decoder.PixelWidth > 0 && decoder.PixelHeight > 0 ? "PASS " + preset + " JPEG reopens" : "FAIL " + preset + " JPEG reopens");
                report.Add("MEASURE " + preset + " JPG edge=" + pdfBytes[^1] + " bytes=" + new FileInfo(Path.Combine(directory, preset + ".jpg")).Length);
            }
            // Resolution, not file size, must rise strictly from low to medium to high.
            report.Add(pdfBytes[0] < pdfBytes[1] && pdfBytes[1] < pdfBytes[2] ? "PASS JPG preset resolution increases" : "FAIL JPG preset resolution increases");
            string textPdf = Path.Combine(directory, "text.pdf");
            // The fixture text contains "selectable", the term searched for after compression.
            string content = "BT /F1 18 Tf 40 780 Td (Quality fixture selectable text) Tj ET\n";
            // Five objects: catalog, page tree, one A4-sized page, a Helvetica font and the
            // content stream; /Length uses the string length, which equals the byte count because
            // the file is written as ASCII.
            string[] objects = ["<< /Type /Catalog /Pages 2 0 R >>","<< /Type /Pages /Count 1 /Kids [3 0 R] >>","<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>","<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",$"<< /Length {content.Length} >>\nstream\n{content}endstream"];
            var b = new System.Text.StringBuilder("%PDF-1.4\n"); var offsets = new List<int>();
            // Each object's start offset is recorded before it is appended, because the
            // cross-reference table must give byte positions.
            for (int i = 0; i < objects.Length; i++) { offsets.Add(b.Length); b.Append(CultureInfo.InvariantCulture, $"{i+1} 0 obj\n{objects[i]}\nendobj\n"); }
            // "0 6" declares six entries: the mandatory free entry 0 plus the five objects,
            // matching /Size 6 in the trailer.
            int xref = b.Length; b.Append("xref\n0 6\n0000000000 65535 f \n");
            // Entries are ten-digit, zero-padded offsets, as the cross-reference format requires.
            foreach (int offset in offsets) b.Append(offset.ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
            b.Append(CultureInfo.InvariantCulture, $"trailer\n<< /Size 6 /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            File.WriteAllText(textPdf, b.ToString(), System.Text.Encoding.ASCII);
            byte[] textSourceHash = System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(textPdf));
            foreach (var preset in new[] { "low", "medium", "high" })
            {
                var text = await ExportJpgAsync(new PdfRequest("pdf-jpg", [textPdf], Path.Combine(directory, "text-" + preset + ".jpg"),
                    "", "", 0, 20, "", "", null, null, null, preset), CancellationToken.None);
                report.Add(text.Success ? "PASS " + preset + " text PDF JPG export" : "FAIL " + preset + " text PDF JPG export");
            }
            string losslessPdf = Path.Combine(directory, "text-lossless.pdf");
            // Compression with the "original" preset is the lossless path expected to succeed on a
            // text PDF.
            var lossless = await WorkerClient.RunAsync(new PdfRequest("compress", [textPdf], losslessPdf,
                "", "", 90, 20, "", "", null, null, null, "original"), CancellationToken.None);
            report.Add(lossless.Success ? "PASS lossless text PDF compression" : "FAIL lossless text PDF compression");
            // The search runs on the compressed output; any hit shows its text survived
            // compression and is still selectable.
            var search = await WorkerClient.RunAsync(new PdfRequest("reader-search", [losslessPdf],
                Path.Combine(directory, "search-unused.pdf"), "", "selectable", 90, 20, "", "", null, null, null, "original"), CancellationToken.None);
            bool selectable = search.Success && search.Search is not null && search.Search.Hits.Length > 0;
            report.Add(selectable ? "PASS compressed PDF retains searchable text" : "FAIL compressed PDF retains searchable text");
            report.Add(textSourceHash.SequenceEqual(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(textPdf)))
                ? "PASS text PDF source hash unchanged" : "FAIL text PDF source hash unchanged");

            // low.pdf already exists from the preset loop, so this request must fail instead of
            // overwriting it.
            var existing = await ExportImagesWithQualityAsync(new PdfRequest("images", [source],
                Path.Combine(directory, "low.pdf"), "", "", 90, 20, "", "", null, null, null, "low"), CancellationToken.None);
            report.Add(!existing.Success ? "PASS existing output rejected" : "FAIL existing output rejected");
            var badQuality = await ExportImagesWithQualityAsync(new PdfRequest("images", [source],
                Path.Combine(directory, "invalid.pdf"), "", "", 90, 20, "", "", null, null, null, "bogus"), CancellationToken.None);
            report.Add(!badQuality.Success ? "PASS unknown quality rejected" : "FAIL unknown quality rejected");
            var badJpgQuality = await ExportJpgAsync(new PdfRequest("pdf-jpg", [pdfSource],
                Path.Combine(directory, "invalid.jpg"), "", "", 90, 20, "", "", null, null, null, "bogus"), CancellationToken.None);
            report.Add(!badJpgQuality.Success ? "PASS unknown JPG quality rejected" : "FAIL unknown JPG quality rejected");
            // The token is cancelled before the call, so the conversion must fail and leave no
            // output file.
            using var cancellation = new CancellationTokenSource(); cancellation.Cancel();
            var cancelled = await ExportImagesWithQualityAsync(new PdfRequest("images", [source],
                Path.Combine(directory, "cancel.pdf"), "", "", 90, 20, "", "", null, null, null, "high"), cancellation.Token);
            report.Add(!cancelled.Success ? "PASS cancelled image conversion rejected" : "FAIL cancelled image conversion rejected");
            report.Add(!File.Exists(Path.Combine(directory, "cancel.pdf")) ? "PASS cancel leaves no result" : "FAIL cancel leaves no result");
            // A lossy preset on a compress request is expected to be refused by the worker.
            var lossyPdf = await WorkerClient.RunAsync(new PdfRequest("compress", [pdfSource],
                Path.Combine(directory, "lossy.pdf"), "", "", 90, 20, "", "", null, null, null, "low"), CancellationToken.None);
            report.Add(!lossyPdf.Success ? "PASS worker rejects unsupported lossy PDF request" : "FAIL worker rejects unsupported lossy PDF request");
            // Both sources are rehashed after every conversion, including the rejected and
            // cancelled ones.
            report.Add(sourceHash.SequenceEqual(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(source)))
                && pdfHash.SequenceEqual(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(pdfSource)))
                ? "PASS image and PDF source hashes unchanged" : "FAIL image and PDF source hashes unchanged");
            // No ".garnotia-quality-*" staging folder may remain after every conversion, including the
            // cancelled and rejected ones.
            report.Add(Directory.GetDirectories(directory, ".garnotia-quality-*").Length == 0 ? "PASS staged image data removed" : "FAIL staged image data removed");

            // From here the checks run through the real tool pages with actual input files, not
            // directly built controls.
            ShowTool(ToolCatalog.All.Single(t => t.Id == "images"));
            var imageStorage = await StorageFile.GetFileFromPathAsync(source);
            await AcceptEmptyInputsAsync([imageStorage]);
            await VerifySegmentsAsync("images-quality");
            // Taking in a real image must leave the tool selected and reset the quality to medium,
            // even after high was set earlier.
            report.Add(selected?.Id == "images" && outputQuality == "medium"
                ? "PASS real image intake defaults medium" : "FAIL real image intake defaults medium");
            ShowTool(ToolCatalog.All.Single(t => t.Id == "pdf-jpg"));
            var pdfStorage = await StorageFile.GetFileFromPathAsync(pdfSource);
            await AcceptEmptyInputsAsync([pdfStorage]);
            await VerifySegmentsAsync("jpg-quality");
            report.Add(selected?.Id == "pdf-jpg" && outputQuality == "medium"
                ? "PASS real JPG intake defaults medium" : "FAIL real JPG intake defaults medium");
            ShowTool(ToolCatalog.All.Single(t => t.Id == "compress"));
            var compressStorage = await StorageFile.GetFileFromPathAsync(pdfSource);
            await AcceptEmptyInputsAsync([compressStorage]);
            // For the compress tool only the segment panel is checked, not the preset value.
            await VerifySegmentsAsync("compress-lossless");
            await TestJpgExportAsync();
            // The JPG self-test writes its own report to the base directory; every line in it must
            // start with PASS.
            report.Add(File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "jpg-selftest.txt")).All(l => l.StartsWith("PASS", StringComparison.Ordinal)) ? "PASS JPG range rotation cancellation source regression" : "FAIL JPG range rotation cancellation source regression");
        }
        catch (Exception app)
        {
            // Any exception ends the checks early and is reported as a single FAIL line with its
            // type and message.
            report.Add("FAIL " + app.GetType().Name + ": " + app.Message);
        }
        // The report is written after the try/catch, so a partial audit is still saved when a
        // check throws.
        File.WriteAllLines(Path.Combine(directory, "audit.txt"), report);
    }
}
