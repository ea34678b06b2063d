/*
 * Builds the page organizer screen and the empty-input screens that tools show before a file is
 * chosen, and keeps the organizer's page list with undo and redo. ShowOrganizer falls back to the
 * empty organize card when there is nothing to arrange. Otherwise it pulls the shared screen
 * controls out of their old panels, builds the organizer and starts importing the chosen files.
 * Every page edit goes through ChangeLayout, which snapshots pageLayout through SaveLayout before
 * changing it. RestoreLayout moves snapshots between the undo and redo stacks. The merge and
 * organize empty card resizes itself to the page scroll viewer and drops its handlers when
 * unloaded.
 */
using System.IO.Compression;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Storage.Pickers;
using Windows.Graphics;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow
{
    // Nothing turns diagnostic mode on, so the merge-empty card keeps its notice hidden.
    private bool DiagnosticMode;

    private void ShowOrganizer()
    {
        // Nothing is rebuilt while an operation is active or an import is running.
        if (active != null || importing) return;
        SaveToolDraft();
        // With no pages laid out, no chosen file among the home files, and no empty-input opening
        // in progress, the empty organize card is shown instead of the organizer.
        if (!openingEmptyInput && pageLayout.Count == 0 && !homeFiles.Any(chosenFiles.Contains)) { ShowEmptyTool(ToolCatalog.All.First(t => t.Id == "organize")); return; }
        DetachToolControls();

        BeginScreen("Atur halaman PDF", "Susun, putar, duplikat, atau keluarkan halaman. Simpan sebagai PDF baru; sumber tetap utuh.");
        organizerVisible = true;
        selected = ToolCatalog.All.First(t => t.Id == "organize");
        closedToolSessions.Remove("organize");
        activeToolControls = "organize";
        // A WinUI element can have only one parent, so each shared control is detached from
        // whatever panel holds it before the organizer layout is built.
        foreach (FrameworkElement e in new FrameworkElement[] { run, cancel, openResult, outputName, location, status, progress, password }) if (e.Parent is Panel p) p.Children.Remove(e);
        if (organizerCanvas != null) { organizerCanvas.Children.Remove(layoutStatus); if (organizerZoomHost != null) organizerCanvas.Children.Remove(organizerZoomHost); }
        // Only the viewport reset depends on the null check; the clears after it always run.
        if (organizerSourceViewport != null) organizerSourceViewport.Content = null; sourceSummary.Children.Clear(); organizerSourceLabels.Clear(); toolWorkspace.Children.Clear(); toolOptions.Children.Clear();
        ConfigureOrganizerDrop();
        outputName.Visibility = Visibility.Visible; openResult.Visibility = Visibility.Collapsed; progress.Visibility = Visibility.Collapsed;
        BuildOrganizerDesign();
        // The import is started without awaiting, so the screen appears before files finish
        // loading.
        RefreshPageGrid(); LayoutCards(); _ = ImportChosenFilesAsync();
    }

    /// <summary>
    /// Keeps at most 30 snapshots by clearing the whole undo stack when it is full, not by trimming
    /// the oldest: with 30 entries the next save leaves just one. Any new edit empties redo.
    /// </summary>
    private void SaveLayout()
    {
        if (layoutUndo.Count >= 30) layoutUndo.Clear();
        layoutUndo.Push(pageLayout.ToArray());
        layoutRedo.Clear();
    }
    /// <summary>
    /// Serves both undo and redo. The current layout goes onto the opposite stack and the popped
    /// snapshot replaces it. For undo with layoutUndo holding A and the layout at B, redo gets B
    /// and the layout becomes A.
    /// </summary>
    private void RestoreLayout(bool redo)
    {
        if (importing || active != null) return;
        // Any drag is cancelled before the page list can be replaced, even when the stack turns
        // out to be empty.
        CancelOrganizerDrag();
        var source = redo ? layoutRedo : layoutUndo;
        var destination = redo ? layoutUndo : layoutRedo;
        if (source.Count == 0) return;
        destination.Push(pageLayout.ToArray());
        pageLayout.Clear(); pageLayout.AddRange(source.Pop());
        RefreshPageGrid();
    }
    /// <summary>
    /// A card's own button, menu item or key acts on that page alone, through the same path as a
    /// page selection.
    /// </summary>
    private void ActOnOrganizerCard(long id, string operation)
    {
        // Pages are found by Id because their positions change with every edit; an unknown id is
        // ignored.
        int index = pageLayout.FindIndex(p => p.Id == id);
        if (index < 0) return;
        // The current selection is replaced by this single page.
        chosenPages.Clear(); chosenPages.Add(index);
        ChangeLayout(operation);
    }
    private void ChangeLayout(string operation)
    {
        // With no selection, during import or while an operation runs, nothing changes and no undo
        // entry is made.
        if (importing || active != null || chosenPages.Count == 0) return;
        // Checked before SaveLayout, so a refusal leaves history untouched. With 998 pages and 3
        // selected, 1001 exceeds the limit and nothing is duplicated.
        if (operation == "duplicate" && pageLayout.Count + chosenPages.Count > 1000) { status.Text = "Maksimal 1000 halaman hasil."; return; }
        // The snapshot is taken before any branch changes the list, so one undo reverses the whole
        // operation.
        SaveLayout();
        if (operation is "left" or "right")
        {
            if (chosenPages.Count != 1) { status.Text = "Pilih satu halaman untuk pindah dengan panah."; return; }
            int from = chosenPages.First();
            // Left moves one position down, right one up. At an edge the target is out of range
            // and the swap is skipped, for example left on page 0 gives -1.
            int to = from + (operation == "left" ? -1 : 1);
            if (to >= 0 && to < pageLayout.Count) (pageLayout[from], pageLayout[to]) = (pageLayout[to], pageLayout[from]);
        }
        else foreach (int index in chosenPages.OrderDescending())
        {
            // Selected indices are handled from highest to lowest, so inserting after or removing
            // at one index never shifts an index still to come: removing {1, 3} removes 3 first,
            // then 1. Rotation wraps, so 270 becomes 0.
            if (operation == "rotate") pageLayout[index] = pageLayout[index] with { Rotation = (pageLayout[index].Rotation + 90) % 360 };
            if (operation == "duplicate") pageLayout.Insert(index + 1, pageLayout[index].Duplicate());
            if (operation == "remove") pageLayout.RemoveAt(index);
        }
        // Rotation keeps the page count, so the selected indices stay valid, and the existing
        // cards are updated in place. Every other operation rebuilds the card grid.
        if (operation == "rotate") { foreach (int index in chosenPages) if (organizerCards.TryGetValue(pageLayout[index].Id, out var card)) { card.Page = pageLayout[index]; card.Angle.Angle = card.Page.Rotation; } }
        else RefreshPageGrid();
        UpdateOrganizerSummary();
    }
    /// <summary>
    /// Rebuilds the organizer cards from pageLayout.
    /// </summary>
    private void RefreshPageGrid()
    {
        RenderOrganizerCards();
    }
    /// <summary>
    /// Shows the live editor, then awaits its continuous-scroll audit for the given source.
    /// </summary>
    internal async Task AuditEditorScrollAsync(string source) { ShowLiveEditor(true); await liveEditor.AuditContinuousScrollAsync(source); }
    /// <summary>
    /// Maps a tool id to the input format shown to the user; any id not listed is treated as PDF.
    /// </summary>
    private static string InputFormat(ToolCard tool) => tool.Id switch { "images" => "JPG / PNG", "word-pdf" => "Word DOCX (A4 portrait)", "ppt-pdf" => "PowerPoint", "excel-pdf" => "Excel", "html-pdf" => "HTML", "scan" => "scanner", _ => "PDF" };
    /// <summary>
    /// Unavailable tools, the editor with an open document, and the merge and organize tools each
    /// leave early for their own screens. Every other tool gets a generic panel with browse and
    /// paste actions and drop support.
    /// </summary>
    private void ShowEmptyTool(ToolCard tool)
    {
        if (!tool.Available) { ShowUnavailableEmptyTool(tool); return; }
        BeginScreen(tool.Name, tool.Description);
        activeToolControls = null; selected = tool; emptyTool = tool;
        if (tool.Id == "edit" && liveEditor?.HasDocument == true) { ShowLiveEditor(false); return; }
        if (tool.Id is "merge" or "organize") { ShowMergeEmptyCard(tool.Id == "organize"); return; }
        var (uploadTitle, uploadAction, note) = EmptyToolLabels(tool.Id);
        // Only the first two body children that are TextBlocks are retitled; anything else in
        // those slots is left alone.
        if (body.Children.ElementAtOrDefault(0) is TextBlock pageTitle) pageTitle.Text = uploadTitle;
        if (body.Children.ElementAtOrDefault(1) is TextBlock subtitle) subtitle.Text = "Mulai dari dokumen Anda. Pengaturan muncul setelah file dipilih.";
        var content = new StackPanel { Spacing = 12, MaxWidth = 520, HorizontalAlignment = HorizontalAlignment.Stretch };
        content.Children.Add(EmptyToolIcon(tool));
        content.Children.Add(new TextBlock { Text = "Mulai dengan dokumen Anda", FontSize = 24, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center });
        var instruction = Copy("Seret file ke sini", 14); instruction.TextAlignment = TextAlignment.Center; content.Children.Add(instruction);
        var actions = new StackPanel { Spacing = 12, MaxWidth = 320, HorizontalAlignment = HorizontalAlignment.Stretch };
        var browse = HomeButton(uploadAction, "\uE710", async () => await PickEmptyToolAsync(), primary: true);
        var paste = HomeButton("Tempel file", "\uE77F", async () => await PasteEmptyToolAsync());
        ToolTipService.SetToolTip(browse, $"{uploadAction} · Ctrl+O"); ToolTipService.SetToolTip(paste, "Salin file dari File Explorer, lalu tempel · Ctrl+V");
        AutomationProperties.SetAcceleratorKey(browse, "Ctrl+O"); AutomationProperties.SetAcceleratorKey(paste, "Ctrl+V");
        actions.Children.Add(browse); actions.Children.Add(paste); content.Children.Add(actions);
        // The notice is stored in a field and marked polite, so screen readers announce later
        // changes to its text without interrupting.
        emptyNotice = Copy(note, 13); emptyNotice.TextAlignment = TextAlignment.Center; emptyNotice.MinHeight = 20;
        AutomationProperties.SetLiveSetting(emptyNotice, Microsoft.UI.Xaml.Automation.Peers.AutomationLiveSetting.Polite);
        content.Children.Add(emptyNotice);
        emptyPanel = new Border { Child = content, MaxWidth = 850, HorizontalAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(32), Margin = new Thickness(0, 28, 0, 12), CornerRadius = new CornerRadius(20), Background = Brush(240, 247, 255), BorderBrush = Brush(153, 190, 240), BorderThickness = new Thickness(1), AllowDrop = true };
        // A drag is offered a copy only when it carries storage items; anything else is refused.
        emptyPanel.DragOver += (_, e) => e.AcceptedOperation = e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems) ? Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy : Windows.ApplicationModel.DataTransfer.DataPackageOperation.None;
        // The dropped items go to the same acceptance as a paste; items the tool cannot use are
        // left out there.
        emptyPanel.Drop += async (_, e) => { if (!e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems) || await e.DataView.GetStorageItemsAsync() is not { } items) return; await AcceptEmptyInputsAsync(items); };
        body.Children.Add(emptyPanel);
        body.Children.Add(new TextBlock { Text = "File asli tidak diubah · Versi pengembangan · Gunakan salinan dokumen uji", TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, FontSize = 12 });
    }
    /// <summary>
    /// True only while the merge card is loaded and still in the body, so a panel left over from an
    /// earlier screen does not count. PdfEmptyActive also accepts organize.
    /// </summary>
    private bool MergeEmptyActive => emptyTool?.Id == "merge" && (emptyPanel?.IsLoaded ?? false) && body.Children.Contains(emptyPanel);
    private bool PdfEmptyActive => emptyTool?.Id is "merge" or "organize" && (emptyPanel?.IsLoaded ?? false) && body.Children.Contains(emptyPanel);
    private void ShowMergeEmptyCard(bool organizer = false)
    {
        if (organizer) breadcrumb.Text = "Ruang kerja  /  Atur halaman PDF";
        // Clears the body, unlike the generic empty tool panel, which appends to it.
        body.Children.Clear();
        var content = new StackPanel { Spacing = 16, MaxWidth = 480, HorizontalAlignment = HorizontalAlignment.Stretch };
        var mascot = organizer ? OrganizerBiblo(120) : MergeBiblo(120);
        content.Children.Add(mascot);
        var title = new TextBlock { Text = organizer ? "Atur halaman PDF" : "Gabungkan PDF", FontSize = 32, Foreground = Brush(9, 35, 87), FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
        content.Children.Add(title);
        var subtitle = Copy(organizer ? "Pilih PDF untuk menyusun halaman." : "Pilih minimal 2 PDF untuk digabungkan.", 18); subtitle.TextAlignment = TextAlignment.Center; subtitle.Foreground = Brush(69, 89, 130);
        content.Children.Add(subtitle);
        var controls = new StackPanel { Spacing = 12, Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Stretch };
        Button? pick = HomeButton("Pilih PDF", "\uE8B7", async () => await PickEmptyToolAsync(), primary: true); pick.HorizontalAlignment = HorizontalAlignment.Stretch; pick.MinHeight = 60; pick.FontSize = 22; pick.Background = Brush(0, 103, 255); pick.Foreground = Brush(255, 255, 255); pick.CornerRadius = new CornerRadius(14);
        pick.Resources["ButtonBackgroundPointerOver"] = Brush(0, 85, 210); pick.Resources["ButtonForegroundPointerOver"] = Brush(255, 255, 255); pick.Resources["ButtonBackgroundPressed"] = Brush(9, 65, 150); pick.Resources["ButtonForegroundPressed"] = Brush(255, 255, 255);
        pick.Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, Children = { new FontIcon { Glyph = "\uE8B7", FontSize = 28 }, new TextBlock { Text = "Pilih PDF", FontSize = 22, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center } } };
        Button? paste = HomeButton("Tempel file", "\uE77F", () => _ = PasteEmptyToolAsync()); paste.HorizontalAlignment = HorizontalAlignment.Stretch; paste.MinHeight = 52; paste.FontSize = 17; paste.Background = Brush(255, 255, 255); paste.Foreground = Brush(0, 103, 255); paste.BorderBrush = Brush(0, 103, 255); paste.BorderThickness = new Thickness(1); paste.CornerRadius = new CornerRadius(14);
        paste.Resources["ButtonBackgroundPointerOver"] = Brush(233, 242, 255); paste.Resources["ButtonForegroundPointerOver"] = Brush(0, 85, 210);
        paste.Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14, Children = { new FontIcon { Glyph = "\uE77F", FontSize = 23 }, new TextBlock { Text = "Tempel file", FontSize = 17, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center } } };
        AutomationProperties.SetName(paste, "Tempel file"); AutomationProperties.SetAcceleratorKey(paste, "Ctrl+V");
        AutomationProperties.SetAcceleratorKey(pick, "Ctrl+O");
        ToolTipService.SetToolTip(pick, new ToolTip { Content = "Ctrl+O", PlacementTarget = pick });
        ToolTipService.SetToolTip(paste, new ToolTip { Content = "Ctrl+V", PlacementTarget = paste });
        controls.Children.Add(pick); controls.Children.Add(paste); content.Children.Add(controls);
        var instruction = MergeEmptyInstruction("\uE8A5", "atau seret PDF ke area ini");
        instruction.HorizontalAlignment = HorizontalAlignment.Center;
        // The drop hint is the label at index 1 of the instruction grid, with the icon at 0. It is
        // kept so the notice callback can change its text.
        mergeEmptyDropHint = (TextBlock)instruction.Children[1];
        content.Children.Add(instruction);
        emptyNotice = Copy("", 14); emptyNotice.TextAlignment = TextAlignment.Center; emptyNotice.Foreground = Brush(69, 89, 130); emptyNotice.MinHeight = 0;
        AutomationProperties.SetLiveSetting(emptyNotice, Microsoft.UI.Xaml.Automation.Peers.AutomationLiveSetting.Polite);
        var notice = emptyNotice;
        var noticeLabel = mergeEmptyDropHint;
        // The notice shares column 1 with the drop hint in the same grid and starts collapsed.
        instruction.Children.Add(notice); notice.Visibility = Visibility.Collapsed; Grid.SetColumn(notice, 1);
        // Runs on every change to the notice text. When the notice is shown, the mascot is hidden
        // and the hint text is swapped; otherwise both are restored.
        long noticeCallback = notice.RegisterPropertyChangedCallback(TextBlock.TextProperty, (_, _) =>
        {
            bool shown = DiagnosticMode && !string.IsNullOrWhiteSpace(notice.Text);
            notice.FontSize = 11; notice.MinHeight = 0;
            if (mascot is FrameworkElement h) h.Visibility = shown ? Visibility.Collapsed : Visibility.Visible;
            noticeLabel.Text = shown ? "Validasi URL" : "atau seret PDF ke area ini";
            notice.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
        });
        emptyPanel = new Border { Child = content, MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(24), Margin = new Thickness(0, 4, 0, 0), CornerRadius = new CornerRadius(22), Background = Brush(255, 255, 255), BorderBrush = Brush(201, 218, 255), BorderThickness = new Thickness(1) };
        // Height is the viewport height but at least 600, and a taller panel gets the wider width.
        // For a viewport of 800, height is 800 and MaxWidth becomes 900. The margin computed from
        // separate is set and then replaced by zero.
        double apply()
        {
            double height = Math.Max(600, standardPageScroll?.ActualHeight ?? content.ActualHeight);
            double separate = standardPageScroll?.ActualHeight >= 620 ? Math.Max(56, (standardPageScroll.ActualHeight - 600) / 2) : 56;
            double topMargin = Math.Clamp(separate, 56, 96); emptyPanel.Margin = new Thickness(0, topMargin, 0, Math.Max(20, separate - 16)); emptyPanel.MaxWidth = height > 650 ? 900 : 760;
            emptyPanel.Height = height; emptyPanel.Margin = new Thickness(0, 0, 0, 0); return height;
        }
        double lastHeight = -1;
        bool remeasure = false;
        void measure(object? _ = null, object? __ = null)
        {
            double height = apply();
            // A changed height queues exactly one follow-up pass once layout settles. Tracing the
            // first load: -1 becomes 800, remeasure is set and a call is queued, and that queued
            // call only resets the flag. This stops the measuring from looping.
            if (!remeasure && Math.Abs(height - lastHeight) > 0.1) { lastHeight = height; remeasure = true; DispatcherQueue.TryEnqueue(() => measure()); }
            else remeasure = false;
        }
        emptyPanel.Loaded += MergeEmptyLoaded; emptyPanel.Loaded += (_, _) => measure();
        // The text callback is unregistered on unload so it does not outlive the card.
        emptyPanel.Unloaded += MergeEmptyUnloaded; emptyPanel.Unloaded += (_, _) => notice.UnregisterPropertyChangedCallback(TextBlock.TextProperty, noticeCallback);
        var viewport = standardPageScroll;
        // After loading, the viewer is scrolled to the top on the dispatcher. Any failure is
        // swallowed except the listed fatal exception types.
        emptyPanel.Loaded += (_, _) => DispatcherQueue.TryEnqueue(() => { try { viewport?.ChangeView(null, 0, null, true); } catch (Exception e) when (!(e is OutOfMemoryException or StackOverflowException or AccessViolationException or ThreadAbortException)) { } });
        // The viewport is captured locally, so unloading unsubscribes from the same viewer even if
        // standardPageScroll later changes.
        if (viewport is not null) viewport.SizeChanged += measure;
        emptyPanel.Unloaded += (_, _) => { if (viewport is not null) viewport.SizeChanged -= measure; };
        body.Children.Add(emptyPanel);
        var safety = Copy("✓  File asli tetap aman · Diproses di perangkat ini", 14); safety.TextAlignment = TextAlignment.Center; safety.Foreground = Brush(0, 110, 82); body.Children.Add(safety);
    }
    /// <summary>
    /// Builds a two-column row with an auto-width icon and a label filling the rest. Callers rely
    /// on the label being child 1.
    /// </summary>
    private static Grid MergeEmptyInstruction(string glyph, string text)
    {
        var row = new Grid { ColumnSpacing = 14, HorizontalAlignment = HorizontalAlignment.Stretch };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(new FontIcon { Glyph = glyph, FontSize = 22, Foreground = Brush(0, 103, 255), VerticalAlignment = VerticalAlignment.Center });
        var label = Copy(text, 14); label.Foreground = Brush(9, 35, 87); label.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(label, 1); row.Children.Add(label); return row;
    }
}
