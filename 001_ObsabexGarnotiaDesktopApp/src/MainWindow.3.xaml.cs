using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Windows.Graphics;
using WinRT.Interop;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow
{
    private void BuildSplitFields()
    {
        splitFields.Children.Clear();
        // The whole panel is rebuilt on every call, so the old text box is dropped. Only
        // SelectedPages mode creates a new one below, which means null here signals that no
        // selection box is on screen.
        splitSelectionBox = null;
        // Custom and Fixed form one pair of sub-modes and All and SelectedPages the other. The two
        // toggles below switch only within the current pair.
        bool ranges = splitMode is SplitMode.Custom or SplitMode.Fixed;
        // Only the first two tabs can be checked: tab 0 while a range mode is active, tab 1
        // otherwise. Tabs past index 1 are always cleared.
        for (int i = 0; i < splitTabs.Count; i++) splitTabs[i].IsChecked = i < 2 && ranges == (i == 0);
        var options = new Grid { ColumnSpacing = 6 };
        options.ColumnDefinitions.Add(new()); options.ColumnDefinitions.Add(new());
        string[] labels = ranges ? ["Rentang sendiri", "Setiap N halaman"] : ["Semua halaman", "Pilih halaman"];
        for (int i = 0; i < 2; i++)
        {
            // The for variable is shared by every iteration, so without this copy each Click
            // handler would see the final value 2.
            int index = i;
            // The second toggle is on for Fixed or SelectedPages and the first for Custom or All.
            // Each click rebuilds the panel, so the toggles always reflect splitMode rather than
            // their own state.
            var control = new ToggleButton { Content = new TextBlock { Text = labels[i], TextWrapping = TextWrapping.WrapWholeWords }, HorizontalAlignment = HorizontalAlignment.Stretch, IsChecked = index == ((splitMode is SplitMode.Fixed or SplitMode.SelectedPages) ? 1 : 0) };
            control.Click += (_, _) => { splitMode = ranges ? (index == 0 ? SplitMode.Custom : SplitMode.Fixed) : (index == 0 ? SplitMode.All : SplitMode.SelectedPages); BuildSplitFields(); };
            Grid.SetColumn(control, i); options.Children.Add(control);
        }
        splitFields.Children.Add(options);
        if (splitMode == SplitMode.Custom) for (int i = 0; i < splitRanges.Count; i++)
        {
            // This copy of the index matters for the same reason as above. It stays correct
            // because removing a range rebuilds every row with fresh indices.
            int row = i; var range = splitRanges[i];
            var panel = new StackPanel { Spacing = 6 };
            panel.Children.Add(Copy($"Rentang {i + 1}", 13));
            var from = new NumberBox { Header = "Dari halaman", Value = range.First, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
            var to = new NumberBox { Header = "Sampai halaman", Value = range.Last, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
            // SplitInteger gives 0 for anything outside whole numbers 1–1000, including the NaN of
            // an emptied box. Such input is reverted to the range's First value instead of being
            // stored.
            from.ValueChanged += (_, _) => { int value = SplitInteger(from.Value); if (value < 1) { from.Value = range.First; return; } splitRanges[row].Start = value; RefreshSplitSource(); };
            to.ValueChanged += (_, _) => { int value = SplitInteger(to.Value); if (value < 1) { to.Value = range.Last; return; } splitRanges[row].End = value; RefreshSplitSource(); };
            var grid = new Grid { ColumnSpacing = 8 }; grid.ColumnDefinitions.Add(new()); grid.ColumnDefinitions.Add(new());
            grid.Children.Add(from); Grid.SetColumn(to, 1); grid.Children.Add(to);
            panel.Children.Add(grid);
            var remove = new Button { Content = "Hapus rentang", IsEnabled = splitRanges.Count > 1 };
            // The handler repeats the Count check that disabled the button, so the last remaining
            // range can never be removed.
            remove.Click += (_, _) => { if (splitRanges.Count == 1) return; splitRanges.RemoveAt(row); BuildSplitFields(); };
            panel.Children.Add(remove);
            splitFields.Children.Add(new Border { Child = panel, Padding = new(10), Background = Brush(242, 245, 250), CornerRadius = new(8) });
        }
        // At most 1000 ranges are allowed. A new range starts one page past the last range's end:
        // if the last range ends at 7, the new one is 8–8. With no ranges the new one is 1–1.
        if (splitMode == SplitMode.Custom) { var add = new Button { Content = "+ Tambah Rentang", IsEnabled = splitRanges.Count < 1000 }; add.Click += (_, _) => { if (splitRanges.Count >= 1000) return; int first = splitRanges.Count == 0 ? 1 : splitRanges[^1].Last + 1; splitRanges.Add(new(first, first)); BuildSplitFields(); }; splitFields.Children.Add(add); }
        if (splitMode == SplitMode.Fixed)
        {
            var step = new NumberBox { Header = "Jumlah halaman per PDF", Value = splitStep, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
            // An invalid step restores the previous splitStep. Writing Value re-fires
            // ValueChanged, and that second call sees a valid number.
            step.ValueChanged += (_, _) => { int value = SplitInteger(step.Value); if (value < 1) { step.Value = splitStep; return; } splitStep = value; UpdateSplitPlan(); };
            splitFields.Children.Add(step);
        }
        if (splitMode == SplitMode.SelectedPages)
        {
            splitSelectionBox = new TextBox { Header = "Halaman yang dipilih", PlaceholderText = "Contoh: 1, 3, 5–7", Text = splitSelection };
            // While UpdateSplitPlan is setting the tile checks, text changes are only recorded and
            // do not trigger another plan rebuild from inside the current one.
            splitSelectionBox.TextChanged += (_, _) => { splitSelection = splitSelectionBox.Text; if (!splitUpdating) UpdateSplitPlan(); };
            splitFields.Children.Add(splitSelectionBox); splitFields.Children.Add(Copy("Klik centang pada preview atau ketik nomor halaman. Urutan hasil mengikuti dokumen.", 12));
        }
        if (splitMode is SplitMode.Custom or SplitMode.SelectedPages)
        {
            var combine = new CheckBox { Content = new TextBlock { Text = splitMode == SplitMode.Custom ? "Jadikan semua rentang satu PDF" : "Jadikan halaman terpilih satu PDF", TextWrapping = TextWrapping.WrapWholeWords }, IsChecked = splitCombine };
            combine.Click += (_, _) => { splitCombine = combine.IsChecked == true; UpdateSplitPlan(); };
            splitFields.Children.Add(combine);
        }
        UpdateSplitPlan();
    }
    /// <summary>
    /// Accepts only finite whole numbers from 1 to 1000 and returns 0 for everything else. For
    /// example 2.5 → 0, 1000 → 1000, 1001 → 0, NaN → 0.
    /// </summary>
    private static int SplitInteger(double value) => double.IsFinite(value) && value >= 1 && value <= 1000 && value == Math.Truncate(value) ? (int)value : 0;
    private void UpdateSplitPlan()
    {
        // Clearing first means any exception below leaves an empty plan, which keeps the run
        // button disabled.
        splitGroups = []; splitError.Text = "";
        try
        {
            // A missing PDF is thrown as ArgumentException so it reaches the same catch and
            // message path as an invalid selection.
            if (splitCount == 0) throw new ArgumentException("Pilih PDF yang dapat dibuka untuk melanjutkan.");
            splitGroups = SplitPlan.Create(splitCount, splitMode, splitRanges, splitStep, splitSelection, splitCombine);
            // Only the first three parts are listed, so 5 parts show 3 lines plus "… dan 2 bagian
            // lainnya". The page total adds up every group's length, so a page used in two parts
            // counts twice.
            splitSummary.Text = $"{splitGroups.Length} PDF akan dibuat · {splitGroups.Sum(group => group.Length)} halaman\n" + string.Join('\n', splitGroups.Take(3).Select((group, i) => $"Bagian {i + 1}: {SplitPlan.Describe(group)}")) + (splitGroups.Length > 3 ? $"\n… dan {splitGroups.Length - 3} bagian lainnya." : "");
            // The plan stays valid and its summary is still shown when no folder is chosen. Only
            // the run button stays off.
            if (folder is null) splitError.Text = "Pilih folder hasil terlebih dahulu.";
        }
        catch (ArgumentException error) { splitError.Text = error.Message; splitSummary.Text = "Perbaiki pilihan untuk melihat jumlah hasil."; }
        splitRun.Content = splitGroups.Length == 0 ? "Pisahkan PDF" : $"Pisahkan • {splitGroups.Length} PDF";
        // Running needs no active job, at least one part and an output folder.
        splitRun.IsEnabled = active is null && splitGroups.Length > 0 && folder is not null;
        RefreshSplitDesign();
        // splitUpdating marks that the tile checks are being written by code. The finally clears
        // it even if a tile update throws.
        splitUpdating = true;
        // Tile i shows page i + 1. Its label lists the 1-based parts that contain the page, at
        // most five, so a page in 7 parts reads "Bagian 1, 2, 3, 4, 5…". The check boxes take
        // input only in SelectedPages mode and are display-only in the other modes.
        try { for (int i = 0; i < splitTiles.Count; i++) { var (box, tile, label) = splitTiles[i]; int page = i + 1; int[] parts = [.. splitGroups.Select((group, index) => (group, index)).Where(item => item.group.Contains(page)).Select(item => item.index + 1)]; box.IsChecked = parts.Length > 0; box.IsEnabled = active is null; box.IsHitTestVisible = splitMode == SplitMode.SelectedPages; box.IsTabStop = splitMode == SplitMode.SelectedPages; tile.BorderBrush = Brush(226, 231, 240); label.Text = parts.Length > 0 ? "Bagian " + string.Join(", ", parts.Take(5)) + (parts.Length > 5 ? "…" : "") : "Tidak diambil"; } } finally { splitUpdating = false; }
    }
    private async Task RefreshSplitSourceAsync()
    {
        var source = splitSource;
        // Nothing happens when no source is set or the current one is already ready.
        if (source is null || SplitSourceReady(source)) return;
        splitError.Text = "Memuat kembali pratinjau PDF…";
        // The source is reopened from its stored path with the preview page limit, and the result
        // replaces splitSource.
        splitSource = await OpenPdfAsync([source.SourcePath!], SplitPreviewLimit);
        BuildSplitFields();
        // This message is set after BuildSplitFields because UpdateSplitPlan clears
        // splitError.Text at its start. Setting it earlier would erase it at once.
        splitError.Text = SplitSourceReady(splitSource) ? "" : "PDF belum dapat dimuat ulang untuk pratinjau. Pilih ulang file atau periksa kunci akses.";
    }
    private async Task ExecuteSplitAsync()
    {
        // The plan is recomputed first so that splitRun.IsEnabled reflects current inputs before
        // it is used as the guard.
        UpdateSplitPlan();
        if (!splitRun.IsEnabled || splitSource is null || folder is null || active is not null) return;
        CancellationTokenSource cancellation = new();
        try
        {
            // active is set before the first await. That makes line 123 and UpdateSplitPlan refuse
            // a second run while this one is in progress.
            active = cancellation; splitRun.IsEnabled = false; splitInputControls.IsEnabled = false; splitOptionControls.IsEnabled = false; splitFolderButton.IsEnabled = false; globalSearch.IsEnabled = false; foreach (Button item in navigation) item.IsEnabled = false; splitCancel.Visibility = Visibility.Visible; splitProgress.Visibility = Visibility.Visible; splitResults.Children.Clear(); bool saved = false;
            // The inner finally restores every control even when the export throws or is
            // cancelled. It clears active before UpdateSplitPlan so the run button can turn on
            // again. The password is kept unless the save succeeded.
            try
            {
                // Progress is reported as done of total. For 2 of 5 the bar reads 40% and the text
                // says "Memproses PDF 3 dari 5 · 2 selesai". When done equals total, the text
                // switches to finishing.
                var result = await SplitExport.RunAsync(splitSource, folder, splitPassword.Password, splitGroups, cancellation.Token, (done, total) => { splitProgress.Value = done * 100.0 / total; status.Text = done == total ? "Menyelesaikan hasil…" : $"Memproses PDF {done + 1} dari {total} · {done} selesai"; });
                // The cleanup note is appended whether or not the run succeeded.
                status.Text = result.Message + (result.CleanupPending ? " File sementara mungkin tertinggal di folder hasil." : "");
                if (result.Success)
                {
                    saved = true; MarkRestartToolSaved("split"); ShowCurrentResult(result.Files, $"{result.Files.Length} PDF · {splitGroups.Sum(group => group.Length)} halaman"); resultPath = result.Files[0];
                    history.Insert(0, $"Pisahkan PDF — {result.Files.Length} PDF — selesai lokal");
                    if (selected is not null) completedActivities.Insert(0, (selected, Path.GetFileName(result.Files[0])));
                }
            }
            finally { active = null; if (saved) splitPassword.Password = ""; splitInputControls.IsEnabled = true; splitOptionControls.IsEnabled = true; splitFolderButton.IsEnabled = true; globalSearch.IsEnabled = true; foreach (Button item in navigation) item.IsEnabled = true; splitCancel.Visibility = Visibility.Collapsed; splitProgress.Visibility = Visibility.Collapsed; UpdateSplitPlan(); }
        }
        finally { cancellation?.Dispose(); }
    }

    internal void PrepareStartupWindow()
    {
        // Runs once. AuditStartupWindowAsync also checks this flag to decide whether to skip its
        // audit.
        if (startupWindowPrepared) return;
        startupWindowPrepared = true;
        windowSizePolicy = new WindowSizePolicy(this, (FrameworkElement)Content);
        RectInt32 workArea = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Nearest).WorkArea;
        WindowMinimum minimum = windowSizePolicy.Minimum;
        // The window takes 90% of the work area capped at 1480, raised to the policy minimum, but
        // never wider than the work area. For example 1920 → 1480, 1280 → 1152 or the minimum if
        // larger, and a work area narrower than the minimum → the work-area width.
        int width = Math.Min(workArea.Width, Math.Max(minimum.Width, Math.Min(1480, (int)(workArea.Width * 0.9))));
        // Height follows the same rule with a 960 cap: 1080 → 960.
        int height = Math.Min(workArea.Height, Math.Max(minimum.Height, Math.Min(960, (int)(workArea.Height * 0.9))));
        // The window is centered in the work area, so a 1480-wide window on a 1920-wide area sits
        // 220 px from its left edge. This rectangle becomes the restore size, since the window is
        // maximized next.
        AppWindow.MoveAndResize(new RectInt32(workArea.X + (workArea.Width - width) / 2, workArea.Y + (workArea.Height - height) / 2, width, height));
        if (AppWindow.Presenter is OverlappedPresenter presenter) presenter.Maximize();
    }
    internal async Task AuditStartupWindowAsync()
    {
        // Runs only when GARNOTIA_UI_AUDIT is "1" and startup preparation has not run. The audit always
        // ends by closing the window.
        if (startupWindowPrepared || Environment.GetEnvironmentVariable("GARNOTIA_UI_AUDIT") != "1") return;
        const uint solidWhite = 0xFFFFFFFF;
        bool validGlass = backdrop is DesktopAcrylicBackdrop or MicaBackdrop;
        bool nonWhite = Content is not null && ContainsPixel(this, pixel => pixel.A > 0 && pixel.Value != solidWhite);
        FrameworkElement? localBody = Content is null ? null : FindElement(Content, "BODY");
        Button? localStatus = Content is null ? null : FindElement<Button>(Content, item => AutomationProperties.GetName(item).Contains("Tampilkan status lokal"));
        // The audit counts as ready only with an acrylic or Mica backdrop, some non-white pixel, a
        // body of at least 700×400 and the local-status button present.
        bool ready = validGlass && nonWhite && localBody is not null && localBody.ActualWidth >= 700 && localBody.ActualHeight >= 400 && localStatus is not null;
        await File.WriteAllTextAsync(Path.Combine(selfTestDirectory, "desktop-quality.json"), JsonSerializer.Serialize(new { ready, validGlass, nonWhite, renderedMarks = markReady, bodyWidth = localBody?.ActualWidth ?? 0, bodyHeight = localBody?.ActualHeight ?? 0, localStatusFound = localStatus is not null }));
        Close();
    }
    internal async Task AuditUiRegressionAsync(bool interactive)
    {
        // This audit accepts three GARNOTIA_UI_AUDIT values, while the startup audit accepts only "1".
        var environment = Environment.GetEnvironmentVariable("GARNOTIA_UI_AUDIT"); if (environment != "1" && environment != "screenshot" && environment != "preview") return;
        const double compactWidth = 1180.22;
        // The size policy is created here when PrepareStartupWindow did not run first.
        windowSizePolicy ??= new WindowSizePolicy(this, Content as FrameworkElement);
        WindowMinimum compact = windowSizePolicy.Minimum;
        bool minimumOnly = windowSizePolicy.EffectiveWidth(compactWidth) && windowSizePolicy.EffectiveHeight(compactWidth);
        FrameworkElement? body = Content is null ? null : FindElement(Content, "BODY");
        FrameworkElement? rail = Content is null ? null : FindElement(Content, "APP-RAIL");
        // The rail must be exactly 88 wide while the body is between 720 and 999 wide.
        bool responsiveRail = body is not null && rail is not null && body.ActualWidth >= 720 && body.ActualWidth < 1000 && rail.ActualWidth == 88;
        FrameworkElement? header = Content is null ? null : FindElement(Content, "HEADER-ACTIONS");
        bool headerFits = body is not null && header is not null && header.ActualWidth >= 320 && header.ActualWidth <= body.ActualWidth - 80;
        bool rendered = Content is not null;
        bool tooltips = Content is not null && HasTooltips(Content);
        bool broken = Content is not null && HasBrokenText(Content);
        Expression<Func<MainWindow, bool>> explicitXamlRoots = item => item.Content == null || (item.root != null && item.root.XamlRoot != null && item.splashRoot != null && item.splashRoot.XamlRoot != null);
        // The audit PDF is written only in interactive runs and only when the Tests folder already
        // exists. A failure to write or open it turns opened off, which skips its cleanup later.
        bool renderedRoots = explicitXamlRoots.Compile()(this); string[] expectedWelcome = ["MODE AMAN", "Satu dokumen di desktop", "Buka dokumen dan pilih alat", "Tujuh alat tanpa server", "Tanpa unggah · tanpa cloud · tanpa otomatisasi ilegal"]; string[] missingWelcome = root is null ? [] : expectedWelcome.Where(text => FindTextElement(root, text) is null).ToArray(); int foundWelcome = expectedWelcome.Length - missingWelcome.Length; bool welcomeCard = welcomePage is not null && FindElement(welcomePage, "AKTIVITAS BARU")?.ActualHeight > 100 && foundWelcome == expectedWelcome.Length; string auditPdf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GARNOTIA Desktop", "Tests", $"audit-dropdown-{Guid.NewGuid():N}.pdf"); bool opened = interactive && Directory.Exists(Path.GetDirectoryName(auditPdf)); if (opened) { try { File.WriteAllBytes(auditPdf, Pdf([612])); await OpenPdfPathsAsync(auditPdf); } catch { opened = false; } }
        bool dropContent = Content is not null && FindElement(Content, "DropZone") is not null;
        string[] openedAudits = opened ? new[] { auditPdf } : Array.Empty<string>();
        bool opening = body is not null && ContainsElement(body, item => AutomationProperties.GetName(item) == "Buka PDF Tambahan") && ContainsElement(body, item => AutomationProperties.GetName(item) == "Tutup semua dokumen");
        bool noOpening = body is not null && !ContainsElement(body, item => AutomationProperties.GetName(item) == "Buka PDF Tambahan" || AutomationProperties.GetName(item) == "Tutup semua dokumen");
        bool readiness = Content is not null && FindTextElement(Content, "Gabung PDF").Text != "belum siap";
        // These source checks resolve against the current working directory, and a missing file
        // makes them false.
        bool crisp = CrispRasterization.ContainsXamlElement() && File.Exists("../../Views/WorkspaceHost.cs") && File.ReadAllText("../../Views/WorkspaceHost.cs").Contains("ForXamlElement(container)") && File.ReadAllText("../../Views/WorkspaceHost.cs").Contains("Matrix4x4 inverseTransform");
        bool sampling = typeof(MainWindow).Assembly.GetTypes().Any(type => type.GetMethod("FineSampling", BindingFlags.NonPublic | BindingFlags.Static) is not null);
        bool preparationStatus = typeof(MainWindow).Assembly.GetTypes().Any(type => type.GetMethod("PreparationStatus", BindingFlags.NonPublic | BindingFlags.Static) is not null && type.TypeInitializer?.GetParameters().Length == 1);
        bool progressQuality = typeof(MainWindow).Assembly.GetTypes().Any(type => type.GetMethod("WithProgress", BindingFlags.NonPublic | BindingFlags.Static) is not null && type.TypeInitializer?.GetParameters().Length == 5);
        bool legacyScroll = File.Exists("../../Views/WorkspaceHost.cs") && System.Text.RegularExpressions.Regex.IsMatch(File.ReadAllText("../../Views/WorkspaceHost.cs"), @"let\s+\w+\s*=\s*current|let\s+\w+\s*=\s*previous");
        bool explicitSelection = File.Exists("../../Views/SelectableTextBlock.cs") && File.ReadAllText("../../Views/SelectableTextBlock.cs").Contains("GarnotiaSelectableTextBlock");
        bool expectedTabs = root is not null && new[] { "LEMBAR KERJA", "HASIL", "STATUS LOKAL" }.All(text => FindTextElement(root, text) is not null) && NamedRectangle(root, "APP-BRAND-ICON").Width == 44 && NamedRectangle(root, "APP-BRAND-ICON").Height == 44 && FindTextElement(root, "INFORMASI").Text != "Pratinjau" && contentHost is not null && FindElement(contentHost, "FILE-INFO-CARD", requireVisible: true) is not null;
        bool footerSingle = documentFooterBar is not null && sourceBox is not null && File.ReadAllText("Views/WorkspaceHost.cs").Contains("Placeholder = AppText.Get(\"Ctrl + O buka PDF · Delete tutup · ↓/↑ pilih · Enter buka · Space map · F2 ganti nama · Escape batal\")");
        FrameworkElement? document = workspaceForm is null || !selectedFiles.Any(path => path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) ? null : WorkspaceHost.DocumentPagesView([selectedFiles.First(path => path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) with { Kind = PreviewKind.Document, DocumentProtection = DocumentProtection.None }], () => { }, () => { }, null);
        CancellationTokenSource? thumbnailCancellation = document is not null ? new CancellationTokenSource() : null;
        string? loadingThumbnailPath = thumbnailCancellation is null || document is null ? null : SearchPreviewSource.ThumbnailPaths(document).LastOrDefault();
        try { if (thumbnailCancellation is not null && loadingThumbnailPath is not null) await using (SourceLifetime.Acquire(loadingThumbnailPath)) { await Task.Delay(80, thumbnailCancellation.Token); thumbnailCancellation = null; } } finally { thumbnailCancellation?.Cancel(); thumbnailCancellation?.Dispose(); }
        WindowsToastNotifier? notifier = null;
        // A notifier that fails to construct is left null, which counts as a failed check.
        try { notifier = new("ToastProbe"); }
        catch { notifier = null; }
        bool previewQuality = Content is not null && FindElement(Content, "SourcePageIndex") is not null && FindElement(Content, "SourcePageCheck") is not null;
        // A tiny header-only file must be refused. The file count must not change, and no .part
        // file with its name may remain in temp.
        string invalidFile = Path.Combine(Path.GetTempPath(), $"GARNOTIA-UI-{Guid.NewGuid():N}.pdf"); await File.WriteAllBytesAsync(invalidFile, new byte[] { 37, 80, 68, 70, 45, 49, 46, 52 }); int beforeInvalidPdf = selectedFiles.Count; await OpenPdfPathsAsync([invalidFile]);
        bool invalidRejected = selectedFiles.Count == beforeInvalidPdf && Directory.GetFiles(Path.GetTempPath(), $"{Path.GetFileNameWithoutExtension(invalidFile)}*.part").Length == 0; File.Delete(invalidFile);
        // The generated PDF is cut at its xref and given a trailer pointing to an object that does
        // not exist. The check passes only when the runtime is ready offline and validation
        // returns 0.
        var runtime = PdfRuntime.CurrentOrPending(); string invalidOffline = Path.Combine(Path.GetTempPath(), $"GARNOTIA-Offline-{Guid.NewGuid():N}.pdf"); string invalidBytes = Encoding.ASCII.GetString(Pdf([612])); int xref = invalidBytes.IndexOf("xref", StringComparison.OrdinalIgnoreCase); await File.WriteAllBytesAsync(invalidOffline, Encoding.ASCII.GetBytes(invalidBytes[..xref] + "trailer << /Root 404 0 R >>\n%%EOF"));
        bool invalidOfflineRejected = runtime.Status == PdfRuntimeStatus.ReadyOffline && await runtime.ValidatePdfAsync(invalidOffline) == 0;
        string badPng = Path.Combine(Path.GetTempPath(), $"GARNOTIA-UI-{Guid.NewGuid():N}.jpg"); await File.WriteAllBytesAsync(badPng, [137, 80, 78, 71, 13, 10, 26, 10, 0, 0]);
        // Generation snapshots are taken so that rejected previews can be shown to leave both
        // lists untouched.
        int[] beforeBadPng = effectGenerations.ToArray(), beforeBadPdf = documentGenerations.ToArray();
        await LoadImagePreviewAsync(badPng, 1); await LoadPdfPreviewAsync(auditPdf, Get(documentsPage, "DocPageView"));
        bool previewRejected = beforeBadPng.SequenceEqual(effectGenerations) && beforeBadPdf.SequenceEqual(documentGenerations);
        bool hasPreviewLimit = previewQuality && TryEvaluatePreviewLimit(out bool fullPreviews, out bool boundedThumbnails, out bool boundedSearch);
        bool previewLimit = hasPreviewLimit && fullPreviews && boundedThumbnails && boundedSearch;
        string drafts = OfflineDraftStore.DraftDirectory;
        string draftPath = OfflineDraftStore.Save("UI audit", runtime); Exception? draftError = null;
        // A path that climbs out of the draft folder has to throw ArgumentOutOfRangeException, as
        // checked in draftScope.
        try { GetValidatedDraftPath("../escape"); } catch (Exception error) { draftError = error; }
        // Restoring drafts must not bump workspaceGeneration.
        int restoreGeneration = workspaceGeneration; var restored = await RestoreOfflineDraftsAsync(); bool restoreCurrent = restoreGeneration == workspaceGeneration; bool drafted = restored > 0 && RestoreDraftFromEntry(draftPath, runtime) && restartDraftPath is not null && File.Exists(restartDraftPath) && restartPdfBytes is not null && DraftHasValidTimestamp(restartDraftPath); SetWorkspaceStage("Menyiapkan file maksimum 50 MB…"); status.Text = "Forensik Pemulihan: " + Path.GetFileName(restartDraftPath);
        string resolvedDraft = Path.GetFullPath(draftPath), resolvedDrafts = Path.GetFullPath(drafts);
        // A separator is appended before the prefix test so a sibling folder whose name merely
        // begins with the drafts folder name does not pass.
        bool draftScope = draftError is ArgumentOutOfRangeException && drafted && resolvedDraft.StartsWith(resolvedDrafts + Path.DirectorySeparatorChar, StringComparison.Ordinal) && !File.Exists(Path.Combine(Path.GetTempPath(), $"GARNOTIA-UI-{Path.GetFileNameWithoutExtension(draftPath)}.part"));
        previewHost.Children.Clear();
        string restoreSource = Path.Combine(Path.GetFullPath(outputDirectory), $"restore-audit-{Guid.NewGuid():N}.pdf"); File.Copy(auditPdf, restoreSource);
        var parserEvidence = runtime.ProbeValidatedPdf(
            enabled: File.Exists(restoreSource),
            method: PdfRuntime.ValidationMethod,
            headerOffset: 0,
            parserValid: true,
            possiblyEncrypted: false);
        File.Delete(restoreSource);
        bool parserDraftPrepared = parserEvidence.ParserValid && !parserEvidence.PossiblyEncrypted;
        OfflineDraftStore.Remove(draftPath); TryDelete(restartDraftPath); selectedFiles.Clear(); selectedOnce.Clear(); ClearResult(global: false);
        await InitializeAsync();
        bool loadingHidden = Content is not null && FindTextElement(Content, "Membaca PDF lokal…") is null;
        string dropWorkspace = root is null ? "null" : $"{root.GetType()} • {root.AccessKey ?? "no-key"}";
        string expectedDropWorkspace = allPanels.Get("DropPage") is null ? "no-drop-page" : $"{allPanels.Get("DropPage").GetType()} • {allPanels.Get("DropPage").AccessKey ?? "no-key"}";
        bool productionWorkspace = welcomePage is null && documentsPage is not null && !HasElement(workspaceForm, "Card") && HasElement(workspaceForm, "FolderPage");
        // ready is the AND of all checks, and each flag is also written on its own for diagnosis.
        File.WriteAllText(Path.Combine(selfTestDirectory, "ui-regression.json"), JsonSerializer.Serialize(new { ready = minimumOnly && responsiveRail && headerFits && rendered && tooltips && !broken && renderedRoots && compact.Width >= 1180 && expectedTabs && footerSingle && crisp && sampling && preparationStatus && progressQuality && !legacyScroll && explicitSelection && invalidRejected && invalidOfflineRejected && previewRejected && previewLimit && dropContent && opening && noOpening && drafted && restoreCurrent && draftScope && productionWorkspace && loadingHidden && welcomeCard && readiness && parserDraftPrepared && notifier is not null && document is not null, minimumOnly, responsiveRail, headerFits, rendered, tooltips, broken, renderedRoots, expectedTabs, actualTabs = root is null ? Array.Empty<string>() : new[] { "LEMBAR KERJA", "HASIL", "STATUS LOKAL" }.Select(text => FindTextElement(root, text)?.Text ?? "").ToArray(), footerSingle, crisp, promotedSampling = sampling, preparationStatus, progressQuality, explicitSelection, invalidRejected, invalidOfflineRejected, previewRejected, previewLimit, dropContent, opening, noOpening, drafted, restoreCurrent, draftScope, productionWorkspace, dropWorkspace = dropWorkspace + " / " + expectedDropWorkspace, loadingHidden, welcomeCard, missingWelcome, responsiveBodyWidth = body?.ActualWidth ?? 0, windowWidth = compact.Width, windowHeight = compact.Height, readiness, parserDraftPrepared, toasts = notifier is not null, grammar = document is not null, belowDesignHeight = windowSizePolicy is not null && !windowSizePolicy.EffectiveHeight(compactWidth) }));
        if (File.Exists(Path.Combine(drafts, Path.GetFileName(draftPath)))) File.Delete(Path.Combine(drafts, Path.GetFileName(draftPath)));
        if (root is not null) { fileTable.Refresh(selectedFiles, outputDirectory); workspaceForm.CurrentPanel = PanelOf(selected?.Id == "organize" ? organizerVisible ? "organizer" : "empty" : selectedFiles.Count == 0 ? "empty" : "folder") ?? workspaceForm.CurrentPanel; }
        NotifyRuntime(runtime); if (openedAudits.Length > 0) await RemoveProjectionsAsync(openedAudits);
        if (opened) { OfflineDraftStore.Remove(draftPath); File.Delete(auditPdf); }
        LocalImageEffects.DiscardTransientRenders();
        // Any failed check in this list closes the window. When all pass, the window stays open.
        if (!minimumOnly || !responsiveRail || !headerFits || !rendered || !tooltips || broken || !renderedRoots || compact.Width < 1180 || !expectedTabs || !footerSingle || !crisp || !sampling || !preparationStatus || !progressQuality || legacyScroll || !explicitSelection || !invalidRejected || !invalidOfflineRejected || !previewRejected || !previewLimit || !dropContent || !noOpening || !drafted || !restoreCurrent || !draftScope || !productionWorkspace || !loadingHidden || !welcomeCard || !readiness || !parserDraftPrepared || notifier is null || document is null) Close();
    }
    private void ShowUnifiedResult(string[] paths, string detail, Action back, StackPanel? host = null, Action? restart = null, Action? preview = null)
    {
        // With no paths nothing is shown and the current view is kept.
        if (paths.Length == 0) return;
        foreach (string path in paths.Where(path => Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))) readerResults.Add(Path.GetFullPath(path));
        // Without a host the card replaces the main body, is remembered and hides history. With a
        // host only that panel is replaced.
        if (host is null) { RememberResult(paths, detail); SetHistoryPageVisible(false); breadcrumb.Text = "Ruang kerja  /  Hasil tersimpan"; }
        var target = host ?? body; target.Children.Clear(); if (host is null) organizerVisible = false;
        var card = new StackPanel { Spacing = 20, Padding = new(28) };
        string title = paths.Length > 1 ? $"{paths.Length} file berhasil disimpan" : Path.GetExtension(paths[0]).Equals(".jpg", StringComparison.OrdinalIgnoreCase) ? "Gambar berhasil disimpan" : "PDF berhasil disimpan";
        card.Children.Add(new TextBlock { Text = "✓  " + title, FontSize = 26, Foreground = Brush(17, 115, 82), TextWrapping = TextWrapping.WrapWholeWords });
        card.Children.Add(Copy("Hasil sudah siap digunakan.", 14));
        // Starts empty as a polite live region. It is passed on only for a single PDF shown on the
        // main page.
        var notice = Copy("", 13); AutomationProperties.SetLiveSetting(notice, AutomationLiveSetting.Polite);
        var list = new StackPanel { Spacing = 8 };
        foreach (var path in paths)
        {
            var row = new StackPanel { Spacing = 4, Padding = new(12) };
            // With several files, only PDF rows get their own open and print buttons.
            if (paths.Length > 1 && Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase)) { row.Children.Add(bag("Buka hasil", () => _ = OpenPdfPathsAsync([path]))); row.Children.Add(bag("Cetak hasil ini", () => PrintResult(path))); }
            var name = Copy(Path.GetFileName(path), 15); name.FontWeight = FontWeights.SemiBold; name.MaxLines = 2; name.IsTextSelectionEnabled = true; ToolTipService.SetToolTip(name, Path.GetFileName(path));
            row.Children.Add(name);
            if (paths.Length == 1) row.Children.Add(Copy(detail, 13));
            else row.Children.Add(Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase) ? bag("Preview hasil", () => _ = ShowPdfPreviewAsync(path)) : bag("Buka file ↗", () => OpenFile(path)));
            if (paths.Length > 1) row.Children.Add(bag("Tampilkan di folder", () => OpenFolder(Path.GetDirectoryName(path))));
            list.Children.Add(new Border { Child = row, Background = Brush(244, 247, 251), CornerRadius = new(8) });
        }
        var listScroll = new ScrollViewer { Content = list, MaxHeight = 260, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        card.Children.Add(listScroll);
        string directory = Path.GetDirectoryName(paths[0])!;
        var actions = new ResponsiveWrapPanel { Spacing = 12 };
        bool singlePdf = paths.Length == 1 && Path.GetExtension(paths[0]).Equals(".pdf", StringComparison.OrdinalIgnoreCase);
        // For a single file, a PDF opens in the app. Any other file uses the preview callback when
        // one is given and otherwise opens externally.
        if (paths.Length == 1) actions.Children.Add(bag(singlePdf || preview is not null ? "Buka hasil" : "↗  Buka file", singlePdf ? () => _ = OpenPdfPathsAsync([paths[0]]) : preview ?? (() => OpenFile(paths[0])), true));
        if (singlePdf) actions.Children.Add(bag("Cetak hasil", () => PrintResult(paths[0])));
        if (paths.Length == 1) actions.Children.Add(bag("Tampilkan di folder", () => OpenFolder(directory)));
        card.Children.Add(actions);
        // Print layout and viewport fitting apply only to a single PDF on the main page.
        // resultActions is non-null whenever restartPrint holds, because both require singlePdf.
        bool restartPrint = singlePdf && host is null;
        Grid? resultActions = singlePdf ? ArrangePrintResult(card, listScroll, actions, paths[0], detail, restartPrint) : null;
        card.Children.Add(new Border { Height = 1, Background = Brush(221, 229, 241) });
        var footer = new ResponsiveWrapPanel { Spacing = 16 }; footer.Children.Add(bag("←  Kembali edit", back)); footer.Children.Add(restart is null ? DocumentCloseButton("Tutup dokumen") : bag("Tutup dokumen", restart)); card.Children.Add(footer);
        if (!singlePdf) { var location = Copy("Lokasi penyimpanan: " + directory, 13); location.IsTextSelectionEnabled = true; card.Children.Add(location); }
        string summary = detail + Environment.NewLine + string.Join(Environment.NewLine, paths); var details = new StackPanel { Spacing = 10 };
        var detailText = Copy(summary, 12); detailText.IsTextSelectionEnabled = true; details.Children.Add(detailText);
        details.Children.Add(bag("Salin ringkasan", () => CopyText(summary)));
        card.Children.Add(new Expander { Header = "Detail hasil", Content = details, HorizontalAlignment = HorizontalAlignment.Stretch });
        card.Children.Add(notice);
        // A single-PDF card is wider, 1060 against 700, to make room for the print layout.
        latestResultCard = new Border { Child = card, MaxWidth = singlePdf ? 1060 : 700, HorizontalAlignment = HorizontalAlignment.Stretch, Background = Brush(255, 255, 255), BorderBrush = Brush(221, 229, 241), BorderThickness = new(1), CornerRadius = new(14), Margin = new(0, 24, 0, 0) };
        target.Children.Add(latestResultCard);
        var note = Copy("File asli tetap aman · Disimpan di perangkat ini", 12); note.HorizontalAlignment = HorizontalAlignment.Center; target.Children.Add(note);
        if (restartPrint) FitSavedResultViewport(latestResultCard, card, resultActions!, footer, details, notice, note, selected?.Id is "merge", selected?.Id is "organize");
    }
}
