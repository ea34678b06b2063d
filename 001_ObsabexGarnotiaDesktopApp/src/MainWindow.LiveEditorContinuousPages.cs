/*
 * Lays out every page of an open PDF as its own canvas, stacked down one surface inside a scroll
 * viewer, with one page active for editing at a time. InstallEditorPages builds the canvases and
 * records each page's top offset. EditorPageAt maps a vertical position back to a page through
 * those offsets. ActivateEditorPage moves the shared sheet, background and input state onto the
 * chosen canvas, and RefreshInactiveDrafts redraws the draft on the other canvases. The audit
 * methods drive the editor through scripted scrolling, editing and freehand gestures, then write
 * PASS or FAIL lines to a report.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32;
using Microsoft.Windows.AppLifecycle;
using Obsabex.Garnotia.LocalPdf;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Windows.Data.Pdf;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage.Streams;
using Windows.UI.Popups;
using AppWindow = Microsoft.UI.Windowing.AppWindow;
using Path = System.IO.Path;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Runs a layout pass, waits 600 ms so queued UI work can run, then lays out again to pick up
    /// whatever that work changed.
    /// </summary>
    private async Task SettlePendingWorkAsync()
    {
        root.UpdateLayout();
        await Task.Delay(600);
        root.UpdateLayout();
    }

    /// <summary>
    /// Holds an exit dialog with its two buttons, and stores the chosen result next to them. The
    /// required members must be set in the object initializer.
    /// </summary>
    private sealed class AppExitDialogView
    {
        internal required ContentDialog Dialog;
        internal required Button Exit;
        internal required Button Return;
        internal ContentDialogResult Result;
    }

    private sealed record SessionSecret(string Password, string NewPassword);

    private sealed partial class LiveEditor
    {
        private ZoomController? editorZoom;
        /// <summary>
        /// initialEditorFit is raised after the pages are installed, and editorScrollPending is
        /// raised whenever QueueEditorScroll restarts the scroll timer.
        /// </summary>
        private bool initialEditorFit, scrollingEditor, editorScrollPending, editorZoomIntermediate;
        /// <summary>
        /// The viewport zoom factor, captured when the pages are installed.
        /// </summary>
        private float editorObservedZoom;
        private TextBox? inlineText;
        private bool inlineSnapshot;
        private string? resizeHandle;
        private OriginalInlineDraft originalInlineDraft;
        private EditorTextRun inlineOriginalRun;
        private Task<bool>? originalInlineCommit;
        private IRandomAccessStream? originalPreviewStream;
        private string? originalPreviewFile;
        private bool readingPreview;
        private ScrollViewer? saveScreen;
        private bool drawingShape;
        private Point shapeOrigin;
        private EditorMark? shapePreview;
        private string? lastTextTarget;
        private Point lastTextPoint;
        private long lastTextClick;
        private int textClickCount;
        /// <summary>
        /// GetDoubleClickTime returns the system double-click interval in milliseconds. It sits
        /// beside the fields that record the previous text click's target, point, time and count.
        /// </summary>
        [DllImport("user32.dll", ExactSpelling = true)]
        private static extern uint GetDoubleClickTime();

        private readonly MainWindow owner;
        private readonly ScrollViewer viewport;
        private PdfDocument? pdf;
        private FileStream? sourceLock;
        private bool pageReady;
        private bool picking;
        private string? lastResult;
        private string? path;
        /// <summary>
        /// Index of the active page. It must stay in step with sheet and background, which point at
        /// that page's canvas and image.
        /// </summary>
        private int page;
        private bool rendering, busy;
        private bool drawing, updating;
        private int propertyGeneration;
        private EditorMark? dragging;
        private Point dragOrigin;

        // Keep inactive canvases showing the current draft, but ignore all input on them until RenderAsync
        // installs the active page.
        private void RefreshInactiveDrafts()
        {
            // State is compared with the last state drawn on the inactive pages, so the per-page
            // redraw only happens when the draft has changed.
            var current = State;
            if (current == inactiveDraftState) return;
            inactiveDraftState = current;
            var restoreSheet = sheet;
            var restoreBackground = background;
            var restorePage = page;
            // Each inactive page is redrawn by briefly pointing sheet, background and page at it,
            // because Refresh works on those shared fields. With three pages and page 1 active,
            // pages 0 and 2 are refreshed.
            try
            {
                for (var inactive = 0; inactive < editorSheets.Length; inactive++)
                    if (inactive != restorePage)
                    {
                        sheet = editorSheets[inactive];
                        background = editorImages[inactive];
                        page = inactive;
                        Refresh(true);
                    }
            }
            finally { sheet = restoreSheet; background = restoreBackground; page = restorePage; }
        }

        private void InstallEditorPages()
        {
            // Rebuilds the whole page stack, so the pending scroll timer and any cached draft or
            // retained-range state from the previous layout are discarded first.
            editorScrollTimer.Stop();
            editorSurface.Children.Clear();
            inactiveDraftState = "";
            editorZoomIntermediate = false;
            // (-1, -1) marks that no range of page bitmaps is currently retained.
            editorRetainedRange = (-1, -1);
            editorObservedZoom = viewport.ZoomFactor;
            editorSheets = new Canvas[pageSizes.Length];
            editorImages = new Image[pageSizes.Length];
            editorTops = new double[pageSizes.Length];
            editorRenderWidths = new uint[pageSizes.Length];
            // The surface is as wide as the widest page, and each page is centred in it. With
            // widths 600 and 800, the surface is 800 wide and the 600-wide page sits at left 100.
            editorSurface.Width = pageSizes.Max(s => s.Width);
            double top = 0;
            for (var index = 0; index < pageSizes.Length; index++)
            {
                var size = pageSizes[index];
                // The loop index is copied so each PointerPressed handler compares against its own
                // page number rather than the loop's final value.
                var captured = index;
                var soft = new Canvas
                {
                    Width = size.Width, Height = size.Height, Background = Brush(255, 255, 255)
                };
                // The page bitmap ignores hit testing, so presses land on the canvas and on the
                // marks above it.
                var bitmap = new Image { Width = size.Width, Height = size.Height, IsHitTestVisible = false };
                soft.Children.Add(bitmap);
                editorSheets[index] = soft;
                editorImages[index] = bitmap;
                editorTops[index] = top;
                Canvas.SetTop(soft, top);
                Canvas.SetLeft(soft, (editorSurface.Width - size.Width) / 2);
                editorSurface.Children.Add(soft);
                // A press on another page only switches to it; a press on the active page starts a gesture.
                soft.PointerPressed += async (_, e) =>
                {
                    // Touch presses are ignored by this handler.
                    if (e.Pointer.PointerDeviceType == Microsoft.UI.Input.PointerDeviceType.Touch) return;
                    if (page != captured)
                    {
                        e.Handled = true;
                        // The press is marked handled and only renders the tapped page as active.
                        // No gesture starts until the user presses again on the now-active page.
                        await RenderAsync(captured, true, false);
                        return;
                    }
                    Pressed(soft, e);
                };
                soft.PointerMoved += Moved;
                soft.PointerReleased += Released;
                soft.PointerCanceled += (_, _) => CancelGesture();
                soft.PointerCaptureLost += (_, _) => CancelGesture();
                // Pages are separated by a 24-unit gap. Two pages 800 high get tops 0 and 824, and
                // the surface height ends at 1648, including a trailing gap.
                top += size.Height + 24;
            }
            editorSurface.Height = top;
            initialEditorFit = true;
            // Removing the handler before adding it keeps repeated installs from attaching
            // HandleEditorScrollTick more than once.
            editorScrollTimer.Tick -= HandleEditorScrollTick;
            editorScrollTimer.Tick += HandleEditorScrollTick;
            // Page 0 starts as the active page after every install.
            ActivateEditorPage(0);
        }

        private void ActivateEditorPage(int index)
        {
            // The previously active canvas stops taking input before sheet and background move to
            // the new page.
            sheet.IsHitTestVisible = false;
            sheet = editorSheets[index];
            background = editorImages[index];
            sheet.IsHitTestVisible = true;
            // Only the active page's marks take input; the page bitmaps never do.
            for (var inactive = 0; inactive < editorSheets.Length; inactive++)
                foreach (UIElement visual in editorSheets[inactive].Children)
                    visual.IsHitTestVisible = inactive == index && visual != editorImages[inactive];
            // Every canvas is then made hit-testable again, so a press on any page reaches its
            // PointerPressed handler. Only the active page's marks respond to that press.
            foreach (var candidate in editorSheets) candidate.IsHitTestVisible = true;
        }

        private void QueueEditorScroll()
        {
            // Nothing is queued before a document is open and its page offsets exist.
            if (pdf == null || editorTops.Length == 0) return;
            editorScrollPending = true;
            // Leave room below the last page so it can be scrolled to the top of the viewport.
            var last = editorTops.Length - 1;
            // ZoomFactor converts the viewport height into page units. A 1000-pixel viewport at
            // zoom 0.8 gives 1250 units, so a last page 800 high still gets 1250 units of surface
            // below its top.
            editorSurface.Height = editorTops[last] + Math.Max(pageSizes[last].Height, viewport.ActualHeight / viewport.ZoomFactor);
            editorScrollTimer.Stop();
            // Stopping and then starting the timer restarts its interval, so a burst of scroll
            // events produces ticks only after the burst settles.
            editorScrollTimer.Start();
        }

        private int EditorPageAt(double y)
        {
            // editorTops is ascending, so a binary search finds the page whose top is at or above
            // y. A miss returns the complement of the insertion point.
            var index = Array.BinarySearch(editorTops, y);
            // One before the insertion point is the page containing y. With tops 0, 824 and 1648,
            // y = 900 gives insertion point 2 and page 1. A y before 0 or past the end is clamped
            // to the first or last page.
            return index >= 0 ? index : Math.Clamp(~index - 1, 0, editorTops.Length - 1);
        }

        internal async Task AuditContinuousScrollAsync(string source)
        {
            // Each run writes into a fresh folder under the app directory, named with a new GUID.
            var directory = Path.Combine(AppContext.BaseDirectory, "editor-scroll-audit-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            var report = new List<string>();
            var scroll = new ScrollCheck { editor = this, report = report };
            Action<bool, string> check = (value, contract) => report.Add((value ? "PASS " : "FAIL ") + contract);
            try
            {
                // A fixed window size and zoom of 0.8 keep the scroll offsets used below
                // reproducible.
                owner.AppWindow.Resize(new SizeInt32(1600, 1000));
                // The source bytes are hashed before opening, so the final check can confirm that
                // editing and saving never changed the source file.
                var hash = SHA256.HashData(await File.ReadAllBytesAsync(source));
                await OpenAsync(source);
                owner.root.UpdateLayout();
                await Task.Delay(500);
                check(pdf != null && pageReady && editorSheets.Length == pdf.PageCount, "document slots installed with authoritative page dimensions");
                viewport.ChangeView(null, null, 0.8f, true);
                await scroll.WaitForPageAsync(0);
                var zoom = viewport.ZoomFactor;
                mode = "Tambah teks"; PlaceObjectAt(new Point(40, 140)); inlineText!.Text = "SCROLL PAGE ONE"; await Task.Delay(200); EndInlineText();
                var first = marks[0];
                // ScrollViewer offsets are in zoomed pixels, so a page's top is multiplied by the
                // zoom factor to scroll to it.
                viewport.ChangeView(null, editorTops[1] * zoom, null, true);
                await scroll.WaitForPageAsync(1);
                check(pageInput.Value == 2 && thumbnails.Children.Count > 1, "native ScrollViewer offset updates active page, number and thumbnail list");
                check(Math.Abs(viewport.ZoomFactor - zoom) < .01 && marks[0] == first, "scroll preserves zoom and inline added text draft");
                check(sheet == editorSheets[1] && Math.Abs(sheet.Width - pageSizes[1].Width) < .01 && Math.Abs(sheet.Height - pageSizes[1].Height) < .01, $"active hit-test canvas uses selected page dimensions ({sheet.Width} x {sheet.Height}; expected {pageSizes[1].Width} x {pageSizes[1].Height}; page {page})");
                mode = "Tambah teks"; PlaceObjectAt(new Point(50, 150)); inlineText!.Text = "SCROLL PAGE TWO"; await Task.Delay(200); EndInlineText();
                check(marks[^1].Page == 1 && marks[0].Page == 0, "cross-page edits retain page ownership");
                // The checks expect Restore(false) to step back one edit and Restore(true) to
                // reapply it, restoring the exact earlier State.
                var draft = State; Restore(false);
                check(State != draft && marks[0] == first, "undo across pages");
                Restore(true); check(State == draft, "redo across pages");
                await RenderAsync(0, true, true);
                await scroll.WaitForPageAsync(0);
                check((Math.Abs(viewport.ZoomFactor - zoom) < .01), "explicit page navigation preserves zoom");
                pageInput.Value = 2; await scroll.WaitForPageAsync(1);
                check(page == 1 && Math.Abs(viewport.ZoomFactor - zoom) < .01, "page number navigation preserves zoom");
                var last = editorTops.Length - 1;
                // Three quick jumps (last page, page 5 or the last if fewer, then last again)
                // exercise page switching under rapid scrolling. The bitmap checks then require at
                // most 12 loaded images, each no larger than 1801 pixels on either side.
                viewport.ChangeView(null, editorTops[last] * zoom, null, true);
                viewport.ChangeView(null, editorTops[Math.Min(5, last)] * zoom, null, true);
                viewport.ChangeView(null, editorTops[last] * zoom, null, true);
                await scroll.WaitForPageAsync(last);
                check(editorImages.Count(i => i.Source != null) <= 12 && editorImages.Count(i => i.Source != null) < editorImages.Length, "rapid navigation retains bounded page bitmaps");
                check(editorImages.Where(i => i.Source != null).All(i => i.Source is BitmapImage image && image.PixelWidth <= 1801 && image.PixelHeight <= 1801), "bitmap dimensions bounded for tall or wide pages");
                viewport.ChangeView(null, 0, null, true);
                await scroll.WaitForPageAsync(0);
                check(pageInput.Value == 1, "native scrolling returns to preceding pages");
                await SaveAsync(directory, false);
                check(lastResult != null, "cross-page draft saves to separate PDF");
                // The saved file is passed back to the worker for a text check, which must find
                // the second page's inserted text.
                var result = await WorkerClient.RunAsync(new PdfRequest("edit-text-check", [lastResult!], Path.Combine(directory, "check.pdf"), "", "", 1, 20, "", "", null, null, null, "original"), CancellationToken.None);
                check(result.Success && result.TextRuns.Any(r => r.Text == "SCROLL PAGE TWO"), "saved second-page text validated by worker");
                check(SHA256.HashData(await File.ReadAllBytesAsync(source)).SequenceEqual(hash), "source PDF unchanged");
                report.Add("NOT_RUN physical wheel/touchpad/touch input; native ChangeView exercises the same ViewChanged pipeline. Original inline text coverage remains in --audit-live-editor.");
            }
            catch (Exception error)
            {
                report.Add("FAIL " + error);
                Environment.ExitCode = 1;
            }
            finally
            {
                // Files are released and the report is written even after a failure. The report
                // folder's path is also written to a fixed file in the app directory, where the
                // new folder can be found.
                ReleaseFiles();
                File.WriteAllLines(Path.Combine(directory, "audit.txt"), report);
                File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "editor-scroll-audit-path.txt"), directory);
            }
        }

        private async Task AuditFreehandAsync(Action<bool, string> check, string directory, string source, Func<string, Task> capture)
        {
            mode = "Gambar bebas"; BuildProperties();
            // The palette and thickness are located through the generated property controls, so
            // the checks cover the same path the UI uses. Index 2 is expected to select the colour
            // checked next.
            var palette = properties.Children.OfType<ComboBox>().First(c => (string?)c.Header == "Warna goresan");
            palette.SelectedIndex = 2;
            var thickness = properties.Children.OfType<NumberBox>().First();
            thickness.Value = 12;
            check(penColor == "#DC2626" && penSize == 12, "pencil palette and thickness work before drawing");
            var history = past.Count;
            // Normal mouse/native input: press, several device samples, then release.
            BeginFreehand(new Point(40, 380));
            UpdateFreehand(new Point(90, 410));
            UpdateFreehand(new Point(140, 380));
            FinishFreehand();
            // CancelGesture right after FinishFreehand imitates a capture-lost callback that
            // arrives after release. The committed stroke must survive it.
            CancelGesture();
            check(marks.Count == 1 && marks[0].Kind == "pen" && marks[0].Points.Length == 3, "released freehand survives capture-lost callback");
            check(mode == "Gambar bebas" && past.Count == history + 1, "freehand stays active and creates one undo step");
            var pen = marks[0];
            check(pen.Color == "#DC2626" && pen.Size == 12, "committed pencil retains chosen color and thickness");
            // Every point must stay at least half the pen size inside the mark's box, so the full
            // stroke thickness fits within the mark's bounds.
            check(pen.Points.All(p => p.X >= pen.Size / 2 && p.Y >= pen.Size / 2 && p.X <= pen.Width - pen.Size / 2 && p.Y <= pen.Height - pen.Size / 2), "stroke bounds include full outer thickness");
            check(sheet.Children.OfType<Grid>().Any(g => g.Children.OfType<Canvas>().Any(c => c.Children.OfType<Polyline>().Any(p => double.IsNaN(p.Width) && double.IsNaN(p.Height)))), "pen visual is not clipped by explicit shape dimensions");
            var exported = await WorkerClient.RunAsync(new PdfRequest("edit", [source], Path.Combine(directory, "freehand-release.pdf"), "", "", 90, 20, "", "", null, null, marks.ToArray(), "original"), CancellationToken.None);
            check(exported.Success, "pointer-generated freehand saves to PDF");
            await capture("freehand-color-bounds");
            Restore(false);
            check(marks.Count == 0, "one undo removes committed freehand");
            // Degenerate press-and-release is neither an empty annotation nor extra undo history.
            BeginFreehand(new Point(40, 380));
            FinishFreehand();
            CancelGesture();
            check(marks.Count == 0, "stationary freehand click adds no object");
            BeginFreehand(new Point(40, 380));
            UpdateFreehand(new Point(50, 390));
            CancelGesture();
            check(marks.Count == 0 && !drawing, "cancel discards uncommitted stroke");
            // A held or fast drag remains bounded; overflow preserves the latest endpoint.
            BeginFreehand(new Point(40, 380));
            // 700 samples plus a final point exceed the point budget. The check requires at most
            // 300 stored points, with the last one kept.
            for (var i = 0; i < 700; i++) UpdateFreehand(new Point(50 + i % 200, 380 + i % 40));
            UpdateFreehand(new Point(260, 420));
            check(stroke.Count <= 300 && stroke[^1] == new Point(260, 420), "long freehand retains latest endpoint within point budget");
            FinishFreehand();
            CancelGesture();
            check(marks.Count == 1, "long freehand persists on release");
            Restore(false);
            check(marks.Count == 0, "long stroke undo restores empty draft");
            // The default pen colour and size are put back, so later checks start from the same
            // pen settings.
            penColor = "#111827"; penSize = 2;
        }
    }
}
