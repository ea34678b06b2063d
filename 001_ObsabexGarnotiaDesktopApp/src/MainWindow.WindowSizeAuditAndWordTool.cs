/*
 * Runs a scripted window-size audit. It resizes the main window through a list of client sizes
 * and, at each size, drives screens, tools, the reader, the editor and the print flow, saving
 * snapshots and pass/fail checks into a report. The same file also builds the Word-to-PDF input
 * workspace and provides helpers that detach shared tool controls from the visual tree. It copies
 * the current workspace files into the home and chosen lists. The `files`, `homeFiles`,
 * `chosenFiles` and `selected` fields carry state between these methods and the rest of the
 * window.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Obsabex.Garnotia.LocalPdf;
using Windows.ApplicationModel.DataTransfer;

namespace Obsabex.Garnotia.Desktop.App;

sealed partial class MainWindow
{
    /// <summary>
    /// Every step writes into the shared `checks` and `observations` lists. The `finally` block
    /// always writes the report, and the process exit code becomes 1 on an uncaught exception or on
    /// any check recorded with a "FAIL " prefix.
    /// </summary>
    internal async Task AuditWindowSizeAsync()
    {
        var output = Path.Combine(AppContext.BaseDirectory, "window-size-audit");
        Directory.CreateDirectory(output);
        // Library data written during the audit goes to a file inside the audit output folder.
        libraryTestPath = Path.Combine(output, "library.json");
        defaultFolder = "Folder audit sintetis";
        Title = "OBSABEX GARNOTIA — TASK04 SYNTHETIC WINDOW AUDIT";
        var shell = (FrameworkElement)Content;
        var observations = new List<object>();
        var checks = new List<string>();
        // The audit's steps are members of WindowSizeAuditScope, this audit's display class (MainWindow.WindowSizeAuditPrintSimulation.cs, MainWindow.NativeWindowAuditProbes.cs).
        var audit = new WindowSizeAuditScope { checks = checks, output = output, observations = observations, shell = shell, owner = this };
        // These local delegates are aliases for members of the scope object, so every step below
        // reports into the same lists and output folder.
        Func<Task> RenderedAtAsync = audit.settle;
        Func<string, FrameworkElement?, FrameworkElement?, Task> SnapshotAsync = audit.SaveProbeSurfaceAsync;
        Func<string, Task> AuditCandidateStateAsync = audit.RecordStageAsync;
        Func<int, int, Task> ResizeAndRenderAsync = audit.ResizeClientAsync;
        Action<bool, string> Check = audit.check;
        Func<string, ContentDialog, Task> CapturePrintStateAsync = audit.observeDialog;
        Action WriteWindowAuditReport = audit.save;
        try
        {
            // Waits at most 50 × 100 ms = 5 s for the XAML root. If the root is still null after
            // that, the audit carries on anyway.
            for (int i = 0; i < 50 && root.XamlRoot == null; i++) await Task.Delay(100);
            // If the presenter is not an OverlappedPresenter, this cast throws. The catch below
            // then records the exception as a failure.
            var presenter = (Microsoft.UI.Windowing.OverlappedPresenter)base.AppWindow.Presenter;
            await RenderedAtAsync();
            await SnapshotAsync("startup-maximized", null, null);
            await AuditCandidateStateAsync("01-maximized");
            // The maximized state is captured first. The window then leaves the maximized state
            // before any probe size is applied.
            presenter.Restore();
            await RenderedAtAsync();
            var source = Path.Combine(output, "Synthetic window audit.pdf");
            WriteHistoryAuditFixture(source, 595, 842);
            // The hash is compared after the probe loop to prove that no step wrote to the fixture
            // PDF.
            var sourceHash = System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(source));
            var flags = Environment.GetCommandLineArgs();
            var widths = new[] { 360, 400, 440, 480, 520, 560, 600, 640, 720, 800 };
            var heights = new[] { 280, 320, 360, 400, 440, 480, 520, 560, 600, 640 };
            // The default list holds 30 sizes: ten widths at height 800, ten heights at width 800,
            // and ten mixed pairs. For example, the first entry is (360, 800) and the eleventh is
            // (800, 280).
            var probes = widths.Select(w => (w, 800)).Concat(heights.Select(h => (800, h)))
                .Concat(new[] { (480, 480), (520, 480), (560, 480), (600, 480), (640, 480),
                    (560, 520), (600, 520), (640, 520), (640, 560), (720, 560) })
                .ToArray();
            // Each flag replaces the whole probe list. The flags are tested in this order, so if
            // several are passed the last one matched wins, and `--window-final` overrides the
            // other three.
            if (flags.Contains("--window-inventory"))
                probes = new[] { (480, 640), (500, 620), (520, 620), (520, 640),
                    (560, 640) };
            if (flags.Contains("--window-search"))
                probes = new[] { (480, 640), (520, 640), (560, 640), (600, 640),
                    (640, 640), (640, 680), (640, 720), (640, 760), (640, 800),
                    (720, 720), (800, 680), (800, 720), (800, 760), (960, 640),
                    (960, 680), (960, 720) };
            if (flags.Contains("--window-candidate"))
                probes = new[] { (600, 760), (640, 740), (640, 760),
                    (640, 800), (800, 760), (960, 640) };
            if (flags.Contains("--window-final"))
                probes = [(640, 760)];
            foreach (var (width, height) in probes)
            {
                await ResizeAndRenderAsync(width, height);
                // Only the inventory and final modes walk every screen, tool intake, workspace,
                // history, result and organizer view. The other modes exercise only the reader,
                // editor and print steps.
                if (flags.Contains("--window-inventory") ||
                    flags.Contains("--window-final"))
                {
                    foreach (var screen in new (string, Action)[]
                    {
                        ("home", ShowHome),
                        ("catalog", ShowCatalog),
                        ("favorites", ShowFavorites),
                        ("storage", ShowSecured),
                        ("assistant", ShowAssistant),
                        ("admin", ShowAdmin),
                        ("help", ShowHelp),
                        ("settings", ShowSettings),
                        ("reader-landing", () => ShowPdfReader(false))
                    })
                    {
                        screen.Item2();
                        await RenderedAtAsync();
                        await SnapshotAsync(screen.Item1, null, null);
                    }
                    foreach (var tool in ToolCatalog.All)
                    {
                        ShowEmptyTool(tool);
                        await RenderedAtAsync(); await SnapshotAsync("intake-" + tool.Id, null, null);
                    }
                    // Unavailable tools and the "edit" tool are skipped. `openingEmptyInput` is
                    // set only around ShowTool and is reset in `finally` even if ShowTool throws.
                    // The fixture is then added as the single file, except for the "word-pdf" and
                    // "images" tools, which get an empty list.
                    foreach (var tool in ToolCatalog.All.Where(t => t.Available && t.Id != "edit"))
                    {
                        openingEmptyInput = true;
                        try { ShowTool(tool); } finally { openingEmptyInput = false; }
                        files.Clear();
                        if (tool.Id is not ("word-pdf" or "images")) files.Add(source);
                        await Task.Delay(650);
                        await RenderedAtAsync(); await SnapshotAsync("workspace-" + tool.Id, null, null);
                    }
                    savedJobs.Clear();
                    // Adds 40 synthetic saved jobs, each one minute older than the one before it
                    // (i = 0 is now, i = 39 is 39 minutes earlier), so the history gallery has a
                    // full list to lay out.
                    for (int i = 0; i < 40; i++)
                        savedJobs.Add(new SavedJob(Guid.NewGuid(), DateTimeOffset.Now.AddMinutes(-i),
                            "merge", new[] { source }, "Synthetic " + i));
                    BuildHistoryGallery();
                    await RenderedAtAsync();
                    await SnapshotAsync("history-populated", null, null);
                    await OpenInternalPdfAsync(source);
                    // Waits for the pending history preview render, if there is one, so the
                    // snapshot shows a rendered page.
                    if (historyReaderRender != null) await historyReaderRender;
                    await SnapshotAsync("history-preview", null, null);
                    CloseHistoryPreview();
                    ShowUnifiedResult(new[] { source }, "Hasil sintetis · File tetap di perangkat",
                        ShowHome);
                    await RenderedAtAsync(); await SnapshotAsync("result-single", null, null);
                    ShowUnifiedResult(new[] { source, source }, "Dua hasil sintetis", ShowHome);
                    await RenderedAtAsync(); await SnapshotAsync("result-multiple", null, null);
                    homeFiles.Clear(); chosenFiles.Clear(); homeFiles.Add(source);
                    chosenFiles.Add(source); ShowOrganizer();
                    // Waits at most 100 × 100 ms = 10 s while the organizer import is still
                    // running, then snapshots whatever state it has reached.
                    for (int i = 0; i < 100 && importing; i++) await Task.Delay(100);
                    await RenderedAtAsync(); await SnapshotAsync("organizer-loaded", null, null);
                }
                await OpenPdfReaderAsync(source, false);
                await RenderedAtAsync(); await SnapshotAsync("reader-loaded", null, pdfReader.ReadingViewport);
                if (flags.Contains("--window-search") || flags.Contains("--window-candidate") ||
                    flags.Contains("--window-final"))
                {
                    var hits = await pdfReader.WindowAuditSearchAsync();
                    await RenderedAtAsync();
                    // The search must return at least six hits at this size for the check to pass.
                    Check(hits >= 6, "real search populated result list " + width + "x" + height);
                    await SnapshotAsync("reader-search-expanded", null, pdfReader.ReadingViewport);
                    if (flags.Contains("--window-candidate"))
                        await AuditCandidateStateAsync("candidate-search-" + width + "x" + height);
                    if (flags.Contains("--window-final"))
                        await AuditCandidateStateAsync("final-search-minimum");
                    // Extra stage records are taken only at these three sizes, and only when the
                    // chosen probe list contains them.
                    if ((width == 520 && height == 640) || (width == 640 && height == 800) ||
                        (width == 800 && height == 760))
                        await AuditCandidateStateAsync("search-" + width + "x" + height);
                    pdfReader.WindowAuditClearSearch();
                }
                await OpenEditorDocumentAsync(source);
                await RenderedAtAsync();
                liveEditor.ResponsiveDraft();
                await SnapshotAsync("editor-draft", null, liveEditor.ResponsiveViewport);
                // The draft state and selection are recorded, the window is grown by 30 px in each
                // direction and shrunk back, and then all three values are compared. For example,
                // 640×760 becomes 670×790 and then 640×760 again. The check also requires the
                // editor to still be Dirty.
                var editStateBeforeResize = liveEditor.ResponsiveState;
                var editSelectionBeforeResize = liveEditor.ResponsiveSelection;
                await ResizeAndRenderAsync(width + 30, height + 30);
                await ResizeAndRenderAsync(width, height);
                Check(liveEditor.ResponsiveState == editStateBeforeResize &&
                    liveEditor.ResponsiveSelection == editSelectionBeforeResize &&
                    liveEditor.Dirty, "resize preserves draft " + width + "x" + height);
                liveEditor.Restore(false);
                ShowHome();
                // The hooks make the print flow see no printers and send its dialog to the scope's
                // probe with the current size. They are cleared right after the call and again in
                // `finally`, so a throw cannot leave them set.
                auditPrintPrinters = () => [];
                auditPrintDialog = dialog => audit.ProbePrintDialogAsync(dialog, width, height);
                await ShowPrintAsync(source, "Synthetic audit · No jobs", 0);
                auditPrintPrinters = null; auditPrintDialog = null;
                if (flags.Contains("--window-final"))
                    await AuditWindowPrintStatesAsync(source, Check, CapturePrintStateAsync);
                // An editor stage is recorded only at these three sizes.
                if ((width == 640 && height == 560) || (width == 480 && height == 480) ||
                    (width == 520 && height == 640))
                {
                    await OpenEditorDocumentAsync(source);
                    await AuditCandidateStateAsync("editor-" + width + "x" + height);
                    liveEditor.Restore(false);
                }
            }
            Check(sourceHash.SequenceEqual(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(source))), "source unchanged");
            if (flags.Contains("--window-final"))
            {
                // Resizes to one pixel below, exactly at, and one pixel above the policy minimum.
                // The expected size is minimum + max(0, delta), so a request of minimum − 1 must
                // land on the minimum itself, while minimum + 1 is kept as asked.
                var minimum = windowSizePolicy.Minimum;
                foreach (var delta in new[] { -1, 0, 1 })
                {
                    base.AppWindow.Resize(new Windows.Graphics.SizeInt32(
                        minimum.Width + delta, minimum.Height + delta));
                    await RenderedAtAsync();
                    Check(base.AppWindow.Size.Width == minimum.Width + Math.Max(0, delta) &&
                        base.AppWindow.Size.Height == minimum.Height + Math.Max(0, delta),
                        "native boundary min " + delta);
                    await SnapshotAsync("native-boundary-" + delta, null, null);
                }
                // Reopens the editor with a draft and checks that the native interaction stage
                // leaves the draft state, selection and Dirty flag unchanged.
                await OpenEditorDocumentAsync(source);
                liveEditor.ResponsiveDraft();
                var editState = liveEditor.ResponsiveState;
                var editSelection = liveEditor.ResponsiveSelection;
                await AuditCandidateStateAsync("final-native-editor");
                Check(liveEditor.ResponsiveState == editState &&
                    liveEditor.ResponsiveSelection == editSelection && liveEditor.Dirty,
                    "native interaction preserves draft and selection");
                await SnapshotAsync("native-after-interaction", null,
                    liveEditor.ResponsiveViewport);
                liveEditor.Restore(false);
            }
            // Ends at 640×560 on the catalog and records a final stage. The check then confirms
            // that the presenter still has its title bar, border, resizing, minimize and maximize.
            await ResizeAndRenderAsync(640, 560);
            ShowCatalog();
            await AuditCandidateStateAsync("02-native-restored");
            Check(presenter.HasTitleBar && presenter.HasBorder && presenter.IsResizable && presenter.IsMinimizable && presenter.IsMaximizable, "caption and controls retained");
        }
        catch (Exception error) { checks.Add("FAIL exception " + error); Environment.ExitCode = 1; }
        finally
        {
            // The print hooks are cleared here again because an exception may have skipped the
            // reset inside the loop.
            auditPrintPrinters = null; auditPrintDialog = null;
            WriteWindowAuditReport();
            // Matching uses an ordinal, case-sensitive "FAIL " prefix. Checks that do not start
            // with it leave the exit code untouched.
            if (checks.Any(check => check.StartsWith("FAIL ", StringComparison.Ordinal))) Environment.ExitCode = 1;
        }
    }

    /// <summary>
    /// Points library storage at a separate file under the application base directory before a Word
    /// audit runs.
    /// </summary>
    internal static void PrepareWordAuditStorage()
    {
        libraryTestPath = Path.Combine(AppContext.BaseDirectory, "word-audit-library.json");
    }

    /// <summary>
    /// Rebuilds the input area from scratch. It clears the old preview and choice references and
    /// adds pick and paste buttons, the source panel and a drop target. It also inserts a notice at
    /// the top of the options panel.
    /// </summary>
    void BuildWordWorkspace(StackPanel inputArea)
    {
        sourcePreviewHost = null; sourceChoice = null; inputArea.Children.Clear();
        inputArea.Children.Add(Copy("Satu DOCX lokal · A4 portrait")); 
        var chooser = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        chooser.Children.Add(ActionButton("Pilih DOCX", async () => await PickFilesAsync()));
        chooser.Children.Add(ActionButton("Tempel file", async () => await PasteWordAsync()));
        inputArea.Children.Add(chooser);
        wordSources = new StackPanel { Spacing = 12 }; inputArea.Children.Add(wordSources); RefreshWordSource();
        var drop = new Border { Child = Copy("Tarik satu file DOCX ke sini"), Padding = new Thickness(24), Background = Brush(237, 243, 251), CornerRadius = new CornerRadius(12), AllowDrop = true };
        AutomationProperties.SetName(drop, "Area drop satu dokumen Word DOCX");
        // The drop is accepted as a copy only when no operation is active and the payload carries
        // storage items. Otherwise the drop is refused.
        drop.DragOver += (_, e) => e.AcceptedOperation = active == null && e.DataView.Contains(StandardDataFormats.StorageItems) ? DataPackageOperation.Copy : DataPackageOperation.None;
        drop.Drop += async (_, e) => await AcceptWordDropAsync(await e.DataView.GetStorageItemsAsync());
        inputArea.Children.Add(drop);
        inputArea.Children.Add(Copy("Pratinjau PDF tersedia setelah konversi berhasil. Dokumen Word dibuka read-only dalam proses milik aplikasi; file asli tetap utuh.", 13));
        toolOptions.Children.Insert(0, Copy("Memerlukan Microsoft Word lokal terpasang, berlisensi, dan versi yang telah diverifikasi. Tidak ada upload dokumen. Font/layout dapat berbeda; periksa hasil. A3/Letter/landscape, DOC/DOCM, macro, link eksternal, objek tertanam dan field aktif belum didukung.", 13));
        // The run button is enabled only when a Word provider is found. When none is found, the
        // status text explains why conversion cannot run.
        run.Content = "Konversi ke PDF"; run.IsEnabled = WordReady();
        if (!run.IsEnabled) status.Text = "Provider Word yang disetujui tidak tersedia atau versinya berubah. Aplikasi tidak menginstal Word; konversi belum dapat dijalankan.";
    }
    /// <summary>
    /// Any exception thrown by the provider lookup counts as Word being unavailable, so building
    /// the workspace never fails because of the lookup.
    /// </summary>
    static bool WordReady() { try { return WordProvider.Find() != null; } catch (Exception) { return false; } }
    /// <summary>
    /// Does nothing unless the Word tool is selected and its source panel exists. Only the first
    /// file name is shown, and the remove button clears the whole file list before redrawing.
    /// </summary>
    void RefreshWordSource()
    {
        if (selected?.Id != "word-pdf" || wordSources == null) return;
        wordSources.Children.Clear();
        if (files.Count == 0) { wordSources.Children.Add(Copy("Belum ada DOCX dipilih.")); return; }
        wordSources.Children.Add(Copy(Path.GetFileName(files[0]), 17));
        wordSources.Children.Add(ActionButton("Keluarkan file", () => { files.Clear(); RefreshWordSource(); }));
    }

    /// <summary>
    /// Searches the tree depth-first and detaches the target from the first parent found. A panel's
    /// direct children are checked before descending into them. Border and ContentControl slots are
    /// cleared when they hold the target. Other element types are not searched.
    /// </summary>
    static void DetachOwned(UIElement tree, UIElement target)
    {
        if (tree is Panel panel) { if (panel.Children.Remove(target)) return; foreach (var child in panel.Children.ToArray()) DetachOwned(child, target); }
        else if (tree is Border border && border.Child is UIElement child) { if (child == target) border.Child = null; else DetachOwned(child, target); }
        else if (tree is ContentControl content && content.Content is UIElement payload) { if (payload == target) content.Content = null; else DetachOwned(payload, target); }
    }
    /// <summary>
    /// Shared controls are removed from both the workspace and the options panel, so the next tool
    /// can parent them again. The options panel itself is then detached. The organizer restore
    /// callback runs at most once and is then cleared.
    /// </summary>
    void DetachToolControls()
    {
        foreach (var item in new UIElement[] { pages, password, newPassword, outputName, watermark, margin, rotation, fileList, run, cancel, openResult, progress, status, location })
        { DetachOwned(toolWorkspace, item); DetachOwned(toolOptions, item); }
        DetachOwned(toolWorkspace, toolOptions);
        restoreOrganizerPresentation?.Invoke(); restoreOrganizerPresentation = null;
    }
    /// <summary>
    /// Does nothing when no tool is selected or the workspace is not loaded. While the organizer is
    /// visible, it collects the distinct source paths of the laid-out pages, skipping negative
    /// source indices and comparing paths case-insensitively. For example, pages that use sources
    /// 0, 0 and 1 yield two paths. Otherwise it takes the current file list.
    /// </summary>
    void CaptureWorkspaceContext()
    {
        if (selected == null || !toolWorkspace.IsLoaded) return;
        var captured = organizerVisible
            ? pageLayout.Where(p => p.Source >= 0).Select(p => organizerSources[p.Source])
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
            : files.ToArray();
        // New paths are appended to the home files only when absent, compared case-insensitively.
        // The chosen set is replaced outright by the captured paths.
        foreach (var path in captured) if (!homeFiles.Contains(path, StringComparer.OrdinalIgnoreCase)) homeFiles.Add(path);
        chosenFiles.Clear(); chosenFiles.UnionWith(captured);
    }
}
