/*
 * Decides whether the app holds unsaved work that a restart would lose, and lists that work for
 * review. Each tool draft and the page organizer are compared with a JSON checkpoint when one
 * exists, or with their default settings before any save. RestartPendingWork combines those checks
 * with the live editor's session into RestartWork rows whose review actions reopen the work.
 * MarkRestartToolSaved and restartSavedLayout hold the checkpoints, while removedToolInputs and
 * toolSessionSecrets add cases the comparison alone would miss. The three audit methods drive
 * these paths and the result screen's actions, reporting through a check callback or an audit.txt
 * file.
 */
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Button = Microsoft.UI.Xaml.Controls.Button;
using ComboBox = Microsoft.UI.Xaml.Controls.ComboBox;
using ContentDialog = Microsoft.UI.Xaml.Controls.ContentDialog;
using DragEventArgs = Microsoft.UI.Xaml.DragEventArgs;
using ListViewSelectionMode = Microsoft.UI.Xaml.Controls.ListViewSelectionMode;

namespace Obsabex.Garnotia.Desktop.App;

sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds the checkpoint string compared in RestartToolChanged. Fields a tool does not use are
    /// pinned to constants (empty pages and text, rotation 0, margin 20, quality "original"), so
    /// leftover values never make two states differ. For example, a rotation of 90 on a watermark
    /// draft still serializes as 0. Merge angles are stored per file in draft order, and the split
    /// settings are nested as their own JSON string.
    /// </summary>
    string RestartToolState(string id, ToolDraft draft) =>
        JsonSerializer.Serialize(new
        {
            draft.Files,
            draft.Output,
            Pages = id is "remove" or "extract" or "rotate" or "watermark" or "numbers" or "crop" or "pdf-jpg" ? draft.Pages : "",
            Text = id == "watermark" ? draft.Text : "",
            Rotation = id == "rotate" ? draft.Rotation : 0,
            Margin = id == "crop" ? draft.Margin : 20d,
            Quality = id is "images" or "pdf-jpg" ? draft.Quality : "original",
            MergeAngles = id == "merge" ? draft.Files.Select(p => mergeAngles.GetValueOrDefault(p)).ToArray() : [],
            Angle = id == "pdf-jpg" ? jpgAngle : 0,
            Split = id == "split" ? JsonSerializer.Serialize(new {
                Source = splitSource,
                Mode = splitMode,
                Step = splitStep,
                Combine = splitCombine,
                Selection = splitSelection,
                Ranges = splitRanges
            }) : ""
        });

    /// <summary>
    /// True when the output name was typed by the user: it is non-empty and matches none of the
    /// defaults "hasil-&lt;id&gt;" with .pdf, .zip or .jpg, nor the name recorded for the tool in
    /// automaticOutputNames. For id "crop", "hasil-crop.pdf" is not custom while "laporan.pdf" is,
    /// and an empty name is never custom.
    /// </summary>
    bool CustomRestartOutput(string id, string output) =>
        output.Length > 0 &&
        output != "hasil-" + id + ".pdf" &&
        output != "hasil-" + id + ".zip" &&
        output != "hasil-" + id + ".jpg" &&
        output != automaticOutputNames.GetValueOrDefault(id);

    /// <summary>
    /// Decides whether one tool's draft would be lost. A removed input always counts, and a saved
    /// checkpoint takes precedence over the default-based heuristic below.
    /// </summary>
    bool RestartToolChanged(string id, ToolDraft draft)
    {
        if (removedToolInputs.Contains(id)) return true;

        // Once a tool is saved, its complete current input/settings/output form
        // becomes the checkpoint. Duplicates and ordering edits must be guarded
        // even when they were seeded before the first save.
        if (restartSavedTools.TryGetValue(id, out var saved))
            return saved != RestartToolState(id, draft);

        // Before any save, each clause tests one setting against its default, and only for tools
        // that use that setting. The settings are: more than one file for merge or images, any
        // non-zero merge angle, a non-empty page selection, watermark text, rotation other than 0,
        // margin other than 20, quality other than "medium", a JPG angle, or split settings that
        // leave step mode with the single range SplitRange(1, splitCount). The `is` patterns bind
        // tighter than &&, so each clause reads as (tool matches) && (value differs).
        // splitRanges.Count != 1 is tested first, so splitRanges[0] is never read from an empty
        // list.
        return CustomRestartOutput(id, draft.Output) ||
            id is "merge" or "images" && draft.Files.Length > 1 ||
            id == "merge" && draft.Files.Any(p => mergeAngles.GetValueOrDefault(p) != 0) ||
            id is "remove" or "extract" or "rotate" or "watermark" or "numbers" or "crop" or "pdf-jpg" && draft.Pages.Length > 0 ||
            id == "watermark" && draft.Text.Length > 0 ||
            id == "rotate" && draft.Rotation != 0 ||
            id == "crop" && draft.Margin != 20 ||
            id is "images" or "pdf-jpg" && draft.Quality != "medium" ||
            id == "pdf-jpg" && jpgAngle != 0 ||
            id == "split" && splitSource is not null && (splitMode != SplitMode.Step || splitCombine ||
                splitSelection.Length > 0 || splitRanges.Count != 1 ||
                splitRanges[0] != new SplitRange(1, splitCount));
    }

    /// <summary>
    /// Serializes the organizer as its sources, its page order with rotations, and its output name.
    /// While the organizer is visible, the name comes from the text box; otherwise it comes from
    /// the stored organizerOutput.
    /// </summary>
    string RestartLayoutState() =>
        JsonSerializer.Serialize(new
        {
            Sources = organizerSources.ToArray(),
            Pages = pageLayout.Select(p => new { p.Source, p.Page, p.Rotation }),
            Output = organizerVisible ? outputName.Text : organizerOutput
        });

    /// <summary>
    /// Follows the same pattern as RestartToolChanged: a stored layout checkpoint is compared
    /// exactly. Without one, an empty organizer is unchanged, and any other layout counts as
    /// changed unless it is a single source shown untouched.
    /// </summary>
    bool RestartLayoutChanged()
    {
        if (restartSavedLayout is not null) return restartSavedLayout != RestartLayoutState();
        if (organizerSources.Count == 0 && pageLayout.Count == 0) return false;
        // With several sources, or one source whose original page count was never recorded, the
        // untouched layout cannot be rebuilt, so the layout is treated as changed.
        if (organizerSources.Count != 1 ||
            !restartSourcePageCounts.TryGetValue(organizerSources[0], out var originalPages))
            return true;
        // The untouched layout places page i of source 0 at position i with no rotation. For a
        // two-page source, reversing the order puts page 1 at position 0, so the Where clause
        // matches and the layout counts as changed.
        return pageLayout.Count != originalPages ||
            pageLayout.Where((p, i) => p.Source != 0 || p.Page != i || p.Rotation != 0).Any() ||
            CustomRestartOutput("organize", organizerVisible ? outputName.Text : organizerOutput);
    }

    /// <summary>
    /// Call this only while the tool's controls are active, because the checkpoint is taken from
    /// CurrentToolDraft. It also clears the removed-input flag and drops any retained password, so
    /// neither keeps the tool listed.
    /// </summary>
    void MarkRestartToolSaved(string id)
    {
        removedToolInputs.Remove(id);
        toolSessionSecrets.Remove(id);
        restartSavedTools[id] = RestartToolState(id, CurrentToolDraft());
    }

    /// <summary>
    /// Collects unsaved work as RestartWork rows: the live editor's session, the organizer layout,
    /// then each tool draft. Each row carries a display name, the area's label, an action that
    /// reopens the work for review, and a detail line.
    /// </summary>
    List<RestartWork> RestartPendingWork()
    {
        var work = new List<RestartWork>();
        if (liveEditor?.RestartHasSession == true)
            work.Add(new(liveEditor.RestartDocumentName, "Edit PDF", () =>
            {
                ShowLiveEditor(true);
                liveEditor.ReviewRestartWork();
            }, "Edit teks/objek atau gerakan editor belum disimpan"));
        if (RestartLayoutChanged())
            work.Add(new(organizerSources.Count > 0
                    ? string.Join(", ", organizerSources.Take(3).Select(Path.GetFileName))
                    : "Susunan halaman PDF", "Atur halaman PDF",
                () =>
                {
                    // openingEmptyInput is held true only while the organizer opens, and the
                    // finally block resets it even if ShowOrganizer throws.
                    openingEmptyInput = true;
                    try { ShowOrganizer(); }
                    finally { openingEmptyInput = false; }
                }, "Pengaturan atau susunan hasil belum disimpan"));
        // Copies the stored drafts so the open tool's live draft can be merged in without writing
        // to toolDrafts.
        var drafts = new Dictionary<string, ToolDraft>(toolDrafts);
        // The on-screen controls replace the stored draft only when they belong to the selected
        // tool, that tool's session is not closed, and the current screen shows it; otherwise the
        // stored draft is used as is.
        if (selected is { Id: not "edit" and not "organize" } &&
            activeToolControls == selected.Id &&
            !closedToolSessions.Contains(selected.Id) &&
            screenIndex >= 0 && screens[screenIndex].Tool == selected.Id)
            drafts[selected.Id] = CurrentToolDraft();
        foreach (var (id, _) in drafts)
        {
            // Editor restart is checked from its retained native editor state.
            // Document-close bookkeeping is never restartable work.
            if (id is "edit" or "organize" || closedToolSessions.Contains(id)) continue;
            // Drafts for ids missing from the catalog, or for unavailable tools, are not reported.
            var tool = ToolCatalog.All.FirstOrDefault(t => t.Id == id);
            if (tool is null || !tool.Available) continue;
            // Passwords come from the live boxes when the tool is open, and otherwise from the
            // copy kept in toolSessionSecrets.
            var retainedSecret = activeToolControls == id && selected?.Id == id
                ? CurrentSessionSecret(id)
                : toolSessionSecrets.GetValueOrDefault(id);
            var secretProvided = retainedSecret is not null &&
                (retainedSecret.Password.Length > 0 || retainedSecret.NewPassword.Length > 0);
            // A password typed before files are selected counts as work too,
            // so an interruption will not erase it.
            var draft = drafts[id];
            if (!secretProvided && !RestartToolChanged(id, draft)) continue;
            // Row names show at most three file names without their folders, so full paths never
            // appear in the dialog. With no files, the text says whether the inputs were removed.
            var name = draft.Files.Length > 0
                ? string.Join(", ", draft.Files.Take(3).Select(Path.GetFileName))
                : removedToolInputs.Contains(id) ? "Susunan input · semua file dikeluarkan" :
                "Pengaturan hasil";
            // Detail priority: a typed password first, then removed inputs, then a change since a
            // saved checkpoint, and otherwise unsaved settings.
            var detail = secretProvided
                ? "Kata sandi pemrosesan diisi; hasil belum disimpan"
                : removedToolInputs.Contains(id)
                ? "Input dikeluarkan; susunan draf belum disimpan"
                : restartSavedTools.ContainsKey(id) ? "Perubahan sejak hasil terakhir disimpan" :
                "Pengaturan atau susunan hasil belum disimpan";
            work.Add(new RestartWork(name, CatalogName(tool), () =>
            {
                // If the tool is already open and its workspace is loaded, review only focuses the
                // run button, so nothing is reloaded.
                if (activeToolControls == id && selected?.Id == id && toolWorkspace.IsLoaded)
                {
                    run.Focus(FocusState.Programmatic);
                    return;
                }
                // The secret is read again when review runs rather than when the list was built,
                // so the latest password is the one restored.
                var secret = activeToolControls == id && selected?.Id == id
                    ? CurrentSessionSecret(id)
                    : toolSessionSecrets.GetValueOrDefault(id);
                openingEmptyInput = true;
                try
                {
                    ShowTool(tool);
                    if (secret is not null)
                    {
                        // Split has its own password box; every other tool restores both the
                        // current and the new password.
                        if (id == "split") splitPassword.Password = secret.Password;
                        else
                        {
                            password.Password = secret.Password;
                            newPassword.Password = secret.NewPassword;
                        }
                    }
                }
                finally { openingEmptyInput = false; }
            }, detail));
        }
        return work;
    }

    /// <summary>
    /// Runs an end-to-end check on the real watermark tool and organizer, using the source file in
    /// directory and reporting each step through check. It ends by clearing the tool, organizer and
    /// home state it filled.
    /// </summary>
    async Task AuditRestartSavedToolsAsync(string source, string directory, Action<bool, string> check)
    {
        // Results are written into directory through the folder field.
        folder = directory;
        openingEmptyInput = true;
        try { ShowTool(ToolCatalog.All.First(t => t.Id == "watermark")); }
        finally { openingEmptyInput = false; }
        files.Add(source);
        watermark.Text = "TEST";
        outputName.Text = "restart-watermark.pdf";
        check(RestartHasSession, "actual watermark tool starts protected");
        // The next check expects ExecuteAsync to set resultPath to an existing file and to leave
        // no session warning while the source stays selected.
        await ExecuteAsync();
        check(resultPath is not null && File.Exists(resultPath) && !RestartHasSession,
            "actual successful tool export clears warning with source still selected");
        watermark.Text = "SECOND";
        check(RestartHasSession, "actual tool change after export is protected");
        ShowSettings();
        check(RestartHasSession, "actual tool change remains protected after navigation to settings");
        // Single throws unless exactly one row is pending, so this line also asserts that only the
        // watermark draft is listed.
        RestartPendingWork().Single().Review();
        check(watermark.Text == "SECOND" && files.SequenceEqual(new[] { source }),
            "review restores exact tool draft without processing it");
        var before = restartSavedTools["watermark"];
        // Pointing the input at a file that does not exist forces the export to fail; the stored
        // checkpoint string must stay identical.
        files[0] = Path.Combine(directory, "nonexistent-input.pdf");
        await ExecuteAsync();
        check(RestartHasSession && restartSavedTools["watermark"] == before,
            "failed tool export never marks current work saved");
        toolDrafts.Clear();
        restartSavedTools.Clear();
        files.Clear();
        ShowSettings();
        // Cleared again after ShowSettings so the organizer checks start with no tool drafts.
        toolDrafts.Clear();
        await OpenOrganizerFilesAsync([source]);
        check(!RestartLayoutChanged(), "actual pristine organizer import does not trigger warning");
        // `with` replaces the first page with a copy whose rotation differs, which must be enough
        // to raise the warning.
        pageLayout[0] = pageLayout[0] with { Rotation = 90 };
        check(RestartLayoutChanged(), "actual organizer rotation triggers warning");
        outputName.Text = "restart-organizer.pdf";
        await ExecuteOrganizerAsync();
        check(resultPath is not null && File.Exists(resultPath) && !RestartLayoutChanged(),
            "actual organizer save checkpoint remains clean on result screen");
        ShowSettings();
        check(!RestartLayoutChanged(), "saved organizer checkpoint remains clean after navigation");
        pageLayout[0] = pageLayout[0] with { Rotation = 180 };
        check(RestartLayoutChanged(), "later organizer edit remains guarded");
        // Resets every collection and checkpoint used above so later audits start from an empty
        // session.
        pageLayout.Clear();
        organizerSources.Clear();
        restartSourcePageCounts.Clear();
        restartSavedLayout = null;
        homeFiles.Clear();
        chosenFiles.Clear();
        files.Clear();
        toolDrafts.Clear();
        layoutUndo.Clear();
        layoutRedo.Clear();
        selected = null;
        ShowSettings();
    }

    /// <summary>
    /// Runs synthetic checks without driving the UI: per available tool, then the pending-work
    /// list, the organizer and the home screen. It writes directly into the fields and clears them
    /// afterwards.
    /// </summary>
    void AuditRestartWorkStates(Action<bool, string> check)
    {
        foreach (var tool in ToolCatalog.All.Where(t => t.Available && t.Id is not ("edit" or "organize")))
        {
            // One file, no pages or text, the default output name, rotation 0, margin 20 and
            // quality "medium" match every default in RestartToolChanged, so no tool may report
            // this draft.
            var pristine = new ToolDraft(["fixture.pdf"], "", "", "hasil-" + tool.Id + ".pdf", 0, 20d, "medium");
            check(!RestartToolChanged(tool.Id, pristine), tool.Id + " opening one document alone is not an edit");
            var custom = pristine with { Output = "custom-output.pdf" };
            check(RestartToolChanged(tool.Id, custom), tool.Id + " custom output protected");
            // Once the custom state is stored as a checkpoint, only an exact match counts as
            // saved. Returning to the pristine draft differs from the checkpoint, so it is still
            // reported.
            restartSavedTools[tool.Id] = RestartToolState(tool.Id, custom);
            check(!RestartToolChanged(tool.Id, custom), tool.Id + " saved checkpoint unblocks restart");
            check(RestartToolChanged(tool.Id, custom with { Output = "another-output.pdf" }),
                tool.Id + " change after saved checkpoint protected");
            check(RestartToolChanged(tool.Id, pristine),
                tool.Id + " returning to defaults after save still differs from saved output");
        }
        restartSavedTools.Clear();
        // Two drafts, each differing from one default (watermark text, and rotation 1), must yield
        // exactly two rows, both named by file name only.
        toolDrafts["watermark"] = new ToolDraft(["fixture.pdf"], "", "UNSAVED", "hasil-watermark.pdf", 0, 20d, "medium");
        toolDrafts["rotate"] = new ToolDraft(["fixture.pdf"], "", "", "hasil-rotate.pdf", 1, 20d, "medium");
        check(RestartPendingWork().Count == 2, "all changed tools reported across navigation");
        check(RestartPendingWork().All(w => w.Name == "fixture.pdf"),
            "dialog rows use filename only, not sensitive full paths");
        toolDrafts.Clear();
        organizerSources.Add("fixture.pdf");
        // A recorded count of 2 with the identity layout below is the untouched case. Reversing
        // it, and later comparing against a checkpoint, exercises both branches of
        // RestartLayoutChanged.
        restartSourcePageCounts["fixture.pdf"] = 2;
        pageLayout.Add(OrganizerPage.Create(0, 0, 0));
        pageLayout.Add(OrganizerPage.Create(0, 1, 0));
        organizerOutput = "hasil-organize.pdf";
        check(!RestartLayoutChanged(), "unchanged organizer source is restart-safe");
        pageLayout.Reverse();
        check(RestartLayoutChanged(), "reordered organizer protected");
        restartSavedLayout = RestartLayoutState();
        check(!RestartLayoutChanged(), "saved organizer permits restart with source still open");
        pageLayout.Reverse();
        check(RestartLayoutChanged(), "undo to original order after save is still a change");
        pageLayout.Reverse();
        pageLayout[0] = pageLayout[0] with { Rotation = 90 };
        check(RestartLayoutChanged(), "rotation after saved organizer protected");
        pageLayout[0] = pageLayout[0] with { Rotation = 0 };
        check(!RestartLayoutChanged(), "return to saved organizer state permits restart");
        pageLayout.Clear();
        organizerSources.Clear();
        restartSourcePageCounts.Clear();
        restartSavedLayout = null;
        // Home selection and undo history are filled to show that RestartHasSession ignores them.
        homeFiles.Add("fixture.pdf");
        chosenFiles.Add("fixture.pdf");
        homeUndo.Push([]);
        check(!RestartHasSession, "home selection and history do not pretend to be changed document content");
        homeFiles.Clear();
        chosenFiles.Clear();
        homeUndo.Clear();
    }

    /// <summary>
    /// Exercises the result screen's open, print and reveal actions on synthetic files in
    /// result-actions-audit under the app directory. libraryTestPath points at a file in that
    /// folder, and the collected report lines are written to audit.txt.
    /// </summary>
    internal async Task AuditResultActionsAsync()
    {
        var output = Path.Combine(AppContext.BaseDirectory, "result-actions-audit");
        Directory.CreateDirectory(output);
        libraryTestPath = Path.Combine(output, "isolated-library.json");
        libraryUnreadable = false;
        var report = new List<string>();
        // CheckAudit forwards to Check, passing the given list by reference.
        void CheckAudit(List<string> log, bool ok, string label) => Check(ok, label, ref log);
        // The tree walk, invoke and capture of this audit are the shared ones.
        IEnumerable<DependencyObject> AuditDescendants(DependencyObject start) => Descendants(start);
        void PressAuditButton(Button button) => InvokeButton(button);
        Task CaptureAuditAsync(string directory, string name) => CapturePngAsync(directory, name);
        Button[] AuditButtons(string name) => ButtonsNamed(name);
        async Task ShowAuditResultsAsync(string[] paths) { ShowUnifiedResult(paths, "Hasil sintetis", ShowHome); await SettleAsync(); }
        // The open action must show exactly that result in the reader; waits up to 15 s for it.
        async Task VerifyOpenResultAsync(List<string> log, Button open, string path)
        {
            InvokeButton(open);
            // Polls every 100 ms, at most 150 times, until the reader's source equals the path.
            for (var i = 0; i < 150 && pdfReader?.ReaderSource != path; i++) await Task.Delay(100);
            CheckAudit(log, pdfReader?.ReaderSource == path && pdfReader.Visible, "open result shows exact file in reader " + Path.GetFileName(path));
        }
        // With no printer the dialog must name the result and keep printing disabled; it is closed
        // without sending a job.
        async Task InspectAuditPrintDialogAsync(ContentDialog dialog, string path, Action<bool, string?> done)
        {
            // Pauses 300 ms before reading the dialog's text blocks. The callback receives the
            // pass flag and either a failure reason or null.
            await Task.Delay(300);
            var named = Descendants(dialog).OfType<TextBlock>().Any(t => t.Text == Path.GetFileName(path));
            done(named && !dialog.IsPrimaryButtonEnabled, !named ? "dialog does not name " + Path.GetFileName(path) : dialog.IsPrimaryButtonEnabled ? "print enabled without printer" : null);
            dialog.Hide();
        }
        try
        {
            AppWindow.Resize(new SizeInt32(1400, 1000));
            // This local folder hides the folder field for the rest of the method. The fixture
            // names contain Ω, & and brackets.
            var folder = Path.Combine(output, "Reveal fixture Ω hasil");
            Directory.CreateDirectory(folder);
            var first = Path.Combine(folder, "Hasil Ω & [01].pdf");
            var second = Path.Combine(folder, "Hasil Ω & [02].pdf");
            var original = Path.Combine(output, "synthetic-original.pdf");
            WriteHistoryAuditFixture(original, 595, 842);
            File.Copy(original, first, true);
            File.Copy(original, second, true);
            // SHA-256 hashes taken before any action are compared at the end, to confirm that no
            // action changed the source or the result files.
            var before = new[] { original, first, second }
                .Select(p => SHA256.HashData(File.ReadAllBytes(p))).ToArray();
            homeFiles.Add(original);
            chosenFiles.Add(original);
            await ShowAuditResultsAsync([first]);
            CheckAudit(report, AuditButtons("Buka hasil").Length == 1 && AuditButtons("Tampilkan di folder").Length == 1,
                "single result has one open and one exact reveal action");
            CheckAudit(report, !AuditDescendants(root).OfType<Button>().Any(b =>
                    AutomationProperties.GetName(b).Contains("Buka folder", StringComparison.Ordinal) ||
                    AutomationProperties.GetName(b).StartsWith('▱')),
                "duplicate folder button removed");
            await CaptureAuditAsync(output, "single-result");
            await VerifyOpenResultAsync(report, AuditButtons("Buka hasil")[0], first);
            CheckAudit(report, chosenFiles.Contains(original) && homeFiles.Contains(original),
                "reading result preserves original source selection");
            await ShowAuditResultsAsync([first, second]);
            CheckAudit(report, AuditButtons("Buka hasil").Length == 2 && AuditButtons("Tampilkan di folder").Length == 2 &&
                    AuditButtons("Cetak hasil ini").Length == 2,
                "multiple results expose separate actions per file");
            await CaptureAuditAsync(output, "multiple-results");
            await VerifyOpenResultAsync(report, AuditButtons("Buka hasil")[1], second);
            var printChecked = false;
            string? printFailure = null;
            // An empty printer list and a dialog hook make the print action open its dialog with
            // no printer; the hook records the outcome into printChecked and printFailure.
            auditPrintPrinters = () => [];
            auditPrintDialog = dialog => InspectAuditPrintDialogAsync(dialog, second, (ok, failure) =>
            {
                printChecked = ok;
                printFailure = failure;
            });
            await ShowAuditResultsAsync([first, second]);
            PressAuditButton(AuditButtons("Cetak hasil ini")[1]);
            // Waits up to 15 s for the hook to report, then up to 10 s for any open message to
            // close before the next step.
            for (var i = 0; i < 150 && !printChecked && printFailure is null; i++) await Task.Delay(100);
            CheckAudit(report, printChecked && printFailure is null,
                "existing print dialog opened without submitting a job: " + printFailure);
            for (var i = 0; i < 100 && messageOpen; i++) await Task.Delay(100);
            var missing = Path.Combine(folder, "Missing Ω.pdf");
            // A path that was never created must make each of the three actions show the not-found
            // message.
            await ShowAuditResultsAsync([missing]);
            foreach (var label in new[] { "Buka hasil", "Cetak hasil", "Tampilkan di folder" })
            {
                PressAuditButton(AuditButtons(label)[0]);
                await Task.Delay(100);
                CheckAudit(report, AuditDescendants(root).OfType<TextBlock>()
                        .Any(t => t.Text.Contains("File hasil tidak ditemukan", StringComparison.Ordinal)),
                    "missing output visibly rejected by " + label);
            }
            await CaptureAuditAsync(output, "missing-output");
            var nonPdf = Path.Combine(folder, "Hasil Ω.txt");
            File.WriteAllText(nonPdf, "Synthetic result fixture");
            await ShowAuditResultsAsync([nonPdf]);
            // A text result keeps the open action ("↗  Buka file") and the reveal action, but has
            // no print button.
            CheckAudit(report, AuditButtons("↗  Buka file").Length == 1 && AuditButtons("Cetak hasil").Length == 0 &&
                    AuditButtons("Tampilkan di folder").Length == 1,
                "non-PDF open/reveal retained without print capability");
            foreach (var (path, index) in new[] { original, first, second }.Select((p, i) => (p, i)))
                CheckAudit(report, SHA256.HashData(File.ReadAllBytes(path)).AsSpan().SequenceEqual(before[index]),
                    "source/output hash preserved " + Path.GetFileName(path));
            // Reveal needs an outside inspector. After the button is pressed, a ready marker
            // holding the result path is written, then the audit polls every 500 ms, for up to 5
            // minutes, for the inspector's completion file.
            foreach (var stage in new[] { "single", "multiple-second" })
            {
                await ShowAuditResultsAsync(stage == "single" ? [first] : [first, second]);
                PressAuditButton(AuditButtons("Tampilkan di folder")[stage == "single" ? 0 : 1]);
                await File.WriteAllTextAsync(Path.Combine(output, "reveal-" + stage + "-ready.txt"),
                    stage == "single" ? first : second);
                var inspected = Path.Combine(output, "inspection-" + stage + "-complete.txt");
                for (var i = 0; i < 600 && !File.Exists(inspected); i++) await Task.Delay(500);
                CheckAudit(report, File.Exists(inspected), "native inspection handoff completed for " + stage);
            }
            report.Add("EXTERNAL_EVIDENCE_REQUIRED Explorer selected_elements/screenshot for each stage; handoff markers/API return alone are insufficient.");
        }
        catch (Exception error)
        {
            // Any exception ends the audit with a FAIL line and sets the process exit code to 1.
            report.Add("FAIL " + error.Message);
            Environment.ExitCode = 1;
        }
        finally
        {
            // The hooks and library path are reset, and the report is written, whether the audit
            // finished or threw.
            auditPrintDialog = null;
            auditPrintPrinters = null;
            libraryTestPath = null;
            await File.WriteAllLinesAsync(Path.Combine(output, "audit.txt"), report);
        }
    }
}
