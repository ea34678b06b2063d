/*
 * Builds the split tool's option panel, keeps a page-group plan in step with those options, runs
 * the split export, and draws the shared "saved" card for any tool's results. BuildSplitFields
 * rebuilds every option control from the fields splitMode, splitRanges, splitStep, splitSelection
 * and splitCombine, and each control writes its edit back to those fields and calls
 * UpdateSplitPlan. UpdateSplitPlan turns them into splitGroups through SplitPlan.Create and
 * refreshes the summary, the run button and the preview tiles. ExecuteSplitAsync rechecks the
 * plan, locks the UI while `active` holds its cancellation source, and exports the groups.
 * ShowUnifiedResult shows saved files, and for a single PDF in the main body
 * FitSavedResultViewport sizes its print layout to the viewport.
 */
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
    /// <summary>
    /// Throws away and recreates the whole panel, so every mode switch, added range or removed
    /// range goes through here and ends in a plan update.
    /// </summary>
    private void BuildSplitFields()
    {
        splitFields.Children.Clear();
        // The selection box only exists in SelectedPages mode, so the reference is cleared before
        // the rebuild decides whether to create it again.
        splitSelectionBox = null;
        bool ranges = splitMode is SplitMode.Custom or SplitMode.Fixed;
        // Only the first two tabs can be checked: tab 0 in a range mode (Custom or Fixed), tab 1
        // otherwise, and any later tab is unchecked. For example, Fixed checks tab 0.
        for (int i = 0; i < splitTabs.Count; i++) splitTabs[i].IsChecked = i < 2 && ranges == (i == 0);
        var options = new Grid { ColumnSpacing = 6 };
        options.ColumnDefinitions.Add(new()); options.ColumnDefinitions.Add(new());
        string[] labels = ranges ? ["Rentang sendiri", "Setiap N halaman"] : ["Semua halaman", "Pilih halaman"];
        for (int i = 0; i < 2; i++)
        {
            // A copy is needed because the for variable is shared across iterations, so a lambda
            // capturing i would see 2 in every handler.
            int index = i;
            // Within the current pair the second toggle is checked for Fixed or SelectedPages and
            // the first for Custom or All.
            var control = new ToggleButton { Content = new TextBlock { Text = labels[i], TextWrapping = TextWrapping.WrapWholeWords }, HorizontalAlignment = HorizontalAlignment.Stretch, IsChecked = index == ((splitMode is SplitMode.Fixed or SplitMode.SelectedPages) ? 1 : 0) };
            // Maps the button's position in the current pair to a mode, then rebuilds so the
            // fields for that mode appear.
            control.Click += (_, _) => { splitMode = ranges ? (index == 0 ? SplitMode.Custom : SplitMode.Fixed) : (index == 0 ? SplitMode.All : SplitMode.SelectedPages); BuildSplitFields(); };
            Grid.SetColumn(control, i); options.Children.Add(control);
        }
        splitFields.Children.Add(options);
        if (splitMode == SplitMode.Custom) for (int i = 0; i < splitRanges.Count; i++)
        {
            // `range` is the value at build time, so a rejected entry resets the box to that value
            // rather than to a later valid edit.
            int row = i; var range = splitRanges[i];
            var panel = new StackPanel { Spacing = 6 };
            panel.Children.Add(Copy($"Rentang {i + 1}", 13));
            var from = new NumberBox { Header = "Dari halaman", Value = range.First, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
            var to = new NumberBox { Header = "Sampai halaman", Value = range.Last, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
            // SplitInteger yields 0 for anything outside whole numbers 1–1000, and that resets the
            // box. A valid value replaces only First in the stored range, through a with
            // expression, and refreshes the plan. Any ArgumentException the plan raises is shown
            // by UpdateSplitPlan.
            from.ValueChanged += (_, _) => { int value = SplitInteger(from.Value); if (value < 1) { from.Value = range.First; return; } splitRanges[row] = splitRanges[row] with { First = value }; UpdateSplitPlan(); };
            to.ValueChanged += (_, _) => { int value = SplitInteger(to.Value); if (value < 1) { to.Value = range.Last; return; } splitRanges[row] = splitRanges[row] with { Last = value }; UpdateSplitPlan(); };
            var grid = new Grid { ColumnSpacing = 8 }; grid.ColumnDefinitions.Add(new()); grid.ColumnDefinitions.Add(new());
            grid.Children.Add(from); Grid.SetColumn(to, 1); grid.Children.Add(to);
            panel.Children.Add(grid);
            // At least one range must remain: the button is disabled at one range and the handler
            // checks again.
            var remove = new Button { Content = "Hapus rentang", IsEnabled = splitRanges.Count > 1 };
            // Rebuilding after removal renumbers the rows, so the captured row indices of the
            // remaining handlers stay correct.
            remove.Click += (_, _) => { if (splitRanges.Count == 1) return; splitRanges.RemoveAt(row); BuildSplitFields(); };
            panel.Children.Add(remove);
            splitFields.Children.Add(new Border { Child = panel, Padding = new(10), Background = Brush(242, 245, 250), CornerRadius = new(8) });
        }
        // At most 1000 ranges. A new range is one page long and starts after the last range's end:
        // after 3–5 it adds 6–6, and on an empty list it adds 1–1.
        if (splitMode == SplitMode.Custom) { var add = new Button { Content = "+ Tambah Rentang", IsEnabled = splitRanges.Count < 1000 }; add.Click += (_, _) => { if (splitRanges.Count >= 1000) return; int first = splitRanges.Count == 0 ? 1 : splitRanges[^1].Last + 1; splitRanges.Add(new(first, first)); BuildSplitFields(); }; splitFields.Children.Add(add); }
        if (splitMode == SplitMode.Fixed)
        {
            var step = new NumberBox { Header = "Jumlah halaman per PDF", Value = splitStep, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
            // The page step uses the same 1–1000 whole-number check and resets to the stored step
            // on bad input.
            step.ValueChanged += (_, _) => { int value = SplitInteger(step.Value); if (value < 1) { step.Value = splitStep; return; } splitStep = value; UpdateSplitPlan(); };
            splitFields.Children.Add(step);
        }
        if (splitMode == SplitMode.SelectedPages)
        {
            splitSelectionBox = new TextBox { Header = "Halaman yang dipilih", PlaceholderText = "Contoh: 1, 3, 5–7", Text = splitSelection };
            // The text is always stored, but the plan is not rebuilt while UpdateSplitPlan has
            // splitUpdating raised for its tile refresh.
            splitSelectionBox.TextChanged += (_, _) => { splitSelection = splitSelectionBox.Text; if (!splitUpdating) UpdateSplitPlan(); };
            splitFields.Children.Add(splitSelectionBox); splitFields.Children.Add(Copy("Klik centang pada preview atau ketik nomor halaman. Urutan hasil mengikuti dokumen.", 12));
        }
        if (splitMode is SplitMode.Custom or SplitMode.SelectedPages)
        {
            // Merging into one PDF is offered only for Custom ranges and SelectedPages.
            var combine = new CheckBox { Content = new TextBlock { Text = splitMode == SplitMode.Custom ? "Jadikan semua rentang satu PDF" : "Jadikan halaman terpilih satu PDF", TextWrapping = TextWrapping.WrapWholeWords }, IsChecked = splitCombine };
            combine.Click += (_, _) => { splitCombine = combine.IsChecked == true; UpdateSplitPlan(); };
            splitFields.Children.Add(combine);
        }
        // Recomputes the plan so the summary and tiles match the controls just built.
        UpdateSplitPlan();
    }
    /// <summary>
    /// Accepts only finite whole numbers from 1 to 1000 and returns 0 otherwise. For example, 12
    /// gives 12, while 2.5, 1001 and NaN (an empty NumberBox) give 0.
    /// </summary>
    private static int SplitInteger(double value) => double.IsFinite(value) && value >= 1 && value <= 1000 && value == Math.Truncate(value) ? (int)value : 0;
    private void UpdateSplitPlan()
    {
        // Starts from no groups and no error, so a failed plan leaves zero groups and the run
        // button disabled.
        splitGroups = []; splitError.Text = "";
        try
        {
            // A zero page count goes through the same catch as an invalid plan, so its message
            // appears in splitError.
            if (splitCount == 0) throw new ArgumentException("Pilih PDF yang dapat dibuka untuk melanjutkan.");
            splitGroups = SplitPlan.Create(splitCount, splitMode, splitRanges, splitStep, splitSelection, splitCombine);
            // The page total adds up group lengths, so a page in two groups counts twice. Only the
            // first three groups are described. With 5 groups, three lines follow and then "… dan
            // 2 bagian lainnya."
            splitSummary.Text = $"{splitGroups.Length} PDF akan dibuat · {splitGroups.Sum(group => group.Length)} halaman\n" + string.Join('\n', splitGroups.Take(3).Select((group, i) => $"Bagian {i + 1}: {SplitPlan.Describe(group)}")) + (splitGroups.Length > 3 ? $"\n… dan {splitGroups.Length - 3} bagian lainnya." : "");
            // A missing output folder is reported, but the summary is kept because the plan itself
            // is valid.
            if (folder is null) splitError.Text = "Pilih folder hasil terlebih dahulu.";
        }
        catch (ArgumentException error) { splitError.Text = error.Message; splitSummary.Text = "Perbaiki pilihan untuk melihat jumlah hasil."; }
        splitRun.Content = splitGroups.Length == 0 ? "Pisahkan PDF" : $"Pisahkan • {splitGroups.Length} PDF";
        // Running needs no job in progress, at least one group and a chosen folder.
        splitRun.IsEnabled = active is null && splitGroups.Length > 0 && folder is not null;
        RefreshSplitDesign();
        // The flag is raised while tiles are updated so the selection box does not start another
        // plan update. The finally clears it even if a tile update throws.
        splitUpdating = true;
        // Each tile's page is its index plus one, and `parts` lists the 1-based numbers of the
        // groups holding that page. For example, page 4 in groups 1 and 3 shows "Bagian 1, 3".
        // More than five numbers end with "…". The checkboxes can be clicked only in SelectedPages
        // mode.
        try { for (int i = 0; i < splitTiles.Count; i++) { var (box, tile, label) = splitTiles[i]; int page = i + 1; int[] parts = [.. splitGroups.Select((group, index) => (group, index)).Where(item => item.group.Contains(page)).Select(item => item.index + 1)]; box.IsChecked = parts.Length > 0; box.IsEnabled = active is null; box.IsHitTestVisible = splitMode == SplitMode.SelectedPages; box.IsTabStop = splitMode == SplitMode.SelectedPages; tile.BorderBrush = Brush(226, 231, 240); label.Text = parts.Length > 0 ? "Bagian " + string.Join(", ", parts.Take(5)) + (parts.Length > 5 ? "…" : "") : "Tidak diambil"; } } finally { splitUpdating = false; }
    }
    private async Task ExecuteSplitAsync()
    {
        // Recomputes the plan before the guard, so a stale plan or button state cannot start a
        // run.
        UpdateSplitPlan();
        if (!splitRun.IsEnabled || splitSource is null || folder is null || active is not null) return;
        CancellationTokenSource cancellation = new();
        try
        {
            // Setting `active` marks a run in progress: UpdateSplitPlan then keeps the run button
            // and tiles disabled, and a second call returns at the guard above.
            active = cancellation; splitRun.IsEnabled = false; splitInputControls.IsEnabled = false; splitOptionControls.IsEnabled = false; splitFolderButton.IsEnabled = false; globalSearch.IsEnabled = false; foreach (Button item in navigation) item.IsEnabled = false; splitCancel.Visibility = Visibility.Visible; splitProgress.Visibility = Visibility.Visible; splitResults.Children.Clear(); bool saved = false;
            try
            {
                // The progress callback sets percent as done*100/total and names the next file.
                // For example, done 2 of 5 gives 40% and "Memproses PDF 3 dari 5 · 2 selesai".
                var result = await SplitExport.RunAsync(splitSource, folder, splitPassword.Password, splitGroups, cancellation.Token, (done, total) => { splitProgress.Value = done * 100.0 / total; status.Text = done == total ? "Menyelesaikan hasil…" : $"Memproses PDF {done + 1} dari {total} · {done} selesai"; });
                // The cleanup note is appended whenever the export reports leftover temporary
                // files, whether or not it succeeded.
                status.Text = result.Message + (result.CleanupPending ? " File sementara mungkin tertinggal di folder hasil." : "");
                if (result.Success)
                {
                    // The password is cleared in the finally only when this flag is set, so a
                    // failed or cancelled run keeps it for a retry.
                    saved = true; MarkRestartToolSaved("split"); ShowCurrentResult(result.Files, $"{result.Files.Length} PDF · {splitGroups.Sum(group => group.Length)} halaman"); resultPath = result.Files[0];
                    history.Insert(0, $"Pisahkan PDF — {result.Files.Length} PDF — selesai lokal");
                    // An activity entry is added only when a tool is selected, and it records the
                    // first file's name.
                    if (selected is not null) completedActivities.Insert(0, (selected, Path.GetFileName(result.Files[0])));
                }
            }
            finally { active = null; if (saved) splitPassword.Password = ""; splitInputControls.IsEnabled = true; splitOptionControls.IsEnabled = true; splitFolderButton.IsEnabled = true; globalSearch.IsEnabled = true; foreach (Button item in navigation) item.IsEnabled = true; splitCancel.Visibility = Visibility.Collapsed; splitProgress.Visibility = Visibility.Collapsed; UpdateSplitPlan(); }
        }
        finally { cancellation?.Dispose(); }
    }

    internal void PrepareStartupWindow()
    {
        // Runs once.
        if (startupWindowPrepared) return;
        startupWindowPrepared = true;
        windowSizePolicy = new WindowSizePolicy(this, (FrameworkElement)Content);
        RectInt32 workArea = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Nearest).WorkArea;
        WindowMinimum minimum = windowSizePolicy.Minimum;
        // Width is 90% of the work area capped at 1480, raised to the policy minimum, then capped
        // at the work area. With a 1920-wide area: 1728, then 1480. Height follows the same rule
        // with a cap of 960.
        int width = Math.Min(workArea.Width, Math.Max(minimum.Width, Math.Min(1480, (int)(workArea.Width * 0.9))));
        int height = Math.Min(workArea.Height, Math.Max(minimum.Height, Math.Min(960, (int)(workArea.Height * 0.9))));
        // Centres the computed rectangle in the work area before maximizing, so the window has
        // these bounds whenever it is not maximized.
        AppWindow.MoveAndResize(new RectInt32(workArea.X + (workArea.Width - width) / 2, workArea.Y + (workArea.Height - height) / 2, width, height));
        if (AppWindow.Presenter is OverlappedPresenter presenter) presenter.Maximize();
    }
    private void ShowUnifiedResult(string[] paths, string detail, Action back, StackPanel? host = null, Action? restart = null, Action? preview = null)
    {
        // Nothing is drawn for an empty list. Later steps rely on paths[0].
        if (paths.Length == 0) return;
        // Saved PDFs are added to readerResults by full path, whatever the host.
        foreach (string path in paths.Where(path => Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))) readerResults.Add(Path.GetFullPath(path));
        // With no host the card replaces the main body, so the result is remembered, history is
        // hidden and the breadcrumb changes.
        if (host is null) { RememberResult(paths, detail); SetHistoryPageVisible(false); breadcrumb.Text = "Ruang kerja  /  Hasil tersimpan"; }
        var target = host ?? body; target.Children.Clear(); if (host is null) organizerVisible = false;
        var card = new StackPanel { Spacing = 20, Padding = new(28) };
        // A single file is titled as an image only for .jpg, and any other single file is titled
        // as a PDF.
        string title = paths.Length > 1 ? $"{paths.Length} file berhasil disimpan" : Path.GetExtension(paths[0]).Equals(".jpg", StringComparison.OrdinalIgnoreCase) ? "Gambar berhasil disimpan" : "PDF berhasil disimpan";
        card.Children.Add(new TextBlock { Text = "✓  " + title, FontSize = 26, Foreground = Brush(17, 115, 82), TextWrapping = TextWrapping.WrapWholeWords });
        card.Children.Add(Copy("Hasil sudah siap digunakan.", 14));
        // The notice is a polite live region that ResultActions uses for messages, so screen
        // readers announce them.
        var notice = Copy("", 13); AutomationProperties.SetLiveSetting(notice, AutomationLiveSetting.Polite);
        string summary = detail + Environment.NewLine + string.Join(Environment.NewLine, paths);
        var results = new ResultActions(this, notice, paths, summary);
        var list = new StackPanel { Spacing = 8 };
        foreach (var path in paths)
        {
            var row = new StackPanel { Spacing = 4, Padding = new(12) };
            // With several files, each PDF row gets its own open and print buttons.
            if (paths.Length > 1 && Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase)) { row.Children.Add(ActionButton("Buka hasil", () => results.Read(path))); row.Children.Add(ActionButton("Cetak hasil ini", () => results.Print(path))); }
            var name = Copy(Path.GetFileName(path), 15); name.FontWeight = FontWeights.SemiBold; name.MaxLines = 2; name.IsTextSelectionEnabled = true; ToolTipService.SetToolTip(name, Path.GetFileName(path));
            row.Children.Add(name);
            // A single file shows the detail text in its row. With several files, PDFs get a
            // preview button and other files an open button.
            if (paths.Length == 1) row.Children.Add(Copy(detail, 13));
            else row.Children.Add(Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase) ? ActionButton("Preview hasil", () => results.Preview(path)) : ActionButton("Buka file ↗", () => results.Open(path)));
            if (paths.Length > 1) row.Children.Add(ActionButton("Tampilkan di folder", () => results.Reveal(path)));
            list.Children.Add(new Border { Child = row, Background = Brush(244, 247, 251), CornerRadius = new(8) });
        }
        var listScroll = new ScrollViewer { Content = list, MaxHeight = 260, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        card.Children.Add(listScroll);
        // The shown storage location is taken from the first path only.
        string directory = Path.GetDirectoryName(paths[0])!;
        var actions = new ResponsiveWrapPanel { Spacing = 12 };
        bool singlePdf = paths.Length == 1 && Path.GetExtension(paths[0]).Equals(".pdf", StringComparison.OrdinalIgnoreCase);
        // For a single file the primary button reads a PDF, otherwise uses the preview callback if
        // one is given, else opens the file.
        if (paths.Length == 1) actions.Children.Add(ActionButton(singlePdf || preview is not null ? "Buka hasil" : "↗  Buka file", singlePdf ? results.ReadFirst : preview ?? results.OpenFirst, primary: true));
        if (singlePdf) actions.Children.Add(ActionButton("Cetak hasil", results.PrintFirst));
        if (paths.Length == 1) actions.Children.Add(ActionButton("Tampilkan di folder", results.RevealFirst));
        card.Children.Add(actions);
        // The fitted print layout is used only for one PDF shown in the main body, not inside a
        // host panel.
        bool restartPrint = singlePdf && host is null;
        Grid? resultActions = singlePdf ? ArrangePrintResult(card, listScroll, actions, paths[0], detail, restartPrint) : null;
        card.Children.Add(new Border { Height = 1, Background = Brush(221, 229, 241) });
        // A given restart action replaces the standard document-close button.
        var footer = new ResponsiveWrapPanel { Spacing = 16 }; footer.Children.Add(ActionButton("←  Kembali edit", back)); footer.Children.Add(restart is null ? DocumentCloseButton("Tutup dokumen") : ActionButton("Tutup dokumen", restart)); card.Children.Add(footer);
        if (!singlePdf) { var location = Copy("Lokasi penyimpanan: " + directory, 13); location.IsTextSelectionEnabled = true; card.Children.Add(location); }
        var details = new StackPanel { Spacing = 10 };
        var detailText = Copy(summary, 12); detailText.IsTextSelectionEnabled = true; details.Children.Add(detailText);
        details.Children.Add(ActionButton("Salin ringkasan", results.CopySummary));
        card.Children.Add(new Expander { Header = "Detail hasil", Content = details, HorizontalAlignment = HorizontalAlignment.Stretch });
        card.Children.Add(notice);
        // A single PDF card is wider (1060 against 700) to make room for the print layout.
        latestResultCard = new Border { Child = card, MaxWidth = singlePdf ? 1060 : 700, HorizontalAlignment = HorizontalAlignment.Stretch, Background = Brush(255, 255, 255), BorderBrush = Brush(221, 229, 241), BorderThickness = new(1), CornerRadius = new(14), Margin = new(0, 24, 0, 0) };
        target.Children.Add(latestResultCard);
        var note = Copy("File asli tetap aman · Disimpan di perangkat ini", 12); note.HorizontalAlignment = HorizontalAlignment.Center; target.Children.Add(note);
        // The merge and organize flags come from the selected tool's Id.
        if (restartPrint) FitSavedResultViewport(latestResultCard, card, resultActions!, footer, details, notice, note, selected?.Id is "merge", selected?.Id is "organize");
    }
    /// <summary>
    /// Fits a single saved PDF to the visible page. A Merge or Organizer result carries its tool's
    /// Biblo and the close action gets the document-close styling; the details sit inline instead
    /// of in an expander; the print layout takes the height the rest of the page leaves, so the
    /// page itself does not scroll. Leaving the result removes the sizing handler.
    /// </summary>
    private void FitSavedResultViewport(Border frame, StackPanel card, Grid layout, Panel footer, StackPanel details, TextBlock notice, TextBlock note, bool merge, bool organize)
    {
        if (merge || organize)
        {
            var biblo = merge ? MergeBiblo(80) : OrganizerBiblo(80);
            biblo.Name = merge ? "SavedMergeBiblo" : "SavedOrganizerBiblo"; biblo.HorizontalAlignment = HorizontalAlignment.Left;
            card.Children.Insert(0, biblo);
            // Finds the close buttons by their automation name and gives them the merge
            // document-close styling.
            foreach (var close in footer.Children.OfType<Button>().Where(b => AutomationProperties.GetName(b) == "Tutup dokumen")) StyleMergeDocumentCloseButton(close);
        }
        // The expander's content is cleared before the panel is reinserted at the expander's
        // position, because an element can have only one parent.
        if (details.Parent is Expander expander && card.Children.IndexOf(expander) is int index and >= 0) { expander.Content = null; card.Children.RemoveAt(index); card.Children.Insert(index, details); }
        // Everything but the layout keeps its natural height: the extent without the layout is
        // what the page needs besides it, and the layout gets the rest of the viewport.
        void Fit()
        {
            // Does nothing without the page scroll viewer or before the frame is loaded.
            if (standardPageScroll is null || !frame.IsLoaded) return;
            double rest = standardPageScroll.ExtentHeight - layout.ActualHeight;
            // For example, with extent 1300, layout 600 and viewport 900, the rest is 700 and the
            // layout gets 200. Negative results are clamped to 0.
            layout.Height = Math.Max(0, Math.Floor(standardPageScroll.ViewportHeight - rest));
        }
        void OnViewportSizeChanged(object _, SizeChangedEventArgs __) => Fit();
        // A named local function is needed so the handler on the shared scroll viewer can be
        // removed on Unloaded. The frame's own handler stays with the frame.
        if (standardPageScroll is not null) standardPageScroll.SizeChanged += OnViewportSizeChanged;
        frame.SizeChanged += (_, _) => Fit();
        frame.Unloaded += (_, _) => { if (standardPageScroll is not null) standardPageScroll.SizeChanged -= OnViewportSizeChanged; };
    }
}
