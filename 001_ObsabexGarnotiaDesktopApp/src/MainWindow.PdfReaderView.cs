/*
 * Runs a scripted self-test of the PDF reader's search navigation and records how it behaves. It
 * writes a 12-page PDF in three page sizes, opens it and searches for "Signal". For two window
 * widths and three zoom scales it then jumps between several hits, saves up to six captured frames
 * per jump as PNGs, and logs counter deltas to flicker-transitions.json. Unless the run is a
 * baseline run, it passes assertions to check and then works through interruption scenarios such
 * as rapid Enter, query change, closing search, zoom, deactivation, document change and
 * cancellation. The caller's settle callback is awaited after each step that changes the view.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Obsabex.Garnotia.Desktop.App;

sealed partial class MainWindow
{
    private sealed partial class PdfReaderView : IDisposable
    {
        /// <summary>
        /// output is the folder that receives the fixture PDFs, frame PNGs, JSON and stage markers.
        /// check receives a condition and a description of what it asserts.
        /// </summary>
        internal async Task RunFlickerTransitionsAsync(string output, Func<Task> settle, Action<bool, string> check)
        {
            // A baseline run records the same transitions under "before-" names but skips every
            // assertion and the whole scenario block at the end.
            var baseline = Environment.GetCommandLineArgs().Contains("--flicker-baseline", StringComparer.Ordinal);
            // Stage markers are written to the output folder between phases, so an interrupted run
            // shows the last phase it reached.
            static void FlickerPhase(string directory, string stage) => WriteFlickerStage(directory, stage);
            FlickerPhase(output, "fixture");
            var pdfPath = Path.Combine(output, "flicker.pdf");
            // List index i holds PDF object i+1. Object 1 is the catalog and object 3 is the font
            // used as /F1. Object 2, the page tree, starts empty because the page object numbers
            // are only known after the loop.
            var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
            var kids = new List<int>();
            for (var i = 0; i < 12; i++)
            {
                // Each page adds a page object followed by its content stream. For i = 0 the list
                // holds 3 entries, so the page is object 4 and its contents are object 5. The
                // pages become objects 4, 6, …, 26.
                kids.Add(objects.Count + 1);
                // Sizes cycle with i % 3 through 595×842, 842×1191 and 1191×1684 points, which the
                // check message below calls A4, A3 and A2.
                var width = i % 3 == 0 ? 595 : i % 3 == 1 ? 842 : 1191;
                var height = i % 3 == 0 ? 842 : i % 3 == 1 ? 1191 : 1684;
                // Each page holds three "Signal" lines, positioned relative to each other by Td.
                // On an A4 page they sit at y = 722, 632 and 252, so one page mixes near and
                // distant hits.
                var content = $"BT /F1 12 Tf 60 {height - 120} Td (Signal first) Tj 0 -90 Td (Signal nearby) Tj 0 -380 Td (Signal distant) Tj ET";
                objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {width} {height}] /Resources << /Font << /F1 3 0 R >> >> /Contents {objects.Count + 2} 0 R >>");
                // /Length counts characters. This matches the byte count because the file is
                // encoded as ASCII further down.
                objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
            }
            // Fills the placeholder with the collected page numbers, for example "/Kids [4 0 R 6 0
            // R … 26 0 R]".
            objects[1] = $"<< /Type /Pages /Count {kids.Count} /Kids [{string.Join(' ', kids.Select(p => p + " 0 R"))}] >>";
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (var i = 0; i < objects.Count; i++)
            {
                // The offset is taken before each "N 0 obj" header. Character positions equal byte
                // positions because all content is ASCII.
                offsets.Add(pdf.Length);
                pdf.Append(CultureInfo.InvariantCulture, $"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            var xref = pdf.Length;
            // The xref lists objects.Count + 1 entries because entry 0 is the mandatory free
            // entry. With 27 objects that gives 28, which is also /Size in the trailer.
            pdf.Append(CultureInfo.InvariantCulture, $"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
            foreach (var offset in offsets)
                pdf.Append(offset.ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
            pdf.Append(CultureInfo.InvariantCulture, $"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            File.WriteAllBytes(pdfPath, Encoding.ASCII.GetBytes(pdf.ToString()));
            // The source hash is taken before opening, so the final comparison can show the reader
            // never modified the file.
            var sourceHash = SHA256.HashData(await File.ReadAllBytesAsync(pdfPath));

            await OpenAsync(pdfPath, "");
            await settle();
            searchInput.Text = "Signal";
            await SearchAsync();
            await settle();
            // 12 pages × 3 lines gives 36 hits.
            check(searchHits.Length == 36, "flicker fixture has 36 hits across A4 A3 A2 pages");

            var transitions = new List<object>();
            // 2 widths × 3 scales × 6 targets gives 36 recorded transitions.
            foreach (var windowWidth in new[] { 1586, 720 })
            {
                foreach (var scale in new[] { 1f, 1.25f, 2f })
                {
                    owner.AppWindow.Resize(new Windows.Graphics.SizeInt32(windowWidth, 900));
                    await settle();
                    // fit is cleared before the explicit zoom, so the zoom factor set here is the
                    // one later compared with scale.
                    fit = false;
                    viewport.ChangeView(null, null, scale, true);
                    await settle();
                    // Each group starts from hit 0, and its navigation is awaited so it does not
                    // overlap the measured jumps.
                    searchResults.SelectedIndex = 0;
                    await searchNavigation;
                    await settle();
                    // Search focus is set here so the later focus assertion measures whether
                    // navigation keeps focus.
                    FocusSearch();
                    // The targets mix small and large jumps and end back at hit 0.
                    foreach (var target in new[] { 1, 2, 3, 30, 35, 0 })
                    {
                        // Element identities and counters are captured before the jump so the
                        // results can be reported as deltas and compared by reference.
                        var probe = new FlickerRecorder(this)
                        {
                            beforeThumbnails = thumbnails.Children.ToArray(),
                            beforeMarkers = pageSlots.SelectMany(p => p.SearchOverlay.Children).ToArray()
                        };
                        var thumbnailKeyBefore = thumbnailKey;
                        var pageRendersBefore = pageRenderRequests;
                        var evictionsBefore = bitmapEvictions;
                        var thumbnailRendersBefore = thumbnailRenderRequests;
                        var thumbnailRebuildsBefore = thumbnailRebuilds;
                        var workerRunsBefore = searchWorkerRuns;
                        probe.events = new List<double>();
                        probe.frames = new List<object>();
                        probe.clock = System.Diagnostics.Stopwatch.StartNew();
                        probe.peakPixels = 0d;
                        probe.emptyFrames = 0;
                        probe.blankThumbnailFrames = 0;
                        // The probe handlers are attached only for this one transition. The
                        // finally block detaches them even if a capture or file write throws.
                        viewport.ViewChanged += probe.ViewChanged;
                        CompositionTarget.Rendering += probe.RecordFrame;
                        // For example "after-1586-125-30" is the non-baseline run at width 1586,
                        // scale 1.25 and target 30.
                        var name = $"{(baseline ? "before" : "after")}-{windowWidth}-{scale * 100f:0}-{target}";
                        try
                        {
                            searchResults.SelectedIndex = target;
                            // The navigation task is captured right after the selection change, so
                            // this specific jump is the one awaited.
                            var navigation = searchNavigation;
                            // At most six frames are captured. The loop stops early once
                            // navigation has finished and frames 0–2 exist, with about 16 ms
                            // between captures.
                            for (var frame = 0; frame < 6; frame++)
                            {
                                var capture = new RenderTargetBitmap();
                                await capture.RenderAsync(owner.root);
                                var pixels = await capture.GetPixelsAsync();
                                var folder = await StorageFolder.GetFolderFromPathAsync(output);
                                // FailIfExists makes a rerun into a folder that already holds
                                // these frames throw instead of overwriting them.
                                var file = await folder.CreateFileAsync(name + $"-{frame}.png", CreationCollisionOption.FailIfExists);
                                using (var stream = await file.OpenAsync(FileAccessMode.ReadWrite))
                                {
                                    var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
                                    encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)capture.PixelWidth, (uint)capture.PixelHeight, 96d, 96d, pixels.ToArray());
                                    await encoder.FlushAsync();
                                    if (navigation.IsCompleted && frame >= 2)
                                        break;
                                    await Task.Delay(16);
                                }
                            }
                            // Navigation and settling finish before the counters are read, so the
                            // deltas cover the whole transition.
                            await navigation;
                            await settle();
                        }
                        finally
                        {
                            viewport.ViewChanged -= probe.ViewChanged;
                            CompositionTarget.Rendering -= probe.RecordFrame;
                        }
                        transitions.Add(new
                        {
                            Name = name,
                            Events = probe.events,
                            Frames = probe.frames,
                            ElapsedMilliseconds = probe.clock.Elapsed.TotalMilliseconds,
                            PageRenderRequests = pageRenderRequests - pageRendersBefore,
                            BitmapEvictions = bitmapEvictions - evictionsBefore,
                            ThumbnailRenderRequests = thumbnailRenderRequests - thumbnailRendersBefore,
                            ThumbnailRebuilds = thumbnailRebuilds - thumbnailRebuildsBefore,
                            SearchWorkerRuns = searchWorkerRuns - workerRunsBefore,
                            PeakPixels = probe.peakPixels,
                            EmptyFrames = probe.emptyFrames,
                            BlankThumbnailFrames = probe.blankThumbnailFrames
                        });
                        if (!baseline)
                        {
                            // probe.events must contain at most one distinct value, meaning the
                            // viewport did not move through intermediate destinations.
                            check(probe.events.Distinct().Count() <= 1, name + " has at most one direct viewport destination");
                            check(Math.Abs(viewport.ZoomFactor - scale) < 0.005 && searchInput.FocusState != FocusState.Unfocused, name + " preserves zoom and search focus");
                            check(probe.beforeMarkers.SequenceEqual(pageSlots.SelectMany(p => p.SearchOverlay.Children)), name + " retains highlight element identities");
                            // Thumbnail identity is only asserted when the thumbnail key did not
                            // change, because a new key legitimately rebuilds the strip.
                            if (thumbnailKeyBefore == thumbnailKey)
                                check(probe.beforeThumbnails.SequenceEqual(thumbnails.Children) && thumbnailRenderRequests == thumbnailRendersBefore, name + " retains thumbnail identities with no thumbnail renders in same group");
                            check(searchWorkerRuns == workerRunsBefore, name + " does not rerun the search worker");
                            check(probe.emptyFrames == 0 && probe.blankThumbnailFrames == 0, name + " never blanks all page or thumbnail images in observed native frames");
                            check(probe.peakPixels <= 16_000_000, name + " bounds transient retained destination and visible raster requests");
                            // Each slot's area is estimated as RenderWidth² × height/width. For
                            // example, RenderWidth 1000 on an A4 image gives about 1000 × 1000 ×
                            // 842/595 ≈ 1.42M pixels, and the sum across slots must stay at or
                            // below 8M.
                            check(pageSlots.Sum(p => (double)p.RenderWidth * p.RenderWidth * p.Image.Height / p.Image.Width) <= 8_000_000, name + " settles within retained raster budget");
                        }
                    }
                }
            }
            // The JSON is written in both modes, so baseline and non-baseline runs produce
            // comparable files.
            File.WriteAllText(Path.Combine(output, "flicker-transitions.json"), JsonSerializer.Serialize(transitions));
            FlickerPhase(output, "transitions complete");

            if (!baseline)
            {
                var workerRuns = searchWorkerRuns;
                FlickerPhase(output, "rapid Enter");
                // Mark 0 is added so a bookmarks-only thumbnail draw has content. That draw is
                // started and then overtaken by a pages draw, and the stale task is awaited last
                // to show it cannot replace the newer result.
                marks.Add(0);
                bookmarksOnly = true;
                var staleThumbnails = DrawThumbnailsAsync(generation);
                bookmarksOnly = false;
                await DrawThumbnailsAsync(generation);
                await staleThumbnails;
                check(thumbnailKey?.StartsWith("pages:", StringComparison.Ordinal) == true && thumbnails.Children.OfType<Button>().Count(b => b.Tag is int) == 8, "rapid thumbnail tab reversal rejects stale bookmarks replacement");
                marks.Remove(0);
                var presses = new List<Task>();
                // Selection is at hit 0 here. 45 forward presses wrap past 36, so 45 mod 36 = 9,
                // which the status shows as "Hasil 10 dari 36".
                for (var i = 0; i < 45; i++)
                    presses.Add(SearchEnterAsync(false));
                await Task.WhenAll(presses);
                await settle();
                check(searchResults.SelectedIndex == 9 && searchStatus.Text.StartsWith("Hasil 10 dari 36", StringComparison.Ordinal), "45 rapid Enter presses wrap and settle on latest occurrence");
                check(searchWorkerRuns == workerRuns && searchMarkers[9].All(m => m.BorderThickness.Left == 1), "rapid Enter retains worker results and latest active marker");
                searchResults.SelectedIndex = 0;
                await searchNavigation;
                // Passing true steps backward, so from hit 0 it wraps to the last hit, index 35.
                await SearchEnterAsync(true);
                await settle();
                FlickerPhase(output, "query change");
                check(searchResults.SelectedIndex == 35, "Shift Enter wraps from first to last occurrence");
                searchResults.SelectedIndex = 0;
                // The pending navigation is captured before the query text changes, so the await
                // observes how the text change treats an in-flight jump.
                var pendingNavigation = searchNavigation;
                searchInput.Text = "replacement";
                await pendingNavigation;
                await settle();
                check(searchHits.Length == 0 && searchStatus.Text.Length == 0 && pageSlots.All(p => p.SearchOverlay.Children.Count == 0), "query change invalidates pending navigation and markers");
                searchInput.Text = "Signal";
                await SearchAsync();
                await settle();
                FlickerPhase(output, "close search");
                searchResults.SelectedIndex = 35;
                // Closing search while the jump to the last hit is running must leave no hits and
                // a collapsed panel.
                pendingNavigation = searchNavigation;
                ClearSearch();
                await pendingNavigation;
                await settle();
                check(searchHits.Length == 0 && searchPanel.Visibility == Visibility.Collapsed, "close search rejects pending navigation");
                check(pageSlots.Sum(p => (double)p.RenderWidth * p.RenderWidth * p.Image.Height / p.Image.Width) <= 8_000_000, "close search releases prepared destination outside visible range");
                searchInput.Text = "Signal";
                await SearchAsync();
                await settle();
                FlickerPhase(output, "zoom during navigation");
                searchResults.SelectedIndex = 35;
                pendingNavigation = searchNavigation;
                // The zoom changes while the jump to hit 35 is running. The jump must not restore
                // the scale it captured when it started.
                viewport.ChangeView(null, null, 1.25f, true);
                await pendingNavigation;
                await settle();
                check(Math.Abs(viewport.ZoomFactor - 1.25) < 0.005, "zoom change during navigation rejects stale captured scale");
                viewport.ChangeView(null, null, 2f, true);
                await settle();
                searchResults.SelectedIndex = 0;
                pendingNavigation = searchNavigation;
                // Deactivating during navigation must leave every page image empty and drop the
                // thumbnail and overlay caches. Resume followed by awaiting Rendering must bring
                // the raster and the previous zoom back.
                Deactivate();
                await pendingNavigation;
                FlickerPhase(output, "resume");
                check(pageSlots.All(p => p.Image.Source == null), "deactivation rejects navigation raster commits");
                check(thumbnailDocument == null && overlayPages == null, "deactivation drops thumbnail and overlay cache owners");
                Resume();
                await Rendering;
                await settle();
                check(picture.Source != null && Math.Abs(viewport.ZoomFactor - 2f) < 0.005, "resume restores valid raster and retained zoom after search cancellation");
                var otherPath = Path.Combine(output, "flicker-other.pdf");
                WriteSearchPositionFixture(otherPath, false, null, null, false);
                FlickerPhase(output, "document change");
                searchResults.SelectedIndex = 35;
                pendingNavigation = searchNavigation;
                // Opening another document mid-navigation must discard the old navigation's
                // output. The check expects the new fixture's three pages.
                await OpenAsync(otherPath, "");
                await pendingNavigation;
                await settle();
                check(path == otherPath && searchHits.Length == 0 && pageSlots.Length == 3 && picture.Source != null, "document change rejects old navigation output");
                searchInput.Text = "missing-word";
                await SearchAsync();
                workerRuns = searchWorkerRuns;
                FlickerPhase(output, "cached no result");
                // A search with no results is repeated through Enter and SearchAsync. The worker
                // run count must not grow, so the empty result is served from cache.
                await SearchEnterAsync(false);
                await SearchAsync();
                check(searchHits.Length == 0 && searchWorkerRuns == workerRuns && searchStatus.Text.Contains("Tidak ditemukan", StringComparison.Ordinal), "completed no-result query is cached without worker reruns");
                ClearSearch();
                searchInput.Text = "Limit";
                workerRuns = searchWorkerRuns;
                FlickerPhase(output, "pending query");
                // The same query is issued three times while the first is still pending. Exactly
                // one worker run is expected, and the check expects 5 hits for "Limit".
                var pendingSearch = SearchAsync();
                await SearchEnterAsync(false);
                await SearchAsync();
                await pendingSearch;
                await settle();
                check(searchWorkerRuns == workerRuns + 1 && searchHits.Length == 5, "same query while worker is pending launches exactly one search");
                ClearSearch();
                searchInput.Text = "Limit";
                pendingSearch = SearchAsync();
                // Cancelling right after starting must leave no hits and a status containing
                // "dibatalkan", even if the worker finishes later.
                CancelSearch();
                await pendingSearch;
                await settle();
                FlickerPhase(output, "worker cancelled");
                check(searchHits.Length == 0 && searchStatus.Text.Contains("dibatalkan", StringComparison.Ordinal), "worker cancellation rejects late search results");
            }

            // The hash is recomputed after every scenario to confirm the source PDF bytes are
            // unchanged.
            var finalHash = SHA256.HashData(await File.ReadAllBytesAsync(pdfPath));
            check(sourceHash.AsSpan().SequenceEqual(finalHash), "flicker transitions preserve source SHA256");
            // Search is cleared last so the view is left without hits or markers for whatever runs
            // next.
            ClearSearch();
            FlickerPhase(output, "complete");
        }
    }
}
