/*
 * Runs a scripted audit of the history page against synthetic PDFs and writes screenshots, a
 * card-zoom trace and a pass/fail report to a history-ui-audit folder under the application
 * directory. AuditHistoryUiAsync replaces the saved jobs with six copies of a three-page PDF that
 * WriteHistoryAuditFixture builds by hand. It then drives filtering, sorting, preview, zoom, view
 * modes, window sizes and error paths through the window's own members, checking each result.
 * Every document open in the audit goes through OpenInternalPdfAsync, which screens the path and
 * hands real PDFs to OpenDocument. OpenDocument drops any load that a newer open, a closed preview
 * or a navigation has overtaken.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Win32;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Microsoft.UI.Windowing;
using Windows.UI;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    internal async Task AuditHistoryUiAsync(string fixture)
    {
        // Artifacts are written under the executable's directory; CreateDirectory does nothing if
        // the folder is already there.
        var output = Path.Combine(AppContext.BaseDirectory, "history-ui-audit");
        Directory.CreateDirectory(output);
        var report = new List<string>();
        // Checks and captures are a SmokeRun's: a failed check throws, so the report holds the
        // passes before the FAIL line the catch adds.
        var run = new SmokeRun { report = report, output = output, window = this };
        // Local aliases keep the long script terse; a failed Assert throws and jumps straight to
        // the catch, so later steps are skipped.
        Action<bool, string> Assert = run.Check;
        Func<string, Task> Shot = run.SnapshotAsync;
        Func<Task> UiIdle = SettleAsync;
        async Task ClickByName(string name) { InvokeNamedButton(name, root); await SettleAsync(); }
        static IEnumerable<DependencyObject> EnumerateDescendants(DependencyObject node) => Descendants(node);
        // Points libraryTestPath at a file inside the output folder for this run only; the finally
        // block sets it back to null even when a check fails.
        libraryTestPath = Path.Combine(output, "isolated-library.json");
        libraryUnreadable = false;
        try
        {
            // Resets jobs, search, filter, sort and scale so the counts asserted below (six rows,
            // three after filtering) depend only on the jobs added here.
            savedJobs.Clear(); historySearch = ""; historyFilter = 0; historySort = 0; historyScale = .6;
            fixture = Path.Combine(output, "audit-report.pdf"); WriteHistoryAuditFixture(fixture);
            string[] names = ["Laporan inspeksi.pdf", "Dokumentasi pompa.pdf", "Bagian 01.pdf", "Laporan pemeliharaan.pdf", "Pemeriksaan filter.pdf", "Dokumentasi penggantian elemen filter.pdf"];
            var sources = new List<string>();
            for (var i = 0; i < names.Length; i++)
            {
                var path = Path.Combine(output, names[i]);
                File.Copy(fixture, path, true); sources.Add(path);
                // Jobs 0–2 are dated now minus 0, 20 and 40 minutes, jobs 3–5 one day earlier;
                // even indexes are "merge" and odd ones "split", so each tool value matches
                // exactly three jobs.
                savedJobs.Add(new SavedJob(Guid.NewGuid(), DateTimeOffset.Now.AddDays(i < 3 ? 0 : -1).AddMinutes(-i * 20), i % 2 == 0 ? "merge" : "split", [path], "Dokumen sintetis untuk audit UI"));
            }
            // Hashes are taken before any UI action and compared at the end to prove that nothing
            // the audit does writes to the source PDFs.
            var hashes = sources.Select(p => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(p)))).ToArray();
            // Waits at most 30 × 100 ms = 3 s for every row to report that its thumbnail load was
            // attempted.
            BuildHistoryGallery(); await UiIdle(); for (var i = 0; i < 30 && historyRows.Any(r => !r.Attempted); i++) await Task.Delay(100);
            Assert(historyPage.Visibility == Visibility.Visible && standardPageScroll.Visibility == Visibility.Collapsed && standardPageHeader.Visibility == Visibility.Collapsed, "dedicated viewport, no outer scroll or duplicate breadcrumb");
            Assert(historyRows.Count == 6 && historyRows.Take(3).All(r => r.Picture.Source is not null), "real PDF first-page thumbnails loaded");
            Assert(historyRows.All(r => r.Frame.ActualHeight >= 88), "detail row height >= 88 DIP");
            Assert(historyShell.ActualHeight > 400 && historyViewport.ActualHeight < historyShell.ActualHeight, "header and footer fixed, content scroll constrained");
            Assert(EnumerateDescendants(historyPage).OfType<Button>().All(b => !string.IsNullOrWhiteSpace(AutomationProperties.GetName(b))), "all history buttons have accessible names");
            Assert(historySearchBox.Focus(FocusState.Keyboard), "search supports keyboard focus");
            var filterControl = EnumerateDescendants(historyPage).OfType<ComboBox>().First(b => AutomationProperties.GetName(b) == "Filter alat");
            Assert(filterControl.Focus(FocusState.Keyboard), "tool filter supports keyboard focus");
            filterControl.SelectedIndex = 1; await UiIdle(); Assert(historyRows.Count == 3, "tool filter updates result set");
            filterControl.SelectedIndex = 0; await UiIdle();
            var sortControl = EnumerateDescendants(historyPage).OfType<ComboBox>().First(b => AutomationProperties.GetName(b) == "Urutan dokumen");
            // Sort index 2 is expected to order by name ascending, which puts "Bagian 01.pdf"
            // ahead of the other five names.
            sortControl.SelectedIndex = 2; await UiIdle(); Assert(historyRows[0].Name.Text == "Bagian 01.pdf", "sort by name changes visible order");
            sortControl.SelectedIndex = 0; await UiIdle();
            await Shot("01-initial-details");
            // The row frames are kept so later steps can check, by element identity, that preview,
            // close and zoom reuse rows rather than rebuilding them.
            var originalRows = historyRows.Select(r => r.Frame).ToArray();
            await OpenInternalPdfAsync(sources[0]); if (historyReaderRender is not null) await historyReaderRender; await UiIdle();
            Assert(historyPreviewFrame.Visibility == Visibility.Visible && historyLibrary.Visibility == Visibility.Visible, "select document opens split preview");
            Assert(historyRows.Select(r => r.Frame).SequenceEqual(originalRows), "opening preview retains list identity and thumbnails");
            Assert(historyReaderImage.Source is not null, "reader renders genuine PDF locally");
            // Both fit checks allow 2 DIP of slack for rounding between the image size and the
            // scaled viewport.
            Assert(historyReaderImage.ActualHeight * historyReaderViewport.ZoomFactor <= historyReaderViewport.ActualHeight + 2, "initial PDF fits vertically");
            Assert(historyReaderImage.ActualWidth * historyReaderViewport.ZoomFactor <= historyReaderViewport.ActualWidth + 2, "initial PDF fits horizontally");
            Assert(historyRows[0].Frame.BorderThickness.Left == 3, "selected row has blue left indicator");
            // The reading view runs its own embedding checks and reports them through the same
            // Assert, so its failures also end the run.
            await historyReadingView.AuditEmbeddingAsync(Assert);
            await historyGoToPage(0); await UiIdle(); Assert(historyRows.Select(r => r.Frame).SequenceEqual(originalRows), "continuous scroll retains history rows and selected document");
            Assert(Math.Abs(historyCanvas.TransformToVisual(historyViewport).TransformPoint(new Point(0, 0)).Y) < 2, "document list stays top aligned when fewer rows fit");
            await Shot("02-split-preview");
            var zoom = historyReaderViewport.ZoomFactor; await ClickByName("Perbesar PDF"); Assert(historyReaderViewport.ZoomFactor > zoom, "reader zoom button changes only PDF zoom"); Assert(historyScale == .6, "PDF zoom does not change library density");
            var fitting = EnumerateDescendants(historyPage).OfType<Button>().First(b => AutomationProperties.GetName(b) == "Pilihan sesuaikan halaman atau lebar");
            Assert(fitting.Flyout is MenuFlyout fitMenu && fitMenu.Items is { Count: 2 } && ((MenuFlyoutItem)fitMenu.Items[0]).Text == "Sesuaikan halaman" && ((MenuFlyoutItem)fitMenu.Items[1]).Text == "Sesuaikan lebar", "fit dropdown contains explicit page and width modes");
            // Fitting triggers a new render, which is awaited before navigating so the page-2
            // check does not see a stale image.
            historyReadingView.FitPreview(false);
            await historyReadingView.Rendering;
            await UiIdle();
            await historyGoToPage(1); await UiIdle(); Assert(historyReaderImage.Source is not null, "page navigation renders next page");
            await ClickByName("Perluas preview"); Assert(historyLibrary.Visibility == Visibility.Collapsed, "expand hides list without destroying it");
            // The list is shown again before closing so the close check starts from the normal
            // split layout.
            await Shot("03-expanded-reader"); await ClickByName("Tampilkan daftar dokumen"); await ClickByName("Tutup preview");
            Assert(historyPreviewFrame.Visibility == Visibility.Collapsed && historyRows.Select(r => r.Frame).SequenceEqual(originalRows), "close returns to unchanged document list");
            // Only "Dokumentasi pompa.pdf" contains "pompa", so exactly one row should remain.
            historySearchBox.Text = "pompa"; await UiIdle(); Assert(historyRows.Count == 1, "search matches filename");
            await OpenInternalPdfAsync(sources[1]); if (historyReaderRender is not null) await historyReaderRender; CloseHistoryPreview();
            Assert(historySearchBox.Text == "pompa" && historyRows.Count == 1, "close preview preserves search");
            // Both opens start before either is awaited; the second one increments the request
            // counter, so the first fails OpenDocument's request check and never shows its PDF.
            var rapidFirst = OpenInternalPdfAsync(sources[0]); var rapidSecond = OpenInternalPdfAsync(sources[1]);
            await Task.WhenAll(rapidFirst, rapidSecond); if (historyReaderRender is not null) await historyReaderRender;
            Assert(historySelectedPath == sources[1], "rapid document selection keeps newest open request");
            CloseHistoryPreview(); historySearchBox.Text = ""; await UiIdle();
            await ClickByName("Tampilan kartu");
            Assert(!historyDetails && historyRows[0].Picture.ActualHeight > 100, "explicit card mode changes real thumbnail layout without changing scale");
            await Shot("04-card-view");
            await ClickByName("Tampilan detail");
            var beforeScale = historyRows.Select(r => r.Frame).ToArray();
            // Zooming to 1.5 with animation disabled in detail mode must leave the scale at 0.6
            // and keep the same row objects.
            historyViewport.ChangeView(0, 0, 1.5f, true); await UiIdle();
            Assert(historyDetails && historyScale == .6 && historyRows.Select(r => r.Frame).SequenceEqual(beforeScale), "native detail pinch retains explicit mode and item identities");
            await ClickByName("Tampilan kartu");
            var cardSizes = new List<double>(); var emptyCardFrames = 0; var cardImage = historyRows[0].Picture;
            // Runs on every rendered frame and records the first card image's height, counting any
            // frame where it has no size, is hidden or is fully transparent.
            void AuditCard(object? s, object e)
            {
                cardSizes.Add(cardImage.ActualHeight);
                if (cardImage.ActualHeight <= 0 || cardImage.ActualWidth <= 0 || cardImage.Visibility != Visibility.Visible || cardImage.Opacity <= 0) emptyCardFrames++;
            }
            CompositionTarget.Rendering += AuditCard;
            try
            {
                // An animated 1.5 zoom from scale 0.6 is expected to settle at 0.6 × 1.5 = 0.9,
                // with the viewport zoom factor back at 1.
                historyViewport.ChangeView(0, 0, 1.5f, false);
                await UiIdle();
                // Polls up to 20 × 100 ms, forcing layout each time, until both the scale and the
                // zoom factor have settled.
                for (var attempt = 0; attempt < 20 && (Math.Abs(historyScale - .9) > .01 || Math.Abs(historyViewport.ZoomFactor - 1) > .001); attempt++) { await Task.Delay(100); root.UpdateLayout(); }
            }
            finally
            {
                // Detaching in finally stops the per-frame handler from running after the
                // measurement, even if the wait throws.
                CompositionTarget.Rendering -= AuditCard;
            }
            // The trace is written before the checks so it is kept when they fail.
            await File.WriteAllTextAsync(Path.Combine(output, "card-zoom-transition.json"), JsonSerializer.Serialize(new { sizes = cardSizes, emptyCardFrames }));
            Assert(cardSizes.Count > 0 && emptyCardFrames == 0, "history native card transition retains thumbnails");
            // Each frame's height must be no more than 2 DIP below the previous one; for example,
            // 150 followed by 147 fails.
            Assert(cardSizes.Zip(cardSizes.Skip(1), (a, b) => b >= a - 2).All(x => x), "history native commit has no backward size flash");
            Assert(!historyDetails && Math.Abs(historyScale - .9) < .01 && Math.Abs(historyViewport.ZoomFactor - 1) < .001 && historyRows.Select(r => r.Frame).SequenceEqual(beforeScale), "native card zoom reflows once without changing explicit mode or replacing cards");
            await ClickByName("Tampilan detail");
            await OpenInternalPdfAsync(sources[0]); if (historyReaderRender is not null) await historyReaderRender;
            // 1024×768 shows the compact split layout, and 640×720 must collapse the list while
            // keeping the reader within the page width.
            AppWindow.Resize(new SizeInt32(1024, 768));
            await UiIdle(); await Shot("05-compact-split");
            AppWindow.Resize(new SizeInt32(640, 720)); await UiIdle();
            Assert(historyLibrary.Visibility == Visibility.Collapsed && historyPreviewFrame.ActualWidth <= historyPage.ActualWidth, "narrow window keeps reader usable with close action");
            await Shot("06-narrow-reader"); CloseHistoryPreview(); await UiIdle(); await Shot("07-narrow-list");
            ShowHome(); await UiIdle(); Assert(historyPage.Visibility == Visibility.Collapsed && standardPageScroll.Visibility == Visibility.Visible, "navigation restores normal application shell");
            // Restores a wide window and rebuilds the gallery because ShowHome left the history
            // page.
            AppWindow.Resize(new SizeInt32(1480, 960)); BuildHistoryGallery(); await UiIdle();
            // Removing the job whose document is open must close the preview, keep the PDF on disk
            // and leave five jobs.
            await OpenInternalPdfAsync(sources[0]); if (historyReaderRender is not null) await historyReaderRender; var selectedJob = savedJobs.First(j => j.Paths.Contains(sources[0])); RemoveHistoryJob(selectedJob);
            await UiIdle(); Assert(historyPreviewFrame.Visibility == Visibility.Collapsed && File.Exists(sources[0]) && savedJobs.Count == 5, "remove selected history record closes preview but retains PDF");
            // The added job points at a file that is never created, so its row must show the
            // missing-file status.
            var missing = Path.Combine(output, "tidak-ada.pdf"); savedJobs.Add(new SavedJob(Guid.NewGuid(), DateTimeOffset.Now, "merge", [missing], "Missing fixture")); drawHistory?.Invoke(); await UiIdle();
            Assert(historyRows.First(r => r.Path == missing).Inline.Text == "File tidak ditemukan", "missing files have explicit status");
            await OpenInternalPdfAsync(missing); Assert(historyNotice.Text.Contains("tidak dapat dibuka", StringComparison.Ordinal), "missing file open reports error without closing application");
            // The extension check runs before the existence check, so this absent .jpg path gets
            // the non-PDF message, not the missing-file one.
            await OpenInternalPdfAsync(Path.ChangeExtension(sources[0], ".jpg")); Assert(historyNotice.Text.Contains("bukan PDF", StringComparison.Ordinal), "non-PDF result directs user to folder");
            // With no jobs, the canvas must show the empty-state text instead of rows.
            savedJobs.Clear(); drawHistory?.Invoke(); await UiIdle(); Assert(historyRows.Count == 0 && historyCanvas.Children.OfType<TextBlock>().Any(t => t.Text.Contains("Belum ada riwayat", StringComparison.Ordinal)), "empty history offers clear next action");
            // The close happens while the open is still awaiting, so the check depends on
            // OpenDocument dropping the late result.
            var cancelled = OpenInternalPdfAsync(sources[0]); CloseHistoryPreview(); await cancelled; Assert(historyPreviewFrame.Visibility == Visibility.Collapsed, "closing preview invalidates an in-flight document open");
            var pending = OpenInternalPdfAsync(sources[0]); ShowCatalog(); await pending; Assert(historyPage.Visibility == Visibility.Collapsed, "late PDF load cannot reopen history after navigation");
            Assert(sources.Select(p => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(p)))).SequenceEqual(hashes), "all source PDFs unchanged");
            // Recorded only after every automated check has passed, to note what this script does
            // not cover.
            report.Add("MANUAL_REQUIRED physical touchpad gesture and keyboard traversal; no production/UAT approval");
        }
        catch (Exception ex)
        {
            // A nonzero exit code marks the run as failed; the finally block still writes the
            // report with the passes recorded before this line.
            report.Add("FAIL " + ex.GetType().Name + ": " + ex.Message); Environment.ExitCode = 1;
        }
        finally { libraryTestPath = null; await File.WriteAllLinesAsync(Path.Combine(output, "audit.txt"), report); }
    }

    /// <summary>
    /// Builds a three-page PDF 1.4 as ASCII text with byte offsets worked out by hand; width and
    /// height are the page MediaBox in points.
    /// </summary>
    private static void WriteHistoryAuditFixture(string path, int width = 595, int height = 842)
    {
        // Objects 1–3 are the catalog, the page tree and a Helvetica font; the Kids list names
        // pages 4, 6 and 8, which matches the order of the loop below.
        var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [4 0 R 6 0 R 8 0 R] /Count 3 >>", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
        for (var page = 1; page <= 3; page++)
        {
            // Page objects and their streams alternate: for page 1, objects.Count is 3, so the
            // page becomes object 4 and its Contents reference is object 5; pages 2 and 3 give 6/7
            // and 8/9.
            objects.Add(FormattableString.Invariant($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {width} {height}] /Resources << /Font << /F1 3 0 R >> >> /Contents {objects.Count + 2} 0 R >>"));
            var stream = new StringBuilder();
            stream.AppendLine("0.09 0.17 0.27 rg BT /F1 13 Tf 48 786 Td (OBSABEX GARNOTIA) Tj ET");
            stream.AppendLine("0.08 0.39 0.80 rg 48 765 499 3 re f");
            stream.AppendLine("0.09 0.17 0.27 rg BT /F1 19 Tf 181 716 Td (LAPORAN INSPEKSI) Tj ET");
            stream.AppendLine("BT /F1 11 Tf 193 695 Td (Peralatan Operasional) Tj ET");
            string[] sections = ["INFORMASI UMUM", "HASIL PEMERIKSAAN", "TINDAK LANJUT"];
            string[] labels = ["Lokasi", "Tanggal inspeksi", "Peralatan", "Tim inspeksi", "Kondisi", "Kinerja", "Kebocoran", "Rekomendasi", "Pekerjaan", "Penanggung jawab", "Status", "Catatan"];
            string[] values = ["Terminal BBM - Area operasional", "17 September 2026", "Pompa transfer BBM", "Tim Teknik Operasional", "Baik", "Sesuai spesifikasi", "Tidak ditemukan", "Pemeliharaan berkala", "Pemantauan rutin", "Tim pemeliharaan", "Terjadwal", "Dokumen sintetis - bukan data operasional"];
            for (var s = 0; s < 3; s++)
            {
                // Section bands start at y = 643, 480 and 317; each has a 24-point header and four
                // 27-point rows below it, for example 616, 589, 562 and 535 for the first.
                var top = 643 - s * 163;
                stream.AppendLine(FormattableString.Invariant($"0.86 0.9 0.94 rg 48 {top} 499 24 re f 0.09 0.17 0.27 rg BT /F1 11 Tf 56 {top + 8} Td ({sections[s]}) Tj ET"));
                for (var r = 0; r < 4; r++)
                {
                    var y = top - 27 * (r + 1);
                    // s * 4 + r steps through the twelve labels and values in order, four per
                    // section.
                    var i = s * 4 + r;
                    stream.AppendLine(FormattableString.Invariant($"0.84 0.88 0.92 RG 0.5 w 48 {y} 499 27 re S 225 {y} m 225 {y + 27} l S 0.12 0.18 0.25 rg BT /F1 10 Tf 56 {y + 10} Td ({labels[i]}) Tj ET BT /F1 10 Tf 232 {y + 10} Td ({values[i]}) Tj ET"));
                }
            }
            stream.AppendLine(FormattableString.Invariant($"0.42 0.47 0.55 rg BT /F1 9 Tf 48 54 Td (CONTOH UNTUK AUDIT UI - Halaman {page} dari 3) Tj ET"));
            var content = stream.ToString();
            // The stream Length is the ASCII byte count of the content; the content already ends
            // with a newline, so endstream starts on its own line.
            objects.Add($"<< /Length {Encoding.ASCII.GetByteCount(content)} >>\nstream\n{content}endstream");
        }
        var builder = new StringBuilder("%PDF-1.4\n");
        // The leading 0 stands in for free object 0, so offsets[n] belongs to object n.
        var offsets = new List<int> { 0 };
        // Each offset is the builder's byte length just before the object is appended; char count
        // and byte count agree only because every character is ASCII.
        for (var i = 0; i < objects.Count; i++) { offsets.Add(Encoding.ASCII.GetByteCount(builder.ToString())); builder.Append(FormattableString.Invariant($"{i + 1} 0 obj\n{objects[i]}\nendobj\n")); }
        var xref = Encoding.ASCII.GetByteCount(builder.ToString());
        // Each xref entry is exactly 20 bytes including the space before the newline; Size is
        // objects.Count + 1, which is 10 here.
        builder.Append(FormattableString.Invariant($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n"));
        foreach (var offset in offsets.Skip(1)) builder.Append(offset.ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
        builder.Append(FormattableString.Invariant($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n"));
        File.WriteAllBytes(path, Encoding.ASCII.GetBytes(builder.ToString()));
    }

    async Task OpenInternalPdfAsync(string path)
    {
        // Only a case-insensitive ".pdf" extension counts as a PDF; a file that exists with
        // another extension still gets the non-PDF message.
        if (!IsPdf(path)) Alert("File hasil bukan PDF. Buka folder lain untuk melihat hasilnya.");
        else if (!File.Exists(path)) Alert("PDF tidak dapat dibuka. File mungkin telah dipindahkan atau dihapus.");
        else await OpenDocument(path);
        // Both messages go to the history notice line.
        static bool IsPdf(string file) => Path.GetExtension(file).Equals(".pdf", StringComparison.OrdinalIgnoreCase);
        void Alert(string text) => SetHistoryNotice(text);
    }

    /// <summary>
    /// Loads the PDF and shows it in the history preview. A load overtaken by a later open, a
    /// closed preview or a left history page is dropped.
    /// </summary>
    async Task OpenDocument(string path)
    {
        // Taking a new request number and a snapshot of the navigation generation lets the check
        // after the awaits tell whether this load is still the newest one.
        int request = ++historyReaderRequest, generation = historyNavigationGeneration;
        try
        {
            var (file, properties) = await OpenPreviewStorageAsync(path);
            var pdf = await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file);
            // Checked after both awaits, since a newer open or a navigation can happen while the
            // file is loading.
            if (request != historyReaderRequest || generation != historyNavigationGeneration || historyPage.Visibility != Visibility.Visible) return;
            ShowInternalPdf(pdf, path, (long)properties.Size);
        }
        catch (Exception error)
        {
            // Every failure is recorded, but only the newest request may set the notice, so a
            // stale failure cannot overwrite the state of a newer open.
            LocalDiagnostics.Record("history-open", error);
            if (request == historyReaderRequest) SetHistoryNotice("PDF tidak dapat dibuka. File mungkin terkunci atau rusak.");
        }
    }
}
