/*
 * Builds the reader's landing lists, opens PDFs from disk, and checks the positioning of search
 * results against generated test PDFs. RefreshLandingRecent fills two panels from the session file
 * lists and from saved jobs. OpenAsync loads a document and hands it to AttachAsync, guarded by
 * the shared openGeneration counter and the busy flag. WriteSearchPositionFixture writes small
 * hand-built PDFs. AuditSearchPositionsAsync opens those PDFs in sequence and drives search,
 * navigation, zoom, resizing and fit. Its steps must run in order because each depends on the
 * document, query, selection and zoom left by the one before.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics;
using Windows.Graphics.Effects;
using Windows.Graphics.Imaging;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI;
using WinRT.Interop;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    private sealed partial class PdfReaderView : IDisposable
    {
        /// <summary>
        /// Rebuilds both landing lists: up to 20 session PDFs and the three most recent PDFs from
        /// saved jobs. Clicking a row opens that PDF in the reader.
        /// </summary>
        private void RefreshLandingRecent()
        {
            // The panel is cleared first so that repeated refreshes replace the rows instead of
            // adding to them.
            landingSessions.Children.Clear();
            // The extension test ignores case, and Distinct keeps the first copy of a path, so
            // homeFiles entries win over chosenFiles. The limit of 20 is applied after duplicates
            // are removed.
            var sessionDocs = owner.homeFiles.Concat(owner.chosenFiles)
                .Where(p => Path.GetExtension(p).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase).Take(20).ToArray();
            // With no session PDFs the panel stays empty and no heading or placeholder is shown,
            // unlike the recent list below.
            if (sessionDocs.Length > 0)
            {
                landingSessions.Children.Add(HistoryText("Dokumen sesi · pilih untuk membaca", 14));
                foreach (var document in sessionDocs)
                {
                    var button = HistoryButton("file-text", Path.GetFileName(document), true);
                    // Each button gets its own handler from OpenInput, bound to that button's
                    // path.
                    button.Click += OpenInput(document);
                    landingSessions.Children.Add(button);
                }
            }
            recentLanding.Children.Clear();
            // Jobs are sorted newest first before flattening, so DistinctBy keeps each path's
            // entry from its newest job. That job's When becomes the date shown on the row.
            // Take(3) counts distinct paths, not jobs.
            var documents = owner.savedJobs.OrderByDescending(j => j.When).SelectMany(j => j.Paths.Select(p => (Job: j, Path: p)))
                .Where(e => Path.GetExtension(e.Path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                .DistinctBy(e => e.Path, StringComparer.OrdinalIgnoreCase).Take(3).ToArray();
            // The early return leaves the session panel, already rebuilt above, as it is.
            if (documents.Length == 0)
            {
                recentLanding.Children.Add(new TextBlock { Text = "Belum ada PDF dalam riwayat lokal.", Margin = new(18), Foreground = Brush(77, 99, 128) });
                return;
            }
            foreach (var entry in documents)
            {
                var image = new Image { Width = 38, Height = 48, Stretch = Stretch.Uniform };
                var grid = new Grid { ColumnSpacing = 16 };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                grid.Children.Add(image);
                var text = new StackPanel { Spacing = 4 };
                text.Children.Add(HistoryText(Path.GetFileName(entry.Path), 15));
                // The job time is converted to local time and formatted with the current culture's
                // month names.
                var detail = HistoryText(entry.Job.When.ToLocalTime().ToString("dd MMM yyyy, HH:mm", CultureInfo.CurrentCulture), 12, false, true);
                text.Children.Add(detail);
                Grid.SetColumn(text, 1); grid.Children.Add(text);
                var row = new Button { Content = grid, Padding = new(18, 10, 18, 10), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Background = Brush(255, 255, 255), BorderThickness = new(0, 0, 0, 1), BorderBrush = Brush(228, 234, 243) };
                // The button's content is a grid, not plain text, so an explicit automation name
                // gives screen readers a label.
                AutomationProperties.SetName(row, "Buka kembali " + Path.GetFileName(entry.Path));
                row.Click += OpenRecent(entry);
                // Loaded is subscribed before the row is added to recentLanding, so the handler
                // from LoadRecentDetail cannot miss the event.
                image.Loaded += LoadRecentDetail(entry, detail, image);
                recentLanding.Children.Add(row);
            }
        }
        /// <summary>
        /// Opens a PDF from disk, with its password when it has one, at the given page or at the
        /// page that was on screen. An open overtaken by a later open, Release or Deactivate is
        /// dropped.
        /// </summary>
        internal async Task OpenAsync(string input, string password = "", int page = 0, int? displayedPage = null)
        {
            // The ticket is taken before the first await, so any call that starts while this one
            // is still loading gets a higher number.
            int ticket = ++openGeneration;
            busy = true; UpdateControls();
            try
            {
                // The path is normalized here because the comparison with the path field after
                // attaching uses this full form.
                input = Path.GetFullPath(input);
                var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(input);
                // An empty password selects the overload without a password.
                var loaded = password.Length == 0 ? await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file) : await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file, password);
                var properties = await file.GetBasicPropertiesAsync();
                // This check runs after every loading await and before anything is attached. A
                // superseded open therefore leaves the view alone, while finally still resets
                // busy.
                if (ticket != openGeneration) return;
                busy = false;
                // displayedPage wins when it is given. For example, page 0 with displayedPage 4
                // attaches at page 4.
                await AttachAsync(loaded, input, (long)properties.Size, displayedPage ?? page);
                // The open is recorded only outside preview mode and only if the attached path is
                // still this input.
                if (!previewOnly && path == input) RememberReaderOpen(input, loaded.PageCount);
            }
            catch (Exception error) { if (ticket == openGeneration) Failure("reader-open", error); }
            finally { busy = false; UpdateControls(); }
        }
        /// <summary>
        /// Writes a PDF 1.4 file whose text sits at known coordinates. It has one page per content
        /// stream, three Type1 fonts, and a cross-reference table whose offsets are computed while
        /// the file is built.
        /// </summary>
        private static void WriteSearchPositionFixture(string path, bool rotated = false, string? customStream = null, string? customFont = null, bool opaqueState = false)
        {
            // Object numbers are list index plus one: 1 is the catalog, 2 is the page tree (filled
            // in later), and 3 to 5 are fonts F1 to F3. customFont replaces only F1.
            var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "", customFont ?? "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold >>", "<< /Type /Font /Subtype /Type1 /BaseFont /Times-Italic >>" };
            var pageNumbers = new List<int>();
            // Without customStream the file has three pages. With it, the single given stream
            // becomes one page.
            string[] streams = customStream != null ? new[] { customStream } : new[] {
                "BT /F1 18 Tf 60 750 Td (Synthetic search geometry) Tj ET BT /F1 12 Tf 60 600 Td (Limitation PDG Reached) Tj 0 -120 Td (Service Life Limitation) Tj ET",
                "BT /F2 24 Tf 70 650 Td (Limit bold) Tj ET BT /F3 16 Tf 70 400 Td (Limit italic) Tj ET",
                "BT /F1 14 Tf 100 700 Td (Limit large paper) Tj ET"
            };
            for (var page = 0; page < streams.Length; page++)
            {
                // The page's number is Count + 1 because it is the next object added. Its contents
                // object follows at Count + 2. On the first page Count is 5, so the page is object
                // 6 and its stream is object 7.
                pageNumbers.Add(objects.Count + 1);
                // The third page uses A3 points and the others use A4 points, which gives the
                // mixed paper sizes.
                var mediaBox = page == 2 ? "[0 0 842 1191]" : "[0 0 595 842]";
                // Only the second page is cropped and rotated, and only when rotated is true.
                var cropBox = rotated && page == 1 ? "/CropBox [20 30 575 812] /Rotate 90" : "";
                var extGraphicsState = opaqueState ? " /ExtGState << /GS5 << /Type /ExtGState /BM /Normal /CA 1 >> /GS8 << /Type /ExtGState /BM /Normal /ca 1 >> >>" : "";
                objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox {mediaBox} {cropBox} /Resources << /Font << /F1 3 0 R /F2 4 0 R /F3 5 0 R >>{extGraphicsState} >> /Contents {objects.Count + 2} 0 R >>");
                // Length counts characters. This equals bytes because the whole file is written as
                // ASCII.
                objects.Add($"<< /Length {streams[page].Length} >>\nstream\n{streams[page]}\nendstream");
            }
            // The page tree is written last, once every page object number is known.
            objects[1] = $"<< /Type /Pages /Count {pageNumbers.Count} /Kids [{string.Join(' ', pageNumbers.Select(p => p + " 0 R"))}] >>";
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            // Each offset is taken before its object is appended. With one byte per character, it
            // is the object's byte position in the file.
            for (var i = 0; i < objects.Count; i++) { offsets.Add(pdf.Length); pdf.Append(CultureInfo.InvariantCulture, $"{i + 1} 0 obj\n{objects[i]}\nendobj\n"); }
            var startXref = pdf.Length;
            // Entry 0 is the head of the free list, so the table and /Size both cover
            // objects.Count + 1 entries.
            pdf.Append(CultureInfo.InvariantCulture, $"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
            // Every entry is exactly 20 bytes: a ten-digit offset, a five-digit generation, the n
            // flag, and a two-character line ending.
            foreach (var offset in offsets) pdf.Append(offset.ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
            // startxref points at the xref keyword, recorded before the table was appended.
            pdf.Append(CultureInfo.InvariantCulture, $"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{startXref}\n%%EOF\n");
            File.WriteAllBytes(path, Encoding.ASCII.GetBytes(pdf.ToString()));
        }
        /// <summary>
        /// Reports every outcome through check(passed, label), awaits settle after each UI change,
        /// and saves named screens through capture. Fixture files are written into output.
        /// </summary>
        private async Task AuditSearchPositionsAsync(string output, Action<bool, string> check, Func<Task> settle, Func<string, Task> capture)
        {
            await AuditOpaqueSearchAsync(output, check, settle, capture);
            var single = Path.Combine(output, "search-two-limit-one-page.pdf");
            // This page contains "Limitation" twice, so a search for "Limit" must give exactly two
            // hits.
            WriteSearchPositionFixture(single, customStream: "BT /F1 12 Tf 60 600 Td (Limitation PDG Reached) Tj 0 -120 Td (Service Life Limitation) Tj ET");
            await OpenAsync(single, ""); RefreshSession(false); await settle();
            // Fit mode is turned off and the zoom is set to 1.39 without animation, so later
            // checks can confirm that search keeps this zoom.
            fit = false; viewport.ChangeView(null, 0, 1.39f, true); await settle();
            searchInput.Text = "Limit"; await SearchAsync(); await settle();
            check(searchHits.Length == 2 && searchStatus.Text.StartsWith("Hasil 1 dari 2 · Halaman 1", StringComparison.Ordinal), "one-page screenshot-equivalent fixture reports first of exactly two occurrences");
            // Row 2 puts the results into the session picker's row to recreate the overlap. Row 3
            // restores the normal layout afterwards.
            Grid.SetRow(searchPanel, 2); await settle();
            var oldSession = sessionPicker.TransformToVisual(View).TransformBounds(new Windows.Foundation.Rect(0, 0, sessionPicker.ActualWidth, sessionPicker.ActualHeight));
            var oldResults = searchPanel.TransformToVisual(View).TransformBounds(new Windows.Foundation.Rect(0, 0, searchPanel.ActualWidth, searchPanel.ActualHeight));
            check(oldSession.Top < oldResults.Bottom && oldResults.Top < oldSession.Bottom, "old shared-row placement reproduces actual session/search intersection");
            await capture("00-search-old-row-overlap-reconstructed");
            Grid.SetRow(searchPanel, 3); await settle();
            // In the restored placement the results must no longer share rows with the session
            // picker, in the desktop and the compact layout alike.
            void CheckSearchClearOfSession(string layout)
            {
                var session = BoundsIn(sessionPicker, View);
                var results = BoundsIn(searchPanel, View);
                // Two vertical ranges overlap exactly when each one starts above the other's
                // bottom.
                check(!(session.Top < results.Bottom && results.Top < session.Bottom), layout + " search results clear of session picker");
            }
            await capture("20-search-one-page-two-hits");
            // searchNavigation is awaited so that the counter and zoom are read only after
            // navigation has finished.
            SelectSearchResult(1); await searchNavigation; await settle();
            check(searchStatus.Text.StartsWith("Hasil 2 dari 2 · Halaman 1", StringComparison.Ordinal) && Math.Abs(viewport.ZoomFactor - 1.39) < 0.005, "one-page second occurrence counter and zoom remain correct");
            await capture("21-search-one-page-second");
            var fixture = Path.Combine(output, "search-position-synthetic.pdf"); WriteSearchPositionFixture(fixture);
            // The hash is taken before opening and is compared at the end, showing that searching
            // leaves the file's bytes unchanged.
            var hash = SHA256.HashData(await File.ReadAllBytesAsync(fixture));
            owner.homeFiles.Clear(); owner.homeFiles.Add(fixture); owner.homeFiles.Add(path);
            await OpenAsync(fixture, ""); RefreshSession(false); await settle();
            fit = false; viewport.ChangeView(null, 0, 1.39f, true); await settle();
            searchInput.Text = "Limit"; await SearchEnterAsync(false); await settle();
            // The default fixture holds "Limit" twice on page 1 (both in "Limitation"), twice on
            // page 2 (bold and italic), and once on page 3, for five hits.
            check(searchHits.Length == 5 && searchHits.All(h => h.Boxes?.Length > 0), "five positioned hits across regular bold italic and mixed paper pages");
            check(Math.Abs(viewport.ZoomFactor - 1.39) < 0.005, "search retains user zoom 139 percent");
            CheckSearchClearOfSession("desktop");
            var first = searchHits[0].Boxes![0];
            var second = searchHits[1].Boxes![0];
            // Box coordinates are fractions of the page, and Y grows downward. The second match is
            // drawn at PDF y 480, which is 600 minus 120, so it lies lower and has the larger Y. A
            // width under 0.1 means less than a tenth of the page width.
            check(first.Y < second.Y && first.Width < 0.1 && second.Width < 0.1, "same page Limit matches have distinct tight glyph ranges");
            check(pageSlots[0].SearchOverlay.Children.Count == 2 && !pageSlots[0].SearchOverlay.IsHitTestVisible, "real PDF overlay has both occurrences and passes input through");
            var markers = pageSlots[0].SearchOverlay.Children.OfType<Border>().ToArray();
            // Only the active marker has a left border of 1. The others have none.
            check(markers[0].BorderThickness.Left == 1 && markers[1].BorderThickness.Left == 0, "active orange marker uses outline and other marker has no outline");
            await capture("13-search-limit-139-first");
            ((IInvokeProvider)new ButtonAutomationPeer(searchNext).GetPattern(PatternInterface.Invoke)).Invoke();
            await searchNavigation; await settle();
            // The normalized Y is turned into scroll pixels as Y × image height × zoom. The hit
            // counts as revealed when that value falls within [VerticalOffset, VerticalOffset +
            // ViewportHeight).
            var secondTop = second.Y * pageSlots[0].Image.Height * viewport.ZoomFactor;
            check(searchResults.SelectedIndex == 1 && pageIndex == 0 && secondTop >= viewport.VerticalOffset && secondTop < viewport.VerticalOffset + viewport.ViewportHeight, "next button reveals second occurrence with only necessary same-page scroll");
            check(searchStatus.Text.StartsWith("Hasil 2 dari 5 · Halaman 1", StringComparison.Ordinal), "active occurrence counter displays index count and page");
            await capture("14-search-limit-139-second");
            // true sends Shift+Enter, which steps back to the first hit.
            await SearchEnterAsync(true); await settle();
            var firstTop = first.Y * pageSlots[0].Image.Height * viewport.ZoomFactor;
            check(searchResults.SelectedIndex == 0 && firstTop >= viewport.VerticalOffset && firstTop < viewport.VerticalOffset + viewport.ViewportHeight, "Shift Enter reveals first occurrence without unnecessary offset restoration");
            await SearchEnterAsync(false);
            await settle();
            check(searchResults.SelectedIndex == 1, "same-query Enter advances without rerunning search");
            // Setting SelectedIndex starts navigation by itself. Index 2 is the bold hit, the
            // first hit on page 2.
            searchResults.SelectedIndex = 2; await searchNavigation; await settle();
            check(pageIndex == 1 && Math.Abs(viewport.ZoomFactor - 1.39) < 0.005, "clicked bold hit changes page while preserving zoom");
            await capture("15-search-bold");
            searchResults.SelectedIndex = 3; await searchNavigation; await settle(); await capture("16-search-italic");
            // The zoom factors are applied in turn. After each one, every marker's canvas position
            // divided by the image size must still equal its normalized box, to within 1e-6.
            foreach (var factor in new[] { .85f, 1.15f })
            {
                Zoom(factor); await settle();
                // The last marker on page 2 belongs to hit 3, the italic match.
                var marker = pageSlots[1].SearchOverlay.Children.OfType<Border>().Last();
                var box = searchHits[3].Boxes![0];
                check(Math.Abs(Canvas.GetLeft(marker) / pageSlots[1].Image.Width - box.X) < 0.000001 && Math.Abs(Canvas.GetTop(marker) / pageSlots[1].Image.Height - box.Y) < 0.000001, "zoom changes retain normalized glyph marker positions");
            }
            // 960 × 720 puts the window into the compact layout, where the results must still
            // avoid the session picker.
            owner.AppWindow.Resize(new SizeInt32(960, 720)); await settle();
            CheckSearchClearOfSession("compact");
            check(workspace.ActualHeight > 150, "compact search retains reading space");
            await capture("17-search-compact");
            fit = true; Fit(); await Rendering; await settle(); await capture("18-search-fit");
            FocusSearch(); check(searchInput.FocusState != FocusState.Unfocused, "Ctrl F target focuses search textbox");
            ClearSearch(); check(pageSlots.All(p => p.SearchOverlay.Children.Count == 0), "close query clears every page overlay");
            // The query is replaced while a search is still running. The earlier search must then
            // leave no hits and no overlays.
            searchInput.Text = "Limit"; var pending = SearchAsync(); searchInput.Text = "new-query"; await pending;
            check(searchHits.Length == 0 && pageSlots.All(p => p.SearchOverlay.Children.Count == 0), "rapid query replacement rejects old highlights");
            var rotated = Path.Combine(output, "search-rotation-crop.pdf"); WriteSearchPositionFixture(rotated, rotated: true);
            owner.AppWindow.Resize(new SizeInt32(1586, 1000)); await OpenAsync(rotated, ""); await settle();
            // Index 2 is the first hit on the rotated and cropped second page. Its rotation makes
            // the displayed image wider than it is tall.
            searchInput.Text = "Limit"; await SearchAsync(); searchResults.SelectedIndex = 2; await searchNavigation; await settle();
            check(searchHits[2].Boxes?.Length > 0 && pageSlots[1].Image.Width > pageSlots[1].Image.Height, "cropped clockwise rotated page has positioned results in displayed orientation");
            await capture("19-search-rotation-crop");
            // A TrueType font with an empty descriptor gives no glyph metrics. The word is still
            // found, but no box can be placed.
            var noMetrics = Path.Combine(output, "search-no-metrics.pdf"); WriteSearchPositionFixture(noMetrics, customStream: "BT /F1 12 Tf 60 600 Td (Limit) Tj ET", customFont: "<< /Type /Font /Subtype /TrueType /BaseFont /Synthetic /Encoding /WinAnsiEncoding /FontDescriptor << /Type /FontDescriptor >> >>");
            await OpenAsync(noMetrics, ""); searchInput.Text = "Limit"; await SearchAsync(); await settle();
            check(searchHits.Length == 1 && searchStatus.Text.Contains("posisi tepat belum tersedia", StringComparison.Ordinal) && pageSlots.All(p => p.SearchOverlay.Children.Count == 0), "no metrics shows truthful fallback with no fake overlay");
            // The content only draws an XObject and contains no text, so no search hits are
            // expected.
            var scan = Path.Combine(output, "search-scan.pdf"); WriteSearchPositionFixture(scan, customStream: "/Scan Do");
            await OpenAsync(scan, ""); searchInput.Text = "Limit"; await SearchAsync();
            check(searchHits.Length == 0 && searchStatus.Text.Contains("perlu OCR", StringComparison.Ordinal), "scan-only search explains OCR requirement without running OCR");
            // Positioned text and an XObject share this page, so the hit keeps its box while a
            // warning is shown.
            var partial = Path.Combine(output, "search-partial.pdf"); WriteSearchPositionFixture(partial, customStream: "BT /F1 12 Tf 60 600 Td (Limit) Tj ET /Logo Do");
            await OpenAsync(partial, ""); searchInput.Text = "Limit"; await SearchAsync();
            check(searchHits.Length == 1 && searchHits[0].Boxes?.Length > 0 && searchStatus.Text.Contains("belum lengkap", StringComparison.Ordinal) && !searchStatus.Text.Contains("font", StringComparison.OrdinalIgnoreCase), "unsupported object warning retains supported positioned text without accusing fonts");
            // 110 copies of the word exceed the limit of 100 hits, which checks that the
            // truncation notice survives next to the counter.
            var capped = Path.Combine(output, "search-cap.pdf"); WriteSearchPositionFixture(capped, customStream: "BT /F1 12 Tf 60 600 Td (" + string.Join(' ', Enumerable.Repeat("Limit", 110)) + ") Tj ET");
            await OpenAsync(capped, ""); searchInput.Text = "Limit"; await SearchAsync();
            check(searchHits.Length == 100 && searchStatus.Text.Contains("hasil terpotong", StringComparison.Ordinal), "active result counter retains truncation warning");
            var afterHash = SHA256.HashData(await File.ReadAllBytesAsync(fixture));
            check(hash.SequenceEqual(afterHash), "positioned search overlays preserve source SHA256");
            // The search is cleared before the flicker audit, so no overlays carry over into it.
            ClearSearch(); await RunFlickerTransitionsAsync(output, settle, check);
        }
    }
}
