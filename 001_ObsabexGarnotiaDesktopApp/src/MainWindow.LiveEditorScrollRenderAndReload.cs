/*
 * Handles three editor jobs: closing the open document, re-rendering page bitmaps after the view
 * scrolls or zooms, and reloading the PDF so that text replacements show. CancelEditAsync asks
 * about unsaved work, may save first, and then resets the editor's fields and shows the empty edit
 * tool. HandleEditorScrollTick is a timer handler that renders a window of pages around the
 * viewport within a pixel budget and frees the bitmaps outside that window. Reload either opens
 * the source file directly or has the worker write a temporary preview PDF with the replacements,
 * then keeps that file and its stream open as the original preview.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Obsabex.Garnotia.LocalPdf;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow
{
    private sealed partial class LiveEditor
    {
        private async Task CancelEditAsync()
        {
            if (Working || owner.messageOpen) return;
            if (RestartHasSession)
            {
                // The resume delegate is awaited in the finally block, so the read preview
                // restarts whichever button is chosen and also when the dialog throws.
                var resume = PauseForReadPreview();
                owner.messageOpen = true;
                try
                {
                    // While a draw, shape or drag gesture is still unfinished, saving is disabled.
                    // Only closing without saving or going back is offered.
                    var gesture = drawing || drawingShape || dragging is not null;
                    ContentDialog dialog;
                    ContentDialogResult result;
                    dialog = new()
                    {
                        XamlRoot = owner.root.XamlRoot,
                        Title = "Tutup dokumen?",
                        Content = gesture
                            ? "Selesaikan gerakan untuk menyimpan, atau tutup tanpa menyimpan draf editor. File asli tetap tersedia."
                            : "Draf editor belum disimpan. Simpan hasil atau tutup tanpa menyimpan. File asli dan hasil tersimpan tetap tersedia.",
                        PrimaryButtonText = "Simpan",
                        IsPrimaryButtonEnabled = !gesture,
                        SecondaryButtonText = "Tutup tanpa menyimpan",
                        CloseButtonText = "Kembali mengedit",
                        DefaultButton = ContentDialogButton.Close
                    };
                    MainWindow.ConfigureDocumentCloseDialog(dialog);
                    result = await dialog.ShowAsync();
                    // None comes from the close button, which is labelled as going back to
                    // editing, so the document stays open.
                    if (result == ContentDialogResult.None) return;
                    if (result == ContentDialogResult.Primary)
                    {
                        // The previous result is captured before saving. Closing goes on only when
                        // the save ends the session and produces a new result file that exists;
                        // otherwise the method returns with the document still open.
                        var closedPath = lastResult;
                        await SaveAsync(null, true);
                        if (RestartHasSession || lastResult is null || lastResult == closedPath || !File.Exists(lastResult)) return;
                    }
                }
                finally
                {
                    owner.messageOpen = false;
                    await resume();
                }
            }
            // Checked again because work may have started while the dialog was awaited.
            if (Working) return;
            if (path is not null) owner.chosenFiles.Remove(path);
            owner.closedToolSessions.Add("edit");
            owner.toolDrafts.Remove("edit");
            HideSaveScreen();
            CancelGesture();
            pdf = null;
            path = null;
            ReleaseFiles();
            pageSizes = Array.Empty<EditorPageSize>();
            pageReady = false;
            background.Source = null;
            // Stored after the fields are cleared, so the empty editor counts as already saved.
            savedState = State;
            lastResult = null;
            resultButton.Visibility = Visibility.Collapsed;
            chosen = -1;
            thumbnails.Children.Clear();
            filename.Text = "Pilih PDF untuk mulai";
            pageStatus.Text = "0 / 0";
            resultButton.Visibility = Visibility.Collapsed;
            notice.Text = "Dokumen ditutup. File di komputer tetap tersedia.";
            BuildProperties();
            Refresh(false);
            owner.ShowEmptyTool(ToolCatalog.All.First(tool => tool.Id == "edit"));
        }

        private async void HandleEditorScrollTick(object? sender, object e)
        {
            editorScrollTimer.Stop();
            // While a zoom is still intermediate, the timer keeps restarting, which delays
            // rendering until the zoom settles.
            if (editorZoomIntermediate)
            {
                editorScrollTimer.Start();
                return;
            }
            // Re-entrancy guard. A tick that arrives during a render returns here; the finally
            // block re-queues if editorScrollPending was set in the meantime.
            if (scrollingEditor) return;
            if (Working || !Visible || pdf is null || editorTops.Length == 0 || drawing || drawingShape || dragging is not null)
            {
                if (Visible && pdf is not null) QueueEditorScroll();
                return;
            }
            scrollingEditor = true;
            editorScrollPending = false;
            try
            {
                try
                {
                    // Offsets are divided by the zoom factor to get unzoomed units. The probe
                    // point is the smaller of 80 units or a quarter of the viewport below the top.
                    // For example, a 400 px viewport at zoom 2 is 200 units, so the probe is top +
                    // 50.
                    var top = viewport.VerticalOffset / viewport.ZoomFactor;
                    var target = EditorPageAt(top + Math.Min(80d, viewport.ActualHeight / viewport.ZoomFactor / 4d));
                    if (target != page) await RenderAsync(target, true, false);
                    // RenderAsync may leave the page unchanged. In that case the view snaps back
                    // to the current page's top instead of rendering around an unreachable page.
                    if (target != page)
                    {
                        viewport.ChangeView(null, editorTops[page] * viewport.ZoomFactor, null, true);
                        return;
                    }
                    // The window runs from one page before the target to one page past the last
                    // visible page, capped at 12 pages.
                    var first = Math.Max(0, target - 1);
                    var last = Math.Min(editorTops.Length - 1, EditorPageAt(top + viewport.ActualHeight / viewport.ZoomFactor) + 1);
                    last = Math.Min(last, first + 11);
                    var document = pdf;
                    for (var index = 0; index < editorImages.Length; index++)
                    {
                        // Bitmaps inside the previously retained range are kept while the new
                        // range renders, so pages do not go blank during scrolling.
                        if ((index < first || index > last) && (index < editorRetainedRange.Item1 || index > editorRetainedRange.Item2))
                        {
                            editorImages[index].Source = null;
                            editorRenderWidths[index] = 0u;
                        }
                    }
                    // A budget of six million pixels is shared evenly across the window; 4 pages
                    // give 1.5e6 each.
                    var budget = 6e6 / (last - first + 1);
                    var zoom = viewport.ZoomFactor;
                    var images = editorImages;
                    for (var index = first; index <= last; index++)
                    {
                        var ratio = pageSizes[index].Height / pageSizes[index].Width;
                        var natural = pageSizes[index].Width * zoom * (View.XamlRoot?.RasterizationScale ?? 1d);
                        // Starts from the page width at the current zoom and rasterization scale,
                        // with a floor of 320. It is limited so the height stays at most 3200 and
                        // width squared times ratio stays within the budget. Example: ratio 1.5,
                        // budget 1.5e6 and natural 600 gives min(600, 2133, 1000) = 600.
                        var width = (uint)Math.Max(1d, Math.Min(Math.Min(Math.Max(320d, natural), 3200d / Math.Max(1d, ratio)), Math.Sqrt(budget / ratio)));
                        if (editorImages[index].Source is not null && editorRenderWidths[index] == width) continue;
                        using var pdfPage = document.GetPage((uint)index);
                        using var stream = new InMemoryRandomAccessStream();
                        await pdfPage.RenderToStreamAsync(stream, new PdfPageRenderOptions { DestinationWidth = width });
                        var bitmap = new BitmapImage();
                        stream.Seek(0);
                        await bitmap.SetSourceAsync(stream);
                        // After the awaits, the render is dropped if visibility, zoom, the
                        // document or the image array changed. The return skips the range update,
                        // but the finally block still runs.
                        if (!Visible || editorZoomIntermediate || pdf != document || images != editorImages || Math.Abs(zoom - viewport.ZoomFactor) > 0.001) return;
                        editorImages[index].Source = bitmap;
                        editorRenderWidths[index] = width;
                    }
                    // Only after the whole window has rendered are pages outside it released and
                    // the retained range moved.
                    for (var index = 0; index < editorImages.Length; index++)
                    {
                        if (index < first || index > last)
                        {
                            editorImages[index].Source = null;
                            editorRenderWidths[index] = 0u;
                        }
                    }
                    editorRetainedRange = (first, last);
                }
                catch (Exception exception)
                {
                    LocalDiagnostics.Record("editor-scroll", exception);
                    notice.Text = "Halaman belum dapat dirender. Draf tetap tersedia.";
                }
            }
            finally
            {
                scrollingEditor = false;
                if (editorScrollPending) QueueEditorScroll();
            }
        }

        /// <summary>
        /// Returns true only when a new PdfDocument was loaded; on any failure the previous pdf
        /// stays, because it is assigned only after loading.
        /// </summary>
        internal async Task<bool> Reload(EditorMark[] draft)
        {
            if (path is null) return false;
            busy = true;
            Refresh(false);
            string? previewPath = null;
            IRandomAccessStream? previewStream = null;
            try
            {
                PdfDocument loaded;
                // Only replace-text marks are sent to the worker; the other marks are not part of
                // the preview.
                var replacements = draft.Where(mark => mark.Kind == "replace-text").ToArray();
                if (replacements.Length == 0)
                {
                    var file = await StorageFile.GetFileFromPathAsync(path);
                    loaded = await PdfDocument.LoadFromFileAsync(file);
                }
                else
                {
                    previewPath = Path.Combine(Path.GetTempPath(), "garnotia-editor-preview-" + Guid.NewGuid().ToString("N") + ".pdf");
                    using var cancellation = new CancellationTokenSource();
                    // owner.active holds the cancellation source only while the worker runs, and
                    // is cleared even if the call throws.
                    owner.active = cancellation;
                    PdfReply reply;
                    try
                    {
                        reply = await WorkerClient.RunAsync(
                            new PdfRequest("edit", new[] { path }, previewPath, "", "", 90, 20d, "", "", null, null, replacements, "original"),
                            cancellation.Token);
                    }
                    finally
                    {
                        owner.active = null;
                    }
                    // On failure the worker's message is shown, and the finally block deletes the
                    // temporary path.
                    if (!reply.Success)
                    {
                        notice.Text = reply.Message;
                        return false;
                    }
                    var previewFile = await StorageFile.GetFileFromPathAsync(previewPath);
                    previewStream = await previewFile.OpenReadAsync();
                    loaded = await PdfDocument.LoadFromStreamAsync(previewStream);
                }
                // The new preview file and stream pass to the editor's fields, and the locals are
                // nulled so the finally block neither disposes nor deletes them. The earlier
                // preview is cleared before the fields are overwritten.
                pdf = loaded;
                ClearOriginalPreview();
                originalPreviewFile = previewPath;
                originalPreviewStream = previewStream;
                previewPath = null;
                previewStream = null;
                // Old bitmaps came from the previous document, so they are cleared.
                foreach (var image in editorImages) image.Source = null;
                return true;
            }
            catch (Exception)
            {
                notice.Text = "Preview teks belum dapat diperbarui. Perubahan tidak diterapkan; sumber tetap aman.";
                return false;
            }
            finally
            {
                // Disposes the stream and deletes the file only when ownership was not handed
                // over, then ends the busy state.
                previewStream?.Dispose();
                DeletePreview(previewPath);
                busy = false;
                Refresh(false);
            }
        }
    }
}
