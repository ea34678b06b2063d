/*
 * Provides resize handles and resize geometry for editor marks, and the in-place editing of the
 * PDF's own text runs. A double-click on a run opens a TextBox over it, backed by an
 * OriginalInlineDraft held in originalInlineDraft. Edits flow into that draft and into the
 * inspector panel. Enter, focus leaving the view, or an inspector apply all go through
 * CommitOriginalInlineAsync, which lets overlapping callers share one commit and reopens the draft
 * if applying fails. LoadOriginalRunsAsync fills originalRuns and localTextFonts from a worker
 * inspection of the current page, and OriginalProperties builds the inspector controls from them.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Obsabex.Garnotia.LocalPdf;
using Windows.Data.Pdf;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    private sealed partial class LiveEditor
    {
        /// <summary>
        /// Places eight handles, at the corners and edge midpoints of the mark, in sheet
        /// coordinates. Sizes are divided by the zoom factor so the handles keep the same on-screen
        /// size at every zoom.
        /// </summary>
        private void AddResizeHandles(EditorMark mark)
        {
            (string Name, double X, double Y, InputSystemCursorShape Cursor)[] handles = [
                ("nw",0,0,InputSystemCursorShape.SizeNorthwestSoutheast),("n",.5,0,InputSystemCursorShape.SizeNorthSouth),
                ("ne",1,0,InputSystemCursorShape.SizeNortheastSouthwest),("e",1,.5,InputSystemCursorShape.SizeWestEast),
                ("se",1,1,InputSystemCursorShape.SizeNorthwestSoutheast),("s",.5,1,InputSystemCursorShape.SizeNorthSouth),
                ("sw",0,1,InputSystemCursorShape.SizeNortheastSouthwest),("w",0,.5,InputSystemCursorShape.SizeWestEast)];
            for (int i = 0; i < handles.Length; i++)
            {
                var (name, x, y, cursor) = handles[i];
                // At zoom 2 the hit area is 10 sheet units, which shows as 20 pixels.
                float size = 20 / viewport.ZoomFactor;
                Grid hit = new() { Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent) };
                hit.Children.Add(new Border { Width = 7 / viewport.ZoomFactor, Height = 7 / viewport.ZoomFactor, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Background = Brush(255, 255, 255), BorderBrush = Brush(8, 102, 232), BorderThickness = new Thickness(1 / viewport.ZoomFactor), CornerRadius = new CornerRadius(1) });
                var handle = new HandleBorder(cursor) { Width = size, Height = size, Content = hit }; ToolTipService.SetToolTip(handle, "Tarik untuk mengubah ukuran · Shift: jaga proporsi"); AutomationProperties.SetName(handle, "Pegangan ukuran " + name);
                // Centres the handle on its anchor point. For a mark with X=100 and Width=50, the
                // "e" handle gets left = 100 + 50 - 10 = 140 at size 20.
                Canvas.SetLeft(handle, mark.X + (mark.Width * x) - (size / 2)); Canvas.SetTop(handle, mark.Y + (mark.Height * y) - (size / 2));
                // Presses are ignored while Working or without the left button. The drag state
                // (the currently chosen mark plus the handle name) is set only if the sheet
                // actually captures the pointer.
                handle.PointerPressed += (_, e) => { if (Working || !e.GetCurrentPoint(sheet).Properties.IsLeftButtonPressed) return; viewport.Focus(FocusState.Programmatic); dragOrigin = e.GetCurrentPoint(sheet!).Position; if (sheet!.CapturePointer(e.Pointer)) { dragging = marks[chosen]; resizeHandle = name; } e.Handled = true; };
                sheet!.Children.Add(handle);
            }
        }

        /// <summary>
        /// Returns a resized copy of the mark for a drag of (dx, dy) on the named handle, keeping
        /// the box inside the page and no smaller than a minimum size.
        /// </summary>
        private static EditorMark ResizeObject(EditorMark m, string handle, double dx, double dy, bool ratio, double pageWidth, double pageHeight)
        {
            // The minimum is 8, or Size+1 for rectangles and ellipses when that is larger. It is
            // capped at the current width and height so each Clamp below keeps its lower bound no
            // greater than its upper bound.
            double minimum = Math.Max(8, m.Kind is "rectangle" or "ellipse" ? m.Size + 1 : 8), minX = Math.Min(minimum, m.Width), minY = Math.Min(minimum, m.Height);
            // Only edges named in the handle move. With X=100, Width=50 and dx=-120 on a "w"
            // handle, left clamps to 0 while right stays at 150.
            double left = handle.Contains('w') ? Math.Clamp(m.X + dx, 0, m.X + m.Width - minX) : m.X, right = handle.Contains('e') ? Math.Clamp(m.X + m.Width + dx, m.X + minX, pageWidth) : m.X + m.Width;
            double top = handle.Contains('n') ? Math.Clamp(m.Y + dy, 0, m.Y + m.Height - minY) : m.Y, bottom = handle.Contains('s') ? Math.Clamp(m.Y + m.Height + dy, m.Y + minY, pageHeight) : m.Y + m.Height;
            // Proportional resizing applies only to two-letter corner handles.
            if (ratio && handle.Length == 2)
            {
                // Takes the larger axis growth, then limits it by the room between the fixed
                // opposite edges and the page border. For a 100×50 mark dragged "se" to 150×60,
                // scale = max(1.5, 1.2) = 1.5, giving 150×75 if the page allows.
                double scale = Math.Max((right - left) / m.Width, (bottom - top) / m.Height), maxWidth = handle.Contains('w') ? m.X + m.Width : pageWidth - m.X, maxHeight = handle.Contains('n') ? m.Y + m.Height : pageHeight - m.Y;
                scale = Math.Min(scale, Math.Min(maxWidth / m.Width, maxHeight / m.Height)); double width = m.Width * scale, height = m.Height * scale;
                // The edge opposite the dragged corner stays fixed, and the moving edges are
                // recomputed from the scaled size.
                if (handle.Contains('w')) left = right - width; else right = left + width;
                if (handle.Contains('n')) top = bottom - height; else bottom = top + height;
            }
            double newWidth = right - left, newHeight = bottom - top;
            EditorMark result = m with { X = left, Y = top, Width = newWidth, Height = newHeight };
            // Points are multiplied by the width and height ratios without being shifted, so they
            // scale around the mark's origin.
            return result with { Points = m.Points?.Select(p => new EditorPoint(p.X * newWidth / m.Width, p.Y * newHeight / m.Height)).ToArray() };
        }

        /// <summary>
        /// Ignores blank runs. Any open draft is committed first, and the press stops there if that
        /// commit fails, so the failed draft stays on screen.
        /// </summary>
        private async Task OriginalTextPressedAsync(EditorTextRun run, Point point, long timestamp)
        {
            if (Working || string.IsNullOrWhiteSpace(run.Text)) return;
            if (originalInlineDraft is not null && !await CommitOriginalInlineAsync()) return;
            // Selecting an original run deselects any mark.
            originalId = run.Id; chosen = -1;
            // The click key includes page and run id, so clicks on different runs do not add up. A
            // count of two opens inline editing at the click's offset from the run's left edge.
            if (CountTextClick($"original:{page}:{run.Id}", point, timestamp) == 2)
                StartOriginalInline(run, point.X - run.X);
            else
            {
                viewport.Focus(FocusState.Programmatic);
                BuildProperties();
                Refresh();
            }
        }

        /// <summary>
        /// Allows only one draft at a time. The same run re-shows its open draft, and a different
        /// run is refused with a notice.
        /// </summary>
        private void StartOriginalInline(EditorTextRun run, double? wordAt = null)
        {
            if (Working) return;
            if (originalInlineDraft is OriginalInlineDraft unfinished)
            {
                if (unfinished.Run.Id == run.Id)
                    ShowOriginalInline(unfinished, wordAt);
                else
                    notice.Text = "Selesaikan ketikan saat ini dengan Enter, atau batalkan dengan Esc.";
                return;
            }

            // A new draft starts from an existing replace-text mark for this run on this page,
            // else from the run's own text.
            EditorMark? edited = marks.FirstOrDefault(m => m.Kind == "replace-text" && m.Page == page && m.SourceId == run.Id);
            string text = edited?.Text ?? run.Text;
            var pendingChoice = properties.Children.OfType<ComboBox>().FirstOrDefault(c => c.Header as string == "Font teks pengganti");
            // An inspector font box, if present, wins over the mark's LocalFont. Its first entry
            // means the PDF's font and maps to "".
            string fontChoice = pendingChoice is null ? edited?.LocalFont ?? "" : pendingChoice.SelectedIndex <= 0 ? "" : pendingChoice.SelectedItem as string ?? "";
            bool fit = edited?.FitText ?? false;
            // The same text, font and fit fill both trios of the record.
            ShowOriginalInline(new OriginalInlineDraft(run, text, fontChoice, fit, text, fontChoice, fit), wordAt);
        }

        private void ShowOriginalInline(OriginalInlineDraft draft, double? wordAt = null)
        {
            // Ends any inline text box before the new state is set.
            EndInlineText();
            originalInlineDraft = draft;
            inlineOriginalRun = draft.Run;
            originalId = draft.Run.Id;
            chosen = -1;
            mode = "Edit teks asli";
            // Width is at least 32 but no wider than the room right of the run on the sheet.
            // Height is at least 26.
            var input = new TextBox { Text = draft.Text, MaxLength = 200, AcceptsReturn = false, TextWrapping = TextWrapping.NoWrap, Width = Math.Min(Math.Max(32, draft.Run.Width), sheet!.Width - draft.Run.X), Height = Math.Max(26, draft.Run.Height + 4), FontSize = draft.Run.Size, Padding = new Thickness(0), MinWidth = 0, MinHeight = 0, BorderBrush = Brush(8, 102, 232), BorderThickness = new Thickness(1), Background = Brush(255, 255, 255) };
            inlineText = input;
            ApplyInlineOriginalFont(draft.Font);
            AutomationProperties.SetName(input, "Edit teks asli langsung pada PDF");
            // The check against inlineText makes a replaced box stop feeding the draft. Copying
            // into the inspector box also fires that box's handler, which clears its fit checkbox.
            input.TextChanged += (_, _) =>
            {
                if (inlineText != input || originalInlineDraft is not { } current || Working) return;
                originalInlineDraft = current with { Text = input.Text };
                foreach (var box in properties.Children.OfType<TextBox>())
                    if (box.Text != input.Text) box.Text = input.Text;
                Refresh();
            };
            // Registered with handledEventsToo, so presses the TextBox already handled still reach
            // the multi-click word and section selection.
            input.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, e) => { if (e.GetCurrentPoint(sheet).Properties.IsLeftButtonPressed && InlineTextPressed(input, e.GetCurrentPoint(sheet).Position, Environment.TickCount64)) e.Handled = true; }), true);
            input.KeyDown += async (_, e) =>
            {
                if (e.Key == Windows.System.VirtualKey.Enter) { e.Handled = true; await CommitOriginalInlineAsync(); }
                else if (e.Key == Windows.System.VirtualKey.Escape) { e.Handled = true; CancelOriginalInline(); }
            };
            // Deferred through the dispatcher so focus has settled. It commits only when the newly
            // focused element is not inside View, found by walking its visual parents.
            input.LostFocus += (_, _) => owner.DispatcherQueue.TryEnqueue(async () =>
            {
                if (ReadPreviewFocus()) return;
                if (inlineText != input || !View.IsLoaded || Working) return;
                DependencyObject? focused = FocusManager.GetFocusedElement(View.XamlRoot) as DependencyObject;
                while (focused is not null)
                {
                    if (focused == View) return;
                    focused = VisualTreeHelper.GetParent(focused);
                }
                await CommitOriginalInlineAsync();
            });
            Canvas.SetLeft(input, draft.Run.X); Canvas.SetTop(input, draft.Run.Y);
            BuildProperties();
            Refresh();
            // Focus and selection are deferred too. A click offset selects the word there;
            // otherwise all text is selected.
            owner.DispatcherQueue.TryEnqueue(() =>
            {
                if (inlineText != input) return;
                input.Focus(FocusState.Programmatic);
                if (wordAt is { } offset) SelectWordAt(input, offset); else input.SelectAll();
            });
            notice.Text = "Edit teks asli langsung · Double-click: kata · Triple-click: seluruh bagian · Enter: terapkan · Esc: batalkan. " + (draft.Font.Length > 0 ? $"Font lokal: {draft.Font}" : "Font PDF asli; karakter terbatas.");
        }

        /// <summary>
        /// Strips " Bold" and " Italic" to get the family, with Arial for an empty name. "Name Bold
        /// Italic" gives family "Name" with bold weight and italic style.
        /// </summary>
        private void ApplyInlineOriginalFont(string font)
        {
            if (inlineText is null) return;
            string family = font.Replace(" Bold", "", StringComparison.Ordinal).Replace(" Italic", "", StringComparison.Ordinal);
            inlineText.FontFamily = new FontFamily(family.Length == 0 ? "Arial" : family);
            inlineText.FontWeight = font.Contains("Bold", StringComparison.Ordinal) ? FontWeights.Bold : FontWeights.Normal;
            inlineText.FontStyle = font.Contains("Italic", StringComparison.Ordinal) ? Windows.UI.Text.FontStyle.Italic : Windows.UI.Text.FontStyle.Normal;
        }

        /// <summary>
        /// A second caller, such as LostFocus after Enter, awaits the commit already running
        /// instead of starting another. With no draft it reports success.
        /// </summary>
        private async Task<bool> CommitOriginalInlineAsync()
        {
            var active = originalInlineCommit;
            if (active is not null) return await active;
            if (originalInlineDraft is null) return true;
            var operation = CommitOriginalInlineCoreAsync();
            originalInlineCommit = operation;
            // The finally block clears the shared task even if the commit throws, so later commits
            // are not blocked.
            try { return await operation; }
            finally { originalInlineCommit = null; }
        }

        private async Task<bool> CommitOriginalInlineCoreAsync()
        {
            var draft = originalInlineDraft!;
            if (Working) return false;
            // The live TextBox text wins over the draft's stored text.
            if (inlineOriginalRun is not null && inlineText is not null) draft = draft with { Text = inlineText.Text };
            // The draft and box are cleared before applying. On success nothing is left to reopen.
            originalInlineDraft = null;
            EndInlineText();
            // An unchanged draft just closes and counts as success.
            if (!draft.Changed) { BuildProperties(); Refresh(); return true; }
            if (await ApplyOriginalTextAsync(draft.Run, draft.Text, draft.Font, draft.Fit)) return true;
            // The error is read first because ShowOriginalInline overwrites notice.Text. The draft
            // is then reopened with the error kept.
            string error = notice.Text; ShowOriginalInline(draft); notice.Text = error + " Draf ketikan tetap tersedia; perbaiki atau tekan Esc.";
            return false;
        }

        /// <summary>
        /// Drops only the open draft; replacements already applied stay.
        /// </summary>
        private void CancelOriginalInline()
        {
            originalInlineDraft = null;
            EndInlineText(); BuildProperties(); Refresh(); viewport.Focus(FocusState.Programmatic);
            notice.Text = "Ketikan terakhir dibatalkan. Perubahan yang sudah diterapkan tetap tersedia.";
        }

        private async Task ApplyOriginalFromInspectorAsync(EditorTextRun run, string text, string font, bool fit)
        {
            // When this run has an open draft, the inspector values go into it and through the
            // shared commit path, so the inline box and a pending commit use the same values.
            if (originalInlineDraft is { } draft && draft.Run.Id == run.Id)
            {
                originalInlineDraft = draft with { Text = text, Font = font, Fit = fit };
                if (inlineOriginalRun is not null && inlineText is not null && inlineText.Text != text) inlineText.Text = text;
                await CommitOriginalInlineAsync();
            }
            else await ApplyOriginalTextAsync(run, text, font, fit);
        }

        /// <summary>
        /// State is reset first, so a missing path leaves an empty run list and no selection.
        /// </summary>
        private async Task LoadOriginalRunsAsync()
        {
            originalRuns = [];
            originalId = -1;
            originalInspectionMessage = "";
            if (path is null) return;
            // A fresh GUID name gives each inspection its own temp output file.
            string check = Path.Combine(Path.GetTempPath(), "garnotia-inspect-" + Guid.NewGuid().ToString("N") + ".pdf");
            var checkRequest = new PdfRequest("edit-text-check", [path], check, "", "", page, 20, "", "");
            var reply = await WorkerClient.RunAsync(checkRequest with { Quality = "original" }, CancellationToken.None);
            // Null lists from the worker become empty arrays.
            originalRuns = reply.TextRuns ?? [];
            localTextFonts = reply.LocalFonts ?? [];
            notice.Text = reply.Message;
            originalInspectionMessage = reply.Message;
        }

        private void OriginalProperties()
        {
            // Captured so handlers from this panel do nothing once propertyGeneration has moved
            // past this build.
            int generation = propertyGeneration;
            properties.Children.Add(HistoryText("Edit teks asli", 20, true, false));
            properties.Children.Add(HistoryText("Double-click teks untuk mengetik langsung. Triple-click memilih seluruh bagian. Enter menerapkan; Esc membatalkan ketikan. Anda juga bisa memakai panel ini.", 13, false, true));
            // With no runs, only the inspection message or a fallback text is shown.
            if (originalRuns.Length == 0) { properties.Children.Add(HistoryText(originalInspectionMessage.Length > 0 ? originalInspectionMessage : "Pemeriksaan teks belum tersedia.", 13, false, true)); return; }
            // SelectedIndex is -1 when originalId matches no run.
            var list = new ComboBox { Header = "Teks pada halaman", ItemsSource = originalRuns.Select(r => r.Text).ToArray(), SelectedIndex = Array.FindIndex(originalRuns, r => r.Id == originalId), HorizontalAlignment = HorizontalAlignment.Stretch };
            list.SelectionChanged += (_, _) => { if (generation != propertyGeneration) return; originalId = originalRuns[list.SelectedIndex].Id; viewport.Focus(FocusState.Programmatic); Refresh(false); BuildProperties(); };
            properties.Children.Add(list); var run = originalRuns.FirstOrDefault(r => r.Id == originalId); if (run is null) return;
            // An open draft for this run takes precedence over an applied mark, which takes
            // precedence over the run's own text and font.
            var edited = marks.FirstOrDefault(m => m.Kind == "replace-text" && m.Page == page && m.SourceId == run.Id);
            var draft = originalInlineDraft is { } activeDraft && activeDraft.Run.Id == run.Id ? activeDraft : null;
            string[] fontChoices = [.. localTextFonts.Prepend("Pertahankan font dalam PDF")];
            // Index 0 is the keep-PDF-font entry. Math.Max sends an empty or unknown font name to
            // it.
            var fontChoice = new ComboBox { Header = "Font teks pengganti", ItemsSource = fontChoices, SelectedIndex = Math.Max(0, Array.IndexOf(fontChoices, draft?.Font ?? edited?.LocalFont ?? "")), HorizontalAlignment = HorizontalAlignment.Stretch };
            properties.Children.Add(fontChoice);
            properties.Children.Add(HistoryText(run.MatchingLocalFont.Length > 0
                ? "Untuk mengetik huruf baru, pilih font lokal yang cocok: " + run.MatchingLocalFont + "."
                : "Font asli lengkap belum ditemukan di daftar lokal. Pilih font pengganti secara eksplisit jika diperlukan.", 12, false, true));
            var text = new TextBox { Header = "Teks pengganti", Text = draft?.Text ?? edited?.Text ?? run.Text, MaxLength = 200 };
            // Fitting is offered only with a local font chosen. Switching back to index 0 clears
            // it.
            var fitText = new CheckBox { Content = new TextBlock { Text = "Kecilkan font agar muat\n(minimal 6 pt)", TextWrapping = TextWrapping.Wrap }, IsChecked = draft?.Fit ?? edited?.FitText ?? false, IsEnabled = fontChoice.SelectedIndex > 0 };
            fontChoice.SelectionChanged += (_, _) => { fitText.IsEnabled = fontChoice.SelectedIndex > 0; if (!fitText.IsEnabled) fitText.IsChecked = false; };
            // Any text edit clears fit, including text mirrored from the inline box.
            text.TextChanged += (_, _) => fitText.IsChecked = false;
            fitText.Checked += (_, _) => { if (fontChoice.SelectedIndex <= 0) { notice.Text = "Pilih font lokal dulu agar muatan dapat dihitung."; fitText.IsChecked = false; } };
            fitText.Unchecked += (_, _) => notice.Text = "Mode font PDF asli aktif.";
            // Enter applies through the draft-aware path, while the button below applies directly.
            text.KeyDown += async (_, e) => { if (e.Key == Windows.System.VirtualKey.Enter) { e.Handled = true; await ApplyOriginalFromInspectorAsync(run, text.Text, (string)fontChoice.SelectedItem, fitText.IsChecked == true); } };
            properties.Children.Add(text); properties.Children.Add(fitText);
            properties.Children.Add(HistoryText($"Font asli: {run.Font.Split('+').Last()}\nUkuran: {run.Size:0.#} pt", 12, false, true));
            properties.Children.Add(HistoryText("Font PDF: karakter yang tersedia saja. Font lokal: huruf Latin dasar lengkap. Ukuran dan posisi tetap; pengganti harus muat. Kosongkan untuk menghapus teks, bukan redaksi data sensitif.", 12, false, true));
            var apply = HistoryButton("editor-text", "Terapkan teks", true, true); apply.Click += async (_, _) => await ApplyOriginalTextAsync(run, text.Text, (string)fontChoice.SelectedItem, fitText.IsChecked == true); properties.Children.Add(apply);
            // Restore passes null text and no font. It is enabled only when a replacement mark
            // exists for the run.
            var restore = HistoryButton("editor-undo", "Pulihkan teks sumber", true, false); restore.IsEnabled = edited is not null; restore.Click += async (_, _) => await ApplyOriginalTextAsync(run, null, ""); properties.Children.Add(restore);
        }
    }
}
