/*
 * Builds the empty-state screens shown before a tool has input, and the page-picking workspace of
 * the extract tool. For the PDF empty state, a shared scroll surface is temporarily made a drop
 * target. Its earlier AllowDrop and background are saved when the empty view loads, and
 * DetachMergeEmptyDrop puts them back on unload or window close. ShowUnavailableEmptyTool records
 * the tool in selected and emptyTool, which the highlight code reads, and dropped files go to
 * AcceptEmptyInputsAsync. The extract workspace routes its events through an ExtractToolScope, and
 * AcceptExtractFileAsync swaps the single source, rebuilds the workspace and then loads previews.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Windowing;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.System;
using Windows.UI;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Pickers;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Detaching first means a repeated Loaded cannot subscribe the handlers twice, or save the
    /// already-changed AllowDrop and background as the values to restore. The surface is only wired
    /// when the PDF empty state is active and the scroll surface exists.
    /// </summary>
    private void MergeEmptyLoaded(object sender, RoutedEventArgs e)
    {
        DetachMergeEmptyDrop();
        if (!PdfEmptyActive || standardPageScroll is null) return;
        mergeEmptyDropSurface = standardPageScroll;
        mergeEmptyPreviousAllowDrop = standardPageScroll.AllowDrop;
        mergeEmptyPreviousBackground = standardPageScroll.Background;
        standardPageScroll.AllowDrop = true;
        standardPageScroll.Background = Brush(243, 248, 255);
        standardPageScroll.DragOver += MergeEmptyDragOver;
        standardPageScroll.DragLeave += MergeEmptyDragLeave;
        standardPageScroll.Drop += MergeEmptyDrop;
        // Closed is hooked so the surface is still restored if the window closes without an
        // Unloaded event.
        Closed += MergeEmptyWindowClosed;
    }
    private void MergeEmptyUnloaded(object sender, RoutedEventArgs e)
    {
        DetachMergeEmptyDrop();
        // The Border drops its own Loaded and Unloaded subscriptions, so a discarded panel cannot
        // attach the drop surface again later. This only happens when the sender is a Border.
        if (sender is Border border) { border.Loaded -= MergeEmptyLoaded; border.Unloaded -= MergeEmptyUnloaded; }
    }
    private void MergeEmptyWindowClosed(object sender, WindowEventArgs args) => DetachMergeEmptyDrop();
    /// <summary>
    /// Can run more than once. Removing Closed does nothing if it is not subscribed, and once
    /// mergeEmptyDropSurface is null the early return skips the restore.
    /// </summary>
    private void DetachMergeEmptyDrop()
    {
        // The highlight is reset before the surface check, so the panel returns to its normal look
        // even when no surface was attached.
        SetMergeEmptyDragHighlight(false);
        Closed -= MergeEmptyWindowClosed;
        if (mergeEmptyDropSurface is not { } surface) return;
        surface.DragOver -= MergeEmptyDragOver;
        surface.DragLeave -= MergeEmptyDragLeave;
        surface.Drop -= MergeEmptyDrop;
        surface.AllowDrop = mergeEmptyPreviousAllowDrop;
        surface.Background = mergeEmptyPreviousBackground;
        // Clearing the field marks the surface as restored, so a later call will not restore stale
        // values.
        mergeEmptyDropSurface = null;
    }

    private void MergeEmptyDragOver(object sender, DragEventArgs e)
    {
        if (!PdfEmptyActive) return;
        // Only storage-item payloads are offered Copy. Any other payload gets None, and the next
        // line then turns the highlight off.
        e.AcceptedOperation = e.DataView.Contains(StandardDataFormats.StorageItems) ? DataPackageOperation.Copy : DataPackageOperation.None;
        SetMergeEmptyDragHighlight(e.AcceptedOperation == DataPackageOperation.Copy);
        e.Handled = true;
    }

    private void MergeEmptyDragLeave(object sender, DragEventArgs e) => SetMergeEmptyDragHighlight(false);

    private void SetMergeEmptyDragHighlight(bool highlighted)
    {
        // Acts only for the merge and organize tools, and only when both the panel and the hint
        // text exist. In every other case the call changes nothing.
        if (emptyTool?.Id is not ("merge" or "organize") || emptyPanel is null || mergeEmptyDropHint is null) return;
        emptyPanel.Background = highlighted ? Brush(233, 242, 255) : Brush(255, 255, 255);
        emptyPanel.BorderBrush = highlighted ? Brush(0, 103, 255) : Brush(201, 218, 255);
        mergeEmptyDropHint.Text = highlighted ? "Lepaskan untuk menambahkan PDF" : "atau seret PDF ke area ini";
    }
    private async void MergeEmptyDrop(object sender, DragEventArgs e)
    {
        if (!PdfEmptyActive) return;
        SetMergeEmptyDragHighlight(false);
        // The deferral keeps the drop operation open across the awaits. The catch swallows read
        // failures and shows a message, so Complete is still reached.
        var deferral = e.GetDeferral();
        if (e.DataView.Contains(StandardDataFormats.StorageItems))
        {
            try { await AcceptEmptyInputsAsync(await e.DataView.GetStorageItemsAsync()); }
            catch { if (emptyNotice != null) emptyNotice.Text = "Gagal membaca file yang dipilih."; }
        }
        e.Handled = true;
        deferral.Complete();
    }

    /// <summary>
    /// Returns the title, action label and notice for a tool id. Any id not listed throws
    /// ArgumentOutOfRangeException, so each active tool needs an entry here.
    /// ShowUnavailableEmptyTool uses it for the merge notice.
    /// </summary>
    private static (string Title, string Action, string Notice) EmptyToolLabels(string id) => id switch
    {
        "merge" => ("Gabungkan PDF", "Pilih PDF", "Minimal 2 PDF untuk digabungkan."),
        "split" => ("Pisahkan PDF", "Pilih PDF", "Satu PDF untuk memulai."),
        "remove" => ("Hapus halaman PDF", "Pilih PDF", "Sumber tetap utuh."),
        "extract" => ("Ambil halaman PDF", "Pilih PDF", "Satu PDF untuk memulai."),
        "organize" => ("Atur halaman PDF", "Pilih PDF", "Satu atau beberapa PDF."),
        "compress" => ("Kompres PDF", "Pilih PDF", "Kompresi lossless."),
        "images" => ("Gambar ke PDF", "Pilih gambar", "JPG atau PNG."),
        "word-pdf" => ("Word ke PDF", "Pilih DOCX", "A4 portrait · Perlu Word lokal berlisensi."),
        "pdf-jpg" => ("PDF ke JPG", "Pilih PDF", "Pilih halaman setelah dibuka."),
        "rotate" => ("Putar halaman", "Pilih PDF", "90°, 180°, atau 270°."),
        "numbers" => ("Nomor halaman", "Pilih PDF", "Nomor di bawah halaman."),
        "watermark" => ("Watermark", "Pilih PDF", "Teks penanda dokumen."),
        "crop" => ("Potong halaman", "Pilih PDF", "Bukan penghapusan data."),
        "edit" => ("Edit isi PDF", "Pilih PDF", "Edit teks yang didukung."),
        "unlock" => ("Buka kunci PDF", "Pilih PDF", "Perlu kata sandi pemilik."),
        "protect" => ("Kunci PDF", "Pilih PDF", "Kata sandi pembuka baru."),
        _ => throw new ArgumentOutOfRangeException(nameof(id), "Active tools require reviewed entry copy.")
    };
    /// <summary>
    /// Each path is drawn in a 24 by 24 Canvas inside a 32 by 32 Viewbox, so it scales by 32/24,
    /// about 1.33. The images and pdf-jpg tools share one picture, and any unlisted id throws.
    /// </summary>
    private static Border EmptyToolIcon(ToolCard tool)
    {
        var path = tool.Id switch
        {
            "merge" => "M8,2 L15,2 L20,7 L20,19 L8,19 Z M15,2 L15,7 L20,7 M5,5 L3,5 L3,22 L15,22",
            "split" => "M8,7 A3,3 0 1 1 2,7 A3,3 0 1 1 8,7 M8,18 A3,3 0 1 1 2,18 A3,3 0 1 1 8,18 M8,8 L21,21 M8,17 L21,2",
            "remove" => "M6,2 L14,2 L20,8 L20,22 L6,22 Z M14,2 L14,8 L20,8 M10,15 L16,15",
            "extract" => "M6,2 L14,2 L20,8 L20,22 L6,22 Z M14,2 L14,8 L20,8 M10,15 L16,15 M13,12 L13,18",
            "organize" => "M3,4 L4,4 M8,4 L21,4 M3,9 L4,9 M8,9 L21,9 M3,14 L4,14 M8,14 L21,14 M3,19 L4,19 M8,19 L21,19",
            "compress" => "M3,3 L9,9 M3,9 L9,9 L9,3 M21,21 L15,15 M15,21 L15,15 L21,15",
            "images" or "pdf-jpg" => "M3,3 L21,3 L21,21 L3,21 Z M3,17 L9,11 L13,15 L16,12 L21,17 M17,7 A1,1 0 1 1 15,7 A1,1 0 1 1 17,7",
            "word-pdf" => "M6,2 L14,2 L20,8 L20,22 L6,22 Z M14,2 L14,8 L20,8 M8,12 L10,18 L12,14 L14,18 L16,12",
            "rotate" => "M4,9 A9,9 0 1 1 3,15 M4,3 L4,9 L10,9",
            "numbers" => "M9,2 L6,22 M18,2 L15,22 M3,8 L22,8 M2,16 L21,16",
            "watermark" => "M12,2 C9,7 4,11 4,16 A8,7 0 0 0 20,16 C20,11 15,7 12,2 Z M8,15 C7,18 10,20 12,19",
            "crop" => "M6,2 L6,18 L22,18 M2,6 L18,6 L18,22",
            "edit" => "M3,17 L16,4 L21,9 L8,22 L2,23 Z M14,6 L19,11 M3,17 L8,22",
            "unlock" => "M5,11 L19,11 L19,22 L5,22 Z M8,11 L8,6 A5,5 0 0 1 18,6 M12,15 L12,18",
            "protect" => "M5,11 L19,11 L19,22 L5,22 Z M7,11 L7,6 A5,5 0 0 1 17,6 L17,11 M12,15 L12,18",
            _ => throw new ArgumentOutOfRangeException(nameof(tool))
        };
        return new Border
        {
            Width = 60, Height = 60, CornerRadius = new(16), HorizontalAlignment = HorizontalAlignment.Center, Background = Brush(222, 237, 255),
            Child = (UIElement)XamlReader.Load($"<Viewbox xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' Width='32' Height='32'><Canvas Width='24' Height='24'><Path Data='{path}' Stroke='#0F69E8' StrokeThickness='1.7' StrokeLineJoin='Round' StrokeStartLineCap='Round' StrokeEndLineCap='Round'/></Canvas></Viewbox>")
        };
    }
    private void ShowUnavailableEmptyTool(ToolCard tool)
    {
        BeginScreen(tool.Name, tool.Available ? tool.Description : "Fitur ini belum aktif.");
        activeToolControls = null;
        // Assumes BeginScreen leaves the title and subtitle TextBlocks at body indexes 0 and 1. If
        // either is not a TextBlock, the pattern check skips it.
        if (body.Children[0] is TextBlock label) label.Text = CatalogName(tool);
        // Nested conditional: an unavailable tool gets the inactive text, an available merge tool
        // gets its own line, and every other available tool shares the general line.
        if (body.Children[1] is TextBlock subtitle) subtitle.Text = tool.Available ? tool.Id == "merge" ? "Satukan beberapa PDF menjadi satu dokumen." : "Mulai dari dokumen Anda. Pengaturan muncul setelah file dipilih." : "Fitur ini belum aktif. Belum ada dokumen yang akan diproses.";
        selected = tool;
        // emptyTool is set before the edit early return, so the highlight and drop code always see
        // the current tool.
        emptyTool = tool;
        // When the edit tool is chosen and the live editor already holds a document, the editor is
        // shown in place of the empty panel and the rest is skipped.
        if (tool.Id == "edit" && liveEditor?.HasDocument is true) { ShowLiveEditor(false); return; }
        var panel = new StackPanel { Spacing = 16, HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = 520 };
        var illustrationElement = LargeIcon(tool.Id == "merge" ? "\uE8C8" : tool.Glyph, false);
        illustrationElement.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(illustrationElement);
        panel.Children.Add(new TextBlock { Text = tool.Available ? "Mulai dengan dokumen Anda" : "Fitur sedang disiapkan", FontSize = 24, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center });
        // The scan tool gets a scanner message instead of a drag hint.
        string dropHint = tool.Id == "scan" ? "Koneksi scanner belum tersedia" : $"Tarik file {InputFormat(tool)} ke sini";
        panel.Children.Add(new TextBlock { Text = dropHint, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap });
        var pick = HomeButton($"Pilih {InputFormat(tool)}   Ctrl+O", "\uE710", async () => await PickEmptyToolAsync(), true, false);
        // Picking and pasting are disabled for unavailable tools, along with dropping further
        // down.
        pick.IsEnabled = tool.Available;
        panel.Children.Add(pick);
        var paste = HomeButton("Tempel file   Ctrl+V", "\uE77F", async () => await PasteEmptyToolAsync(), false, false);
        paste.IsEnabled = tool.Available;
        panel.Children.Add(paste);
        panel.Children.Add(Copy("Salin file dari File Explorer untuk menempel", 12));
        // An unavailable tool shows its description. Merge reuses the notice from EmptyToolLabels,
        // and ids not listed fall to the single-PDF line.
        string notice = !tool.Available ? tool.Description :
            tool.Id switch
            {
                "merge" => EmptyToolLabels(tool.Id).Notice,
                "images" => "Satu atau beberapa JPG/PNG menjadi PDF.",
                "word-pdf" => "Pilih satu DOCX A4 portrait. Microsoft Word lokal berlisensi diperlukan.",
                "organize" => "Pilih satu atau beberapa PDF untuk menyusun halaman.",
                _ => "Pilih satu PDF untuk memulai."
            };
        // Kept in emptyNotice so that drop failures, here or on the scroll surface, can rewrite
        // it.
        emptyNotice = Copy(notice, 13); panel.Children.Add(emptyNotice);
        emptyPanel = new Border
        {
            Child = panel, MaxWidth = 850, HorizontalAlignment = HorizontalAlignment.Stretch, Padding = new(32),
            Margin = new(0, 28, 0, 12), CornerRadius = new(20), Background = Brush(240, 247, 255), BorderBrush = Brush(153, 190, 240), BorderThickness = new(1), AllowDrop = tool.Available
        };
        // This handler accepts storage items whatever the tool's availability. The Drop handler
        // below is what checks tool.Available.
        emptyPanel.DragOver += (_, e) => e.AcceptedOperation = e.DataView.Contains(StandardDataFormats.StorageItems) ? DataPackageOperation.Copy : DataPackageOperation.None;
        // The lambda captures tool, so the check uses the tool this panel was built for. A
        // deferral is only taken when items will be read, while Handled is set in every case.
        emptyPanel.Drop += async (_, e) =>
        {
            if (tool.Available && e.DataView.Contains(StandardDataFormats.StorageItems))
            {
                var deferral = e.GetDeferral();
                try { await AcceptEmptyInputsAsync(await e.DataView.GetStorageItemsAsync()); }
                catch { if (emptyNotice != null) emptyNotice.Text = "Gagal membaca file yang dipilih."; }
                deferral.Complete();
            }
            e.Handled = true;
        };
        body.Children.Add(emptyPanel);
        body.Children.Add(new TextBlock { Text = "File asli tidak diubah · Versi pengembangan · Gunakan salinan dokumen uji", TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, FontSize = 12 });
    }
    private async Task PickEmptyToolAsync() => await PickEmptyInputsAsync();
    /// <summary>
    /// Rebuilds the workspace from scratch on each call. The extract state is reset: the source
    /// becomes the first file or null, the count becomes zero, and the selection and tiles are
    /// emptied.
    /// </summary>
    private void BuildExtractWorkspace(StackPanel inputArea)
    {
        inputArea.Children.Clear();
        // Every handler in the workspace is bound to this scope, which holds the window and the
        // input area.
        var scope = new ExtractToolScope { owner = this, inputArea = inputArea };
        // The whole parent panel of run is cleared, so run and all its siblings leave that layout.
        // extractRun takes its place in toolOptions.
        if (run.Parent is Panel runParent) runParent.Children.Clear();
        toolOptions.Children.Clear();
        extractSource = files.FirstOrDefault(); extractCount = 0;
        extractSelection.Clear();
        extractTiles.Clear();
        var actions = new ResponsiveWrapPanel { Spacing = 8 };
        var pick = new Button { Content = "PILIH FILE" };
        pick.Click += scope.OnPickClick;
        actions.Children.Add(pick);
        var pasteFile = new Button { Content = "Tempel file" };
        pasteFile.Click += scope.OnPasteClick;
        actions.Children.Add(pasteFile);
        inputArea.Children.Add(actions);
        inputArea.Children.Add(Copy("Klik halaman sesuai urutan hasil yang diinginkan. Klik lagi untuk membatalkan pilihan. Atau tulis urutan/rentang di pengaturan. Jatuhkan satu PDF di sini untuk mengganti sumber.", 14));
        sourcePreviewHost = new StackPanel { Spacing = 10 };
        inputArea.Children.Add(sourcePreviewHost);
        // Loading the source waits for the host's Loaded event, so it only starts once the host is
        // in the visual tree.
        sourcePreviewHost.Loaded += scope.OnLoadedEnsureSource;
        // Dropping on the input area replaces the source, as the hint text above tells the user.
        inputArea.AllowDrop = true;
        inputArea.DragOver += scope.OnDragOver;
        inputArea.Drop += scope.OnDrop;
        // The Ctrl+V accelerator is registered on the input area, so pasting is scoped to this
        // workspace.
        var paste = new KeyboardAccelerator { Key = VirtualKey.V, Modifiers = VirtualKeyModifiers.Control };
        paste.Invoked += scope.OnPasteAccelerator;
        inputArea.KeyboardAccelerators.Add(paste);
        extractSummary = Copy("Memuat halaman…", 14);
        toolOptions.Children.Add(new Border { Child = extractSummary, Padding = new(12), Background = Brush(225, 241, 255), CornerRadius = new(8) });
        // Seeded from pages.Text so a range typed earlier carries over. MaxLength caps the input
        // at 5000 characters.
        extractPages = new TextBox { Header = "Halaman yang akan diambil", PlaceholderText = "Contoh: 3,1,4-6", Text = pages.Text, MaxLength = 5000 };
        extractPages.TextChanged += scope.OnRangeTextChanged;
        toolOptions.Children.Add(extractPages);
        var clear = new Button { Content = "Batalkan semua pilihan" };
        // The selection is cleared, then the text, tiles and summary are synced to it.
        clear.Click += scope.OnClearSelectionClick;
        toolOptions.Children.Add(clear);
        var passwordStack = new StackPanel { Spacing = 8 };
        passwordStack.Children.Add(password);
        var reload = new Button { Content = "Muat ulang preview" };
        // Reloading the source reads it again with the password as it is now, for example after
        // the user types one for a locked PDF.
        reload.Click += scope.OnRefreshClick;
        passwordStack.Children.Add(reload);
        toolOptions.Children.Add(new Expander { Header = "PDF dengan kata sandi", Content = passwordStack, HorizontalAlignment = HorizontalAlignment.Stretch });
        toolOptions.Children.Add(outputName);
        var outputFolderButton = new Button { Content = "PILIH FOLDER HASIL", HorizontalAlignment = HorizontalAlignment.Stretch };
        outputFolderButton.Click += async (_, _) => await PickFolderAsync();
        toolOptions.Children.Add(outputFolderButton);
        toolOptions.Children.Add(BuildOutputLocation());
        extractRun = new Button { Content = "Ambil halaman", FontSize = 20, MinHeight = 60, Background = Brush(23, 104, 212), Foreground = Brush(255, 255, 255), CornerRadius = new(10), HorizontalAlignment = HorizontalAlignment.Stretch, IsEnabled = false };
        extractRun.Click += scope.OnExecuteClick;
        toolOptions.Children.Add(extractRun);
        // status is added last; AcceptExtractFileAsync also writes its messages there.
        toolOptions.Children.Add(status);
    }

    private async Task AcceptExtractFileAsync(IEnumerable<IStorageItem> items)
    {
        var candidates = new List<StorageFile>();
        // Items that are not StorageFile instances are opened again by path so their type can be
        // checked as files.
        foreach (var item in items) candidates.Add(item as StorageFile ?? await StorageFile.GetFileFromPathAsync(item.Path));
        // Because files.Count is never negative, 1 - files.Count is at most 1, so Take always
        // receives 1. For example, Count 0 gives Max(1, 1) = 1 and Count 3 gives Max(1, -2) = 1.
        // Only the first PDF in item order is kept, and the extension check ignores case, so .PDF
        // is accepted.
        var accepted = candidates.Where(file => file.FileType.Equals(".pdf", StringComparison.OrdinalIgnoreCase)).Take(Math.Max(1, 1 - files.Count)).Select(file => file.Path).ToList();
        // When no PDF is found, only the status message changes and the current source stays.
        if (accepted.Count == 0) { status.Text = "Pilih atau tarik file PDF."; return; }
        // The password is cleared because it belonged to the previous source.
        password.Password = "";
        // files is replaced before rebuilding, so BuildExtractWorkspace picks this file as
        // extractSource.
        files.Clear(); files.Add(accepted[0]);
        // The parent of sourcePreviewHost is the input area from the last build, so an earlier
        // build must have set sourcePreviewHost.
        BuildExtractWorkspace((StackPanel)sourcePreviewHost!.Parent);
        // The preview is loaded after the rebuild so it fills the new preview host.
        await LoadExtractPreviewAsync();
    }
}
