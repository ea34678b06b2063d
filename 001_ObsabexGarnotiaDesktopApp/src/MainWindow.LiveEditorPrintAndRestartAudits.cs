/*
 * Runs scripted audits of the live editor. Each one opens or edits a PDF, drives clicks, inline
 * edits, dialogs, saves and closes, and records each result either in a report list through Check
 * or through a check callback supplied by the caller. The audits share the editor's state: marks,
 * the past and future undo/redo stacks, inlineText, originalInlineDraft, chosen, mode, Dirty and
 * lastResult. Each audit snapshots that state, triggers a dialog or close attempt, then compares
 * the state with the snapshot. PrintExportAsync holds the real print rule, and the small accessors
 * expose state to responsive and restart logic.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Obsabex.Garnotia.LocalPdf;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using UiPoint = Windows.Foundation.Point;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    private sealed partial class LiveEditor
    {
        /// <summary>
        /// ProtectedCursor is protected on UIElement, so a subclass is the way to set it; this
        /// control's only behaviour is applying the given cursor shape when it is constructed.
        /// </summary>
        private sealed class HandleBorder : UserControl { internal HandleBorder(Microsoft.UI.Input.InputSystemCursorShape cursor) => ProtectedCursor = Microsoft.UI.Input.InputSystemCursor.Create(cursor); }
        private sealed partial record OriginalInlineDraft(EditorTextRun Run, string Text, string Font, bool Fit, string InitialText, string InitialFont, bool InitialFit)
        { internal bool Changed => Text != InitialText || Font != InitialFont || Fit != InitialFit; }
        /// <summary>
        /// Writes screenshots and an audit.txt report into a fresh folder under the app base
        /// directory. It stores that folder's path in font-audit-path.txt and sets exit code 1 if
        /// any step throws.
        /// </summary>
        internal async Task AuditOriginalFontCompatibilityAsync(string source)
        {
            // The GUID "N" format is 32 hex digits without hyphens, so each run gets its own
            // folder.
            string directory = Path.Combine(AppContext.BaseDirectory, "font-ui-audit-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            var report = new List<string>();
            try
            {
                byte[] hash = SHA256.HashData(await File.ReadAllBytesAsync(source));
                // The source bytes must match a fixed SHA-256 digest. The hash is kept so the end
                // of the audit can prove the source file was never rewritten.
                Check(report, Convert.ToHexString(hash) == "A4E475D5B5CD1601766B0702C73523E1C3A377139CED424A364E295A44201C3B", "exact synthetic fixture");
                // Resizes the window to 1600x1000 before opening, so every capture shares that
                // size.
                owner.AppWindow.Resize(new Windows.Graphics.SizeInt32(1600, 1000));
                await OpenAsync(source);
                // Pages 0 to 3 are each rendered, switched to the original-text mode, given their
                // runs, and rebuilt before the checks; every page must expose at least 20 runs.
                for (int p = 0; p < 4; p++)
                {
                    await RenderAsync(p, true, true);
                    mode = "Edit teks asli"; await LoadOriginalRunsAsync(); BuildProperties(); Refresh(false);
                    Check(report, pageReady && originalRuns.Length >= 20, $"native page {p + 1} exposes actual text overlays");
                    // Only on the fourth page: the rotated sample text must be absent from the
                    // runs, while the notice reports a skip and the rest of the page still has
                    // overlays.
                    if (p == 3) Check(report, !originalRuns.Any(r => r.Text == "KODE UJI 123") && notice.Text.Contains("Dilewati", StringComparison.Ordinal), "unsupported rotation disclosed without disabling whole page");
                    await CaptureAsync(directory, "page-" + (p + 1));
                }
                // Returns to the second page, where the target run lives, and reloads its runs so
                // originalRuns matches that page.
                await RenderAsync(1, true, true); mode = "Edit teks asli"; await LoadOriginalRunsAsync(); BuildProperties(); Refresh(false);
                EditorTextRun run = originalRuns.First(r => r.Text == "Nama: Budi Santoso | Nomor: 12345");
                // Offsets of 3 and 7 put the press inside the run's box rather than on its corner.
                var point = new UiPoint(run.X + 3, run.Y + 7);
                // Clearing lastTextTarget makes this the first press of a sequence. Each later
                // press uses a timestamp one higher, so the checks expect a select, then an opened
                // input, then a full selection.
                lastTextTarget = null; await OriginalTextPressedAsync(run, point, 10000);
                Check(report, inlineText == null && originalId == run.Id, "first click selects original mapped font");
                await OriginalTextPressedAsync(run, point, 10001); await Task.Delay(150);
                Check(report, inlineText != null && FocusManager.GetFocusedElement(View.XamlRoot) == inlineText, "double click opens focused native text input");
                // An empty Font in the draft means the source PDF font is kept; the later check on
                // LocalFont == "" confirms the committed mark also keeps it.
                Check(report, originalInlineDraft?.Font == "", "preserve-PDF-font selection does not silently choose local font");
                Check(report, InlineTextPressed(inlineText, point, 10002), "triple click routed");
                await Task.Delay(100); Check(report, inlineText.SelectedText == run.Text, "triple click selects whole source text");
                // After the triple click the whole run is selected, so this replaces the entire
                // text with a shorter string.
                inlineText.SelectedText = "Nama: Budi"; await Task.Delay(100);
                bool committed = await CommitOriginalInlineAsync();
                Check(report, committed && marks.Any(m => m.Text == "Nama: Budi" && m.LocalFont == ""), "inline edit creates actual PDF preview preserving source font");
                await CaptureAsync(directory, "inline-edited");
                // 200 'W' characters are meant to overflow the run. The commit must return false
                // and still leave a draft the user can correct.
                StartOriginalInline(run); await Task.Delay(100); inlineText.Text = new string('W', 200); await Task.Delay(100);
                bool rejected = await CommitOriginalInlineAsync();
                Check(report, !rejected && originalInlineDraft != null, "rejected oversized edit retains correctable draft");
                // The rejected draft is cancelled before saving, so the saved file holds only the
                // earlier committed edit.
                CancelOriginalInline();
                await SaveAsync(directory, false);
                Check(report, lastResult != null && File.Exists(lastResult) && !Dirty, "native Save As writes new PDF");
                // Reopens the saved output and reloads page two's runs. The edited run must come
                // back with the same Font as the source run.
                string saved = lastResult!; await OpenAsync(saved); await RenderAsync(1, true, true); mode = "Edit teks asli"; await LoadOriginalRunsAsync(); BuildProperties(); Refresh(false);
                Check(report, originalRuns.Any(r => r.Text == "Nama: Budi" && r.Font == run.Font), "saved PDF opens internally with new text and same source font");
                await CaptureAsync(directory, "saved-reopened");
                byte[] afterHash = SHA256.HashData(await File.ReadAllBytesAsync(source));
                Check(report, hash.SequenceEqual(afterHash), "original fixture hash preserved");
                // Conditions this audit cannot exercise are recorded as NOT_RUN rather than
                // passed.
                report.Add("NOT_RUN physical mouse/keyboard/touch, screen reader, clean-PC, network-denial environment.");
            }
            catch (Exception error) { report.Add("FAIL " + error); Environment.ExitCode = 1; }
            finally
            {
                // This runs even after a failure, so files are released and a partial report is
                // still written.
                ReleaseFiles();
                File.WriteAllLines(Path.Combine(directory, "audit.txt"), report);
                File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "font-audit-path.txt"), directory);
            }
        }
        /// <summary>
        /// Checks that print is refused while edits are unsaved and allowed once a saved result
        /// exists. The owner's auditPrintNotice and auditPrintDialog hooks intercept the UI and are
        /// reset to null afterwards.
        /// </summary>
        internal async Task AuditPrintRoutingAsync(string source, string directory, Action<bool, string> check)
        {
            await OpenAsync(source);
            // Adding a mark makes the editor Dirty, which is the state the print guard must block.
            Add(new EditorMark(0, "text", 40, 140, 200, 30, "Synthetic print edit", 14, "#111827"));
            // State and the undo count are snapshotted to prove the refused print changes neither.
            string before = State;
            int undoCount = past.Count;
            owner.auditPrintNotice = (title, message) => { check(title == "Simpan hasil edit dahulu", "print guard names blocked edit state"); return Task.CompletedTask; };
            await PrintExportAsync();
            check(Dirty && State == before && past.Count == undoCount, "print guard preserves editor draft and undo");
            owner.auditPrintNotice = null;
            await SaveAsync(directory, false);
            check(lastResult != null && !Dirty, "real edited output exported and validated");
            // After the save, lastResult is set and Dirty is false, so PrintExportAsync passes its
            // guard and reaches the dialog hook.
            owner.auditPrintDialog = dialog => { check(dialog != null, "export dialog shown for saved result"); return Task.CompletedTask; };
            await PrintExportAsync();
            owner.auditPrintDialog = null;
        }
        /// <summary>
        /// Does nothing while Working. It shows a notice when there are unsaved edits or nothing
        /// has been exported yet. Otherwise it prints lastResult, the exported file rather than the
        /// source or live draft, starting at the current page.
        /// </summary>
        internal async Task PrintExportAsync()
        {
            if (Working) return;
            if (Dirty || lastResult == null) { await owner.PrintNoticeAsync("Simpan hasil edit dahulu", "Cetak memerlukan hasil PDF terbaru yang sudah diekspor. Gunakan Simpan PDF baru, lalu Cetak hasil. Draf dan undo tetap tersedia."); return; }
            await owner.ShowPrintAsync(lastResult, "Hasil edit tersimpan", page);
        }
        /// <summary>
        /// This is null while no document is open.
        /// </summary>
        internal string? ReaderSource => path;
        /// <summary>
        /// Covers three scenarios in turn: an unsaved added mark, an active added-text input, and
        /// an uncommitted original-text draft. For each, the read preview dialog is opened and
        /// every piece of editor state must come back unchanged.
        /// </summary>
        internal async Task AuditReadPreviewDraftAsync(Action<bool, string> check)
        {
            Add(new EditorMark(0, "text", 40, 140, 300, 35, "UNSAVED DRAFT", 16, "#111827"));
            // Selecting mark 0 in select mode makes the selection part of what must survive the
            // dialog.
            chosen = 0; mode = "Pilih"; Refresh(false);
            string state = State;
            int undoCount = past.Count, redoCount = future.Count, selectedObject = chosen;
            // The null-forgiving operators assume a document is already open, since path and pdf
            // are passed straight in.
            await owner.ShowReadPreviewDialogAsync(path!, pdf!, page, "Source read; unsaved draft excluded");
            check(State == state && Dirty && past.Count == undoCount && future.Count == redoCount && chosen == selectedObject && mode == "Pilih", "editor source read preserves draft coordinates, selection and undo/redo stacks");
            // Undo then redo after the dialog shows the stacks still work: undo empties marks, and
            // redo restores the exact snapshot.
            Restore(false); check(marks.Count == 0, "editor undo still works after source read");
            Restore(true); check(State == state, "editor redo restores draft after source read");
            // The continuous canvas must still host the sheet, and the sheet must hold no pointer
            // captures left over from the dialog.
            check(viewport.Content == editorSurface && editorSurface.Children.Contains(sheet) && (sheet.PointerCaptures == null || sheet.PointerCaptures.Count == 0), "editor continuous canvas and active-sheet gesture ownership retained");
            StartInlineText(0);
            // The delay lets the inline TextBox load before its text and selection are set.
            await Task.Delay(150);
            TextBox input = inlineText!;
            // A selection start of 2 and length of 6 is asserted again after the dialog to prove
            // the range was restored.
            input.Text = "UNSAVED INLINE DRAFT"; await Task.Delay(150); input.Select(2, 6);
            string inlineState = State;
            await owner.ShowReadPreviewDialogAsync(path!, pdf!, page, null);
            check(inlineText == input && State == inlineState && input.SelectionStart == 2 && input.SelectionLength == 6, $"read preview preserves active added-text input, draft and selection range (same={inlineText == input}, state={State == inlineState}, start={input.SelectionStart}, length={input.SelectionLength}, loaded={input.IsLoaded})");
            EndInlineText();
            await LoadOriginalRunsAsync();
            check(originalRuns.Length > 0, "original-text draft test uses actual extracted PDF text");
            // Indexing the first run throws if extraction returned nothing, so the check just
            // above records that case first.
            StartOriginalInline(originalRuns[0]);
            await Task.Delay(150);
            TextBox originalInput = inlineText!;
            // Appending " X" makes the draft's Changed true, so the check also proves a changed
            // draft is not applied automatically.
            originalInput.Text += " X"; await Task.Delay(150); originalInput.Select(1, 4);
            var originalDraft = originalInlineDraft; string originalState = State; int originalUndo = past.Count;
            await owner.ShowReadPreviewDialogAsync(path!, pdf!, page, null);
            // originalInlineDraft == originalDraft uses record value equality, so all seven draft
            // members must be unchanged.
            check(originalInlineDraft == originalDraft && originalInlineDraft?.Changed == true && inlineText == originalInput && State == originalState && past.Count == originalUndo && originalInput.SelectionStart == 1 && originalInput.SelectionLength == 4, "read preview preserves uncommitted original-text draft without auto-apply or undo mutation");
        }
        internal void ResponsiveDraft() => Add(new EditorMark(0, "text", 40, 100, 280, 35, "DRAF SINTETIS", 16, "#111827"));
        internal string ResponsiveState => State;
        internal int ResponsiveSelection => chosen;
        internal ScrollViewer ResponsiveViewport => viewport;
        /// <summary>
        /// True when there are unsaved edits or a freehand, shape or drag gesture is in progress.
        /// </summary>
        internal bool RestartHasSession => Dirty || drawing || drawingShape || dragging != null;
        /// <summary>
        /// A generic label is used when no file is open; otherwise only the file name is shown,
        /// without its folder.
        /// </summary>
        internal string RestartDocumentName => path == null ? "Dokumen editor" : Path.GetFileName(path);
        internal void ReviewRestartWork()
        {
            // Focus goes back to the inline input only if it is still loaded; otherwise it falls
            // to the save button.
            HideSaveScreen(); Refresh(false);
            if (inlineText?.IsLoaded == true) inlineText.Focus(FocusState.Programmatic); else save.Focus(FocusState.Programmatic);
        }
        /// <summary>
        /// settle waits for the UI, popup returns the open close dialog, and invoke presses a named
        /// button on it. CloseButton keeps the session, while SecondaryButton discards it.
        /// </summary>
        internal async Task AuditDocumentCloseEditorAsync(string directory, Action<bool, string> check, Func<Task> settle, Func<ContentDialog?> popup, Action<ContentDialog, string> invoke)
        {
            Add(new EditorMark(0, "text", 40, 120, 220, 32, "DRAFT", 14, "#111827"));
            // The inline text is typed without pressing Enter, so it stays uncommitted throughout.
            StartInlineText(chosen); inlineText!.Text = "INLINE WITHOUT ENTER"; await settle();
            string exact = State; int undoCount = past.Count;
            string? inlineDraft = inlineText.Text; int selectionStart = inlineText.SelectionStart; int selectionLength = inlineText.SelectionLength;
            await owner.AuditAppExitRetentionAsync(check);
            check(Dirty && State == exact && past.Count == undoCount && inlineText != null && inlineText.Text == inlineDraft && inlineText.SelectionStart == selectionStart && inlineText.SelectionLength == selectionLength, "main exit return preserves live editor inline draft/undo/selection without commit");
            // CancelEditAsync is started without awaiting because it waits on the dialog; the
            // button is pressed first and the task awaited after.
            Task closing = CancelEditAsync(); await settle(); invoke(popup()!, "CloseButton"); await closing;
            check(Dirty && State == exact && past.Count == undoCount, "editor cancelled close preserves inline text and undo | dirty=" + Dirty + " equal=" + (State == exact) + " undo=" + past.Count + "/" + undoCount + " working=" + Working);
            // Dirty tracks the saved checkpoint, not history length. Undo after a save makes the
            // editor dirty, and redo back to the saved state makes it clean again.
            await SaveAsync(directory, true); check(!Dirty && lastResult != null, "editor verified save establishes clean checkpoint");
            Restore(false); check(Dirty && RestartHasSession, "editor undo after save remains guarded");
            Restore(true); check(!Dirty && !RestartHasSession, "editor redo to saved state becomes clean");
            // The gesture flags are set directly to stand in for a shape, drag or drawing in
            // progress, then cleared after each check.
            drawingShape = true; closing = CancelEditAsync(); await settle(); invoke(popup()!, "CloseButton"); await closing;
            check(drawingShape && RestartHasSession, "cancelled close preserves shape gesture"); drawingShape = false;
            dragging = marks[0]; closing = CancelEditAsync(); await settle(); invoke(popup()!, "CloseButton"); await closing;
            check(dragging != null && RestartHasSession, "cancelled close preserves drag gesture"); dragging = null;
            drawing = true; stroke.Add(new UiPoint(10, 10)); closing = CancelEditAsync(); await settle(); invoke(popup()!, "CloseButton"); await closing;
            check(drawing && stroke.Count == 1 && RestartHasSession, "cancelled close protects in-progress drawing");
            // Pressing SecondaryButton discards the session. The check then requires the PDF,
            // lock, dirty state, gesture, undo history and result link all to be cleared.
            closing = CancelEditAsync(); await settle(); invoke(popup()!, "SecondaryButton"); await closing; await settle();
            check(pdf == null && sourceLock == null && !Dirty && !drawing && past.Count == 0 && lastResult == null, "editor discard releases lock, gesture, inline, undo and result association");
            owner.ShowLiveEditor(true);
            // OpenAsync is not awaited, so Working is still true when CancelEditAsync runs. That
            // close must not release the session being loaded.
            var opening = OpenAsync(Path.Combine(directory, "source.pdf")); check(Working, "actual editor open is observed in flight"); await CancelEditAsync(); await opening;
            check(path != null && pdf != null && sourceLock != null, "close during async editor operation refuses release and retains loaded session");
            // Once loading has finished the editor is pristine, so this close completes and clears
            // path.
            await CancelEditAsync();
            check(path == null && !RestartHasSession, "pristine editor closes safely after async operation finishes");
        }
        internal async Task AuditRestartInlineAsync(Action<bool, string> check, Func<Task> dialog)
        {
            // The fixture must contain a run with "RESTART ORIGINAL"; First throws otherwise.
            await LoadOriginalRunsAsync(); var run = originalRuns.First(r => r.Text.Contains("RESTART ORIGINAL", StringComparison.Ordinal)); StartOriginalInline(run); await Task.Delay(150);
            inlineText!.Text = "PENDING RESTART DRAFT"; await Task.Delay(150); inlineText.Select(3, 5);
            OriginalInlineDraft before = originalInlineDraft!; int undoCount = past.Count;
            check(owner.RestartHasSession && Dirty, "actual original inline pending typing blocks restart");
            await dialog();
            check(originalInlineDraft == before && inlineText?.Text == "PENDING RESTART DRAFT" && past.Count == undoCount, "native completion preserves actual inline draft and undo without committing");
            check(inlineText?.SelectionStart == 3 && inlineText.SelectionLength == 5, "native completion restores inline text selection");
            // allowClose must stay false, meaning the pending draft kept the window open.
            check(!owner.allowClose, "original inline session remains open");

            Task closing = CancelEditAsync();
            // The 350 ms delay gives the close dialog time to open before the open popups are
            // searched.
            await Task.Delay(350);
            ContentDialog closePopup = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetOpenPopupsForXamlRoot(owner.root.XamlRoot).SelectMany(p => new[] { p.Child }.Concat(Descendants(p.Child))).OfType<ContentDialog>().First();
            // Single throws unless exactly one button is named CloseButton.
            Button retain = Descendants(closePopup).OfType<Button>().Single(b => b.Name == "CloseButton");
            InvokeButton(retain);
            await closing;
            check(originalInlineDraft == before && inlineText?.Text == "PENDING RESTART DRAFT" && past.Count == undoCount, "cancelled close preserves original inline draft without implicit commit");
            check(inlineText?.SelectionStart == 3 && inlineText.SelectionLength == 5, "cancelled close restores original inline selection");

            OriginalInlineDraft unchangedDraft = originalInlineDraft!;
            int unchangedPast = past.Count;
            // RestartApplication shows a dialog, and PrimaryButton takes the review path back to
            // the editor, which must leave the draft and undo count untouched.
            Task review = owner.RestartApplication("20261001-110100-bbbbbbbb");
            await Task.Delay(350);
            ContentDialog popup = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetOpenPopupsForXamlRoot(owner.root.XamlRoot).SelectMany(p => new[] { p.Child }.Concat(Descendants(p.Child))).OfType<ContentDialog>().First();
            Button reviewButton = Descendants(popup).OfType<Button>().Single(b => b.Name == "PrimaryButton");
            InvokeButton(reviewButton);
            await review;
            await Task.Delay(150);
            check(Visible && originalInlineDraft == unchangedDraft && past.Count == unchangedPast, "actual review returns to editor without committing or discarding original draft");

            // An overflowing 200-character draft makes the save fail, so Dirty and restart
            // protection must remain and the exact draft text must be kept.
            inlineText!.Text = new string('R', 200);
            await Task.Delay(100);
            await SaveAsync(Path.GetDirectoryName(path)!, false);
            check(Dirty && owner.RestartHasSession && originalInlineDraft?.Text == new string('R', 200), "failed overflow save retains exact draft and restart protection");
            inlineText.Text = "ORIGINAL";
            await Task.Delay(100);
            await SaveAsync(Path.GetDirectoryName(path)!, false);
            // After a short valid text is saved, the undo history is kept, yet restart is no
            // longer blocked because nothing is unsaved.
            check(!Dirty, "actual editor save completes: " + notice.Text); check(past.Count > 0, "editor save retains undo history");
            check(!owner.RestartHasSession, "saved editor with retained undo does not block restart: " + string.Join(",", owner.RestartPendingWork().Select(w => w.Tool)));
            Restore(false);
            await Task.Delay(150);
            check(Dirty && owner.RestartHasSession, "undo after save becomes a real unsaved change");
            Restore(true);
            await Task.Delay(150);
            check(!Dirty && !owner.RestartHasSession, "redo back to saved content is restart-safe without clearing history");
        }
        /// <summary>
        /// Six pen colours as hex strings; the first is the colour the audit marks use.
        /// </summary>
        private static readonly string[] PenColors = ["#111827", "#1668D4", "#DC2626", "#15803D", "#EA580C", "#7C3AED"];
        /// <summary>
        /// Presses the button through its automation peer's Invoke pattern, which raises Click
        /// without any pointer input.
        /// </summary>
        internal static void InvokeButton(Button button) => ((Microsoft.UI.Xaml.Automation.Provider.IInvokeProvider)new Microsoft.UI.Xaml.Automation.Peers.ButtonAutomationPeer(button).GetPattern(Microsoft.UI.Xaml.Automation.Peers.PatternInterface.Invoke)).Invoke();
    }
}
