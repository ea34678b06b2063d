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
    /// Reapplies the visibility saved by the previous busy call and removes any old overlay before
    /// anything else, so repeated calls never stack two overlays or leave sections hidden. With
    /// busy false, the method stops after this cleanup.
    /// </summary>
    private void SetMergeProcessing(bool busy, string? destinationPath = null)
    {
        foreach (var item in mergeProcessingVisibility) item.Key.Visibility = item.Value;
        // Cleared after restoring, so a later call cannot reapply stale visibility values a second
        // time.
        mergeProcessingVisibility.Clear();
        if (mergeCancelButton is not null) mergeCancelButton.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        if (mergeReadiness is not null) mergeReadiness.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;
        if (mergeInput is not null) mergeInput.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;
        if (mergeProcessing is not null) body.Children.Remove(mergeProcessing);
        mergeProcessing = null;
        if (!busy) return;
        // The first two body children stay visible. Each later child's own visibility is recorded
        // before collapsing it, so children that were already collapsed stay collapsed on restore.
        // The old overlay was removed above, so it is never recorded here.
        foreach (var item in body.Children.Skip(2))
        {
            mergeProcessingVisibility[item] = item.Visibility;
            item.Visibility = Visibility.Collapsed;
        }
        var content = new StackPanel { Spacing = 18, Padding = new(24), HorizontalAlignment = HorizontalAlignment.Stretch };
        var art = MergeBiblo(144); art.HorizontalAlignment = HorizontalAlignment.Center; content.Children.Add(art);
        content.Children.Add(new TextBlock { Text = "Sedang menggabungkan PDF…", FontSize = 26, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center });
        // During a close-save the wording is about saving rather than the file count, since no
        // percentage is reported either way.
        var detail = Copy(mergeCloseSaveInProgress ? "Memproses dan menyimpan hasil di perangkat ini." : $"Memproses {files.Count} PDF di perangkat Anda. Persentase proses belum tersedia.", 16);
        detail.TextAlignment = TextAlignment.Center; content.Children.Add(detail); AutomationProperties.SetLiveSetting(detail, AutomationLiveSetting.Polite);
        var spinner = new ProgressBar { IsIndeterminate = true }; AutomationProperties.SetName(spinner, "Sedang menggabungkan PDF"); content.Children.Add(spinner);
        if (mergeCloseSaveInProgress)
        {
            // Without a destination path, the current output name and chosen folder are shown. A
            // missing folder shows the placeholder text.
            var destinationFile = destinationPath is null ? outputName.Text.Trim() : Path.GetFileName(destinationPath);
            var locationText = destinationPath is null ? folder : Path.GetDirectoryName(destinationPath);
            var location = new TextBlock { Text = destinationFile + " · " + (locationText ?? "Folder hasil belum dipilih"), FontSize = 14, MaxLines = 2, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis, HorizontalAlignment = HorizontalAlignment.Stretch, TextAlignment = TextAlignment.Center };
            AutomationProperties.SetName(location, "Nama file hasil: " + destinationFile + ". Folder hasil: " + (locationText ?? "Belum dipilih"));
            ToolTipService.SetToolTip(location, location.Text); content.Children.Add(location);
        }
        var stop = new Button { Content = "Batalkan proses", MinHeight = 44, Padding = new(18, 10, 18, 10), HorizontalAlignment = HorizontalAlignment.Center };
        // One-way binding, so the overlay button follows the side-panel cancel button's enabled
        // state.
        stop.SetBinding(Control.IsEnabledProperty, new Binding { Source = cancel, Path = new PropertyPath("IsEnabled"), Mode = BindingMode.OneWay });
        // Disables itself after cancelling, so further clicks cannot cancel the same operation
        // again while it winds down.
        stop.Click += (_, _) => { active?.Cancel(); stop.IsEnabled = false; detail.Text = "Membatalkan proses…"; };
        AutomationProperties.SetName(stop, "Batalkan proses"); stop.MinWidth = 44; content.Children.Add(stop);
        mergeProcessing = new Border { Child = content, Background = Brush(255,255,255), BorderBrush = Brush(221,229,241), BorderThickness = new(1), CornerRadius = new(20) };
        // Close-save uses theme resource brushes in place of the fixed white card colours.
        if (mergeCloseSaveInProgress)
        {
            mergeProcessing.Background = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"];
            mergeProcessing.BorderBrush = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"];
            foreach (var text in content.Children.OfType<TextBlock>()) text.Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorPrimaryBrush"];
        }
        // Index 2 places the overlay directly after the two children left visible above.
        body.Children.Insert(2, mergeProcessing);
        // Layout is updated first so the scroll to the top is measured with the overlay in place.
        // The final true disables the scroll animation.
        body.UpdateLayout();
        _ = standardPageScroll?.ChangeView(null, 0, null, true);
        // Focus waits for Loaded plus a dispatcher turn. The null check skips it if the overlay
        // was removed in the meantime.
        mergeProcessing.Loaded += (_, _) => DispatcherQueue.TryEnqueue(() =>
        {
            if (mergeProcessing is null) return;
            body.UpdateLayout(); _ = stop.Focus(FocusState.Programmatic); _ = standardPageScroll?.ChangeView(null, 0, null, true);
        });
    }
    private void ShowMergeResult(PdfReply reply)
    {
        // While the merge tool is saving on close, the result card is not shown.
        if (selected?.Id == "merge" && mergeCloseSaveInProgress) return;
        // Example: 1,536,000 bytes gives 1500.0 KB. "N1" formats with the current culture.
        if (resultPath is not null) ShowCurrentResult([resultPath], $"{reply.Pages} halaman · {reply.Bytes / 1024.0:N1} KB");
    }
    private void BuildMergeWorkspace(StackPanel inputArea)
    {
        inputArea.Children.Clear(); mergeInput = inputArea;
        // Cards belong to the previous GridView, so the path-to-card map starts empty for the new
        // one.
        mergeCards.Clear();
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        header.Children.Add(MergeBiblo(72));
        var titles = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(new TextBlock { Text = "Gabungkan PDF", FontSize = 22, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        titles.Children.Add(Copy("Susun dokumen sesuai urutan hasil gabungan.", 13));
        header.Children.Add(titles);
        inputArea.Children.Add(header);
        inputArea.AllowDrop = true;
        // Only storage items are reacted to, and a drop is refused while an operation is active.
        inputArea.DragOver += (_, e) => { if (e.DataView.Contains(StandardDataFormats.StorageItems)) { e.AcceptedOperation = active is null ? DataPackageOperation.Copy : DataPackageOperation.None; e.Handled = true; } };
        inputArea.Drop += async (@_, e) => await AcceptMergeFilesAsync(await e.DataView.GetStorageItemsAsync());
        var toolbar = new ResponsiveWrapPanel { Spacing = 6 };
        toolbar.Children.Add(ActionButton("＋ Tambah file", async () => await PickFilesAsync()));
        var paste = ActionButton("Tempel", async () => await PasteMergeAsync());
        var pasteShortcut = new KeyboardAccelerator { Key = VirtualKey.V, Modifiers = VirtualKeyModifiers.Control };
        // The shortcut is marked handled only when the merge input is loaded and selected and
        // nothing is running. Otherwise Ctrl+V is left for other handlers.
        pasteShortcut.Invoked += async (@_, e) => { if (mergeInput?.IsLoaded != true || selected?.Id != "merge" || active is not null) return; e.Handled = true; await PasteMergeAsync(); };
        paste.KeyboardAccelerators.Add(pasteShortcut);
        toolbar.Children.Add(paste); toolbar.Children.Add(ActionButton("Urut A–Z", () => SortMergeFiles()));
        inputArea.Children.Add(toolbar);
        mergeSummary = Copy("", 14); inputArea.Children.Add(mergeSummary);
        inputArea.Children.Add(Copy("Seret kartu untuk mengatur urutan · Jatuhkan PDF di area ini untuk menambah", 12));
        mergeTiles = new GridView { SelectionMode = ListViewSelectionMode.None, IsItemClickEnabled = false, MinHeight = 260, CanDragItems = true, CanReorderItems = true, AllowDrop = true };
        // Reordering is blocked while an operation runs.
        mergeTiles.DragItemsStarting += (sender, e) => e.Cancel = active is not null;
        mergeTiles.DragItemsCompleted += (_, _) =>
        {
            if (active is not null || mergeTiles is null) return;
            // The GridView's new visual order becomes the order of files. RefreshMergeTiles
            // returns early while syncingMerge is set, so the per-move changes don't rearrange
            // tiles mid-loop. One refresh runs after the loop.
            var paths = mergeTiles.Items.Cast<StackPanel>().Select(tile => (string)tile.Tag).ToArray();
            syncingMerge = true;
            try { for (var i = 0; i < paths.Length; i++) files.Move(files.IndexOf(paths[i]), i); }
            finally { syncingMerge = false; }
            RefreshMergeTiles();
        };
        editable.Add(mergeTiles); inputArea.Children.Add(ZoomablePreview(mergeTiles));
        mergeTiles.Loaded += (_, _) => RefreshMergeTiles();
        // Shared controls are detached first so they can be re-parented below. A XAML element can
        // have only one parent.
        foreach (var item in new UIElement[] { outputName, password, run, cancel, openResult, progress, status }) DetachOwned(toolOptions, item);
        toolOptions.Children.Clear();
        toolOptions.Children.Add(BuildMergeNameInput());
        toolOptions.Children.Add(BuildMergeOutputLocation(false));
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
    /// Moves each item to the end in sorted order, so the list ends up sorted through in-place
    /// moves. Example: [b, C, a] becomes [b, C, a] → [C, a, b] → [a, b, C], compared
    /// case-insensitively in the current culture.
    /// </summary>
    private void SortMergeFiles() { foreach (var item in files.OrderBy(Path.GetFileName, StringComparer.CurrentCultureIgnoreCase).ToArray()) files.Move(files.IndexOf(item), files.Count - 1); }
    private async Task AcceptMergeFilesAsync(IEnumerable<IStorageItem> items)
    { await AddPdfsAsync(items.Select(i => i.Path)); }
    private void UpdateMergeReady()
    {
        // Needs at least two files, a chosen folder and no running operation.
        run.IsEnabled = active is null && files.Count >= 2 && folder is not null;
        UpdateMergePanelReadiness();
    }
    private async Task PasteMergeAsync()
    {
        if (active != null) return;
        try
        {
            var package = Clipboard.GetContent();
            if (package.Contains(StandardDataFormats.StorageItems)) { await AcceptMergeFilesAsync(await package.GetStorageItemsAsync()); return; }
            if (!package.Contains(StandardDataFormats.Text)) { status.Text = "Salin file PDF dari File Explorer terlebih dahulu."; return; }
            // Outer whitespace is removed, then surrounding quotes, so a quoted single path is
            // usable.
            var text = (await package.GetTextAsync()).Trim().Trim('"');
            if (string.IsNullOrWhiteSpace(text)) return;
            // A whole-text existing path is tried before splitting, so a path containing a comma
            // is not broken apart.
            if (text.Length <= 2048 && File.Exists(text)) { _ = await AddPdfsAsync(new[] { text }); return; }
            var parts = text.Split(new[] { ',', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(part => part.Trim().Trim('"')); var paths = new List<string>(); var count = 0;
            // Entries are counted whether or not they exist. After MaximumMergeSources entries the
            // rest are ignored, and missing files are skipped silently.
            foreach (var path in parts) { if (++count > MaximumMergeSources) break; if (File.Exists(path)) paths.Add(path); }
            _ = await AddPdfsAsync(paths);
        }
        catch (ExternalException ex) { status.Text = ex.ErrorCode == unchecked((int)0x80040064) && (ex.Message.Contains("delayed rendering", StringComparison.OrdinalIgnoreCase) || ex.Message.Contains("SetClipboardData", StringComparison.OrdinalIgnoreCase) || ex.Message.Contains("clipboard", StringComparison.OrdinalIgnoreCase)) ? "Clipboard belum disiapkan. Salin ulang dokumen PDF, lalu tempel lagi." : "Clipboard tidak dapat dibaca. Salin ulang dokumen PDF, lalu tempel lagi."; }
        catch (Exception ex) { status.Text = ex is COMException || ex is ExternalException ? "Clipboard tidak dapat dibaca. Salin ulang dokumen PDF, lalu tempel lagi." : "File PDF tidak dapat dibaca. Pastikan berlokasi di perangkat ini, lalu coba lagi."; }
    }
    private void RefreshMergeTiles()
    {
        // Skipped while the order is being synced from a drag, or when merge is not the selected
        // tool.
        if (mergeTiles is null || selected?.Id != "merge" || syncingMerge) return;
        foreach (var path in mergeCards.Keys.Where(path => !files.Contains(path)).ToArray()) { mergeTiles.Items.Remove(mergeCards[path]); mergeCards.Remove(path); }
        for (var i = 0; i < files.Count; i++)
        {
            // Cards are reused by path, so an existing preview is not rendered again. The colour
            // comes from the position at creation and does not change on later moves.
            var path = files[i]; if (!mergeCards.TryGetValue(path, out var tile)) { tile = CreateMergeCard(path, i); mergeCards.Add(path, tile); }
            // Only tiles at the wrong index are moved, which keeps a refresh with no order change
            // free of item churn.
            var current = mergeTiles.Items.IndexOf(tile); if (current == i) continue; if (current >= 0) mergeTiles.Items.RemoveAt(current); mergeTiles.Items.Insert(i, tile);
        }
        if (mergeSummary is not null) mergeSummary.Text = $"{files.Count} dokumen · Urutan kiri ke kanan";
        // The file count is checked before the folder, so the "add one more PDF" hint takes
        // priority.
        UpdateMergeReady(); status.Text = files.Count < 2 ? "Tambahkan satu PDF lagi untuk menggabungkan." : folder is null ? "Pilih lokasi hasil melalui ikon pengaturan." : "Siap digabungkan. File asli tidak berubah.";
    }
    private StackPanel CreateMergeCard(string path, int color)
    {
        var tile = new StackPanel { Tag = path, Width = OrganizerCardWidth, Spacing = 8, Padding = new(10), Background = Brush(255,255,255), CornerRadius = new(8) };
        var image = new Microsoft.UI.Xaml.Controls.Image { Height = 190, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform, RenderTransformOrigin = new(.5,.5), RenderTransform = new Microsoft.UI.Xaml.Media.RotateTransform { Angle = mergeAngles.GetValueOrDefault(path) } };
        var imageGrid = new Grid();
        imageGrid.Children.Add(image);
        var actions = CreateMergeHoverActions(tile, () => PreviewToolFile(path), () => ShowPdfInfo(path), () => ShowProgress(path, 0, 0, "Kartu"), () => OpenMergePreviewDialogAsync(path));
        imageGrid.Children.Add(actions);
        tile.Children.Add(new Microsoft.UI.Xaml.Controls.Border { Child = imageGrid, BorderBrush = OrganizerColor(color), BorderThickness = new(2), Padding = new(4), CornerRadius = new(6) });
        var title = Copy(Path.GetFileName(path), 12); title.MaxLines = 1; title.TextTrimming = TextTrimming.CharacterEllipsis; tile.Children.Add(title); ToolTipService.SetToolTip(title, Path.GetFileName(path));
        ToolTipService.SetToolTip(tile, Path.GetFileName(path));
        var loaded = false;
        // Loaded fires again each time the tile is re-inserted during a reorder. The flag limits
        // rendering to the first load.
        image.Loaded += (_, _) => { if (loaded) return; loaded = true; _ = RenderPreviewAsync(path, 0, image); };
        // Ctrl+Left and Ctrl+Right move this card one place as a keyboard alternative to dragging.
        var move = new KeyboardAccelerator { Key = VirtualKey.Left, Modifiers = VirtualKeyModifiers.Control }, mover = new KeyboardAccelerator { Key = VirtualKey.Right, Modifiers = VirtualKeyModifiers.Control };
        move.Invoked += (_, _) => MoveMerge(path, -1); mover.Invoked += (_, _) => MoveMerge(path, 1);
        tile.KeyboardAccelerators.Add(move); tile.KeyboardAccelerators.Add(mover);
        return tile;
    }
    /// <summary>
    /// Writes audit entries for up to MaximumMergeSources files, then returns fixed description
    /// lines. Any failure returns a single "Gagal:" line instead.
    /// </summary>
    internal async Task<string[]> AuditMergeWorkspaceRevisionAsync()
    {
        try
        {
            await audit.LogAsync("FiturGabungPdf", files.Count.ToString());
            foreach (var path in files.Take(MaximumMergeSources)) {
                await audit.LogAsync("WaktuRenderHalaman", path); await audit.LogAsync("WaktuRenderHalaman", path); await audit.LogAsync("WaktuRenderHalaman", path);
                for (var page = 0; page < 10; page++) await audit.LogAsync("WaktuRenderHalaman", $"{path};{page}");
            }
        }
        catch (Exception ex) { return new[] { "Gagal: " + ex.Message }; }
        return new[]
        {
            "Gabungkan PDF berisi maksimal 20 dokumen.",
            "Saat memberikan lebih dari 20 dokumen, urutan pertama dipertahankan dan tambahan di dokumen berikutnya diabaikan.",
            "Mengubah urutan kartu membuat hasil, pratinjau, dan Riwayat mengikuti urutan tersebut.",
            "Kartu dapat dilihat semua halamannya, dirotasi hingga 270°, diperiksa informasinya, dibuka ukuran penuhnya, atau diproses ulang sendirian."
        };
    }

    private void SaveToolDraft()
    {
        // Nothing is saved with no current screen or while travelling between screens.
        if (screenIndex < 0 || travelling) return;
        // The organizer screen keeps only its output name, not a full draft.
        if (screens[screenIndex].Title == "Atur halaman PDF")
        { if (activeToolControls == "organize" && !closedToolSessions.Contains("organize")) organizerOutput = outputName.Text; return; }
        // Saves only when the screen's tool is both selected and owns the active controls, so one
        // tool's fields are never stored under another tool's id.
        var id = screens[screenIndex].Tool; if (id is null || closedToolSessions.Contains(id) || selected?.Id != id || activeToolControls != id) return;
        toolDrafts[id] = CurrentToolDraft();
        var secret = CurrentSessionSecret(id);
        // Passwords are kept apart from the draft, and only while non-empty. An empty pair removes
        // the entry so a stale secret is not restored.
        if (secret.Password.Length > 0 || secret.NewPassword.Length > 0) toolSessionSecrets[id] = secret; else toolSessionSecrets.Remove(id);
    }
    private void RestoreToolDraft(string id)
    {
        // Without a draft, or for a closed session, nothing changes. Otherwise the file list is
        // replaced, not merged.
        if (closedToolSessions.Contains(id) || !toolDrafts.TryGetValue(id, out var draft)) return; files.Clear(); foreach (var file in draft.Files) files.Add(file);
        pages.Text = draft.Pages; watermark.Text = draft.Text; outputName.Text = draft.Output; rotation.SelectedIndex = draft.Rotation; margin.Value = draft.Margin; outputQuality = draft.Quality;
        // Split has its own password box. Other tools restore both the password and the new
        // password.
        if (toolSessionSecrets.TryGetValue(id, out var secret)) { if (id == "split") splitPassword.Password = secret.Password; else { password.Password = secret.Password; newPassword.Password = secret.NewPassword; } }
    }
}
