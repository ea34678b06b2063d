/*
 * Handles freehand pen strokes, placing and inline-editing text marks, keyboard commands on the
 * selected mark, and a scripted audit of inline editing of original PDF text. A pen stroke runs
 * through BeginFreehand, UpdateFreehand and FinishFreehand, which share the stroke list and the
 * drawing flag and end in one "pen" mark. Inline editing lays a TextBox over the sheet and writes
 * each edit straight back into marks, taking a single undo Snapshot per session; EndInlineText
 * removes the box and, for an original run, copies its text into the pending draft. Key presses go
 * first to font shortcuts and then to HandleObjectKey, which steps aside while any text input has
 * focus.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using Windows.Storage;
using Windows.Foundation;
using Windows.Foundation.Metadata;
using Windows.Graphics.Imaging;
using Windows.Graphics.Printing;
using Windows.Media.Ocr;
using MicrosoftWindows = Microsoft.UI.Windowing;
using Obsabex.Garnotia.LocalPdf;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.AnimatedVisuals;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.Data.Pdf;
using Windows.UI;
using Windows.Storage.Pickers;
using Windows.System;
using App = Microsoft.UI.Xaml.Application;
using WinRT.Interop;

namespace Obsabex.Garnotia.Desktop.App;

sealed partial class MainWindow : Microsoft.UI.Xaml.Window
{
    private sealed partial class LiveEditor
    {
        /// <summary>
        /// Drives one original text run through clicking, typing, redraw, rejection, cancel,
        /// navigation and save, reporting each expectation to check with a label. The press times
        /// 10000, 10001 and 10002 are one tick apart, so the presses count as a single, double and
        /// triple click. The delays give work queued on the dispatcher, such as focusing and
        /// selecting, time to run.
        /// </summary>
        async Task AuditOriginalInlineAsync(Action<bool, string> check, string directory, Func<string, Task> capture)
        {
            var run = originalRuns.First(r => r.Text == "OBSABEX GARNOTIA - EDITOR TEST");
            mode = "Edit teks asli";
            lastTextTarget = null;
            // An offset of 3 and 8 puts the press inside the run, over its first word.
            var point = new Point(run.X + 3, run.Y + 8);
            await OriginalTextPressedAsync(run, point, 10000);
            check(inlineText is null && originalId == run.Id, "first original-text click selects run");
            await OriginalTextPressedAsync(run, point, 10001);
            await Task.Delay(150);
            var input = inlineText;
            check(input is not null && inlineOriginalRun?.Id == run.Id && ReferenceEquals(FocusManager.GetFocusedElement(View.XamlRoot), input), "double click starts focused original-text input on page");
            check(input.SelectedText == "Zqx", "double click selects original word under cursor");
            check(InlineTextPressed(input, point, 10002), "original triple click is recognized");
            await Task.Delay(100);
            check(input.SelectedText == "Zqx 789", "original triple click selects entire current run");
            input.SelectedText = "INLINE ORIGINAL 456";
            await Task.Delay(100);
            check(Dirty && originalInlineDraft.Text == "INLINE ORIGINAL 456", "direct original typing tracks unsaved draft");
            Refresh(false);
            check(inlineText == input && ReferenceEquals(FocusManager.GetFocusedElement(View.XamlRoot), input), "redraw preserves original text input focus");
            check(!HandleObjectKey(VirtualKey.Delete, false, false), "Delete during original typing stays native text deletion");
            await capture("original-inline-typing");
            var applied = await CommitOriginalInlineAsync();
            check(applied && marks.Any(m => m.Text == "INLINE ORIGINAL 456"), "direct original typing applies to real PDF preview");
            // Kept so the rejection and cancel steps can prove that the committed PDF state did
            // not change.
            var committedState = State;
            StartOriginalInline(run, null);
            await Task.Delay(100);
            inlineText.Text = "Ω";
            await Task.Delay(100);
            var accepted = await CommitOriginalInlineAsync();
            check(!accepted && State == committedState && originalInlineDraft?.Text == "Ω" && inlineText?.Text == "Ω", "rejected inline original text retained without changing PDF draft");
            CancelOriginalInline();
            check(originalInlineDraft is null && State == committedState, "Escape cancels only pending original typing");
            StartOriginalInline(run, null);
            await Task.Delay(100);
            inlineText.Text = "INLINE NAV 456";
            await Task.Delay(100);
            // A round trip through the home view checks that the unsaved draft survives
            // navigation.
            owner.ShowHome();
            owner.ShowLiveEditor(false);
            await Task.Delay(150);
            check(originalInlineDraft?.Text == "INLINE NAV 456" && Dirty, "navigation away and back retains original typing draft");
            check(await CommitOriginalInlineAsync(), "restored original typing draft applies");
            StartOriginalInline(run, null);
            await Task.Delay(100);
            inlineText.Text = "INLINE SAVED 789";
            // The draft is still pending at this point, so this checks that saving commits it
            // first.
            await SaveAsync(directory, true);
            check(!Dirty && originalInlineDraft is null && lastResult is not null, "Save commits pending original typing before export");
            // Reopens the saved file through the worker and reads its text runs, so the new text
            // must be present and the old run text absent.
            var verify = await WorkerClient.RunAsync(new PdfRequest("edit-text-check", [lastResult], System.IO.Path.Combine(directory, "verify-inline-original.pdf"), "", "", 0, 20, "", "", null, null, null, "original"), CancellationToken.None);
            check(verify.Success && verify.TextRuns is { } verified && verified.Any(r => r.Text == "INLINE SAVED 789") && !verified.Any(r => r.Text == run.Text), "saved original inline replacement reopens without old text");
        }

        /// <summary>
        /// Keeps the whole pen width inside the sheet. With penSize 4 the margin is 3, so on a
        /// 600-wide sheet x = -5 becomes 3 and x = 700 becomes 597.
        /// </summary>
        Point StrokePoint(Point point)
        {
            var margin = penSize / 2 + 1;
            return new Point(Math.Clamp(point.X, margin, sheet.Width - margin), Math.Clamp(point.Y, margin, sheet.Height - margin));
        }

        /// <summary>
        /// Handlers compare generation with propertyGeneration, so a panel that has since been
        /// rebuilt no longer changes the pen. Changes are also ignored while Working or in the
        /// middle of a stroke.
        /// </summary>
        void FreehandProperties(int generation)
        {
            var colors = new ComboBox
            {
                Header = "Warna goresan",
                ItemsSource = new[] { "Hitam", "Biru", "Merah", "Hijau", "Jingga", "Ungu" },
                SelectedIndex = Array.IndexOf(PenColors, penColor),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            // The colour names map to PenColors by position. If penColor is not in PenColors,
            // IndexOf gives -1 and nothing is selected.
            colors.SelectionChanged += (_, _) =>
            {
                if (generation == propertyGeneration && !Working && !drawing && colors.SelectedIndex >= 0) penColor = PenColors[colors.SelectedIndex];
            };
            properties.Children.Add(colors);
            var thickness = new NumberBox { Header = "Ketebalan goresan (pt)", Minimum = 1, Maximum = 24, Value = penSize, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
            // A cleared NumberBox reports a value that is not finite, so that value is skipped.
            // The clamp repeats the box's own range of 1 to 24.
            thickness.ValueChanged += (_, e) =>
            {
                if (generation == propertyGeneration && !Working && !drawing && double.IsFinite(e.NewValue)) penSize = Math.Clamp(e.NewValue, 1, 24);
            };
            properties.Children.Add(thickness);
            properties.Children.Add(HistoryText("Pengaturan berlaku untuk coretan berikutnya. Untuk mengubah coretan lama, gunakan Pilih lalu klik coretannya.", 12, false, true));
        }

        void BeginFreehand(Point point)
        {
            // Any leftover points are dropped, so every stroke starts from a single clamped point.
            stroke.Clear();
            stroke.Add(StrokePoint(point));
            drawing = true;
        }

        void UpdateFreehand(Point point)
        {
            if (!drawing) return;
            point = StrokePoint(point);
            // Moves under 0.25 in combined X and Y distance are dropped. A move of 0.1 and 0.1
            // adds up to 0.2 and is ignored.
            if (stroke.Count > 0 && Math.Abs(point.X - stroke[^1].X) + Math.Abs(point.Y - stroke[^1].Y) < 0.25) return;
            // At 300 points, only the even indexes and the last point are kept. Indexes 0 to 298
            // give 150 points and index 299 adds one, so 151 remain before the new point, which
            // keeps the stroke's size bounded while it keeps its start and end.
            if (stroke.Count >= 300)
            {
                var thinned = stroke.Where((_, index) => index % 2 == 0 || index == stroke.Count - 1).ToArray();
                stroke.Clear();
                stroke.AddRange(thinned);
            }
            stroke.Add(point);
            Refresh(false);
        }

        void FinishFreehand()
        {
            if (!drawing) return;
            // The points are copied before the list is cleared. A stroke with only one point,
            // which a plain click produces, creates no mark.
            var points = stroke.ToArray();
            drawing = false;
            stroke.Clear();
            if (points.Length > 1)
            {
                // The bounding box is padded by the pen margin, and the points are stored relative
                // to its corner. For (10,10) and (50,30) with pen 2, the margin is 2, x and y are
                // 8, width is 50-8+2 = 44 and height is 30-8+2 = 24, and the stored points are
                // (2,2) and (42,22).
                var margin = penSize / 2 + 1;
                var x = points.Min(p => p.X) - margin;
                var y = points.Min(p => p.Y) - margin;
                var width = points.Max(p => p.X) - x + margin;
                var height = points.Max(p => p.Y) - y + margin;
                Add(new EditorMark(page, "pen", x, y, width, height, "", penSize, penColor, points.Select(p => new EditorPoint(p.X - x, p.Y - y)).ToArray(), 0, -1, "", "", false));
                mode = "Gambar bebas";
                // The new stroke is left unselected, so the next drag draws again.
                chosen = -1;
                BuildProperties();
            }
            Refresh(false);
        }

        void PlaceObjectAt(Point position)
        {
            // Only text placement passes this guard, so text is true from here on.
            if (mode != "Tambah teks") return;
            var text = mode == "Tambah teks";
            // The size shrinks to fit within 4 units of the sheet edge. A click at x 500 on a
            // 600-wide sheet gives a width of min(220, 96) = 96. A box under 20 in either side, or
            // a 101st mark, is refused.
            var width = Math.Min(220, sheet.Width - position.X - 4);
            var height = Math.Min(text ? 32 : 80, sheet.Height - position.Y - 4);
            if (width < 20 || height < 20 || marks.Count >= 100) return;
            Add(new EditorMark(page, text ? "text" : shape, position.X, position.Y, width, height, text ? "Teks baru" : "", text ? 14 : 2, "#111827", null, 0, -1, "", "", false));
            if (text) StartInlineText(chosen, null);
        }

        void StartInlineText(int index, double? wordAt = null)
        {
            // Any open session is closed before a new one starts. inlineSnapshot is reset so the
            // first real edit takes one undo snapshot.
            if (Working || index < 0 || index >= marks.Count || marks[index].Kind != "text") return;
            EndInlineText();
            chosen = index;
            mode = "Pilih";
            inlineIndex = index;
            inlineSnapshot = false;
            var mark = marks[index];
            var editor = new TextBox
            {
                Text = mark.Text,
                MaxLength = 200,
                AcceptsReturn = false,
                TextWrapping = TextWrapping.NoWrap,
                FontFamily = new FontFamily("Arial"),
                FontSize = mark.Size,
                Padding = new Thickness(0),
                MinWidth = 0,
                MinHeight = 0,
                Width = mark.Width,
                Height = Math.Max(24, mark.Height),
                BorderThickness = new Thickness(1),
                BorderBrush = MainWindow.Brush(8, 102, 232),
                Background = MainWindow.Brush(255, 255, 255)
            };
            AutomationProperties.SetName(editor, "Ketik teks pada halaman PDF");
            inlineText = editor;
            // Registered with handledEventsToo set to true, because the TextBox handles pointer
            // presses itself. Tick counts let InlineTextPressed detect double and triple clicks.
            editor.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, e) =>
            {
                if (!e.GetCurrentPoint(sheet).Properties.IsLeftButtonPressed) return;
                if (InlineTextPressed(editor, e.GetCurrentPoint(sheet).Position, Environment.TickCount64)) e.Handled = true;
            }), true);
            editor.TextChanged += (_, _) =>
            {
                // Events are ignored from an editor that has been replaced, while Working, for a
                // stale index, or when the text is unchanged.
                if (inlineText != editor || Working || inlineIndex < 0 || inlineIndex >= marks.Count || marks[inlineIndex].Text == editor.Text) return;
                // One snapshot per session means a single undo reverts the whole typing session.
                if (!inlineSnapshot)
                {
                    Snapshot();
                    inlineSnapshot = true;
                }
                marks[inlineIndex] = marks[inlineIndex] with { Text = editor.Text };
                Refresh(false);
            };
            editor.KeyDown += (_, e) =>
            {
                // Neither Enter nor Escape reverts anything, because each change was already
                // written into marks.
                if (e.Key is VirtualKey.Enter or VirtualKey.Escape)
                {
                    e.Handled = true;
                    EndInlineText();
                    BuildProperties();
                    Refresh(false);
                    viewport.Focus(FocusState.Programmatic);
                }
            };
            // Deferred so that focus has settled before it is read. The editor closes only if it
            // is still current, focus is not on it, and ReadPreviewFocus returns false.
            editor.LostFocus += (_, _) => owner.DispatcherQueue.TryEnqueue(() =>
            {
                if (ReadPreviewFocus()) return;
                if (inlineText == editor && (View.XamlRoot is null || FocusManager.GetFocusedElement(View.XamlRoot) as TextBox != editor))
                {
                    var ended = inlineIndex;
                    EndInlineText();
                    if (ended >= 0 && ended < marks.Count)
                    {
                        // updating is raised while the TextBoxes in the properties panel take on
                        // the final text.
                        updating = true;
                        foreach (var box in properties.Children.OfType<TextBox>()) box.Text = marks[ended].Text;
                        updating = false;
                    }
                    Refresh(false);
                }
            });
            Canvas.SetLeft(editor, mark.X);
            Canvas.SetTop(editor, mark.Y);
            BuildProperties();
            Refresh(false);
            // Focus and selection wait until after the Refresh. wordAt selects the word at that
            // position; otherwise all text is selected.
            owner.DispatcherQueue.TryEnqueue(() =>
            {
                if (inlineText != editor) return;
                editor.Focus(FocusState.Programmatic);
                if (wordAt is double at) SelectWordAt(editor, at);
                else editor.SelectAll();
            });
            notice.Text = "Double-click: edit/pilih kata · Triple-click: pilih semua · Ctrl+[ / Ctrl+]: ukuran font · Enter: selesai.";
        }

        void EndInlineText()
        {
            // For an original run, the box text is kept in the draft before the box goes away, so
            // closing loses no typing.
            if (inlineText is not null && inlineOriginalRun is not null && originalInlineDraft is { } draft)
                originalInlineDraft = draft with { Text = inlineText.Text };
            var editor = inlineText;
            inlineText = null;
            inlineIndex = -1;
            inlineSnapshot = false;
            inlineOriginalRun = null;
            if (editor is not null) sheet.Children.Remove(editor);
        }

        static bool KeyDown(VirtualKey key) => (Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(key) & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0;

        /// <summary>
        /// Walks up from the focused element to View, so focus deep inside a template still counts
        /// as typing. Object shortcuts then leave keys to the input.
        /// </summary>
        internal bool Typing()
        {
            for (var element = FocusManager.GetFocusedElement(View.XamlRoot) as DependencyObject; element is not null && element != View; element = VisualTreeHelper.GetParent(element))
            {
                if (element is TextBox or RichEditBox or NumberBox or ComboBox) return true;
            }
            return false;
        }

        void ObjectKeyDown(object sender, KeyRoutedEventArgs e)
        {
            // Nothing runs while the save screen is open. Font shortcuts get the first chance at
            // the key.
            if (e.Handled || saveScreen is not null) return;
            if (FontShortcut(e.Key, KeyDown(VirtualKey.Control), KeyDown(VirtualKey.Shift))) e.Handled = true;
            else if (HandleObjectKey(e.Key, KeyDown(VirtualKey.Control), KeyDown(VirtualKey.Shift))) e.Handled = true;
        }

        /// <summary>
        /// Returns true when it consumes the key. Escape and the original-text keys are checked
        /// before a chosen mark is required.
        /// </summary>
        bool HandleObjectKey(VirtualKey key, bool control = false, bool shift = false)
        {
            if (Working || saveScreen is not null || Typing() || !Visible) return false;
            if (key == VirtualKey.Escape)
            {
                CancelGesture();
                chosen = -1;
                mode = "Pilih";
                BuildProperties();
                Refresh(false);
                return true;
            }
            if (key == VirtualKey.Delete && mode == "Edit teks asli" && originalRuns.FirstOrDefault(r => r.Id == originalId) is { } removed)
            {
                // Delete on a selected original run replaces its text with an empty string.
                ApplyOriginalTextAsync(removed, "", "", false);
                return true;
            }
            if ((key is VirtualKey.Enter or VirtualKey.F2) && mode == "Edit teks asli" && originalRuns.FirstOrDefault(r => r.Id == originalId) is { } edited)
            {
                StartOriginalInline(edited, null);
                return true;
            }
            // replace-text marks cannot be edited, deleted, duplicated or nudged from here.
            if (chosen < 0 || chosen >= marks.Count || marks[chosen].Kind == "replace-text") return false;
            if ((key is VirtualKey.Enter or VirtualKey.F2) && marks[chosen].Kind == "text")
            {
                StartInlineText(chosen, null);
                return true;
            }
            if (key == VirtualKey.Delete)
            {
                DeleteSelected();
                return true;
            }
            if (key == VirtualKey.D && control)
            {
                DuplicateSelected();
                return true;
            }
            if (key is not (VirtualKey.Left or VirtualKey.Up or VirtualKey.Right or VirtualKey.Down)) return false;
            var step = shift ? 10 : 1;
            var mark = marks[chosen];
            var dx = key == VirtualKey.Left ? -step : key == VirtualKey.Right ? step : 0;
            var dy = key == VirtualKey.Up ? -step : key == VirtualKey.Down ? step : 0;
            // Shift makes the step 10, and the clamp keeps the box on the sheet. With X 585, width
            // 10 and a 600-wide sheet, Shift+Right gives clamp(595, 0, 590) = 590.
            var moved = mark with { X = Math.Clamp(mark.X + dx, 0, sheet.Width - mark.Width), Y = Math.Clamp(mark.Y + dy, 0, sheet.Height - mark.Height) };
            // When the clamp leaves the mark in place, no snapshot is taken, yet the key still
            // counts as handled.
            if (moved != mark)
            {
                Snapshot();
                marks[chosen] = moved;
                BuildProperties();
                Refresh(false);
            }
            return true;
        }

        void DeleteSelected()
        {
            if (Working || chosen < 0 || chosen >= marks.Count || marks[chosen].Kind == "replace-text") return;
            // The gesture is cancelled before the snapshot, so the undo state matches what is
            // shown on screen.
            CancelGesture();
            Snapshot();
            marks.RemoveAt(chosen);
            chosen = -1;
            BuildProperties();
            Refresh(false);
        }

        void DuplicateSelected()
        {
            if (Working || chosen < 0 || chosen >= marks.Count || marks[chosen].Kind == "replace-text") return;
            CancelGesture();
            var mark = marks[chosen];
            // The copy is offset by 12 but held within the sheet. A mark at X 580 with width 10 on
            // a 600-wide sheet lands at 590.
            Add(mark with { X = Math.Min(mark.X + 12, sheet.Width - mark.Width), Y = Math.Min(mark.Y + 12, sheet.Height - mark.Height) });
        }
    }
}
