/*
 * Builds and runs the PDF-merge screen of the main window. The screen has a grid of source PDF
 * cards that the user can reorder, fed by the file picker, drag-and-drop and clipboard paste. It
 * also has a settings column, and a busy overlay that replaces the input while a merge runs. The
 * shared `files` list is the order that counts: RefreshMergeTiles mirrors it into the grid,
 * reusing one cached card per path in mergeCards, while drags and keyboard moves write back into
 * `files`. While a job is held in `active`, adding, keyboard moves, rotating, removing and
 * dragging are refused. SaveToolDraft and RestoreToolDraft keep each tool's inputs and passwords
 * across screen changes.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Obsabex.Garnotia.LocalPdf;
namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Always undoes any earlier busy state first, so calling it twice with true rebuilds the
    /// overlay rather than stacking two, and calling it with false restores the page exactly. With
    /// busy set, every body child from index 2 on is hidden and its prior visibility saved, then
    /// the overlay is inserted at index 2.
    /// </summary>
    private void SetMergeProcessing(bool busy, string? destinationPath = null)
    {
        // Restores the visibility each child had before the overlay hid it, so children that were
        // already collapsed stay collapsed.
        foreach (var item in mergeProcessingVisibility) item.Key.Visibility = item.Value;
        mergeProcessingVisibility.Clear();
        if (mergeCancelButton is not null) mergeCancelButton.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        if (mergeReadiness is not null) mergeReadiness.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;
        if (mergeInput is not null) mergeInput.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;
        if (mergeProcessing is not null) body.Children.Remove(mergeProcessing);
        mergeProcessing = null;
        if (!busy) return;
        // Runs before the overlay is inserted, so the overlay itself is never among the hidden
        // children; the first two children stay visible.
        foreach (var item in body.Children.Skip(2))
        {
            mergeProcessingVisibility[item] = item.Visibility;
            item.Visibility = Visibility.Collapsed;
        }
        var content = new StackPanel { Spacing = 18, Padding = new(24), HorizontalAlignment = HorizontalAlignment.Stretch };
        var art = MergeBiblo(144); art.HorizontalAlignment = HorizontalAlignment.Center; content.Children.Add(art);
        content.Children.Add(new TextBlock { Text = "Sedang menggabungkan PDF…", FontSize = 26, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center });
        // Polite live setting lets a screen reader announce the text change to the cancelling
        // message without taking focus.
        var detail = Copy(mergeCloseSaveInProgress ? "Memproses dan menyimpan hasil di perangkat ini." : $"Memproses {files.Count} PDF di perangkat Anda. Persentase proses belum tersedia.", 16);
        detail.TextAlignment = TextAlignment.Center; content.Children.Add(detail); AutomationProperties.SetLiveSetting(detail, AutomationLiveSetting.Polite);
        var spinner = new ProgressBar { IsIndeterminate = true }; AutomationProperties.SetName(spinner, "Sedang menggabungkan PDF"); content.Children.Add(spinner);
        if (mergeCloseSaveInProgress)
        {
            // With no explicit destination, the shown name and folder come from the current output
            // name box and chosen folder; otherwise they are split from the path, e.g.
            // C:\Docs\out.pdf gives out.pdf in C:\Docs.
            var destinationFile = destinationPath is null ? outputName.Text.Trim() : Path.GetFileName(destinationPath);
            var locationText = destinationPath is null ? folder : Path.GetDirectoryName(destinationPath);
            var location = new TextBlock { Text = destinationFile + " · " + (locationText ?? "Folder hasil belum dipilih"), FontSize = 14, MaxLines = 2, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis, HorizontalAlignment = HorizontalAlignment.Stretch, TextAlignment = TextAlignment.Center };
            AutomationProperties.SetName(location, "Nama file hasil: " + destinationFile + ". Folder hasil: " + (locationText ?? "Belum dipilih"));
            ToolTipService.SetToolTip(location, location.Text); content.Children.Add(location);
        }
        var stop = new Button { Content = "Batalkan proses", MinHeight = 44, Padding = new(18, 10, 18, 10), HorizontalAlignment = HorizontalAlignment.Center };
        // The binding makes the overlay's button follow the shared cancel button's enabled state.
        stop.SetBinding(Control.IsEnabledProperty, new Binding { Source = cancel, Path = new PropertyPath("IsEnabled"), Mode = BindingMode.OneWay });
        // Cancels the running job's token source, then disables itself at once so a second press
        // does nothing while cancellation completes.
        stop.Click += (_, _) => { active?.Cancel(); stop.IsEnabled = false; detail.Text = "Membatalkan proses…"; };
        AutomationProperties.SetName(stop, "Batalkan proses"); stop.MinWidth = 44; content.Children.Add(stop);
        mergeProcessing = new Border { Child = content, Background = Brush(255,255,255), BorderBrush = Brush(221,229,241), BorderThickness = new(1), CornerRadius = new(20) };
        if (mergeCloseSaveInProgress)
        {
            // In close-and-save mode the card takes the theme's card and text brushes instead of
            // the fixed white colours set above.
            mergeProcessing.Background = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"];
            mergeProcessing.BorderBrush = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"];
            foreach (var text in content.Children.OfType<TextBlock>()) text.Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorPrimaryBrush"];
        }
        body.Children.Insert(2, mergeProcessing);
        // Layout is forced so the scroll to the top lands on the new overlay rather than on the
        // old page height.
        body.UpdateLayout();
        _ = standardPageScroll?.ChangeView(null, 0, null, true);
        // Focus and scroll are deferred to the dispatcher after Loaded, because focusing before
        // the button is in the live tree has no effect.
        mergeProcessing.Loaded += (_, _) => DispatcherQueue.TryEnqueue(() =>
        {
            // Skips the work if a later call with busy false has already cleared the overlay.
            if (mergeProcessing is null) return;
            body.UpdateLayout(); _ = stop.Focus(FocusState.Programmatic); _ = standardPageScroll?.ChangeView(null, 0, null, true);
        });
    }
    /// <summary>
    /// Does nothing while the merge screen is closing and saving. Otherwise it shows the saved file
    /// with page count and size in KB, e.g. 153600 bytes shows as 150.0 KB.
    /// </summary>
    private void ShowMergeResult(PdfReply reply)
    {
        if (selected?.Id == "merge" && mergeCloseSaveInProgress) return;
        if (resultPath is not null) ShowCurrentResult([resultPath], $"{reply.Pages} halaman · {reply.Bytes / 1024.0:N1} KB");
    }
    /// <summary>
    /// Rebuilds the merge input area and the shared options column from scratch. Card cache entries
    /// are dropped, so every card is recreated on the next refresh.
    /// </summary>
    private void BuildMergeWorkspace(StackPanel inputArea)
    {
        inputArea.Children.Clear(); mergeInput = inputArea;
        mergeCards.Clear();
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        header.Children.Add(MergeBiblo(72));
        var titles = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(new TextBlock { Text = "Gabungkan PDF", FontSize = 22, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        titles.Children.Add(Copy("Susun dokumen sesuai urutan hasil gabungan.", 13));
        header.Children.Add(titles);
        inputArea.Children.Add(header);
        inputArea.AllowDrop = true;
        // Accepts a drop of files as a copy only while no job runs. Other data formats are left
        // unhandled.
        inputArea.DragOver += (_, e) => { if (e.DataView.Contains(StandardDataFormats.StorageItems)) { e.AcceptedOperation = active is null ? DataPackageOperation.Copy : DataPackageOperation.None; e.Handled = true; } };
        inputArea.Drop += async (@_, e) => await AcceptMergeFilesAsync(await e.DataView.GetStorageItemsAsync());
        var toolbar = new ResponsiveWrapPanel { Spacing = 6 };
        toolbar.Children.Add(ActionButton("＋ Tambah file", async () => await PickFilesAsync()));
        var paste = ActionButton("Tempel", async () => await PasteMergeAsync());
        var pasteShortcut = new KeyboardAccelerator { Key = VirtualKey.V, Modifiers = VirtualKeyModifiers.Control };
        // The shortcut is guarded because the accelerator can still fire after the screen changes;
        // it only pastes when this workspace is loaded, merge is the selected tool and no job
        // runs.
        pasteShortcut.Invoked += async (@_, e) => { if (mergeInput?.IsLoaded != true || selected?.Id != "merge" || active is not null) return; e.Handled = true; await PasteMergeAsync(); };
        paste.KeyboardAccelerators.Add(pasteShortcut);
        toolbar.Children.Add(paste); toolbar.Children.Add(ActionButton("Urut A–Z", () => SortMergeFiles()));
        inputArea.Children.Add(toolbar);
        mergeSummary = Copy("", 14); inputArea.Children.Add(mergeSummary);
        inputArea.Children.Add(Copy("Seret kartu untuk mengatur urutan · Jatuhkan PDF di area ini untuk menambah", 12));
        mergeTiles = new GridView { SelectionMode = ListViewSelectionMode.None, IsItemClickEnabled = false, MinHeight = 260, CanDragItems = true, CanReorderItems = true, AllowDrop = true };
        // Reordering is blocked while a merge reads the list.
        mergeTiles.DragItemsStarting += (sender, e) => e.Cancel = active is not null;
        mergeTiles.DragItemsCompleted += (_, _) =>
        {
            if (active is not null || mergeTiles is null) return;
            // Each card's Tag holds its path, so the grid's new visual order can be read back as
            // paths.
            var paths = mergeTiles.Items.Cast<StackPanel>().Select(tile => (string)tile.Tag).ToArray();
            // Marks a sync in progress so RefreshMergeTiles returns early during the moves below,
            // then one refresh runs after the loop.
            syncingMerge = true;
            // Because entries 0 to i-1 already hold their final paths, each path is found at index
            // i or later and moved down to i. For example, files [A,B,C] with cards [C,A,B]: C
            // moves from 2 to 0, and A and B are already in place.
            try { for (var i = 0; i < paths.Length; i++) files.Move(files.IndexOf(paths[i]), i); }
            finally { syncingMerge = false; }
            RefreshMergeTiles();
        };
        editable.Add(mergeTiles); inputArea.Children.Add(ZoomablePreview(mergeTiles));
        mergeTiles.Loaded += (_, _) => RefreshMergeTiles();
        // These controls are shared with other tools, so they are detached from their current
        // parents before toolOptions is refilled.
        foreach (var item in new UIElement[] { outputName, password, run, cancel, openResult, progress, status }) DetachOwned(toolOptions, item);
        toolOptions.Children.Clear();
        toolOptions.Children.Add(BuildMergeNameInput());
        toolOptions.Children.Add(BuildOutputLocation(UpdateMergeReady));
        // The password box is reused inside the expander, and its text is also passed to card
        // preview rendering.
        password.Visibility = Visibility.Visible;
        toolOptions.Children.Add(new Microsoft.UI.Xaml.Controls.Expander { Header = MergeLabel("\uE72E", "PDF dengan kata sandi", false), Content = password, HorizontalAlignment = HorizontalAlignment.Stretch });
        toolOptions.Children.Add(new Microsoft.UI.Xaml.Controls.Border { Height = 1, Background = Brush(191,216,248) });
        toolOptions.Children.Add(BuildMergeReadiness());
        toolOptions.Children.Add(BuildMergeRunButton());
        toolOptions.Children.Add(BuildMergeCancelButton());
        toolOptions.Children.Add(progress);
        toolOptions.Children.Add(BuildMergeStatus());
        toolOptions.Children.Add(MergeLabel("\uE73E", "File asli tidak ditimpa.", true));
        toolOptions.Children.Add(BuildMergeOrganizerLink());
        run.Content = "Gabungkan PDF"; run.HorizontalAlignment = HorizontalAlignment.Stretch;
        RefreshMergeTiles();
    }
    /// <summary>
    /// Takes a sorted snapshot by file name and sends each entry to the end in sorted order, which
    /// leaves the list sorted. For example, [c,A,b] becomes [c,b,A], then [c,A,b], then [A,b,c].
    /// The sort is stable and case-insensitive.
    /// </summary>
    private void SortMergeFiles() { foreach (var item in files.OrderBy(Path.GetFileName, StringComparer.CurrentCultureIgnoreCase).ToArray()) files.Move(files.IndexOf(item), files.Count - 1); }
    private async Task AcceptMergeFilesAsync(IEnumerable<IStorageItem> items)
    { await AddPdfsAsync(items.Select(i => i.Path)); }
    /// <summary>
    /// Enables the run button only with no job running, at least two files and a chosen folder. The
    /// name check is shown in the readiness card.
    /// </summary>
    private void UpdateMergeReady()
    {
        run.IsEnabled = active is null && files.Count >= 2 && folder is not null;
        UpdateMergePanelReadiness();
    }
    /// <summary>
    /// Tries the clipboard formats in order: copied files, then text holding one path, then text
    /// holding several paths.
    /// </summary>
    private async Task PasteMergeAsync()
    {
        if (active != null) return;
        try
        {
            var package = Clipboard.GetContent();
            if (package.Contains(StandardDataFormats.StorageItems)) { await AcceptMergeFilesAsync(await package.GetStorageItemsAsync()); return; }
            if (!package.Contains(StandardDataFormats.Text)) { status.Text = "Salin file PDF dari File Explorer terlebih dahulu."; return; }
            // Surrounding quotes are removed because copied paths often arrive quoted.
            var text = (await package.GetTextAsync()).Trim().Trim('"');
            if (string.IsNullOrWhiteSpace(text)) return;
            // The whole text is tried as one path first, so a single path that contains commas is
            // not split apart.
            if (text.Length <= 2048 && File.Exists(text)) { _ = await AddPdfsAsync(new[] { text }); return; }
            var parts = text.Split(new[] { ',', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(part => part.Trim().Trim('"')); var paths = new List<string>(); var count = 0;
            // Only the first MaximumMergeSources entries are looked at, counted whether or not
            // they exist. AddPdfsAsync still applies the cap to the list as a whole.
            foreach (var path in parts) { if (++count > MaximumMergeSources) break; if (File.Exists(path)) paths.Add(path); }
            _ = await AddPdfsAsync(paths);
        }
        catch (ExternalException ex) { status.Text = ex.ErrorCode == unchecked((int)0x80040064) && (ex.Message.Contains("delayed rendering", StringComparison.OrdinalIgnoreCase) || ex.Message.Contains("SetClipboardData", StringComparison.OrdinalIgnoreCase) || ex.Message.Contains("clipboard", StringComparison.OrdinalIgnoreCase)) ? "Clipboard belum disiapkan. Salin ulang dokumen PDF, lalu tempel lagi." : "Clipboard tidak dapat dibaca. Salin ulang dokumen PDF, lalu tempel lagi."; }
        catch (Exception ex) { status.Text = ex is COMException || ex is ExternalException ? "Clipboard tidak dapat dibaca. Salin ulang dokumen PDF, lalu tempel lagi." : "File PDF tidak dapat dibaca. Pastikan berlokasi di perangkat ini, lalu coba lagi."; }
    }
    /// <summary>
    /// Returns early until the grid exists, while another tool is selected, or during a drag sync.
    /// Otherwise it removes cards whose paths left `files`, then walks `files` and moves or inserts
    /// each card to the matching index. Cards are reused, so loaded previews and rotations survive
    /// reordering.
    /// </summary>
    private void RefreshMergeTiles()
    {
        if (mergeTiles is null || selected?.Id != "merge" || syncingMerge) return;
        foreach (var path in mergeCards.Keys.Where(path => !files.Contains(path)).ToArray()) { mergeTiles.Items.Remove(mergeCards[path]); mergeCards.Remove(path); }
        for (var i = 0; i < files.Count; i++)
        {
            var path = files[i]; if (!mergeCards.TryGetValue(path, out var tile)) { tile = CreateMergeCard(path, i); mergeCards.Add(path, tile); }
            // For example, cards [A,B,C] with files [B,A,C]: B is found at 1, removed and inserted
            // at 0, and A is then already at 1.
            var current = mergeTiles.Items.IndexOf(tile); if (current == i) continue; if (current >= 0) mergeTiles.Items.RemoveAt(current); mergeTiles.Items.Insert(i, tile);
        }
        if (mergeSummary is not null) mergeSummary.Text = $"{files.Count} dokumen · Urutan kiri ke kanan";
        // The status message follows the same order as the checks: too few files first, then a
        // missing folder.
        UpdateMergeReady(); status.Text = files.Count < 2 ? "Tambahkan satu PDF lagi untuk menggabungkan." : folder is null ? "Pilih lokasi hasil melalui ikon pengaturan." : "Siap digabungkan. File asli tidak berubah.";
    }
    /// <summary>
    /// The color argument is the card's list index when created. The border colour stays with the
    /// card after later moves.
    /// </summary>
    private StackPanel CreateMergeCard(string path, int color)
    {
        var tile = new StackPanel { Tag = path, Width = OrganizerCardWidth, Spacing = 8, Padding = new(10), Background = Brush(255,255,255), CornerRadius = new(8) };
        // Starts from the angle saved for this path, so a card recreated after a rebuild keeps its
        // rotation.
        var image = new Microsoft.UI.Xaml.Controls.Image { Height = 190, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform, RenderTransformOrigin = new(.5,.5), RenderTransform = new Microsoft.UI.Xaml.Media.RotateTransform { Angle = mergeAngles.GetValueOrDefault(path) } };
        var imageGrid = new Grid();
        imageGrid.Children.Add(image);
        var actions = CreateMergeHoverActions(tile, image, path);
        imageGrid.Children.Add(actions);
        tile.Children.Add(new Microsoft.UI.Xaml.Controls.Border { Child = imageGrid, BorderBrush = OrganizerColor(color), BorderThickness = new(2), Padding = new(4), CornerRadius = new(6) });
        var title = Copy(Path.GetFileName(path), 12); title.MaxLines = 1; title.TextTrimming = TextTrimming.CharacterEllipsis; tile.Children.Add(title); ToolTipService.SetToolTip(title, Path.GetFileName(path));
        ToolTipService.SetToolTip(tile, Path.GetFileName(path));
        var loaded = false;
        // Moving a card in the grid raises Loaded again, and the flag stops the first page from
        // being rendered more than once. The preview uses whatever password is typed at that
        // moment.
        image.Loaded += (_, _) => { if (loaded) return; loaded = true; _ = RenderPreviewAsync(path, 0, image, Copy("", 12), 400, password.Password); };
        KeyboardAccelerator move = new KeyboardAccelerator { Key = VirtualKey.Left, Modifiers = VirtualKeyModifiers.Control }, mover = new KeyboardAccelerator { Key = VirtualKey.Right, Modifiers = VirtualKeyModifiers.Control };
        // Ctrl+Left and Ctrl+Right move the card one place in `files`. MoveMerge ignores moves
        // past either end.
        move.Invoked += (_, _) => MoveMerge(path, -1); mover.Invoked += (_, _) => MoveMerge(path, 1);
        tile.KeyboardAccelerators.Add(move); tile.KeyboardAccelerators.Add(mover);
        return tile;
    }
    /// <summary>
    /// The card's actions in the order the merge audits press them: rotate, remove from the list,
    /// enlarge. They show while the card is hovered or focused and act only while no job runs.
    /// </summary>
    private StackPanel CreateMergeHoverActions(StackPanel tile, Image image, string path)
    {
        // Opacity 0 hides the buttons without removing them from layout, so showing them does not
        // shift the card.
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Opacity = 0 };
        var rotate = new Button { Content = "↻", MinWidth = 36, MinHeight = 36 };
        var remove = new Button { Content = "✕", MinWidth = 36, MinHeight = 36 };
        var enlarge = new Button { Content = "⤢", MinWidth = 36, MinHeight = 36 };
        AutomationProperties.SetName(rotate, "Putar " + Path.GetFileName(path) + " 90 derajat"); ToolTipService.SetToolTip(rotate, "Putar 90°");
        AutomationProperties.SetName(remove, "Keluarkan PDF dari daftar, bukan hapus file"); ToolTipService.SetToolTip(remove, "Keluarkan dari daftar");
        AutomationProperties.SetName(enlarge, "Perbesar pratinjau " + Path.GetFileName(path)); ToolTipService.SetToolTip(enlarge, "Perbesar pratinjau");
        // The angle cycles 0, 90, 180, 270 and applies only to this session's merge.
        rotate.Click += (_, _) => { if (active != null) return; mergeAngles[path] = (mergeAngles.GetValueOrDefault(path) + 90) % 360; ((Microsoft.UI.Xaml.Media.RotateTransform)image.RenderTransform).Angle = mergeAngles[path]; };
        // Only the list entry goes; the file on disk is untouched.
        remove.Click += (_, _) => { if (active == null) RemoveToolInput(path); };
        enlarge.Click += async (_, _) => { if (active == null) await ShowReadPreviewDialogAsync(path, null, 0, "Pratinjau sumber. Rotasi pada kartu diterapkan saat penggabungan; file asli tidak berubah."); };
        actions.Children.Add(rotate); actions.Children.Add(remove); actions.Children.Add(enlarge);
        tile.PointerEntered += (_, _) => actions.Opacity = 1;
        tile.PointerExited += (_, _) => actions.Opacity = 0;
        // Focus events bubble from the buttons, so tabbing into an action keeps the row visible.
        tile.GotFocus += (_, _) => actions.Opacity = 1;
        tile.LostFocus += (_, _) => actions.Opacity = 0;
        return actions;
    }
    /// <summary>
    /// Caps both the list size in AddPdfsAsync and the number of pasted text entries that are
    /// examined.
    /// </summary>
    private const int MaximumMergeSources = 20;

    /// <summary>
    /// A glyph beside a label. A note is set smaller and muted.
    /// </summary>
    private static StackPanel MergeLabel(string glyph, string text, bool note = false)
    {
        var label = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        label.Children.Add(new FontIcon { Glyph = glyph, FontSize = note ? 14 : 16, Foreground = note ? Brush(82, 100, 123) : Brush(23, 104, 212), VerticalAlignment = VerticalAlignment.Center });
        label.Children.Add(new TextBlock { Text = text, FontSize = note ? 12 : 14, Foreground = note ? Brush(82, 100, 123) : Brush(23, 43, 70), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        return label;
    }
    private TextBox BuildMergeNameInput()
    {
        // Reuses the shared output name box and gives it a merge-specific header.
        outputName.Header = MergeLabel("\uE8A5", "Nama file hasil");
        outputName.MinHeight = 44;
        AutomationProperties.SetName(outputName, "Nama file hasil");
        return outputName;
    }
    private Border BuildMergeReadiness()
    {
        // The created fields are what UpdateMergePanelReadiness waits for before it does anything.
        mergeReadyIcon = new FontIcon { Glyph = "\uE73E", FontSize = 18, Foreground = Brush(17, 115, 82), VerticalAlignment = VerticalAlignment.Top };
        mergeReadyTitle = new TextBlock { FontSize = 14, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        mergeReadyDetail = Copy("", 12);
        var text = new StackPanel { Spacing = 2 }; text.Children.Add(mergeReadyTitle); text.Children.Add(mergeReadyDetail);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 }; row.Children.Add(mergeReadyIcon); row.Children.Add(text);
        AutomationProperties.SetLiveSetting(mergeReadyTitle, AutomationLiveSetting.Polite);
        mergeReadiness = new Border { Child = row, Padding = new(12), CornerRadius = new(8), Background = Brush(231, 249, 239), BorderBrush = Brush(158, 224, 187), BorderThickness = new(1) };
        // Fills the card right away so it never shows empty.
        UpdateMergePanelReadiness();
        return mergeReadiness;
    }
    /// <summary>
    /// The card names what is still missing, in the order the run checks it: a valid output name,
    /// two PDFs, a folder. It is hidden while a job runs and while the name is invalid, when the
    /// status line carries the message.
    /// </summary>
    private void UpdateMergePanelReadiness()
    {
        if (mergeReadiness is null || mergeReadyTitle is null || mergeReadyDetail is null || mergeReadyIcon is null) return;
        var name = outputName.Text.Trim();
        // The name must be non-empty, hold no invalid file-name characters, be a bare file name
        // and end in .pdf. For example, "hasil.pdf" passes, while "hasil" fails the extension
        // test.
        bool validName = name.Length > 0 && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && name == Path.GetFileName(name) && name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);
        bool ready = validName && files.Count >= 2 && folder is not null;
        mergeReadyTitle.Text = !validName ? "Periksa nama file hasil." : files.Count < 2 ? "Tambahkan satu PDF lagi untuk menggabungkan." : folder is null ? "Pilih lokasi hasil." : $"{files.Count} PDF siap digabungkan.";
        mergeReadyDetail.Text = folder is null ? "Folder hasil belum dipilih." : "Disimpan di " + folder;
        mergeReadyIcon.Glyph = ready ? "\uE73E" : "\uE7BA";
        // Hidden for an invalid name because the status line carries that message.
        mergeReadiness.Visibility = active is null && validName ? Visibility.Visible : Visibility.Collapsed;
    }
    private Button BuildMergeRunButton()
    {
        run.MinHeight = 44;
        run.HorizontalContentAlignment = HorizontalAlignment.Center;
        run.VerticalContentAlignment = VerticalAlignment.Center;
        return run;
    }
    private Button BuildMergeCancelButton()
    {
        // SetMergeProcessing shows it only while a merge runs. It follows the shared cancel
        // button's enabled state, as the busy overlay's button does.
        mergeCancelButton = new Button { Content = "Batalkan proses", MinHeight = 44, HorizontalAlignment = HorizontalAlignment.Stretch, Visibility = active is null ? Visibility.Collapsed : Visibility.Visible };
        // Cancels through the same job token as the overlay's button.
        mergeCancelButton.SetBinding(Control.IsEnabledProperty, new Binding { Source = cancel, Path = new PropertyPath("IsEnabled"), Mode = BindingMode.OneWay });
        mergeCancelButton.Click += (_, _) => active?.Cancel();
        return mergeCancelButton;
    }
    private TextBlock BuildMergeStatus()
    {
        // The shared status line is made a polite live region so new messages are read out.
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        return status;
    }
    private HyperlinkButton BuildMergeOrganizerLink()
    {
        var link = new HyperlinkButton { Content = "Atur halaman di Atur halaman PDF" };
        // Opens the page organizer with its saved history re-imported.
        link.Click += async (_, _) => await ReimportFromOrganizerHistoryAsync();
        return link;
    }
    /// <summary>
    /// Adds existing .pdf paths that are not listed yet, in the given order, until the list holds
    /// MaximumMergeSources files. Returns how many were added.
    /// </summary>
    private Task<int> AddPdfsAsync(IEnumerable<string> paths)
    {
        // Runs synchronously and wraps the count in a completed task.
        int added = 0;
        // Adds nothing while a job runs.
        if (active is not null) return Task.FromResult(added);
        foreach (var path in paths)
        {
            // The cap is checked before each path. For example, with 19 files and three new PDFs,
            // the first is added, then the cap message is set and the loop stops, returning 1.
            if (files.Count >= MaximumMergeSources) { status.Text = $"Gabungkan PDF berisi maksimal {MaximumMergeSources} dokumen."; break; }
            // Skips blank paths, other extensions, missing files and paths already listed,
            // compared without regard to case.
            if (string.IsNullOrWhiteSpace(path) || !Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase) || !File.Exists(path) || files.Contains(path, StringComparer.OrdinalIgnoreCase)) continue;
            files.Add(path); added++;
        }
        // Not shown when the cap was reached, so the cap message stays visible.
        if (added == 0 && files.Count < MaximumMergeSources) status.Text = "Pilih file PDF lokal yang belum ada di daftar.";
        return Task.FromResult(added);
    }
    /// <summary>
    /// Moves are ignored while a job runs, for unknown paths, or past either end.
    /// </summary>
    private void MoveMerge(string path, int delta)
    {
        var i = files.IndexOf(path);
        // For example, index 0 with delta -1 gives -1 and is ignored.
        if (active == null && i >= 0 && i + delta >= 0 && i + delta < files.Count) files.Move(i, i + delta);
    }
    /// <summary>
    /// Puts the favourite toggle on the heading's row instead of below it.
    /// </summary>
    private void BuildMergeCompactHeader(ToggleButton favorite)
    {
        // If the body does not start with a text heading, the toggle is simply appended at the
        // end.
        if (body.Children.Count == 0 || body.Children[0] is not TextBlock title) { body.Children.Add(favorite); return; }
        body.Children.RemoveAt(0);
        var header = new Grid { ColumnSpacing = 12 };
        // The star column lets the title take the spare width and wrap, while the toggle keeps its
        // own size at the right.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        title.VerticalAlignment = VerticalAlignment.Center; header.Children.Add(title);
        favorite.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(favorite, 1); header.Children.Add(favorite);
        body.Children.Insert(0, header);
    }
    /// <summary>
    /// The settings and result column: toolOptions under a Biblo header.
    /// </summary>
    private Border MergeResultFrame(bool organizer)
    {
        // An element can have only one parent, so toolOptions is removed from any earlier frame
        // before it is placed here.
        if (toolOptions.Parent is Panel oldParent) oldParent.Children.Remove(toolOptions);
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        header.Children.Add(organizer ? OrganizerBiblo(48) : MergeBiblo(48));
        header.Children.Add(new TextBlock { Text = organizer ? "Hasil susunan" : "Hasil gabungan", FontSize = 18, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        var panel = new StackPanel { Spacing = 16 }; panel.Children.Add(header); panel.Children.Add(toolOptions);
        return new Border { Child = panel, Padding = new(16), Background = Brush(255, 255, 255), CornerRadius = new(12), BorderBrush = Brush(221, 229, 241), BorderThickness = new(1) };
    }

    private void SaveToolDraft()
    {
        // Nothing is saved before a screen is shown or during screen travel.
        if (screenIndex < 0 || travelling) return;
        if (screens[screenIndex].Title == "Atur halaman PDF")
        { if (activeToolControls == "organize" && !closedToolSessions.Contains("organize")) organizerOutput = outputName.Text; return; }
        // Saves only when this tool is selected, its session is open and the shared controls
        // currently belong to it, so another tool's values are never stored under this id.
        var id = screens[screenIndex].Tool; if (id is null || closedToolSessions.Contains(id) || selected?.Id != id || activeToolControls != id) return;
        toolDrafts[id] = CurrentToolDraft();
        var secret = CurrentSessionSecret(id);
        // Passwords are kept only if either one is non-empty. Otherwise the entry is removed, so a
        // cleared password is not brought back later.
        if (secret.Password.Length > 0 || secret.NewPassword.Length > 0) toolSessionSecrets[id] = secret; else toolSessionSecrets.Remove(id);
    }
    private void RestoreToolDraft(string id)
    {
        // Closed sessions are not restored. The file list is replaced rather than merged.
        if (closedToolSessions.Contains(id) || !toolDrafts.TryGetValue(id, out var draft)) return; files.Clear(); foreach (var file in draft.Files) files.Add(file);
        pages.Text = draft.Pages; watermark.Text = draft.Text; outputName.Text = draft.Output; rotation.SelectedIndex = draft.Rotation; margin.Value = draft.Margin; outputQuality = draft.Quality;
        // The split tool has its own password box. Other tools restore both the password and the
        // new password.
        if (toolSessionSecrets.TryGetValue(id, out var secret)) { if (id == "split") splitPassword.Password = secret.Password; else { password.Password = secret.Password; newPassword.Password = secret.NewPassword; } }
    }
}
