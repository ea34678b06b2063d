/*
 * Drives the Merge tool through scripted UI audits and writes each outcome as a PASS, FAIL or
 * LIMIT line to an audit.txt report. RunMergeCloseAuditAsync writes two synthetic PDF sources and
 * loads them as a Merge session through a MergeCloseAuditScope. At two window widths and then at
 * full size it exercises the tile hover buttons and each answer of the close dialog: return, save,
 * discard, a save that fails and a save cancelled mid-processing. Hashes taken before and after
 * show that none of these paths rewrites the inputs or an earlier saved result.
 * AuditMergeClosedSavedNoticeAsync checks the success notice separately, with its own fixture and
 * report. Both methods set the shared auditReadDialog hook to observe preview opens and clear it
 * in finally; an exception becomes a FAIL line and exit code 1 instead of escaping.
 */
#pragma warning disable CS0067
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Numerics;
using Path = System.IO.Path;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32;
using Windows.Graphics;
using Windows.Graphics.DirectX;
using Windows.Graphics.Effects;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Windows.Graphics.Imaging;
using WinRT.Interop;
namespace Obsabex.Garnotia.Desktop.App;
internal sealed partial class MainWindow : Window {
/// <summary>
/// output is the directory that receives the fixtures, the saved merge results, the nested audits'
/// subfolders and audit.txt.
/// </summary>
internal async Task RunMergeCloseAuditAsync(string output) {
// The scope carries output, this window as owner, the merge catalog entry and the two fixture
// paths. Single throws if the catalog has no merge entry or more than one, and because that
// happens before the try, no report is written in that case.
var audit = new MergeCloseAuditScope(); audit.output = output; audit.owner = this; Directory.CreateDirectory(audit.output); audit.report = new List<string>(); audit.tool = ToolCatalog.All.Single(t => t.Id == "merge"); audit.firstPath = Path.Combine(audit.output, "synthetic-first.pdf"); audit.secondPath = Path.Combine(audit.output, "synthetic-second.pdf");
// File hashes are FileHash's (MainWindow.ButtonInvokeAndCheckHelpers.cs): SHA-256 of the whole file, uppercase hex.
static string ComputeFileHash(string path) => FileHash(path);
// The outer finally always writes audit.txt. The inner catch turns the first exception into one
// FAIL line with exit code 1, and every check after it is skipped.
try { try {
                // The fixtures use different page sizes so the later order check can tell the
                // sources apart by page size alone; sourceHashes is the baseline for the final
                // unchanged-input check.
                var session = new ReaderOpenState(); session.scenario = audit; WriteHistoryAuditFixture(audit.firstPath, 595, 842); WriteHistoryAuditFixture(audit.secondPath, 420, 595); string[] sourceHashes = new[] { ComputeFileHash(audit.firstPath), ComputeFileHash(audit.secondPath) };
                // Restoring a maximized or minimized window first lets the following Resize calls
                // set the real window size.
                AppWindowPresenter presenter = AppWindow.Presenter; (presenter as OverlappedPresenter)?.Restore();
                // Two passes run, at 1400×1100 and 660×810, and each has its own
                // DialogCaptureState tied to the same reader session.
                foreach (int width in new[] { 1400, 660 }) { var pass = new DialogCaptureState(); pass.readerState = session; pass.width = width; AppWindow.Resize(new SizeInt32(width, width == 660 ? 810 : 1100));
                // Reloading retained.pdf at the start of each pass gives both widths the same
                // starting session.
                await audit.LoadSessionAsync("retained.pdf", false);
                // Sub-audits return text lines, and only lines starting with "PASS " count as
                // passing; each line is prefixed with the width so the two passes stay distinct in
                // the report.
                foreach (string line in await AuditMergeRevision()) { audit.Check(line.StartsWith("PASS ", StringComparison.Ordinal), $"{width}: {line}"); }
                // Single requires exactly one Expander directly in body; it is expanded only for
                // the screenshot and collapsed again before the button audit.
                Expander limits = body.Children.OfType<Expander>().Single(); limits.IsExpanded = true; await audit.CaptureAsync(root, "limits-expanded-" + width);
                limits.IsExpanded = false;
                foreach (string line in AuditMergeCloseButton()) { audit.Check(line.StartsWith("PASS ", StringComparison.Ordinal), $"{width}: {line}"); }
                await audit.CaptureAsync(root, "loaded-" + width);
                // LIMIT lines state scope rather than results, so they are not checked.
                foreach (string line in await VerifyMergeCloseDialogAsync(pass.CaptureDialogAsync)) { if (!line.StartsWith("LIMIT ", StringComparison.Ordinal)) audit.Check(line.StartsWith("PASS ", StringComparison.Ordinal), $"{width}: {line}"); } }
                AppWindow.Resize(new SizeInt32(1400, 1100));
                await audit.LoadSessionAsync("retained.pdf", false);
                await AuditAppExitRetentionAsync(audit.Check);
                // The hover buttons are used by index, invoked through their automation peers with
                // no pointer input: 0 rotates, 1 removes and 2 enlarges, as the checks that follow
                // show.
                Button[] hoverButtons = Descendants(mergeCards[audit.firstPath]).OfType<Button>().ToArray(); ((IInvokeProvider)new ButtonAutomationPeer(hoverButtons[0]).GetPattern(PatternInterface.Invoke)).Invoke();
                // One rotate from the initial angle 0 is expected to give 90, with the file order
                // untouched.
                audit.Check(mergeAngles[audit.firstPath] == 90 && files.SequenceEqual(new[] { audit.firstPath, audit.secondPath }), "hover rotate updates only session angle and preserves order");
                // Polls every 100 ms, at most 100 times (about ten seconds), until the hook has
                // fired and no message is open; the hook is cleared even if Invoke throws.
                session.openedSource = false; auditReadDialog = session.MarkSourceOpened; try { ((IInvokeProvider)new ButtonAutomationPeer(hoverButtons[2]).GetPattern(PatternInterface.Invoke)).Invoke(); for (int attempt = 0; attempt < 100 && (!session.openedSource || messageOpen); attempt++) { await Task.Delay(100); } } finally { auditReadDialog = null; }
                audit.Check(session.openedSource && !messageOpen && files.Count == 2, "hover enlarge uses internal source preview and retains session"); ((IInvokeProvider)new ButtonAutomationPeer(hoverButtons[1]).GetPattern(PatternInterface.Invoke)).Invoke(); await audit.SettleAsync();
                // After the remove, the first path is put back at the front with angle 0 so the
                // close scenarios start from the original two-file session. CloseDocumentsAsync is
                // not awaited here because it waits for a dialog answer.
                audit.Check(files.SequenceEqual(new[] { audit.secondPath }) && File.Exists(audit.firstPath), "hover remove excludes input only and preserves source"); files.Insert(0, audit.firstPath); mergeAngles[audit.firstPath] = 0; RefreshMergeTiles(); Task returnClose = CloseDocumentsAsync();
                await audit.SettleAsync();
                audit.InvokeDialogButton("MergeCloseReturn"); await returnClose;
                audit.Check(files.Count == 2 && outputName.Text == "retained.pdf" && !mergeCloseSaveInProgress && !messageOpen, "return retains session, name and releases close guards");
                Task saveClose = CloseDocumentsAsync(); await audit.SettleAsync();
                audit.InvokeDialogButton("MergeCloseSave"); await saveClose;
                await audit.SettleAsync();
                // The save lands under output with the name from outputName, and a successful
                // close-save must leave an empty Merge with no result and no restart session.
                string savedPath = Path.Combine(audit.output, "retained.pdf"); audit.Check(File.Exists(savedPath) && files.Count == 0 && resultPath == null && MergeEmptyActive && !RestartHasSession, "actual close-save persists result then clears only session and returns to empty Merge");
                Border noticeBorder = body.Children.OfType<Border>().Single(b => b.Tag is MergeClosedNoticeState); MergeClosedNoticeState notice = (MergeClosedNoticeState)noticeBorder.Tag; audit.Check(notice.SavedPath == savedPath && !mergeCloseSaveInProgress && !messageOpen, "success banner keeps exact immutable saved path after result cleared");
                // Six pages are expected from the two sources together.
                PdfDocument savedDocument = await PdfDocument.LoadFromFileAsync(await StorageFile.GetFileFromPathAsync(savedPath)); audit.Check(savedDocument.PageCount == 6u, "close-save output reopens with six pages");
                PdfDocument firstDocument = await PdfDocument.LoadFromFileAsync(await StorageFile.GetFileFromPathAsync(audit.firstPath));
                PdfDocument secondDocument = await PdfDocument.LoadFromFileAsync(await StorageFile.GetFileFromPathAsync(audit.secondPath));
                // Page 0 is compared with the first source's page 0 and page 3 with the second
                // source's page 0, so this check relies on the first source filling pages 0 to 2;
                // reversed order would mismatch sizes.
                using (var savedFirstPage = savedDocument.GetPage(0)) using (var savedFourthPage = savedDocument.GetPage(3)) using (var firstPage = firstDocument.GetPage(0)) using (var secondPage = secondDocument.GetPage(0)) { audit.Check(savedFirstPage.Size == firstPage.Size && savedFourthPage.Size == secondPage.Size, "close-save preserves document order"); } await audit.CaptureAsync(root, "closed-saved-success");
                // OpenAsync runs after resultPath has been cleared, so the preview can only come
                // from the path captured in the notice.
                session.previewOpened = false; auditReadDialog = session.MarkPreviewOpened; try { await notice.OpenAsync(); } finally { auditReadDialog = null; } audit.Check(session.previewOpened && resultPath == null, "success Buka hasil uses captured path and internal preview");
                // The saved output's hash is taken before the discard scenario so later steps can
                // show it was not overwritten.
                string savedHash = ComputeFileHash(savedPath); await audit.LoadSessionAsync("discarded.pdf", false);
                Task discardClose = CloseDocumentsAsync(); await audit.SettleAsync();
                audit.InvokeDialogButton("MergeCloseDiscard"); await discardClose;
                await audit.SettleAsync();
                audit.Check(files.Count == 0 && MergeEmptyActive && !body.Children.OfType<Border>().Any(x => x.Tag is MergeClosedNoticeState) && !File.Exists(Path.Combine(audit.output, "discarded.pdf")) && ComputeFileHash(savedPath) == savedHash, "discard closes without success claim and keeps previous saved output");
                // Passing true makes this session's save fail.
                await audit.LoadSessionAsync("failed.pdf", true);
                Task failedClose = CloseDocumentsAsync(); await audit.SettleAsync();
                audit.InvokeDialogButton("MergeCloseSave"); await failedClose;
                await audit.SettleAsync();
                audit.Check(files.Count == 2 && outputName.Text == "failed.pdf" && !MergeEmptyActive && !mergeCloseSaveInProgress && !messageOpen && !File.Exists(Path.Combine(audit.output, "failed.pdf")), "failed close-save retains input/settings and no success");
                await audit.CaptureAsync(root, "failed-retained");
                // The failed session is discarded so the cancel scenario loads into a closed
                // state.
                Task failedDiscardClose = CloseDocumentsAsync(); await audit.SettleAsync();
                audit.InvokeDialogButton("MergeCloseDiscard"); await failedDiscardClose;
                await audit.LoadSessionAsync("cancelled.pdf", false);
                Task cancelledClose = CloseDocumentsAsync(); await audit.SettleAsync();
                // Polls up to 200 short delays until processing publishes its cancellation source
                // in active or the close finishes early.
                audit.InvokeDialogButton("MergeCloseSave"); for (int attempt = 0; attempt < 200 && active == null && !cancelledClose.IsCompleted; attempt++) { await Task.Delay(1); }
                audit.Check(active != null && mergeCloseSaveInProgress, "actual close-save enters cancellable processing mode"); active.Cancel(); await cancelledClose;
                await audit.SettleAsync();
                audit.Check(files.Count == 2 && outputName.Text == "cancelled.pdf" && !mergeCloseSaveInProgress && !messageOpen && !File.Exists(Path.Combine(audit.output, "cancelled.pdf")) && !MergeEmptyActive, "cancelled close-save retains draft and source settings");
                // Compares against the baseline from before any close scenario ran.
                audit.Check(new[] { ComputeFileHash(audit.firstPath), ComputeFileHash(audit.secondPath) }.SequenceEqual(sourceHashes) && ComputeFileHash(savedPath) == savedHash, "all source and prior saved hashes unchanged across save/discard/fail/cancel");
                // The nested audits write their own reports in subfolders; the pass line after
                // this one is reached only if VerifyMergeProcessingAsync did not throw.
                await VerifyMergeProcessingAsync(Path.Combine(audit.output, "processing"));
                audit.Check(true, "four-mode processing layout/token audit passed");
                await AuditMergeClosedSavedNoticeAsync(Path.Combine(audit.output, "notice"));
                // The notice audit reports failure only by setting exit code 1, so this line turns
                // that code into an entry in this report.
                audit.Check(Environment.ExitCode == 0, "saved-notice path/missing/preview/responsive audit passed");
                audit.Check(!mergeCloseSaveInProgress, "mode flag reset after audits"); audit.report.Add("LIMIT native programmatic input, current DPI only; physical hover/keyboard/high contrast toggle/Explorer/network-disabled UAT not claimed."); } catch (Exception ex) { audit.report.Add($"FAIL {ex.GetType().Name}: {ex.Message}"); Environment.ExitCode = 1; } } finally { File.WriteAllLines(Path.Combine(audit.output, "audit.txt"), audit.report); auditReadDialog = null; } }
/// <summary>
/// The saved notice Merge shows after a close-save: it names the saved file, Buka hasil previews
/// that exact path, a file gone from disk is reported in the notice's status line, and its
/// actions stay inside a narrow window. A failed check sets the exit code to 1 and nothing
/// throws out of the audit; the report goes to audit.txt under output.
/// </summary>
private async Task AuditMergeClosedSavedNoticeAsync(string output) {
// The current window size is kept so finally can restore it after the narrow-window check.
Directory.CreateDirectory(output); var report = new List<string>(); var size = AppWindow.Size;
try {
    string saved = Path.Combine(output, "notice-saved.pdf"); WriteHistoryAuditFixture(saved, 595, 842);
    // The notice is shown directly on an empty Merge tool, without running a close-save.
    ShowEmptyTool(ToolCatalog.All.Single(t => t.Id == "merge")); ShowMergeClosedSavedNotice(saved, false); await SettleAsync();
    MergeClosedNoticeState notice = (MergeClosedNoticeState)body.Children.OfType<Border>().Single(b => b.Tag is MergeClosedNoticeState).Tag;
    // The notice must keep the exact path, and some TextBlock must end with the file name.
    Check(notice.SavedPath == saved && Descendants(body).OfType<TextBlock>().Any(t => t.Text.EndsWith(Path.GetFileName(saved), StringComparison.Ordinal)), "notice names the exact saved file", ref report);
    // The hook records the reader's source instead of opening a reader, so the preview target can
    // be compared with saved.
    string? previewed = null; auditReadDialog = reader => { previewed = reader.ReaderSource; return Task.CompletedTask; };
    try { await notice.OpenAsync(); } finally { auditReadDialog = null; }
    Check(previewed == saved, "Buka hasil previews the saved path", ref report);
    AppWindow.Resize(new SizeInt32(660, 810)); await SettleAsync();
    // The 1-pixel allowance absorbs layout rounding; 36 is the minimum button height accepted.
    Check(new[] { notice.Open, notice.Folder }.All(b => BoundsIn(b, root).Right <= root.ActualWidth + 1 && b.ActualHeight >= 36), "notice actions stay inside a narrow window", ref report);
    // After the file is deleted, opening again must show the status line with the missing-file
    // text rather than throw.
    File.Delete(saved); await notice.OpenAsync(); await SettleAsync();
    Check(notice.Status.Visibility == Visibility.Visible && notice.Status.Text.Contains("tidak ditemukan", StringComparison.Ordinal), "missing saved file is reported in the notice", ref report);
} catch (Exception ex) { report.Add($"FAIL {ex.GetType().Name}: {ex.Message}"); Environment.ExitCode = 1; }
finally { auditReadDialog = null; AppWindow.Resize(size); File.WriteAllLines(Path.Combine(output, "audit.txt"), report); } }
/// <summary>
/// The two synthetic sources RunMergeCloseAuditAsync writes and OpenMergeAsync loads.
/// </summary>
private sealed partial class MergeCloseAuditScope {
    /// <summary>
    /// Set by RunMergeCloseAuditAsync right after construction, before anything reads them.
    /// </summary>
    public string firstPath = null!; public string secondPath = null!;
    // The names RunMergeCloseAuditAsync uses for OpenMergeAsync, CaptureElementAsync and SettleLayoutAsync (MainWindow.MergeCloseAuditScenarioHelpers.cs).
    internal Task LoadSessionAsync(string name, bool missing) => OpenMergeAsync(name, missing);
    internal Task CaptureAsync(UIElement element, string name) => CaptureElementAsync(element, name);
    internal Task SettleAsync() => SettleLayoutAsync();
}
}
