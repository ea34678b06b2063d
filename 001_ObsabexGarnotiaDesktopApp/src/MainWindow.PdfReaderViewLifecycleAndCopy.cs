/*
 * Implements the reader's document-level actions and view lifecycle. It highlights the current
 * thumbnail, hands the open file to a tool, writes a timestamped copy beside the source, and sends
 * the source to the Recycle Bin. It also tears down or suspends screen resources and restores
 * scroll and zoom when the view resumes. Release and Deactivate bump the generation counters, and
 * RestoreScrollAsync compares its ticket against generation so it can tell when newer work has
 * taken over. The remaining helpers build a synthetic multi-size PDF and wait for scrolling,
 * layout and rendering to settle.
 */
using System.Globalization;
using System.Diagnostics;
using System.Net.Http;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.Graphics;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    private sealed partial class PdfReaderView : IDisposable
    {
        /// <summary>
        /// Holds one page's vertical position, image and frame. RenderWidth can change after
        /// creation, and each slot gets its own search overlay that ignores pointer input so clicks
        /// reach the page underneath.
        /// </summary>
        private sealed record PageSlot(double Top, Microsoft.UI.Xaml.Controls.Image Image, Microsoft.UI.Xaml.Controls.Border Frame)
        {
            internal uint RenderWidth { get; set; }
            internal Canvas SearchOverlay { get; } = new() { IsHitTestVisible = false };
        }

        /// <summary>
        /// Only buttons whose Tag is an int page index take part. The current page gets a blue
        /// 2-pixel border and every other page a grey 1-pixel border.
        /// </summary>
        private void UpdateThumbnailSelection()
        {
            foreach (var item in thumbnails.Children.OfType<Button>())
            {
                if (item.Tag is not int index) continue;
                // WASDK Thickness is a readonly struct in local metadata; never mutate a returned copy.
                item.BorderBrush = index == pageIndex ? Brush(8, 102, 232) : Brush(220, 227, 235);
                item.BorderThickness = new Thickness(index == pageIndex ? 2 : 1);
            }
        }

        /// <summary>
        /// Does nothing without an open file or while busy. For "edit" with the live editor already
        /// on this file, it calls ShowLiveEditor(false) and returns instead of reopening the tool.
        /// First throws if no catalog tool has the id.
        /// </summary>
        private async Task UseToolAsync(string id)
        {
            if (path is null || busy) return;
            if (id == "edit" && owner.liveEditor?.ReaderSource == path) { owner.ShowLiveEditor(false); return; }
            // Adds the file to the home list only once, then makes it the sole chosen file for the
            // tool.
            if (!owner.homeFiles.Contains(path)) owner.homeFiles.Add(path);
            owner.chosenFiles.Clear(); owner.chosenFiles.Add(path);
            await owner.OpenToolAsync(ToolCatalog.All.First(t => t.Id == id));
        }

        /// <summary>
        /// The copy goes into the source's own folder. After it is written the reader switches to
        /// the copy, and any failure is shown in the notice rather than thrown.
        /// </summary>
        internal async Task SaveCopyAsync()
        {
            if (path is null || busy) return;
            try
            {
                var folder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(path)).AsTask().ConfigureAwait(true);
                // The reader may hold the source stream while the copy is written.
                var copy = await CopyAsync(path, folder).ConfigureAwait(true);
                await OpenAsync(copy.Path, "");
                notice.Text = "Salinan bokeran siap; dokumen ini dikembalikan tanpa mengubah sumber.";
            }
            catch (Exception x) { notice.Text = x.Message; }
        }

        /// <summary>
        /// Opens the source once and reuses it across attempts. An IOException while writing
        /// deletes the partial file, rewinds the source and tries the next numbered name, for at
        /// most 8 attempts. The eighth failure propagates.
        /// </summary>
        private static async Task<Windows.Storage.StorageFile> CopyAsync(string original, Windows.Storage.StorageFolder folder)
        {
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            // FileShare.Read lets other readers keep the file open while blocking writers during
            // the copy.
            await using var source = File.Open(original, FileMode.Open, FileAccess.Read, FileShare.Read);
            const int maxLength = 254, maxRetries = 8;
            for (var retry = 0;; retry++)
            {
                // Retry 0 ends in -workspace-copy.pdf (19 characters), so the base name is cut to
                // 254 - 19 = 235 characters before the 15-character stamp is added. Retry 1 uses
                // -workspace-copy-2.pdf.
                var suffix = retry == 0 ? "-workspace-copy.pdf" : $"-workspace-copy-{retry + 1}.pdf";
                var baseLength = Path.GetFileNameWithoutExtension(original).Length;
                var stampLength = Math.Max(1, maxLength - suffix.Length);
                var name = Path.GetFileNameWithoutExtension(original)[..Math.Min(baseLength, stampLength)] + (stampLength == 1 ? string.Empty : stamp) + suffix;
                var destination = Path.GetFullPath(Path.Combine(folder.Path, name));
                // Rejects any name that would resolve outside the chosen folder after path
                // normalisation.
                if (!destination.StartsWith(Path.GetFullPath(folder.Path) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Save copy kept outside selected folder");
                // FailIfExists means an existing copy is never overwritten.
                var target = await folder.CreateFileAsync(name, Windows.Storage.CreationCollisionOption.FailIfExists);
                try
                {
                    await using var output = await target.OpenStreamForWriteAsync();
                    await source.CopyToAsync(output);
                    return target;
                }
                catch (IOException) when (retry < maxRetries - 1)
                {
                    try { await target.DeleteAsync(Windows.Storage.StorageDeleteOption.PermanentDelete); } catch { }
                    source.Position = 0;
                }
            }
        }

        /// <summary>
        /// The path is captured before Release clears it, and busy blocks other actions for the
        /// whole sequence. Errors land in the notice.
        /// </summary>
        private async Task RecycleAsync()
        {
            if (path is null || busy) return;
            busy = true;
            var source = path;
            try
            {
                // The reader's own handle must be released before the file can be recycled.
                Release();
                // Resolving the file first makes a missing path fail before any waiting starts.
                await Windows.Storage.StorageFile.GetFileFromPathAsync(source).AsTask().ConfigureAwait(true);
                // Polls at most 20 times at 50 ms (one second) while a document is still attached.
                for (var attempt = 0; attempt < 20 && document is not null; attempt++) await Task.Delay(50).ConfigureAwait(true);
                // Give a render still in flight time to finish before deletion.
                await Task.Delay(500).ConfigureAwait(true);
                await owner.RecycleSourceAsync(source);
            }
            catch (Exception x) { notice.Text = x.Message; }
            finally { busy = false; }
        }

        /// <summary>
        /// Bumping both generation counters makes earlier asynchronous work see a stale ticket. The
        /// method then drops the source lock, the document and every page, thumbnail and mark, and
        /// refreshes the controls for the empty state.
        /// </summary>
        internal void Release()
        {
            ClearSearch();
            generation++;
            openGeneration++;
            settingZoom = false;
            resizeTimer.Stop();
            sourceLock?.Dispose(); sourceLock = null; document = null; path = null;
            ClearPageBitmaps();
            pageSlots = Array.Empty<PageSlot>();
            pageSurface.Children.Clear();
            thumbnails.Children.Clear(); marks.Clear();
            UpdateControls();
        }

        /// <summary>
        /// Scroll and zoom are saved only on the first call, so a second Deactivate cannot
        /// overwrite them with the state left after bitmaps are cleared. Unlike Release, it keeps
        /// the document, path and page slots and cancels rather than clears the search.
        /// </summary>
        internal void Deactivate()
        {
            if (!suspended)
            {
                savedHorizontal = viewport.HorizontalOffset;
                savedVertical = viewport.VerticalOffset;
                savedZoom = viewport.ZoomFactor;
            }
            suspended = true;
            CancelSearch();
            generation++;
            openGeneration++;
            settingZoom = false;
            resizeTimer.Stop();
            // Keep the PDF and scroll state. Only expensive screen resources are released.
            ClearPageBitmaps();
            thumbnails.Children.Clear();
        }

        /// <summary>
        /// A hidden view stays suspended. Without a document only the flag is cleared. An active
        /// view just re-renders, while a suspended one restores its saved position and exposes that
        /// work as Rendering.
        /// </summary>
        internal void Resume()
        {
            if (!Visible) return;
            if (document is null) suspended = false;
            else if (!suspended) RefreshScroll(force: true);
            else { suspended = false; Rendering = RestoreScrollAsync(); }
        }

        /// <summary>
        /// The page extent is sized for the saved zoom before ChangeView, and settingZoom stays set
        /// for the whole restore.
        /// </summary>
        private async Task RestoreScrollAsync()
        {
            var ticket = ++generation;
            settingZoom = true;
            renderedZoom = savedZoom;
            View.UpdateLayout();
            UpdatePageExtent(savedZoom);
            // Running continuations asynchronously keeps the awaiting code from running inside the
            // ViewChanged handler.
            var settled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            void Settled(object _, ScrollViewerViewChangedEventArgs e) { if (!e.IsIntermediate) settled.TrySetResult(); }
            viewport.ViewChanged += Settled;
            try
            {
                var accepted = viewport.ChangeView(savedHorizontal, savedVertical, savedZoom,
                    disableAnimation: true);
                // Waits for the first non-intermediate view change or 250 ms, whichever comes
                // first. A rejected ChangeView skips the wait.
                if (accepted) await Task.WhenAny(settled.Task, Task.Delay(250));
            }
            finally
            {
                viewport.ViewChanged -= Settled;
                // Only the latest operation may clear settingZoom.
                if (ticket == generation) settingZoom = false;
            }
            // Stops if newer work started or the view was suspended or hidden meanwhile.
            if (ticket != generation || suspended || !Visible) return;
            RefreshScroll(force: true);
            await Rendering;
        }

        public void Dispose() => Release();

        /// <summary>
        /// Reports true while an action, a search, a render or search navigation is still in
        /// progress.
        /// </summary>
        internal bool RestartBusy => busy || searchCancellation is not null || !Rendering.IsCompleted || !searchNavigation.IsCompleted;
        /// <summary>
        /// Runs a search for a fixed query, waits for navigation to the hits to finish and returns
        /// the hit count.
        /// </summary>
        internal async Task<int> WindowAuditSearchAsync()
        {
            searchInput.Text = "Tim";
            await SearchAsync();
            await searchNavigation;
            return searchHits.Length;
        }
        internal void WindowAuditClearSearch() => ClearSearch();

        private static void WriteZoomSurfaceFixture(string target)
        {
            // Use deliberately heterogeneous MediaBoxes; the reader must never infer a document scale
            // factor from the first page's aspect ratio.
            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>", "", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
                "<< /Type /XObject /Subtype /Image /Width 2 /Height 2 /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /ASCIIHexDecode /Length 25 >>\nstream\nFF000000FF000000FFFFFFFF>\nendstream"
            };
            // Each page appends its page object and then its content stream. The first page is
            // therefore object 5 and its content object 6.
            var pageRefs = new List<int>();
            for (var i = 0; i < 30; i++)
            {
                // Real paper formats; every fourth page is landscape.
                var portraitWidth = i % 3 == 0 ? 595 : i % 3 == 1 ? 842 : 1191; var portraitHeight = i % 3 == 0 ? 842 : i % 3 == 1 ? 1191 : 1684;
                if (i % 4 == 3) (portraitWidth, portraitHeight) = (portraitHeight, portraitWidth);
                // Draws a tinted stripe with a text label every 65 units, from y = 30 to 20 units
                // below the page top.
                var content = new System.Text.StringBuilder(); for (var y = 30; y < portraitHeight - 20; y += 65) content.Append(string.Create(CultureInfo.InvariantCulture, $"0.9 0.94 1 rg 15 {y} {portraitWidth - 30} 28 re f 0 0 0 rg BT /F1 16 Tf 30 {y + 8} Td (Synthetic page {i + 1} - row {y}) Tj ET\n"));
                // Places the 2×2 image, scaled to 120 units, near the top-right corner.
                content.Append(string.Create(CultureInfo.InvariantCulture, $"q 120 0 0 120 {portraitWidth - 150} {portraitHeight - 160} cm /Im Do Q\n"));
                pageRefs.Add(objects.Count + 1);
                objects.Add(string.Create(CultureInfo.InvariantCulture, $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {portraitWidth} {portraitHeight}] /Resources << /Font << /F1 3 0 R >> /XObject << /Im 4 0 R >> >> /Contents {objects.Count + 2} 0 R >>"));
                objects.Add(string.Create(CultureInfo.InvariantCulture, $"<< /Length {content.Length} >>\nstream\n{content}endstream"));
            }
            // Object 2, left empty above, is filled once all page numbers are known.
            objects[1] = string.Create(CultureInfo.InvariantCulture, $"<< /Type /Pages /Count {pageRefs.Count} /Kids [{string.Join(' ', pageRefs.Select(p => p + " 0 R"))}] >>");
            var pdf = new System.Text.StringBuilder("%PDF-1.4\n"); var offsets = new List<int>();
            // Character offsets serve as byte offsets because the whole file is written as ASCII.
            for (var i = 0; i < objects.Count; i++) { offsets.Add(pdf.Length); pdf.Append(string.Create(CultureInfo.InvariantCulture, $"{i + 1} 0 obj\n{objects[i]}\nendobj\n")); }
            // Entry 0 is the free-list head that the xref table requires.
            var xref = pdf.Length; pdf.Append(string.Create(CultureInfo.InvariantCulture, $"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n"));
            foreach (var offset in offsets) pdf.Append(offset.ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
            pdf.Append(string.Create(CultureInfo.InvariantCulture, $"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n"));
            File.WriteAllBytes(target, System.Text.Encoding.ASCII.GetBytes(pdf.ToString()));
        }

        /// <summary>
        /// Maps the element's own rectangle into View's coordinate space.
        /// </summary>
        private Rect BoundsInView(FrameworkElement element)
            => element.TransformToVisual(View).TransformBounds(new Rect(0, 0, element.ActualWidth, element.ActualHeight));

        /// <summary>
        /// Passes only when the picker is visible and picker, search panel and reader are stacked
        /// top to bottom without overlap, within 0.1 units.
        /// </summary>
        private void CheckSearchLayout(string label, Action<bool, string> check)
        {
            var picker = BoundsInView(sessionPicker); var search = BoundsInView(searchPanel); var reader = BoundsInView(workspace);
            check(sessionPicker.Visibility == Visibility.Visible && picker.Bottom <= search.Top + 0.1 && search.Bottom <= reader.Top + 0.1,
                label + " session picker search results and reading viewport do not intersect");
        }

        /// <summary>
        /// Reissues the scroll every 100 ms, up to 30 times (about 3 s), until within 2 units of
        /// the target. It then forces a render and waits for it.
        /// </summary>
        private async Task ScrollToAsync(double offset)
        {
            viewport.ChangeView(null, offset, null, disableAnimation: true);
            for (var attempt = 0; attempt < 30; attempt++)
            {
                View.UpdateLayout();
                await Task.Delay(100).ConfigureAwait(true);
                if (Math.Abs(viewport.VerticalOffset - offset) < 2) break;
                viewport.ChangeView(null, offset, null, disableAnimation: true);
            }
            RefreshScroll(force: true);
            await Rendering;
        }

        internal static void WriteAscii(string value, Stream stream) => stream.Write(System.Text.Encoding.ASCII.GetBytes(value));
        /// <summary>
        /// Records the stream position before writing. The object number is the list's new last
        /// index, so a list already holding one entry numbers the first object 1.
        /// </summary>
        internal static void WriteObject(string value, Stream stream, List<long> offsets)
        {
            offsets.Add(stream.Position);
            WriteAscii($"{offsets.Count - 1} 0 obj\n{value}\nendobj\n", stream);
        }

        /// <summary>
        /// Up to three times, awaits Rendering and stops once Rendering was not replaced during the
        /// wait.
        /// </summary>
        private async Task WaitForRenderingSettledAsync()
        {
            owner.root.UpdateLayout(); await Task.Delay(250);
            owner.root.UpdateLayout(); for (var i = 0; i < 3; i++) { var wait = Rendering; await wait; if (wait == Rendering) break; }
        }

        /// <summary>
        /// The target is clamped to the scrollable range, since the viewport cannot reach beyond
        /// it. The loop ends only when the offset matches within 0.01 and no zoom restore is
        /// running.
        /// </summary>
        private async Task ScrollAndSettleAsync(double offset)
        {
            viewport.ChangeView(null, offset, null, disableAnimation: true);
            for (var attempt = 0; attempt < 30; attempt++)
            {
                await WaitForRenderingSettledAsync();
                if (Math.Abs(viewport.VerticalOffset - Math.Clamp(offset, 0, viewport.ScrollableHeight)) < 0.01 && !settingZoom) break;
                viewport.ChangeView(null, Math.Clamp(offset, 0, viewport.ScrollableHeight), null, disableAnimation: true);
            }
            await Rendering; await WaitForRenderingSettledAsync();
        }

        /// <summary>
        /// Gives layout eight passes, 100 ms apart, before waiting for the render.
        /// </summary>
        private async Task SettleLayoutAsync()
        {
            for (var i = 0; i < 8; i++)
            {
                View.UpdateLayout();
                await Task.Delay(100);
            }
            await Rendering;
        }
    }

    private async Task RecycleSourceAsync(string path)
    {
        // A missing file throws here, before any deletion is attempted.
        var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path).AsTask().ConfigureAwait(true);
        // The default delete option moves the file to the Recycle Bin instead of erasing it.
        await file.DeleteAsync(Windows.Storage.StorageDeleteOption.Default).AsTask().ConfigureAwait(true);
    }
}
