/*
 * Runs an end-to-end audit of the DOCX-to-PDF tool through the live window and its conversion
 * clients, and records every check in a report. One run creates a fresh output directory, hashes
 * the source fixture and notes which Word processes already exist. It then drives the UI intake,
 * conversion, result panel and history, and re-renders the PDF on its own to check the pages.
 * After that it calls WordPdfClient directly with failing inputs and confirms that no output
 * appears and the source is untouched. The scope classes hold state that the main method shares
 * with the progress and preview callbacks, and audit.txt is written whether the run passes or
 * fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Windows.Data.Pdf;
using Windows.Storage;
using Obsabex.Garnotia.LocalPdf;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// The fixtures folder must contain indonesia-a4.docx. The order matters: the UI conversion
    /// creates session.final, and later steps use that file as the existing-output target, the
    /// search input and the preview source.
    /// </summary>
    internal async Task RunWordPdfAuditAsync(string fixtures)
    {
        var audit = new WordAuditScope();
        audit.Owner = this;
        // The "N" format gives 32 hex digits with no hyphens, so each run writes to its own empty
        // directory and the FailIfExists page renders below cannot collide with an earlier run.
        audit.directory = Path.Combine(AppContext.BaseDirectory, "word-audit-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(audit.directory);
        // The fixed file in the base directory is overwritten with the current run's directory
        // path, so that location can be found without knowing the GUID.
        File.WriteAllText(Path.Combine(
            AppContext.BaseDirectory,
            "word-audit-path.txt"), audit.directory);
        audit.report = [];
        var source = Path.GetFullPath(Path.Combine(fixtures, "indonesia-a4.docx"));
        // The hash is taken before any step runs, so the final comparison covers every conversion
        // and failure path in between.
        var sourceHash = SHA256.HashData(File.ReadAllBytes(source));
        // These process ids are the baseline that IsNotLeakedWord is checked against after the
        // cancel and timeout cases.
        audit.initialWord = Process.GetProcessesByName("WINWORD").
            Select(static process => process.Id).ToHashSet();
        try
        {
            var session = new WordAuditRunScope();
            session.Audit = audit;
            AppWindow.Resize(new(1450, 1100));
            // Emptying these collections lets the later check expect exactly one file once the
            // single DOCX has been accepted.
            homeFiles.Clear();
            chosenFiles.Clear();
            toolDrafts.Clear();
            // Single throws if no catalog entry, or more than one, has this id.
            var tool = ToolCatalog.All.Single(static item => item.Id == "word-pdf");
            audit.Check(tool.Available, "Word catalog has implemented capability");
            ShowTool(tool);
            // The pause lets the tool view lay out before its controls are inspected and captured.
            await Task.Delay(500);
            audit.Check(
                InputFormat(tool).Contains("DOCX", StringComparison.Ordinal),
                "empty intake names supported DOCX");
            await audit.CaptureAsync("empty-intake");

            var picked = await StorageFile.GetFileFromPathAsync(source);
            await AcceptEmptyInputsAsync([picked]);
            await Task.Delay(500);
            audit.Check(selected?.Id == "word-pdf" && files.Count == 1, "empty intake accepts one DOCX into workspace");
            audit.Check(!toolOptions.Children.Contains(pages) && !toolOptions.Children.Contains(password), "no PDF range/password controls on DOCX");
            audit.Check(run.IsEnabled && run.Content?.ToString() == "Konversi ke PDF",
                "provider ready enables real conversion action");
            audit.Check(
                Descendants(root).OfType<Button>().Any(static control => AutomationProperties.GetName(control) == "Pilih DOCX"),
                "picker accessible name");
            audit.Check(
                Descendants(root).OfType<Button>().Any(static control => AutomationProperties.GetName(control) == "Tempel path DOCX"),
                "paste accessible name");
            audit.Check(
                Descendants(root).OfType<Border>().Any(static control => AutomationProperties.GetName(control) == "Area tarik-lepas DOCX"),
                "DOCX drop target accessible");
            audit.Check(!toolOptions.Children.OfType<StackPanel>().Any(static panel => panel.Children.OfType<RangeBase>().Any(range => AutomationProperties.GetName(range) == "Kualitas JPEG sumber")),
                "no false raster quality settings");
            await audit.CaptureAsync("docx-workspace");

            // The current entry is kept so the rejected two-file drop can be shown to leave the
            // same entry in place.
            var retained = files[0];
            var firstPick = await StorageFile.GetFileFromPathAsync(source);
            var secondPick = await StorageFile.GetFileFromPathAsync(source);
            // Both picks point to the same path, so the rejection is about the number of files,
            // not about their content.
            await AcceptWordDropAsync([firstPick, secondPick]);
            audit.Check(files.Count == 1 && files[0] == retained, "multi-input rejection retains source");

            // The user's output folder is saved and restored after the preview check, so the
            // conversion can write into the audit directory.
            var previousFolder = folder;
            folder = audit.directory;
            // A hand-typed name is entered first; the check below expects
            // UpdateAutomaticOutputName to replace it with a name starting with the source stem
            // plus an underscore.
            outputName.Text = "hasil-word-pdf.pdf";
            UpdateAutomaticOutputName();
            audit.Check(outputName.Text.StartsWith("indonesia-a4_", StringComparison.Ordinal), "source-derived automatic output name");
            // session.final is the path later used by IsFinalJob, the preview callback and the
            // direct client checks.
            session.final = Path.Combine(audit.directory, outputName.Text);
            await ExecuteAsync();
            await Task.Delay(350);
            audit.Check(File.Exists(session.final) && latestResultCard?.IsLoaded == true,
                "real UI conversion publishes validated PDF and result panel");
            audit.Check(savedJobs.Any(session.IsFinalJob),
                "result added to isolated history metadata");
            await audit.CaptureAsync("result-panel");

            // The search only reads session.final, so its output path is never produced. A null
            // Search result counts as zero hits.
            var search = await WorkerClient.RunAsync(new PdfRequest("reader-search", [session.final], Path.Combine(audit.directory, "search-unused.pdf"), "", "Indonesia", 90, 20, "", "",
                null, null, null, "original"), CancellationToken.None);
            audit.Check(search.Success && (search.Search?.Hits.Length ?? 0) != 0, "Word export retains searchable vector text");
            var headerSearch = await WorkerClient.RunAsync(new PdfRequest("reader-search", [session.final], Path.Combine(audit.directory, "header-unused.pdf"), "", "Header sintetis", 90, 20, "", "",
                null, null, null, "original"), CancellationToken.None);
            var footerSearch = await WorkerClient.RunAsync(new PdfRequest("reader-search", [session.final], Path.Combine(audit.directory, "footer-unused.pdf"), "", "Halaman 2", 90, 20, "", "",
                null, null, null, "original"), CancellationToken.None);

            var finalFile = await StorageFile.GetFileFromPathAsync(session.final);
            // Windows.Data.Pdf reopens the file separately from the worker that wrote it.
            var document = await PdfDocument.LoadFromFileAsync(finalFile);
            audit.Check(document.PageCount == 2, "independent renderer reopens two pages");
            for (uint index = 0; index < document.PageCount; index++)
            {
                using var page = document.GetPage(index);
                // Each page size must fall within 2 units of the fixed expected width and height.
                audit.Check(Math.Abs(page.Size.Width - 793.7333333333332) < 2 && Math.Abs(page.Size.Height - 1122.5333333333333) < 2, $"A4 page geometry {index + 1}");
                var outputFolder = await StorageFolder.GetFolderFromPathAsync(audit.directory);
                // FailIfExists makes the call throw, and so fail the audit, if a page image of
                // that name is already in the directory.
                var image = await outputFolder.CreateFileAsync($"page-{index + 1}.png", CreationCollisionOption.FailIfExists);
                using var stream = await image.OpenAsync(FileAccessMode.ReadWrite);
                await page.RenderToStreamAsync(stream, new PdfPageRenderOptions { DestinationWidth = 1200 });
                // A PNG stream above 1000 bytes is taken as evidence that the render produced
                // content.
                audit.Check(stream.Size > 1000, $"independent full-page render {index + 1}");
            }

            var firstHeader = await ReadAuditRasterAsync(Path.Combine(audit.directory, "page-1.png"), true);
            var secondHeader = await ReadAuditRasterAsync(Path.Combine(audit.directory, "page-2.png"), true);
            // Each 384-pixel BGRA row is 1536 bytes, which is 96 groups of 16 bytes. index / 16 %
            // 96 < 28 keeps the leftmost 112 pixels of each row, and index < 8960 limits the count
            // to about the first 5.8 rows. Every byte in that area below 220 counts as ink.
            var firstInk = firstHeader.Where(static (color, index) => index < 560 * 16 && index / 16 % 96 < 28 && color < 220).Count();
            var secondInk = secondHeader.Where(static (color, index) => index < 560 * 16 && index / 16 % 96 < 28 && color < 220).Count();
            // Zip pairs the bytes of the two bands and the absolute differences are summed as
            // long. The check below allows an average difference below 3 per byte, for example
            // below 308,736 for a band of 102,912 bytes.
            var difference = firstHeader.Zip(secondHeader, static (first, second) => Math.Abs(first - second)).Sum(static value => (long)value);
            audit.Check(firstInk > 100 && secondInk > 100 && difference < firstHeader.Length * 3L, "independent matching nonempty header raster on both pages");
            var firstFooter = await ReadAuditRasterAsync(Path.Combine(audit.directory, "page-1.png"), false);
            var secondFooter = await ReadAuditRasterAsync(Path.Combine(audit.directory, "page-2.png"), false);
            // The footer bands must not be byte-identical, because the page number differs between
            // the two pages.
            audit.Check(!firstFooter.SequenceEqual(secondFooter), "page-number footer changes between independently rendered pages");
            // This line records that the header and footer search replies are not asserted, and
            // that the rendered images stand as the evidence instead.
            audit.report.Add("INFO Header/footer extraction can be partial in existing search engine; visual page images are the fidelity oracle.");

            var finalHash = SHA256.HashData(File.ReadAllBytes(session.final));
            // The request targets the PDF produced through the UI, so it must be refused, and the
            // hash comparison below confirms its bytes did not change.
            var existing = await WordPdfClient.RunAsync(new PdfRequest("word-pdf", [source], session.final, "", "", 90, 20, "", "",
                null, null, null, "original"), CancellationToken.None);
            audit.Check(!existing.Success, "existing output rejected");
            audit.Check(finalHash.SequenceEqual(SHA256.HashData(File.ReadAllBytes(session.final))), "existing output unchanged");
            // AvailableOutputPath must return a different sibling path when the name is already
            // taken.
            audit.Check(AvailableOutputPath(audit.directory, Path.GetFileName(session.final)) != session.final, "conflicting name chooses unique sibling");

            // Here the output path is the source path itself.
            var alias = await WordPdfClient.RunAsync(new PdfRequest("word-pdf", [source], source, "", "", 90, 20, "", "",
                null, null, null, "original"), CancellationToken.None);
            audit.Check(!alias.Success, "source alias output rejected");

            // FileShare.None holds an exclusive handle while the request runs, and the handle is
            // released when the block ends.
            using (var locked = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                var lockedReply = await WordPdfClient.RunAsync(new PdfRequest("word-pdf", [source], Path.Combine(audit.directory, "locked.pdf"), "", "", 90, 20, "", "",
                    null, null, null, "original"), CancellationToken.None);
                audit.Check(!lockedReply.Success, "locked source fails safely");
            }

            var malformed = Path.Combine(audit.directory, "malformed.docx");
            // This plain text is not a valid DOCX package, so the conversion must fail without
            // publishing bad.pdf.
            await File.WriteAllTextAsync(malformed, "broken synthetic");
            var malformedReply = await WordPdfClient.RunAsync(new PdfRequest("word-pdf", [malformed], Path.Combine(audit.directory, "bad.pdf"), "", "", 90, 20, "", "",
                null, null, null, "original"), CancellationToken.None);
            audit.Check(!malformedReply.Success && !File.Exists(Path.Combine(audit.directory, "bad.pdf")), "malformed input no published output");

            using (var preCancel = new CancellationTokenSource())
            {
                // The token is cancelled before RunAsync is called.
                preCancel.Cancel();
                var preCancelReply = await WordPdfClient.RunAsync(new PdfRequest("word-pdf", [source], Path.Combine(audit.directory, "pre-cancel.pdf"), "", "", 90, 20, "", "",
                    null, null, null, "original"), preCancel.Token);
                audit.Check(!preCancelReply.Success && !File.Exists(Path.Combine(audit.directory, "pre-cancel.pdf")), "pre-start cancel no result");
            }

            var cancelScope = new CancelDuringScope();
            cancelScope.cancelDuring = new();
            try
            {
                var observer = new CancelObserverScope();
                observer.Scope = cancelScope;
                observer.observed = false;
                var duringReply = await WordPdfClient.RunAsync(new PdfRequest("word-pdf", [source], Path.Combine(audit.directory, "during-cancel.pdf"), "", "", 90, 20, "", "",
                    null, null, null, "original"), observer.Scope.cancelDuring.Token, new Progress<string>(observer.OnProgress));
                // observed proves the cancel landed after Word opened the document, not before the
                // conversion started.
                audit.Check(observer.observed && !duringReply.Success && !File.Exists(Path.Combine(audit.directory, "during-cancel.pdf")), "in-flight cancellation after Word opened no result");
            }
            finally
            {
                // cancelDuring is nullable, so the dispose uses ?. and the source is disposed even
                // if the request throws.
                cancelScope.cancelDuring?.Dispose();
            }

            var timeoutReply = await WordPdfClient.RunAsync(new PdfRequest("word-pdf", [source], Path.Combine(audit.directory, "timeout.pdf"), "", "", 90, 20, "", "",
                null, null, null, "original"), CancellationToken.None, null, TimeSpan.FromMilliseconds(200));
            audit.Check(!timeoutReply.Success && !File.Exists(Path.Combine(audit.directory, "timeout.pdf")), "bounded timeout kills owned helper/process no result");

            var worker = Path.Combine(AppContext.BaseDirectory, "word-worker", "Obsabex.Garnotia.WordPdf.Worker.exe");
            var parked = worker + ".test-parked";
            // Passing false makes File.Move throw if the destination already exists, so an
            // existing parked file is never overwritten.
            File.Move(worker, parked, false);
            try
            {
                var missingReply = await WordPdfClient.RunAsync(new PdfRequest("word-pdf", [source], Path.Combine(audit.directory, "missing-worker.pdf"), "", "", 90, 20, "", "",
                    null, null, null, "original"), CancellationToken.None);
                audit.Check(!missingReply.Success, "missing worker safe failure");
            }
            finally
            {
                // Restoring in finally puts the worker back even if the request throws, so later
                // steps and runs can find it.
                File.Move(parked, worker, false);
            }

            audit.Check(sourceHash.SequenceEqual(SHA256.HashData(File.ReadAllBytes(source))), "all paths preserve source hash");
            // The pause gives processes killed by the cancel and timeout cases time to exit before
            // the list is read.
            await Task.Delay(500);
            audit.Check(Process.GetProcessesByName("WINWORD").All(audit.IsNotLeakedWord), "no leaked task Word PID after cancel/timeout");
            // Staging files and folders use the .garnotia-word- prefix, and none of them may
            // remain after the failure cases.
            audit.Check(!Directory.EnumerateFiles(audit.directory, ".garnotia-word-*").Any() && !Directory.EnumerateDirectories(audit.directory, ".garnotia-word-*").Any(), "no staging source or partial PDF left in output folder");

            session.previewLoaded = false;
            // While auditReadDialog is set, ShowReadPreviewDialogAsync passes the reader to the
            // session callback. The finally block clears it again.
            auditReadDialog = session.OnReadPreviewAsync;
            try
            {
                await ShowReadPreviewDialogAsync(session.final);
                audit.Check(session.previewLoaded, "internal result read-preview renders actual saved PDF");
            }
            finally
            {
                auditReadDialog = null;
            }
            folder = previousFolder;
            // This line is reached only when no check has thrown.
            Environment.ExitCode = 0;
        }
        catch (Exception exception)
        {
            // Only the exception type name and HResult are recorded, not its message.
            audit.report.Add("ERROR " + exception.GetType().Name + " " + exception.HResult);
            // StackTrace is built without file information, so each frame line holds only the
            // declaring type and the method name.
            audit.report.AddRange(new StackTrace(exception).GetFrames().Select(static frame => "FRAME " + frame.GetMethod()?.DeclaringType?.FullName + "." + frame.GetMethod()?.Name));
            Environment.ExitCode = 1;
        }
        finally
        {
            // The directory was created before the try block, so the report can be written on both
            // success and failure.
            File.WriteAllLines(Path.Combine(audit.directory, "audit.txt"), audit.report);
        }
    }

    /// <summary>
    /// Decodes a rendered page and returns the BGRA samples of its top (header) or bottom
    /// (footer) band, scaled to 384 pixels wide, so two pages can be compared sample by sample.
    /// </summary>
    private static async Task<byte[]> ReadAuditRasterAsync(string path, bool header)
    {
        var file = await StorageFile.GetFileFromPathAsync(path);
        using var stream = await file.OpenReadAsync();
        var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
        // The band is an eighth of the scaled height, using integer division. For example, a 1200
        // by 1700 render scales to 384 by 544, giving a band of 68 rows.
        uint width = 384, height = (uint)Math.Round(decoder.PixelHeight * 384d / decoder.PixelWidth), band = height / 8;
        // Bounds are given in scaled coordinates, so for the footer Y is the scaled height minus
        // the band.
        var transform = new Windows.Graphics.Imaging.BitmapTransform { ScaledWidth = width, ScaledHeight = height, Bounds = new Windows.Graphics.Imaging.BitmapBounds { X = 0, Y = header ? 0 : height - band, Width = width, Height = band } };
        // Bgra8 gives 4 bytes per pixel. Color management and EXIF orientation are turned off so
        // both pages are decoded the same way before comparison.
        var pixels = await decoder.GetPixelDataAsync(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Ignore, transform, Windows.Graphics.Imaging.ExifOrientationMode.IgnoreExifOrientation, Windows.Graphics.Imaging.ColorManagementMode.DoNotColorManage);
        return pixels.DetachPixelData();
    }

    private sealed partial class WordAuditScope
    {
        /// <summary>
        /// Owner is the window that CaptureAsync uses to take the screenshots.
        /// </summary>
        public MainWindow Owner = null!;
        public string directory = "";
        public List<string> report = [];
        // Word process ids that were running before the audit started.
        public HashSet<int> initialWord = [];

        // The first failed check throws, so the catch reports it and the exit code stays 1.
        internal void Check(bool ok, string label) => MainWindow.Check(ok, label, report);

        /// <summary>
        /// Screenshots are saved under the given name in the audit directory.
        /// </summary>
        internal Task CaptureAsync(string name) => Owner.CapturePngAsync(directory, name);
    }

    private sealed partial class WordAuditRunScope
    {
        public WordAuditScope Audit = null!;
        public string final = "";
        /// <summary>
        /// previewLoaded is set by OnReadPreviewAsync and read after the dialog call returns.
        /// </summary>
        public bool previewLoaded;

        /// <summary>
        /// The callback waits for the reader to finish loading, then checks that it shows
        /// session.final and not some other file.
        /// </summary>
        internal async Task OnReadPreviewAsync(PdfReaderView reader)
        {
            await reader.WaitLoadedAsync();
            previewLoaded = reader.ReaderSource == final;
        }
    }

    /// <summary>
    /// This holder lets the observer and the finally block share one token source.
    /// </summary>
    private sealed class CancelDuringScope
    {
        public CancellationTokenSource? cancelDuring;
    }

    private sealed class CancelObserverScope
    {
        /// <summary>
        /// Scope points to the shared holder, so OnProgress cancels the same source whose token was
        /// passed to RunAsync.
        /// </summary>
        public CancelDuringScope Scope = null!;
        public bool observed;

        // Cancels once the worker reports that Word has opened the document, so the cancel lands
        // while the conversion is in flight.
        internal void OnProgress(string stage)
        {
            if (stage != "Dokumen terbuka secara read-only…") return;
            // observed is set before cancelling, so the check can tell that the document-opened
            // stage was reached.
            observed = true;
            Scope.cancelDuring?.Cancel();
        }
    }
}
