/*
 * Runs a scripted self-check of the restart-for-update flow inside the live window and writes one
 * PASS, FAIL or LIMIT line per check to audit.txt in a restart-audit folder beside the app. It
 * drives the real settings page, the update-completion dialog, the busy and unsaved-work warnings
 * and the restart gate through the window's own fields and helpers. After each change it awaits a
 * UI settle so that layout, focus and dialog state are read only once they have taken effect. Most
 * checks set a piece of state, assert on it and then reset it, so later checks start clean. An
 * exception stops the remaining checks and is recorded as a single FAIL line.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Obsabex.Garnotia.LocalPdf;
using System.IO.Compression;
using System.Linq;
using System.Security.Principal;
using Windows.Graphics;
using Windows.UI;
using WinRT;
using WinRT.Interop;
using XamlGrid = Microsoft.UI.Xaml.Controls.Grid;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Sets the process exit code to 1 when any report line starts with FAIL, and to 0 otherwise.
    /// </summary>
    private async Task RestartAuditAsync()
    {
        // Only the exact value "1" switches to the document-close audit; any other value, or no
        // value, runs the restart audit.
        if (Environment.GetEnvironmentVariable("GARNOTIA_DOCUMENT_CLOSE_AUDIT") == "1")
        {
            await RunDocumentCloseAuditAsync();
            return;
        }
        var directory = Path.Combine(AppContext.BaseDirectory, "restart-audit");
        Directory.CreateDirectory(directory);
        var report = new List<string>();
        // Records a result instead of throwing, so one failed check does not stop the checks after
        // it.
        void Passed(bool condition, string message) => report.Add((condition ? "PASS " : "FAIL ") + message);
        Task PumpUiAsync() => SettleAsync();
        IEnumerable<DependencyObject> DialogDescendants(DependencyObject? dialog) => Descendants(dialog!);
        Task MaybeCaptureContentAsync(UIElement content, string name) => CaptureElementAsync(content, directory, name);
        // Every restart request below goes through the same RestartApplication path a real update
        // uses, so the gates under test are the production ones.
        Task RestartForUpdateAsync(string next) => RestartApplication(next);
        try
        {
            // A fresh empty folder, made unique by a GUID, becomes the restart fixture root; the
            // staged build is later written under it, and the final check expects restart
            // preparation from it to fail with the app kept open.
            restartFixtureRoot = Path.Combine(directory, "missing-launcher-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(restartFixtureRoot);
            // Clearing both folder fields and setting the location text puts the settings page in
            // a known fixture state before it is shown.
            defaultFolder = null;
            folder = null;
            location.Text = "Folder hasil fixture";
            ShowSettings();
            await PumpUiAsync();
            // First throws if no button carries that automation name, which ends the audit through
            // the catch block as one FAIL line.
            var updateButton = Descendants(body).OfType<Button>().First(b => AutomationProperties.GetName(b) == "Periksa update");
            updateButton.Focus(FocusState.Programmatic);
            // The running version is read once so that every dismissal below can be checked
            // against it.
            var runningVersion = SafeRunningVersion();
            // Uses a 1440x1000 desktop size and then 820x650 and 620x650 compact sizes; each pass
            // opens, measures and dismisses a new completion dialog.
            foreach (var width in new[] { 1440, 820, 620 })
            {
                AppWindow.Resize(new SizeInt32(width, width == 1440 ? 1000 : 650));
                await PumpUiAsync();
                // The task is held rather than awaited so the dialog can be inspected while it is
                // open; it is awaited only after the dismissal.
                var completionDeferral = ShowUpdateCompletionAsync("20261001-110100-bbbbbbbb");
                await PumpUiAsync();
                var completion = updateCompletion;
                Passed(completion != null && messageOpen && completion.DefaultButton == ContentDialogButton.Close && (FocusManager.GetFocusedElement(root.XamlRoot) as Button)?.Name == "CloseButton", "native completion non-destructive initial focus and no destructive default " + width);
                var completionTexts = DialogDescendants(completion).OfType<TextBlock>().Select(t => t.Text).ToArray();
                Passed(completionTexts.Contains("Versi baru siap digunakan") && completionTexts.Contains("Tidak perlu mulai ulang sekarang."), "heading and truthful product/build activation explanation " + width);
                // Single expects exactly one expander. It is expanded to reveal the version rows
                // and collapsed again before the button and size checks, so the screenshot shows
                // the collapsed state.
                var closedDetails = DialogDescendants(completion).OfType<Expander>().Single();
                closedDetails.IsExpanded = true;
                await PumpUiAsync();
                var expandedTexts = DialogDescendants(completion).OfType<TextBlock>().Select(t => t.Text).ToArray();
                Passed(expandedTexts.Contains(runningVersion) && expandedTexts.Contains("Versi produk belum tercatat · Build 20261001-110100-bbbbbbbb"), "running and legacy staged identities retained under version details " + width);
                closedDetails.IsExpanded = false;
                await PumpUiAsync();
                var primaryButton = DialogDescendants(completion).OfType<Button>().Single(b => b.Name == "PrimaryButton");
                var closeButton = DialogDescendants(completion).OfType<Button>().Single(b => b.Name == "CloseButton");
                // Expects the primary (restart) button in an earlier grid column than Close, a
                // close button at least 44 pixels tall, and an opaque solid brush of ARGB
                // 255,0,103,217.
                Passed(Grid.GetColumn(primaryButton) < Grid.GetColumn(closeButton) && closeButton.MinHeight >= 44 && ((SolidColorBrush)closeButton.Background).Color == Color.FromArgb(255, 0, 103, 217), "approved secondary restart left and blue continue right " + width);
                Passed(DialogDescendants(completion).OfType<Image>().All(i => i.Source is SvgImageSource), "consistent local SVG icons " + width);
                Passed(completion!.PrimaryButtonText == "Mulai ulang sekarang" && completion.CloseButtonText == "Lanjut bekerja", "native accessible footer actions " + width);
                // BackgroundElement is the dialog template's panel; its actual size is compared
                // with the root so the dialog must fit each window size.
                var panel = DialogDescendants(completion).OfType<FrameworkElement>().First(e => e.Name == "BackgroundElement");
                Passed(panel.ActualWidth <= root.ActualWidth && panel.ActualHeight <= root.ActualHeight, "dialog panel fits desktop or compact viewport " + width);
                await MaybeCaptureContentAsync(panel, "completion-" + width);
                var lowercaseClose = DialogDescendants(completion).OfType<Button>().Single(b => AutomationProperties.GetName(b) == "Tutup dialog update dan lanjut bekerja");
                // Each width uses a different dismissal: the template CloseButton at 1440, the
                // button found by its automation name at 820, and a programmatic Hide at 620.
                if (width == 1440) InvokeButton(DialogDescendants(completion).OfType<Button>().Single(b => b.Name == "CloseButton"));
                else if (width == 820) InvokeButton(lowercaseClose);
                else completion.Hide();
                await completionDeferral;
                await PumpUiAsync();
                // allowClose staying false shows that no dismissal path started closing the
                // window.
                Passed(!allowClose && !messageOpen && SafeRunningVersion() == runningVersion, "continue/X/native dismissal keeps instance/version " + width);
                Passed(FocusManager.GetFocusedElement(root.XamlRoot) == updateButton, "focus returns to opener " + width);
            }
            // Stages a build-info.json under versions/<build> that carries the running product
            // version, so the staged build reports the same product as the running app.
            var stagedRoot = Path.Combine(restartFixtureRoot!, "versions", "20261001-110100-bbbbbbbb");
            Directory.CreateDirectory(stagedRoot);
            File.WriteAllText(Path.Combine(stagedRoot, "build-info.json"), System.Text.Json.JsonSerializer.Serialize(new LocalAppUpdate.Release("20261001-110100-bbbbbbbb", "", ApplicationVersion.Running().ProductVersion, "Pengembangan")));
            var sameProductDeferral = ShowUpdateCompletionAsync("20261001-110100-bbbbbbbb");
            await PumpUiAsync();
            DialogDescendants(updateCompletion).OfType<Expander>().Single().IsExpanded = true;
            await PumpUiAsync();
            var sameTexts = DialogDescendants(updateCompletion).OfType<TextBlock>().Select(t => t.Text).ToArray();
            // The running display text must appear exactly twice, once in the running row and once
            // in the staged row.
            Passed(sameTexts.Count(t => t == ApplicationVersion.Running().Display) == 2, "running and staged same product identity independently read");
            Passed(sameTexts.Any(t => t.StartsWith("Pembaruan build untuk versi produk yang sama", StringComparison.Ordinal)), "same product new build explained in native UI");
            Passed(!sameTexts.Contains("20261001-110100-bbbbbbbb"), "known staged build ID absent from product rows");
            await MaybeCaptureContentAsync(DialogDescendants(updateCompletion).OfType<FrameworkElement>().First(e => e.Name == "BackgroundElement"), "completion-same-product");
            updateCompletion!.Hide();
            await sameProductDeferral;
            await PumpUiAsync();
            Passed(SafeRunningVersion() == runningVersion, "staged identity never changes running product");

            Passed(!RestartBusy && !RestartHasSession, "empty settings session eligible for preparation");
            using (var restartCancellation = new CancellationTokenSource())
            {
                // Assigning a live CancellationTokenSource to active makes a worker look busy, so
                // the restart request should stop at the busy dialog; hiding that dialog lets the
                // request finish, and active is then cleared.
                active = restartCancellation; var busy = RestartForUpdateAsync("20261001-110100-bbbbbbbb"); await PumpUiAsync();
                Passed(FindOpenDialog().Title as string == "Pekerjaan sedang berjalan", "worker blocks restart with explanation");
                FindOpenDialog().Hide(); await busy; active = null;
                Passed(!allowClose && !restartRequested, "busy refusal keeps old app");
            }
            // Each flag is set only around a RestartBusy check and reset at once, so the following
            // checks see an idle window.
            importing = true; Passed(RestartBusy, "import guarded"); importing = false;
            pastingDocument = true; Passed(RestartBusy, "clipboard import guarded"); pastingDocument = false;
            extractLoading = true; Passed(RestartBusy, "extract loading guarded"); extractLoading = false;
            // A merge draft with one selected file should make restart open the unsaved-work
            // dialog rather than proceed.
            toolDrafts["merge"] = new ToolDraft(new[] { "fixture.pdf" }, "1-2", "draft", "draft.pdf", 0, 20, "medium");
            var draft = toolDrafts["merge"]; var cancelPromise = RestartForUpdateAsync("20261001-110100-bbbbbbbb"); await PumpUiAsync();
            var unsavedDialog = FindOpenDialog();
            Passed(AutomationProperties.GetName(unsavedDialog) == "Simpan perubahan dahulu" && unsavedDialog.DefaultButton == ContentDialogButton.Close, "unsaved requests return/save with cancel default");
            Passed(DialogDescendants(unsavedDialog).OfType<TextBlock>().Any(t => t.Text == "fixture.pdf") && unsavedDialog.PrimaryButtonText == "Tinjau & simpan" && unsavedDialog.CloseButtonText == "Nanti saja", "warning identifies actual work and distinct actions");
            var unsavedSizes = new[] { 1440, 820, 620 };
            // The same open warning is resized through the three window sizes, here at 700 pixels
            // high for the compact sizes, and captured at each one.
            for (var sizeIndex = 0; sizeIndex < unsavedSizes.Length; sizeIndex++)
            {
                var width = unsavedSizes[sizeIndex]; AppWindow.Resize(new SizeInt32(width, width == 1440 ? 1000 : 700)); await PumpUiAsync();
                var panel = DialogDescendants(unsavedDialog).OfType<FrameworkElement>().First(e => e.Name == "BackgroundElement");
                Passed(panel.ActualHeight <= root.ActualHeight && panel.ActualWidth <= root.ActualWidth, "warning fits viewport " + width); await MaybeCaptureContentAsync(panel, "unsaved-" + width);
            }
            InvokeButton(DialogDescendants(unsavedDialog).OfType<Button>().Single(b => b.Name == "CloseButton"));
            await cancelPromise;
            // Reference equality with the saved draft proves that cancelling left the exact draft
            // object in place.
            Passed(toolDrafts["merge"] == draft && !allowClose, "cancel retains exact tool draft");
            // The draft has no files but keeps a pending output name and options, which must still
            // count as unsaved work.
            toolDrafts.Clear(); toolDrafts["merge"] = new ToolDraft(Array.Empty<string>(), "", "", "pending-output-name.pdf", 1, 27, "medium");
            Passed(RestartHasSession, "tool output/options snapshot guarded even without selected files");
            toolDrafts.Clear(); homeUndo.Push(new[] { "fixture.pdf" }); Passed(!RestartHasSession, "home undo alone does not pretend to be unsaved document work"); homeUndo.Clear();
            homeRedo.Push(new[] { "fixture.pdf" }); Passed(!RestartHasSession, "home redo alone is not a document change"); homeRedo.Clear();
            layoutUndo.Push(Array.Empty<OrganizerPage>()); Passed(!RestartHasSession, "empty organizer undo is not pending output"); layoutUndo.Clear();
            layoutRedo.Push(Array.Empty<OrganizerPage>()); Passed(!RestartHasSession, "empty organizer redo is not pending output"); layoutRedo.Clear();
            toolDrafts["split"] = new ToolDraft(new[] { "fixture.pdf" }, "", "", "hasil-split.zip", 0, 20, "medium");
            // A split plan with count 3 and a single 1-3 range is treated as the default, so it is
            // not an edit; adding a second range, 2-3, makes it a custom plan.
            splitSource = "fixture.pdf"; splitCount = 3; splitRanges.Clear(); splitRanges.Add(new SplitRange(1, 3));
            Passed(!RestartHasSession, "unchanged split source and default range are not edits");
            splitRanges.Add(new SplitRange(2, 3)); Passed(RestartHasSession, "custom split plan remains protected");
            splitSource = null; splitRanges.Clear(); splitCount = 0; toolDrafts.Clear();
            toolDrafts["extract"] = new ToolDraft(new[] { "fixture.pdf" }, "1", "", "hasil-extract.pdf", 0, 20, "medium"); Passed(RestartHasSession, "explicit extract selection protected across navigation"); toolDrafts.Clear();
            // The textbox stays in the page through the following completion dialog so the
            // continue path can be shown to leave its text untouched.
            var pendingTyping = new TextBox { Text = "pending unsaved typing" }; body.Children.Add(pendingTyping); await PumpUiAsync(); Passed(!RestartHasSession, "unrelated search textbox does not block restart");

            var continued = ShowUpdateCompletionAsync("20261001-110100-bbbbbbbb"); await PumpUiAsync();
            InvokeButton(DialogDescendants(updateCompletion).OfType<Button>().Single(b => b.Name == "CloseButton"));
            await continued; Passed(pendingTyping.Text == "pending unsaved typing", "continue preserves textbox exactly"); body.Children.Remove(pendingTyping);

            // Writes a one-page source PDF at 595 by 842 for the editor, reader and saved-tool
            // checks that follow.
            var auditDocument = Path.Combine(directory, "restart-editor-source.pdf"); WriteHistoryAuditFixture(auditDocument, 595, 842);
            var editable = Path.Combine(directory, "restart-editor-editable-" + Guid.NewGuid().ToString("N") + ".pdf");
            // Asks the worker for an editable copy with one text mark; if the result is null, the
            // next line throws and the audit ends through the catch block.
            var createdEdit = await WorkerClient.RunAsync(new PdfRequest("edit", new[] { auditDocument }, editable, "", "", 90, 20d, "", "", null, null, new[] { new EditorMark(0, "text", 40d, 120d, 300d, 35d, "RESTART ORIGINAL", 16d, "#111827", null, 0, -1, "", "", false) }, "original"), CancellationToken.None);
            Passed(createdEdit!.Success, "actual editable PDF fixture produced by admitted worker");
            ShowLiveEditor(true); await liveEditor!.OpenAsync(editable); await PumpUiAsync();
            // The restart callback raises allowClose only for the length of the restart call and
            // then lowers it again, so later checks start with closing disallowed.
            await liveEditor.AuditRestartInlineAsync(Passed, async () => { allowClose = true; await RestartForUpdateAsync(RunningBuildLabel()); allowClose = false; });
            // Files are released and the editor reference dropped before returning to settings, so
            // later sessions do not see an open editor.
            liveEditor.ReleaseFiles(); liveEditor = null; ShowSettings(); await PumpUiAsync(); toolDrafts.Clear();

            ShowPdfReader(); await pdfReader!.OpenAsync(auditDocument, ""); await PumpUiAsync();
            Passed(!RestartHasSession, "actual reader with open PDF is not an unsaved edit");
            pdfReader.Dispose(); pdfReader = null; ShowSettings(); await PumpUiAsync();
            await AuditRestartSavedToolsAsync(auditDocument, directory, Passed);
            AuditRestartWorkStates(Passed);

            // Multi-work exact target selection without saving or discarding.
            var reviewed = "";
            // The 180-character name checks how the work dialog lays out and captures a very long
            // document name.
            var backdrop = string.Concat(new string('L', 180), ".pdf");
            var works = new[] { new RestartWork(backdrop, "Edit PDF", () => reviewed = "edit", "Pengaturan atau susunan hasil belum disimpan"), new RestartWork("B.pdf", "Gabung PDF", () => reviewed = "merge", "Pengaturan atau susunan hasil belum disimpan") };
            // chosenWork starts at the first work, so the check after the click shows that the
            // callback replaced it.
            var chosenWork = works[0]; var workDialog = BuildRestartWorkDialog(works, work => chosenWork = work); var chosen = workDialog.ShowAsync(); await PumpUiAsync();
            // Finds the target by the start of its automation name, "B.pdf,", rather than by its
            // position in the list.
            InvokeButton(DialogDescendants(workDialog).OfType<Button>().Single(b => AutomationProperties.GetName(b).StartsWith("B.pdf,", StringComparison.Ordinal)));
            Passed(chosenWork == works[1], "multiple documents can select exact review target");
            await MaybeCaptureContentAsync(DialogDescendants(workDialog).OfType<FrameworkElement>().First(e => e.Name == "BackgroundElement"), "unsaved-multiple-long-name");
            // Calling Review runs that work's delegate, which only sets reviewed; the dialog is
            // hidden, so nothing is saved or discarded.
            workDialog.Hide(); await chosen; chosenWork.Review(); Passed(reviewed == "merge", "selected document review routes without saving or discarding");
            // With restartRequested already set, a second request is expected to return without
            // opening a dialog or allowing the window to close.
            restartRequested = true; await RestartForUpdateAsync("20261001-110100-bbbbbbbb");
            Passed(!messageOpen && !allowClose, "repeat request gate prevents second launch");
            restartRequested = false; var missingLauncher = RestartForUpdateAsync("20261001-110100-bbbbbbbb"); await PumpUiAsync();
            // Preparation may take more than one settle, so the audit polls for the failure dialog
            // up to 20 times before asserting.
            for (var span = 0; span < 20 && FindOpenDialog().Title as string != "Aplikasi tetap terbuka"; span++) { await PumpUiAsync(); }
            Passed(FindOpenDialog().Title as string == "Aplikasi tetap terbuka" && !allowClose, "missing launcher fails without closing old instance"); FindOpenDialog().Hide();
            await missingLauncher; Passed(!restartRequested && !allowClose, "failed preparation can be retried safely");
            // A LIMIT line does not start with FAIL, so it has no effect on the exit code.
            report.Add("LIMIT Native renders use synthetic staged version and isolated preference/library paths. Physical Esc, mouse/touchpad and screen-reader UAT remain manual.");
        }
        catch (Exception exception) { report.Add("FAIL " + exception.GetType().Name + ": " + exception.Message); }
        // Reached whether or not an exception occurred, so a partial report is still written in
        // check order.
        File.WriteAllLines(Path.Combine(directory, "audit.txt"), report);
        Environment.ExitCode = report.Any(r => r.StartsWith("FAIL", StringComparison.Ordinal)) ? 1 : 0;
    }
}
