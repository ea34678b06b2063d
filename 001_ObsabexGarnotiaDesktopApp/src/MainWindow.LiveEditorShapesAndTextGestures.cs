/*
 * Adds the live editor's handling of original-text overlays, replaced-text marks, undo and redo of
 * mark lists, the save progress screen, drag-drawn shapes, and text click and font-size gestures.
 * Mark edits follow one pattern: build a draft list, let Reload accept it, then Snapshot the old
 * state, swap the draft into marks and re-render. A rejected draft therefore leaves marks
 * untouched. Multi-click detection is shared state (last target, point, time and count) used by
 * object clicks, inline editor clicks and the audit. Shape drawing runs BeginShape, then
 * UpdateShape on each move, then FinishShape, with shapePreview holding the pending mark in
 * between.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    private sealed partial class LiveEditor
    {
        /// <summary>
        /// Virtual-key codes cast from numbers. FontShortcut treats ] and Shift+period as growing
        /// and [ and Shift+comma as shrinking.
        /// </summary>
        private const Windows.System.VirtualKey CommaKey = (Windows.System.VirtualKey)188;
        private const Windows.System.VirtualKey PeriodKey = (Windows.System.VirtualKey)190;
        private const Windows.System.VirtualKey LeftBracketKey = (Windows.System.VirtualKey)219;
        private const Windows.System.VirtualKey RightBracketKey = (Windows.System.VirtualKey)221;
        /// <summary>
        /// While the mode is "Edit teks asli", draws a selectable highlight over each original text
        /// run. The run being edited inline is skipped so its TextBox is not covered, and the
        /// selected run gets a stronger fill and a 2-pixel border.
        /// </summary>
        private void OriginalOverlays()
        {
            if (mode != "Edit teks asli") return;
            foreach (var run in originalRuns)
            {
                if (inlineOriginalRun?.Id == run.Id) continue;
                var selected = originalId == run.Id;
                var highlight = new Border
                {
                    Width = run.Width,
                    Height = run.Height,
                    Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb((byte)(selected ? 35 : 8), 8, 102, 232)),
                    BorderBrush = MainWindow.Brush(8, 102, 232),
                    BorderThickness = new Microsoft.UI.Xaml.Thickness(selected ? 2 : 1)
                };
                // HandleBorder wraps the highlight with an I-beam cursor and is placed at the
                // run's position in sheet coordinates.
                var overlay = new HandleBorder(Microsoft.UI.Input.InputSystemCursorShape.IBeam) { Width = run.Width, Height = run.Height, Content = highlight };
                ToolTipService.SetToolTip(overlay, "Double-click untuk mengedit teks langsung");
                overlay.PointerPressed += async (_, e) =>
                {
                    // Presses are ignored while busy, rendering or picking, and for buttons other
                    // than the left one. The tick count is passed so click counting can tell
                    // double clicks apart.
                    if (Working || !e.GetCurrentPoint(sheet).Properties.IsLeftButtonPressed) return;
                    e.Handled = true;
                    await OriginalTextPressedAsync(run, e.GetCurrentPoint(sheet).Position, Environment.TickCount64);
                };
                Canvas.SetLeft(overlay, run.X);
                Canvas.SetTop(overlay, run.Y);
                sheet.Children.Add(overlay);
            }
        }
        /// <summary>
        /// Replaces one original run's text through a "replace-text" mark keyed by the run's Id.
        /// Any earlier replacement of that run on this page is dropped first, so each run has at
        /// most one; if the value equals the original and no local font is given, the run simply
        /// reverts. Returns false when working, with no file, at the limit, or when Reload rejects
        /// the draft.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> ApplyOriginalTextAsync(Obsabex.Garnotia.LocalPdf.EditorTextRun run, string value, string localFont = "", bool fitText = false)
        {
            if (Working || path == null) return false;
            var replacement = new Obsabex.Garnotia.LocalPdf.EditorMark(
                page, "replace-text", run.X, run.Y, run.Width, run.Height,
                value, run.Size, "#111827", null, 0, run.Id, run.Text,
                localFont, fitText);
            var draft = marks.Where(m => !(m.Kind == "replace-text" && m.Page == page && m.SourceId == run.Id)).ToList();
            if (value != run.Text || localFont.Length > 0) draft.Add(replacement);
            // The limit counts the whole draft. For example, 100 existing marks plus a new
            // replacement makes 101 and is refused, while re-editing an already replaced run keeps
            // the count the same.
            if (draft.Count > 100) { notice.Text = "Maksimal 100 perubahan/objek."; return false; }
            if (!await Reload(draft.ToArray())) return false;
            // Snapshot runs before marks change so undo captures the previous list; marks is then
            // replaced wholesale by the accepted draft.
            Snapshot(); marks.Clear(); marks.AddRange(draft);
            // The run stays selected after the re-render so the properties panel keeps showing it.
            await RenderAsync(page, false, false); originalId = run.Id; BuildProperties(); Refresh(false);
            notice.Text = "Teks asli diperbarui pada preview. Simpan PDF baru untuk menyimpan hasilnya.";
            return true;
        }
        /// <summary>
        /// Undo (forward false) or redo (forward true) between the past and future stacks. The
        /// candidate is only peeked until Reload accepts it, so a failed reload leaves both stacks
        /// and marks unchanged. On success the current list moves onto the opposite stack, and
        /// selection is cleared because indexes may no longer match.
        /// </summary>
        private async System.Threading.Tasks.Task RestoreOriginalHistoryAsync(bool forward)
        {
            var from = forward ? future : past; var to = forward ? past : future;
            if (from.Count == 0) return;
            var candidate = from.Peek();
            if (!await Reload(candidate)) return;
            to.Push(marks.ToArray()); from.Pop();
            marks.Clear(); marks.AddRange(candidate);
            chosen = -1;
            await RenderAsync(page, true, false); BuildProperties(); Refresh(false);
        }
        /// <summary>
        /// Best-effort delete of a temporary preview file: IO and access errors are swallowed, and
        /// a null path does nothing.
        /// </summary>
        private static void DeletePreview(string? file)
        {
            if (file == null) return;
            try { File.Delete(file); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        private void ClearOriginalPreview()
        {
            // The stream is disposed before deletion so the file is no longer held open by it.
            originalPreviewStream?.Dispose(); originalPreviewStream = null;
            DeletePreview(originalPreviewFile); originalPreviewFile = null;
        }
        /// <summary>
        /// True while PauseForReadPreview is active, or when the focused element is a button whose
        /// automation name is one of the four listed. Without a XamlRoot there is no focused
        /// button, so the result is false.
        /// </summary>
        private bool ReadPreviewFocus()
        {
            if (readingPreview) return true;
            var button = View.XamlRoot == null
                ? null
                : Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(View.XamlRoot) as Button;
            return button != null && AutomationProperties.GetName(button) is "Baca sumber" or "Lihat hasil" or "Preview hasil" or "Tutup dokumen";
        }
        internal bool HasDocument => pdf != null;
        internal string OpenNotice => notice.Text;
        /// <summary>
        /// Marks serialized to JSON on every read. Dirty compares this with savedState, so any
        /// change to mark values counts, as does an inline draft whose Changed flag is set.
        /// </summary>
        private string State => JsonSerializer.Serialize(marks);
        internal bool Dirty => State != savedState || (originalInlineDraft?.Changed ?? false);
        internal bool Working => busy || rendering || picking;
        /// <summary>
        /// True only when the view is loaded and hosted in the history page while that page is
        /// shown.
        /// </summary>
        internal bool Visible => View.IsLoaded
            && owner.historyPage.Visibility == Visibility.Visible
            && owner.historyPage.Children.Contains(View);
        /// <summary>
        /// Flags a read preview as running and remembers the inline TextBox and its selection. The
        /// returned callback restores focus and the selection only if that same TextBox is still
        /// current and loaded, then clears the flag. When the editor isn't visible, nothing is
        /// paused and the callback does nothing.
        /// </summary>
        internal Func<System.Threading.Tasks.Task> PauseForReadPreview()
        {
            if (!Visible) return () => System.Threading.Tasks.Task.CompletedTask;
            readingPreview = true;
            var input = inlineText;
            int start = input?.SelectionStart ?? 0, length = input?.SelectionLength ?? 0;
            return async () =>
            {
                // Yielding lets work already queued on the UI thread run before focus is taken
                // back; the second yield lets focus land before the selection is reapplied.
                await System.Threading.Tasks.Task.Yield();
                if (Visible && input != null && inlineText == input && input.IsLoaded)
                {
                    input.Focus(FocusState.Programmatic);
                    await System.Threading.Tasks.Task.Yield();
                    input.Select(start, length);
                }
                // The flag is cleared one yield later, so focus events queued by the restore still
                // see readingPreview as true.
                await System.Threading.Tasks.Task.Yield();
                readingPreview = false;
            };
        }
        /// <summary>
        /// Collapses every existing child of the view and overlays a scrolling panel spanning five
        /// grid rows. Any earlier save screen is removed first, so only one exists at a time.
        /// Returns the inner panel for the caller to fill.
        /// </summary>
        private StackPanel ShowSaveScreen()
        {
            HideSaveScreen();
            foreach (UIElement child in View.Children) child.Visibility = Visibility.Collapsed;
            var panel = new StackPanel { Spacing = 20, Padding = new Thickness(16) };
            saveScreen = new ScrollViewer { Content = panel, Background = MainWindow.Brush(245, 247, 251), HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
            Grid.SetRowSpan(saveScreen, 5); View.Children.Add(saveScreen);
            return panel;
        }
        /// <summary>
        /// Makes all children visible again, then re-hides the result button unless a last result
        /// exists, since the blanket reset would otherwise show it.
        /// </summary>
        private void HideSaveScreen()
        {
            if (saveScreen == null) return;
            View.Children.Remove(saveScreen); saveScreen = null;
            foreach (UIElement child in View.Children) child.Visibility = Visibility.Visible;
            resultButton.Visibility = lastResult == null ? Visibility.Collapsed : Visibility.Visible;
        }
        /// <summary>
        /// Progress screen for a save in flight. The cancel button cancels the given token source
        /// and disables itself so it can only be pressed once.
        /// </summary>
        private void ShowSaving(System.Threading.CancellationTokenSource cancellation)
        {
            var panel = ShowSaveScreen();
            panel.HorizontalAlignment = HorizontalAlignment.Center;
            panel.Margin = new Thickness(0, 70, 0, 40); panel.MaxWidth = 650;
            panel.Children.Add(MainWindow.HistoryText("Menyimpan PDF…", 28, true, false));
            panel.Children.Add(new ProgressRing { IsActive = true, Width = 56, Height = 56, HorizontalAlignment = HorizontalAlignment.Center });
            panel.Children.Add(MainWindow.HistoryText("Menerapkan perubahan dan membuat file baru di perangkat ini. File asli tetap aman.", 14, false, true));
            var cancel = MainWindow.HistoryButton("x", "Batalkan", true);
            cancel.HorizontalAlignment = HorizontalAlignment.Center;
            cancel.Click += (_, _) => { cancellation.Cancel(); cancel.IsEnabled = false; };
            panel.Children.Add(cancel); cancel.Focus(FocusState.Programmatic);
        }
        /// <summary>
        /// Hands the save-screen panel to the shared result view. The first callback returns to
        /// editing and puts focus back on the viewport; the second closes the screen and runs
        /// CancelEditAsync.
        /// </summary>
        private void ShowSaved(string target, string detail)
        {
            var panel = ShowSaveScreen();
            owner.ShowUnifiedResult(new[] { target }, detail, () =>
            {
                HideSaveScreen(); Refresh(false);
                viewport.Focus(FocusState.Programmatic);
            }, panel, async () => { HideSaveScreen(); await CancelEditAsync(); });
        }
        /// <summary>
        /// Starts a drag-drawn shape at the clamped point and clears the selection. Nothing is
        /// previewed until UpdateShape sees a large enough drag.
        /// </summary>
        private void BeginShape(Windows.Foundation.Point point)
        {
            chosen = -1;
            shapeOrigin = ClampShapePoint(point);
            shapePreview = null;
            drawingShape = true; Refresh(false);
        }
        /// <summary>
        /// Keeps points 2 units inside every sheet edge. For example, X 500 on a 400-wide sheet
        /// becomes 398.
        /// </summary>
        private Windows.Foundation.Point ClampShapePoint(Windows.Foundation.Point point) => new(
            Math.Clamp(point.X, 2, sheet.Width - 2),
            Math.Clamp(point.Y, 2, sheet.Height - 2));
        private void UpdateShape(Windows.Foundation.Point point, bool constrain)
        {
            if (!drawingShape) return;
            point = ClampShapePoint(point);
            double dx = point.X - shapeOrigin.X, dy = point.Y - shapeOrigin.Y;
            // With constrain set, rectangles and ellipses become squares and circles. The side is
            // the larger drag extent, capped by the room between the origin and the margin in the
            // drag direction. Example: origin (100,100), point (150,130) on a 400 by 400 sheet
            // gives side min(50, 298) = 50, so the point becomes (150,150).
            if (constrain && shape != "line")
            {
                double side = Math.Min(Math.Max(Math.Abs(dx), Math.Abs(dy)), Math.Min(dx < 0 ? shapeOrigin.X - 2 : sheet.Width - 2 - shapeOrigin.X, dy < 0 ? shapeOrigin.Y - 2 : sheet.Height - 2 - shapeOrigin.Y));
                point = new(shapeOrigin.X + (dx < 0 ? -side : side), shapeOrigin.Y + (dy < 0 ? -side : side));
                dx = point.X - shapeOrigin.X; dy = point.Y - shapeOrigin.Y;
            }
            // Lines must be at least 4 screen pixels long (length times zoom); other shapes need
            // both sides of at least 4 units. Smaller drags clear the preview, so a click without
            // dragging adds nothing.
            bool tooSmall = shape == "line" ? Math.Sqrt(dx * dx + dy * dy) * viewport.ZoomFactor < 4 : Math.Min(Math.Abs(dx), Math.Abs(dy)) < 4;
            if (tooSmall) { shapePreview = null; Refresh(false); return; }
            // The box starts at the top-left of origin and point, so dragging up or left works.
            double x = Math.Clamp(Math.Min(shapeOrigin.X, point.X), 0, sheet.Width - 4), y = Math.Clamp(Math.Min(shapeOrigin.Y, point.Y), 0, sheet.Height - 4);
            // A line stores its two endpoints relative to the box corner, which records which
            // diagonal was drawn; other shapes store no points.
            shapePreview = new(
                page, shape, x, y, Math.Max(4, Math.Abs(dx)), Math.Max(4, Math.Abs(dy)), "", 2, "#111827",
                shape == "line" ? new[] { new Obsabex.Garnotia.LocalPdf.EditorPoint(shapeOrigin.X - x, shapeOrigin.Y - y), new Obsabex.Garnotia.LocalPdf.EditorPoint(point.X - x, point.Y - y) } : null);
            Refresh(false);
        }
        /// <summary>
        /// Ends the drag. A pending preview is added as a mark; otherwise only the canvas is
        /// redrawn to drop any leftover preview.
        /// </summary>
        private void FinishShape()
        {
            var result = shapePreview; drawingShape = false; shapePreview = null;
            if (result != null) Add(result); else Refresh(false);
        }
        /// <summary>
        /// Builds the line from its two stored points, or from the box's top-left to bottom-right
        /// corner when Points is null or doesn't hold exactly two.
        /// </summary>
        private static Microsoft.UI.Xaml.Shapes.Line ShapeLine(Obsabex.Garnotia.LocalPdf.EditorMark mark)
        {
            var points = mark.Points;
            return points == null || points.Length != 2
                ? new Microsoft.UI.Xaml.Shapes.Line { X2 = mark.Width, Y2 = mark.Height }
                : new Microsoft.UI.Xaml.Shapes.Line
                {
                    X1 = points[0].X,
                    Y1 = points[0].Y,
                    X2 = points[1].X,
                    Y2 = points[1].Y
                };
        }
        /// <summary>
        /// Draws the pending shape as a translucent outline with hit testing off, so pointer input
        /// keeps reaching the sheet during the drag.
        /// </summary>
        private void DrawShapePreview()
        {
            var result = shapePreview; if (result == null) return;
            Microsoft.UI.Xaml.Shapes.Shape item = result.Kind switch
            {
                "ellipse" => new Microsoft.UI.Xaml.Shapes.Ellipse(),
                "line" => ShapeLine(result),
                _ => new Microsoft.UI.Xaml.Shapes.Rectangle()
            };
            item.Width = result.Width; item.Height = result.Height;
            item.Stroke = MainWindow.Brush(8, 102, 232); item.StrokeThickness = 2; item.IsHitTestVisible = false; item.Opacity = .75;
            Canvas.SetLeft(item, result.X); Canvas.SetTop(item, result.Y); sheet.Children.Add(item);
        }
        internal async System.Threading.Tasks.Task AuditAsync(string source)
        {
            // Each check throws InvalidOperationException naming the first expectation that fails.
            System.Action<bool, string> check = (ok, name) => { if (!ok) throw new InvalidOperationException("Editor inline gagal: " + name); };
            await AuditTextGesturesAsync(check);
        }
        /// <summary>
        /// Drives the gestures against the first mark, which the checks expect to read "EDITOR NEW
        /// TEXT UPDATED" at size 14. It uses synthetic timestamps 1000, 1001 and so on. The short
        /// delays let focus changes and queued selections happen before checking.
        /// </summary>
        private async System.Threading.Tasks.Task AuditTextGesturesAsync(System.Action<bool, string> check)
        {
            EndInlineText(); viewport.Focus(FocusState.Programmatic);
            var point = new Windows.Foundation.Point(marks[0].X + 4, marks[0].Y + 8);
            lastTextTarget = null;
            check(!TextObjectPressed(0, point, 1000) && inlineText == null, "first text click does not enter typing");
            check(TextObjectPressed(0, point, 1001), "second text click enters inline editing");
            await System.Threading.Tasks.Task.Delay(100);
            var input = inlineText!;
            check(input.SelectedText == "EDITOR" && Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(View.XamlRoot) == input, "double click focuses inline input and selects word");
            check(InlineTextPressed(input, point, 1002), "third text click routed to select all");
            await System.Threading.Tasks.Task.Delay(100);
            check(input.SelectedText == "EDITOR NEW TEXT UPDATED", "triple click selects entire added text");
            check(CountTextClick("different-object", point, 1003) == 1, "different object resets multi-click count");
            check(CountTextClick("different-object", new Windows.Foundation.Point(point.X + 100, point.Y), 1004) == 1, "distant click resets multi-click count");
            // A gap one millisecond longer than the double-click interval must restart counting at
            // 1.
            check(CountTextClick("different-object", point, 1004u + GetDoubleClickTime() + 1u) == 1, "expired Windows double-click interval resets count");
            check(FontShortcut(RightBracketKey, true, false) && marks[0].Size == 15, "Ctrl+] increases font one point");
            check(FontShortcut(LeftBracketKey, true, false) && marks[0].Size == 14, "Ctrl+[ decreases font one point");
            check(FontShortcut(PeriodKey, true, true) && marks[0].Size == 16, "Ctrl+Shift+> advances font preset");
            check(FontShortcut(CommaKey, true, true) && marks[0].Size == 14, "Ctrl+Shift+< reverses font preset");
            check(inlineText == input && Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(View.XamlRoot) == input && input.SelectedText == input.Text, "font shortcuts preserve input focus and text selection");
            check(!FontShortcut(RightBracketKey, false, false), "unmodified punctuation is not a font shortcut");
            EndInlineText();
            viewport.Focus(FocusState.Programmatic);
            check(HandleObjectKey(Windows.System.VirtualKey.F2, false, false), "F2 enters editing for selected text");
            await System.Threading.Tasks.Task.Delay(100);
            check(inlineText != null && Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(View.XamlRoot) == inlineText, "F2 places keyboard focus in text");
            EndInlineText(); viewport.Focus(FocusState.Programmatic);
            check(HandleObjectKey(Windows.System.VirtualKey.Enter, false, false), "Enter enters editing for selected text");
            await System.Threading.Tasks.Task.Delay(100);
            // Two preset steps from 14 reach 16 and then 18, and the inline TextBox's font size
            // must follow.
            FontShortcut(PeriodKey, true, true);
            FontShortcut(PeriodKey, true, true);
            check(marks[0].Size == 18 && inlineText!.FontSize == 18, "font change reflected in canvas input before PDF export");
        }
        /// <summary>
        /// Returns 1, 2 or 3 for single, double or triple clicks. A click continues the sequence
        /// only on the same target, not earlier than the last click, within the GetDoubleClickTime
        /// interval, and within 6 screen pixels on each axis. Otherwise it restarts at 1, and after
        /// 3 it wraps to 1. Example: clicks at 1000, 1001 and 1002 on one target give 1, 2, 3, and
        /// a fourth gives 1.
        /// </summary>
        private int CountTextClick(string target, Windows.Foundation.Point point, long timestamp)
        {
            bool near = Math.Abs(point.X - lastTextPoint.X) * viewport.ZoomFactor <= 6
                && Math.Abs(point.Y - lastTextPoint.Y) * viewport.ZoomFactor <= 6;
            textClickCount = target == lastTextTarget && timestamp >= lastTextClick
                && timestamp - lastTextClick <= GetDoubleClickTime() && near
                ? textClickCount % 3 + 1
                : 1;
            lastTextTarget = target; lastTextPoint = point; lastTextClick = timestamp;
            return textClickCount;
        }
        /// <summary>
        /// Only a double click on a text mark starts inline editing. Target keys are page:index, so
        /// the same index on another page counts separately.
        /// </summary>
        private bool TextObjectPressed(int index, Windows.Foundation.Point point, long timestamp)
        {
            if (marks[index].Kind != "text") return false;
            if (CountTextClick(page + ":" + index, point, timestamp) != 2) return false;
            // Dragging and resizing are cleared so the press doesn't also move the mark; the x
            // offset inside the mark goes to StartInlineText.
            dragging = null; resizeHandle = null; StartInlineText(index, point.X - marks[index].X);
            return true;
        }
        /// <summary>
        /// Selects the word under localX by finding the last character whose left edge is at or
        /// before localX, then growing the selection to the surrounding whitespace. If that
        /// character is whitespace, only it is selected; a point left of the first character picks
        /// index 0.
        /// </summary>
        private static void SelectWordAt(TextBox editor, double localX)
        {
            if (editor.Text.Length == 0) return;
            editor.UpdateLayout();
            int index = 0;
            for (int i = 0; i < editor.Text.Length; i++)
            {
                if (editor.GetRectFromCharacterIndex(i, false).X > localX) break;
                index = i;
            }
            int start = index, end = index + 1;
            if (!char.IsWhiteSpace(editor.Text[index]))
            {
                while (start > 0 && !char.IsWhiteSpace(editor.Text[start - 1])) start--;
                while (end < editor.Text.Length && !char.IsWhiteSpace(editor.Text[end])) end++;
            }
            editor.Select(start, end - start);
        }
        /// <summary>
        /// A triple click in the inline editor selects all text. For added text the key matches
        /// TextObjectPressed's page:index, so the count continues from the double click. SelectAll
        /// is queued to run after the current pointer handling, and is skipped if another editor
        /// has replaced this one meanwhile.
        /// </summary>
        private bool InlineTextPressed(TextBox editor, Windows.Foundation.Point point, long timestamp)
        {
            var item = inlineOriginalRun is { } original ? "original:" + page + ":" + original.Id : page + ":" + inlineIndex;
            if (inlineText != editor || CountTextClick(item, point, timestamp) != 3) return false;
            owner.DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Normal, () =>
            {
                if (inlineText == editor) editor.SelectAll();
            });
            return true;
        }
        /// <summary>
        /// Ctrl+[ and Ctrl+] change the size by one point; Ctrl+Shift with comma or period steps
        /// through presets. Applies to the selected or inline-edited text mark. Returns true when
        /// the key is consumed, even if the size stays the same, and false for other keys, missing
        /// modifiers, or no text target.
        /// </summary>
        private bool FontShortcut(Windows.System.VirtualKey key, bool control, bool shift)
        {
            if (!control || Working || !Visible) return false;
            int direction = key == RightBracketKey && !shift || key == PeriodKey && shift
                ? 1
                : (key == LeftBracketKey && !shift || key == CommaKey && shift ? -1 : 0);
            // When Typing() is true with no inline editor, focus is in some other input, so the
            // key is left to it.
            if (direction == 0 || (Typing() && inlineText == null)) return false;
            // In original-text mode the key is consumed but only a notice is shown.
            if (mode == "Edit teks asli") { notice.Text = "Pintasan ukuran saat ini untuk teks tambahan. Ukuran font teks asli masih dipertahankan."; return true; }
            int index = inlineText == null ? chosen : inlineIndex;
            if (index < 0 || index >= marks.Count || marks[index].Kind != "text") return false;
            var mark = marks[index];
            // Preset steps pick the next size strictly above or below the current one; for example
            // 14 goes to 16 or 12, and 13 goes to 14 or 12. Past the ends they stay at 72 or 1,
            // and plain steps add or subtract 1 within 1 to 72.
            double[] presets = { 1, 8, 9, 10, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 36, 48, 72 };
            double next = shift
                ? direction > 0
                    ? presets.FirstOrDefault(n => n > mark.Size, 72)
                    : presets.LastOrDefault(n => n < mark.Size, 1)
                : Math.Clamp(mark.Size + direction, 1, 72);
            if (next == mark.Size) return true;
            // Measures the text in Arial at the new size. The box only grows, to the measured size
            // plus 8 of width and 4 of height, and never shrinks.
            var measure = new Microsoft.UI.Xaml.Controls.TextBlock { Text = mark.Text, FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Arial"), FontSize = next };
            measure.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
            double width = Math.Max(mark.Width, Math.Ceiling(measure.DesiredSize.Width + 8));
            double height = Math.Max(mark.Height, Math.Ceiling(measure.DesiredSize.Height + 4));
            // If the grown box would pass the right or bottom page edge, the size is kept and a
            // notice asks the user to move the box first.
            if (width > sheet.Width - mark.X || height > sheet.Height - mark.Y)
            {
                notice.Text = "Font tidak diperbesar karena teks akan melewati halaman. Pindahkan kotak teks terlebih dahulu.";
                return true;
            }
            // Snapshot precedes the change so undo restores the old size and box.
            Snapshot(); marks[index] = mark with { Size = next, Width = width, Height = height };
            if (inlineText != null)
            {
                inlineText.FontSize = next;
                inlineText.Width = width;
                // The inline editor is never shorter than 24.
                inlineText.Height = Math.Max(24, height);
                // The matching NumberBoxes are updated in place instead of calling
                // BuildProperties, so the inline TextBox keeps its focus and selection. updating
                // is set during the writes so change handlers can tell them apart from user edits.
                updating = true;
                foreach (var numeric in properties.Children.OfType<Microsoft.UI.Xaml.Controls.NumberBox>())
                {
                    if ((numeric.Header as string) == "Ukuran teks (pt)") numeric.Value = next;
                    else if ((numeric.Header as string) == "Lebar (pt)") numeric.Value = width;
                    else if ((numeric.Header as string) == "Tinggi (pt)") numeric.Value = height;
                }
                updating = false;
            }
            else BuildProperties();
            Refresh(false);
            notice.Text = $"Ukuran font: {next:0.#} pt · Ctrl+[ / Ctrl+] : 1 pt · Ctrl+Shift+< / > : bertahap"; return true;
        }
    }
}
