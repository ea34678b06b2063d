/*
 * Renders one PDF page into the live editor with a strip of nearby page thumbnails, ends pointer
 * gestures that are still in progress, and saves the editor's marks as a new PDF through
 * WorkerClient. RenderAsync and SaveAsync share the busy and rendering flags: each returns early
 * while either flag is set, sets its own flag, and clears it in a finally block. Both end the
 * inline text edit first, so pending text is committed or dropped before the page or the marks are
 * used. The sealed classes and record at the end hold the controls and callbacks for a history
 * row, the merge close dialog and the merge notice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;

using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Data.Pdf;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Obsabex.Garnotia.LocalPdf;
using Microsoft.UI.Xaml.Shapes;
using WinRT.Interop;
namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    sealed partial class LiveEditor
    {
        /// <summary>
        /// Shows page index (zero-based), rebuilds the thumbnail strip and the properties panel,
        /// and scrolls the viewport to the page when scrollToPage is set; any failure only sets a
        /// notice and leaves the marks untouched.
        /// </summary>
        async Task RenderAsync(int index, bool scrollToPage, bool finishInline = false)
        {
            // An index outside the page range, or a call made while another render or a save is
            // running, is ignored without any notice.
            if (pdf == null || busy || rendering || index < 0 || index >= (int)pdf.PageCount) return;
            // Only callers that pass finishInline commit the original-text edit; if that commit
            // fails, the page does not change.
            if (finishInline && !await CommitOriginalInlineAsync()) return;
            EndInlineText();
            lastTextTarget = null;
            CancelGesture();
            rendering = true;
            Refresh(false);
            try
            {
                using PdfPage pdfPage = pdf.GetPage((uint)index);
                // Pages with zero size or with a side over 3000 are sent to the catch block as an
                // IOException, so the user sees the render notice.
                if (pdfPage.Size.Width <= 0 || pdfPage.Size.Width > 3000 || pdfPage.Size.Height <= 0 || pdfPage.Size.Height > 3000) throw new IOException();
                using InMemoryRandomAccessStream stream = new();
                double ratio = pdfPage.Size.Height / pdfPage.Size.Width;
                // Caps each side at 1800 px and the area at about 2,000,000 px. For a 595×842
                // page, ratio ≈ 1.415, 1800/ratio ≈ 1272 and sqrt(2000000/ratio) ≈ 1189, so width
                // = 1189 and height ≈ 1682.
                uint width = (uint)Math.Max(1, Math.Min(Math.Min(1800, 1800 / ratio), Math.Sqrt(2000000 / ratio) ));
                await pdfPage.RenderToStreamAsync(stream, new PdfPageRenderOptions { DestinationWidth = width });
                BitmapImage bitmap = new();
                // RenderToStreamAsync leaves the stream position at the end, so it is rewound
                // before the bitmap reads it.
                stream.Seek(0);
                await bitmap.SetSourceAsync(stream);
                ActivateEditorPage(index);
                page = index;
                chosen = -1;
                // The sheet takes its size from pageSizes, not from the bitmap, so the pixel width
                // chosen above does not change the editor's layout size.
                sheet.Width = pageSizes[index].Width;
                sheet.Height = pageSizes[index].Height;
                background.Width = sheet.Width;
                background.Height = sheet.Height;
                background.Source = bitmap;
                pageReady = true;
                pageStatus.Text = $"/ {pdf.PageCount}";
                // updating is raised only while code sets pageInput's range and value, and is
                // lowered right after.
                updating = true;
                pageInput.Maximum = pdf.PageCount;
                pageInput.Value = page + 1;
                updating = false;
                thumbnails.Children.Clear();
                thumbnails.Children.Add(HistoryText("Halaman", 14, true));
                // Shows up to five pages, from page-2 to page+2, clamped to the document. For page
                // 0 of a 3-page file this gives pages 0, 1 and 2.
                for (int item = Math.Max(0, page - 2); item < Math.Min((int)pdf.PageCount, page + 3); item++)
                {
                    // A copy is needed because the click lambda would otherwise capture the shared
                    // loop variable and see its final value.
                    var target = item;
                    var thumbnailButton = HistoryButton("file-text", $"{target + 1}", true);
                    // The current page reuses the full-size bitmap; other pages are rendered again
                    // at 120 px wide.
                    BitmapImage thumbnail = bitmap;
                    if (target != page)
                    {
                        using var thumbPage = pdf.GetPage((uint)target);
                        using InMemoryRandomAccessStream thumbStream = new();
                        await thumbPage.RenderToStreamAsync(thumbStream, new PdfPageRenderOptions { DestinationWidth = 120 });
                        thumbnail = new BitmapImage();
                        thumbStream.Seek(0);
                        await thumbnail.SetSourceAsync(thumbStream);
                    }
                    var content = new StackPanel { Spacing = 4 };
                    content.Children.Add(new Image { Source = thumbnail, Width = 90, Height = 120, Stretch = Stretch.Uniform });
                    content.Children.Add(HistoryText($"{target + 1}", 12));
                    thumbnailButton.Content = content;
                    if (target == page)
                    {
                        thumbnailButton.BorderBrush = Brush(8, 102, 232);
                        thumbnailButton.BorderThickness = new Thickness(2);
                    }
                    // The returned task is discarded. A click made while a render is running
                    // returns at the rendering guard.
                    thumbnailButton.Click += (_, _) => _ = RenderAsync(target, true);
                    thumbnails.Children.Add(thumbnailButton);
                }
                // The first successful render fits the page to the view once, and the flag is then
                // cleared.
                if (initialEditorFit) { initialEditorFit = false; Fit(); }
                // editorTops is multiplied by the zoom factor to give a scroll offset; true turns
                // off the animation.
                if (scrollToPage) viewport.ChangeView(null, editorTops[index] * viewport.ZoomFactor, null, true);
                BuildProperties();
                // The properties panel is built a second time after the original text runs load,
                // so it can show them.
                if (mode == "Edit teks asli") { await LoadOriginalRunsAsync(); BuildProperties(); }
            }
            catch (Exception) { notice.Text = "Halaman tidak dapat dirender. Draf tidak dihapus."; }
            finally { rendering = false; Refresh(false); QueueEditorScroll(); }
        }
        // Ends the gesture in progress as releasing the pointer would: a shape or freehand stroke
        // becomes a mark, and a finished drag leaves one undo step.
        void EndStroke()
        {
            if (drawingShape) FinishShape();
            FinishFreehand();
            if (dragging is { } before) CommitDrag(before);
        }
        /// <summary>
        /// Ends a drag that started from before. A press with no net change adds nothing to the
        /// undo history; otherwise the pre-drag value is put back briefly so Snapshot records the
        /// state before the gesture, and then the committed value is restored.
        /// </summary>
        void CommitDrag(EditorMark before)
        {
            dragging = null; resizeHandle = null;
            if (chosen < 0 || marks[chosen] == before) return;
            var committed = marks[chosen]; lastTextTarget = null; marks[chosen] = before; Snapshot(); marks[chosen] = committed;
        }
        /// <summary>
        /// testDirectory replaces the output folder and turns off the folder picker, the saving
        /// screen and the history entry; recordHistory set to false turns off the same screens and
        /// history.
        /// </summary>
        internal async Task SaveAsync(string? testDirectory = null, bool recordHistory = true)
        {
            string? savedPath = null;
            string savedDetail = "";
            // Gestures are ended before the guard, so a stroke still being drawn becomes a mark
            // and counts toward marks.Count.
            if (drawingShape || drawing || dragging != null) EndStroke();
            // A non-null owner.active means another job holds the worker, so this save does not
            // start.
            if (path == null || busy || rendering || marks.Count == 0 || owner.active != null) return;
            if (!await CommitOriginalInlineAsync()) return;
            EndInlineText();
            busy = true;
            Refresh(false);
            try
            {
                // The folder is chosen in this order: the test folder, then the owner's chosen
                // folder, then the default folder.
                var folder = testDirectory ?? owner.folder ?? owner.defaultFolder;
                if (folder == null || !Directory.Exists(folder))
                {
                    if (testDirectory != null) { notice.Text = "Folder hasil tidak tersedia. Draf tetap tersimpan di editor."; return; }
                    notice.Text = "Folder hasil belum tersedia. Pilih lokasi penyimpanan.";
                    FolderPicker picker = new(); picker.FileTypeFilter.Add("*");
                    // A desktop WinUI app has to give the picker its window handle before the
                    // picker is shown.
                    InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(owner));
                    var securedFolder = await picker.PickSingleFolderAsync();
                    if (securedFolder == null) { notice.Text = "Penyimpanan dibatalkan. Draf tetap tersedia."; return; }
                    // The picked folder is stored on the owner, so later saves skip the picker.
                    folder = securedFolder.Path; owner.folder = folder; owner.location.Text = "Folder hasil: " + folder;
                }
                // The output name is the source file name with "_edit.pdf" added, so "report.pdf"
                // yields "report_edit.pdf"; AvailableOutputPath receives that name with the
                // folder.
                string target = AvailableOutputPath(folder, System.IO.Path.GetFileNameWithoutExtension(path) + "_edit.pdf");
                // The input list starts with the source PDF, followed by each image path; the
                // marks are copied into an array at this point.
                var request = new PdfRequest("edit", [path, .. images.Select(i => i.Path)], target, "", "", 90, 20, "", "", null, null, marks.ToArray(), "original");
                // A request whose JSON is longer than 60000 characters is refused before any job
                // is registered; the outer finally still clears busy.
                if (JsonSerializer.Serialize(request).Length > 60000) { notice.Text = "Draf terlalu besar. Kurangi coretan sebelum menyimpan."; return; }
                using var save = new CancellationTokenSource();
                // The token source is published through owner.active for the length of the job;
                // the inner finally clears it before the using statement disposes the source.
                owner.active = save;
                if (testDirectory == null && recordHistory) ShowSaving(save);
                // The cancel button goes into the properties panel and is removed in the inner
                // finally, whether the job succeeds, fails or is cancelled.
                var stopSaving = HistoryButton("x", "Batalkan penyimpanan", true);
                stopSaving.Click += (_, _) => save.Cancel();
                properties.Children.Add(stopSaving); properties.IsHitTestVisible = true;
                notice.Text = "Menyimpan PDF baru secara lokal…";
                try
                {
                    var reply = await WorkerClient.RunAsync(request, save.Token);
                    // On failure the notice shows the worker's own message, and the draft stays as
                    // it is.
                    notice.Text = reply.Success ? "Tersimpan: " + target : reply.Message;
                    if (reply.Success)
                    {
                        savedPath = target;
                        savedDetail = $"{reply.Pages} halaman · {reply.Bytes / 1024d:N1} KB";
                        // The current State is recorded as saved, so later changes can be compared
                        // with it.
                        savedState = State;
                        lastResult = target;
                        resultButton.Visibility = Visibility.Visible;
                        owner.resultPath = target;
                        if (testDirectory == null && recordHistory)
                        {
                            owner.savedJobs.Insert(0, new SavedJob(Guid.NewGuid(), DateTimeOffset.Now, "edit", [target], $"{reply.Pages} halaman · perubahan editor"));
                            // The newest job goes first and the list is trimmed to 200 entries, so
                            // the oldest ones are dropped.
                            if (owner.savedJobs.Count > 200) owner.savedJobs.RemoveRange(200, owner.savedJobs.Count - 200);
                            owner.SaveLibrary();
                        }
                    }
                }
                finally { owner.active = null; properties.Children.Remove(stopSaving); }
            }
            catch (Exception) { notice.Text = "Belum berhasil menyimpan. Draf tetap tersedia; file asli tidak diubah."; }
            finally { busy = false; HideSaveScreen(); Refresh(false); if (savedPath != null && testDirectory == null && recordHistory) ShowSaved(savedPath, savedDetail); }
        }
    }
    /// <summary>
    /// Holds the controls of one history list entry for its SavedJob and file path, along with
    /// Loading, Attempted and Top, which stay settable after the row is built.
    /// </summary>
    sealed class HistoryRow
    {
        internal required SavedJob Job { get; init; }
        internal required string Path { get; init; }
        internal required Border Frame { get; init; }
        internal required Grid Columns { get; init; }
        internal required Grid Content { get; init; }
        internal required Image Picture { get; init; }
        internal required StackPanel Names { get; init; }
        internal required TextBlock Name { get; init; }
        internal required TextBlock Detail { get; init; }
        internal required TextBlock Inline { get; init; }
        internal required TextBlock Pages { get; init; }
        internal required TextBlock Size { get; init; }
        internal required TextBlock Date { get; init; }
        internal required TextBlock Placeholder { get; init; }
        internal required Button More { get; init; }
        internal bool Loading { get; set; }
        internal bool Attempted { get; set; }
        internal double Top { get; set; }
    }
    /// <summary>
    /// Holds the merge close dialog with its three buttons, the result it was closed with, and
    /// optional key handlers that receive virtual keys and return a bool.
    /// </summary>
    sealed class MergeCloseDialogView
    {
        internal required ContentDialog Dialog;
        internal required Button Save;
        internal required Button Discard;
        internal required Button Return;
        internal ContentDialogResult Result;
        internal Func<Windows.System.VirtualKey, bool>? OrganizerKeyDown;
        internal Func<Windows.System.VirtualKey, bool>? OrganizerKeyUp;
    }
    sealed partial record MergeClosedNoticeState(string SavedPath, Button Open, Button Folder, TextBlock Status, Func<Task> OpenAsync, Action Reveal);
}
