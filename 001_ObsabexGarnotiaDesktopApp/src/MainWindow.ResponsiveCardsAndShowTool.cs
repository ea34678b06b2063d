/*
 * Lays out the main window's grids to fit the current width, and builds the working screen for a
 * selected PDF tool. LayoutCards picks column counts for the quick tools, home entries, cards and
 * tool workspace from root.ActualWidth. It skips the rebuild when a signature string and the list
 * of child elements have not changed. ShowTool clears body and adds shared fields such as run,
 * fileList, toolOptions and password again after detaching them from their old parents. It then
 * calls LayoutCards, because replacing the workspace children changes the cached child list.
 * ShowHistory, ShowHelp and ShowTool do nothing while an operation is active.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Storage;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Net.Http;
using Windows.Graphics.Printing;
using Windows.UI.Notifications;
using Windows.Storage.Streams;
using Windows.Security.Cryptography.Certificates;
using Windows.Security.Cryptography;
using WinRT.Interop;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    void LayoutCards()
    {
        // The sidebar is compact when it is collapsed, when a visible PDF reader is in focus mode,
        // or when the window is narrower than 900.
        var sidebarCompact = sidebarCollapsed || (readerFocus && pdfReader?.Visible == true) || root.ActualWidth < 900;
        // 64 is taken off the root width for content, and the result is never below 0.
        var contentWidth = Math.Max(0, root.ActualWidth - 64);
        LayoutCenteredCards();
        // At a root width of 1000 there are 3 quick columns. At 700 the content width is 636,
        // which gives 2. At 380 it is 316, which gives 1.
        var quickColumns = root.ActualWidth >= 1320 ? 6 : root.ActualWidth >= 760 ? 3 : contentWidth >= 330 ? 2 : 1;
        // Only wide windows use several home columns, capped at the number of entries: two entries
        // at width 1200 give 2 columns.
        var homeColumns = root.ActualWidth >= 1120 ? Math.Max(1, Math.Min(3, homeEntries.Children.Count)) : 1;
        var cardColumns = root.ActualWidth >= 1700 ? 4 : root.ActualWidth >= 1280 ? 3 : root.ActualWidth >= 900 ? 2 : 1;
        // True means the two workspace panels stack in one column. False means they sit side by
        // side.
        var toolColumns = contentWidth < 780;
        // The signature holds every input that changes placement. The child counts are included
        // because the row counts depend on them.
        var signature = $"{quickColumns}:{homeColumns}:{cardColumns}:{toolColumns}:{sidebarCompact}:{quickTools.Children.Count}:{homeEntries.Children.Count}:{cards.Children.Count}:{toolWorkspace.Children.Count}";
        var currentChildren = quickTools.Children.Concat(homeEntries.Children).Concat(cards.Children).Concat(toolWorkspace.Children).ToArray();
        // The children are compared element by element, so replacing children while the counts
        // stay equal still forces a relayout.
        var childrenChanged = !responsiveChildren.AsSpan().SequenceEqual(currentChildren);
        if (responsiveSignature == signature && !childrenChanged) return;
        responsiveSignature = signature;
        responsiveChildren = currentChildren;
        sidebarStatus.Visibility = sidebarCompact ? Visibility.Collapsed : Visibility.Visible;
        quickTools.ColumnDefinitions.Clear();
        quickTools.RowDefinitions.Clear();
        for (var c = 0; c < quickColumns; c++) quickTools.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Ceiling division of 6 quick tools by the column count gives the rows: 3 columns give
        // (6+2)/3 = 2 rows, and 2 columns give 3 rows.
        for (var r = 0; r < (6 + quickColumns - 1) / quickColumns; r++) quickTools.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var i = 0; i < quickTools.Children.Count; i++)
        {
            // Row-major placement: with 3 columns, the fourth tool (i = 3) goes to row 1, column
            // 0.
            Grid.SetColumn((FrameworkElement)quickTools.Children[i], i % quickColumns);
            Grid.SetRow((FrameworkElement)quickTools.Children[i], i / quickColumns);
        }
        // The first root column is set to zero width on every pass, whatever sidebarCompact is.
        root.ColumnDefinitions[0].Width = new GridLength(0);
        foreach (var item in navigation)
        {
            item.Padding = new Thickness(sidebarCompact ? 8 : 14);
            item.HorizontalContentAlignment = sidebarCompact ? HorizontalAlignment.Center : HorizontalAlignment.Left;
            // In compact mode only the first child of each navigation item's StackPanel stays
            // visible.
            if (item.Content is StackPanel p && p.Children.Count > 1) p.Children[1].Visibility = sidebarCompact ? Visibility.Collapsed : Visibility.Visible;
        }
        // With centeredGrid loaded the padding is 18 up to width 800 and 28 above it. Otherwise it
        // is 16 when compact and 32 when not.
        body.Padding = new Thickness(centeredGrid.IsLoaded ? root.ActualWidth <= 800 ? 18 : 28 : sidebarCompact ? 16 : 32);
        toolWorkspace.ColumnDefinitions.Clear();
        toolWorkspace.RowDefinitions.Clear();
        toolWorkspace.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // When stacked, the side column has zero width. With the organizer visible it is 28% of
        // the content width, clamped to 320–440: 1200 gives 336 and 2000 gives 440. Otherwise it
        // is a fixed 320.
        toolWorkspace.ColumnDefinitions.Add(new ColumnDefinition { Width = toolColumns ? new GridLength(0) : new GridLength(organizerVisible ? Math.Clamp(contentWidth * .28, 320, 440) : 320) });
        toolWorkspace.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        toolWorkspace.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var i = 0; i < toolWorkspace.Children.Count; i++)
        {
            var element = (FrameworkElement)toolWorkspace.Children[i];
            // Side by side, child i goes to column i, so only the first two children get real
            // columns.
            Grid.SetColumn(element, toolColumns ? 0 : i);
            Grid.SetRow(element, toolColumns ? i : 0);
            // The spans are reset because the same elements are reused across layouts.
            Grid.SetColumnSpan(element, 1);
            Grid.SetRowSpan(element, 1);
        }
        homeEntries.ColumnDefinitions.Clear();
        homeEntries.RowDefinitions.Clear();
        for (var c = 0; c < homeColumns; c++) homeEntries.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Ceiling division of 3 home entries by the column count: 1 column gives 3 rows and 3
        // columns give 1 row.
        for (var r = 0; r < (3 + homeColumns - 1) / homeColumns; r++) homeEntries.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var i = 0; i < homeEntries.Children.Count; i++)
        {
            Grid.SetColumn((FrameworkElement)homeEntries.Children[i], i % homeColumns);
            Grid.SetRow((FrameworkElement)homeEntries.Children[i], i / homeColumns);
        }
        // `columns` holds the last card column count. The cards grid is rebuilt only when that
        // count or the children change.
        if (cardColumns == columns && !childrenChanged) return;
        columns = cardColumns;
        cards.ColumnDefinitions.Clear(); cards.RowDefinitions.Clear();
        for (var c = 0; c < columns; c++) cards.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // 7 cards in 3 columns need (7+2)/3 = 3 rows.
        for (var r = 0; r < (cards.Children.Count + columns - 1) / columns; r++) cards.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var i = 0; i < cards.Children.Count; i++)
        {
            Grid.SetRow((FrameworkElement)cards.Children[i], i / columns);
            Grid.SetColumn((FrameworkElement)cards.Children[i], i % columns);
        }
    }
    void ShowTool(ToolCard tool)
    {
        // Tools cannot be switched while an operation runs or files are being imported.
        if (active is not null || importing) return;
        if (tool.Id == "edit")
        { ShowLiveEditor(false); return; }
        // The current tool's inputs are saved before anything is torn down. The editor case above
        // returns before this save.
        SaveToolDraft();
        if (tool.Id == "organize")
        { ShowOrganizer(); return; }
        // Unless an empty input is being opened on purpose, the empty screen is shown in these
        // cases: the tool is unavailable, or no home file is chosen and there is no draft, or the
        // draft has no files and RestartToolChanged reports no change.
        if (!openingEmptyInput && (!tool.Available || (!homeFiles.Any(chosenFiles.Contains) && (!toolDrafts.TryGetValue(tool.Id, out var draft) || (draft.Files.Length == 0 && !RestartToolChanged(tool.Id, draft)))))) { ShowEmptyTool(tool); return; }
        organizerVisible = false;
        closedToolSessions.Remove(tool.Id);
        activeToolControls = tool.Id;
        run.Content = "Proses dan simpan hasil";
        DetachToolControls();
        // These clear local values on the shared run button so that its style defaults apply
        // again.
        run.ClearValue(Button.FontSizeProperty);
        run.ClearValue(Button.BackgroundProperty);
        run.ClearValue(Button.ForegroundProperty);
        run.ClearValue(Button.HorizontalAlignmentProperty);
        password.Visibility = Visibility.Visible;
        outputName.Visibility = Visibility.Visible;
        pages.Visibility = Visibility.Visible;
        body.Children.Clear();
        editable.Clear();
        selected = tool;
        // The whole old parent of run is emptied, not just run, so its siblings such as cancel and
        // openResult are also free to be added again below.
        if (run.Parent is Panel oldChildParent) oldChildParent.Children.Clear();
        Heading(tool.Id == "merge" ? "Gabung PDF" : tool.Name, tool.Id == "merge" ? "Tambahkan dokumen, atur urutan, lalu gabungkan." : tool.Description);
        // When Heading's first body child is a TextBlock, its title is replaced for these three
        // tools.
        if (tool.Id == "split" && body.Children[0] is TextBlock splitTitle) splitTitle.Text = "Pisahkan PDF";
        if (tool.Id == "extract" && body.Children[0] is TextBlock extractTitle) extractTitle.Text = "Ambil halaman PDF";
        if (tool.Id == "remove" && body.Children[0] is TextBlock removeTitle) removeTitle.Text = "Hapus halaman PDF";
        var favorite = new ToggleButton { Content = "★ Favorit", IsChecked = favorites.Contains(tool.Id) };
        // Each click persists the favorites set at once through SaveLibrary.
        favorite.Click += (_, _) => { if (favorite.IsChecked == true) favorites.Add(tool.Id); else favorites.Remove(tool.Id); SaveLibrary(); };
        // Merge puts the favorite toggle in its own header. pdf-jpg, split, remove and extract
        // show no toggle.
        if (tool.Id == "merge") BuildMergeCompactHeader(favorite);
        else if (tool.Id is not ("pdf-jpg" or "split" or "remove" or "extract")) body.Children.Add(favorite);
        // An unavailable tool gets a warning and a pending workspace, and none of the inputs below
        // are reset.
        if (!tool.Available)
        {
            var banner = new InfoBar
            {
                IsOpen = true,
                IsClosable = false,
                Severity = InfoBarSeverity.Warning,
                Title = "Belum dapat diproses",
                Message = tool.Description
            };
            body.Children.Add(banner);
            ShowPendingWorkspace(tool);
        }
        else
        {
            // These three tools get a collapsible notice. word-pdf gets its own banner. Every
            // other tool except split and merge gets the generic warning.
            if (tool.Id is "pdf-jpg" or "remove" or "extract")
            {
                var expander = new Expander
                {
                    Header = "Versi pengembangan · Gunakan salinan uji · Lihat batasan",
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Content = Copy("Periksa hasil sebelum digunakan. Tata letak, form, bookmark, tautan, dan tanda tangan digital belum dijamin tetap sama. Maksimal 100 MB / 1000 halaman.", 13)
                };
                body.Children.Add(expander);
            }
            else if (tool.Id == "word-pdf")
                body.Children.Add(new InfoBar { IsOpen = true, IsClosable = false, Title = "DOCX lokal · A4 portrait", Message = "Periksa font dan tata letak hasil. Microsoft Word lokal berlisensi diperlukan; A3/Letter/landscape, DOC/DOCM dan konten aktif belum didukung." });
            else if (tool.Id is not ("split" or "merge")) body.Children.Add(new InfoBar { IsOpen = true, IsClosable = false, Severity = InfoBarSeverity.Warning, Title = "Salinan uji saja", Message = "Versi awal: tata letak, form, bookmark, tautan, dan tanda tangan digital belum dijamin tetap sama. Crop tidak menghapus konten tersembunyi. Maksimal 100 MB / 1000 halaman." });
            files.Clear();
            password.Password = "";
            newPassword.Password = "";
            pages.Text = ""; watermark.Text = ""; rotation.SelectedIndex = 0; margin.Value = 20;
            // The extension follows the tool: split gives "hasil-split.zip", pdf-jpg gives ".jpg",
            // and rotate gives "hasil-rotate.pdf".
            outputName.Text = "hasil-" + tool.Id + (tool.Id == "split" ? ".zip" : tool.Id == "pdf-jpg" ? ".jpg" : ".pdf");
            status.Text = "Pilih file untuk memulai."; resultPath = null; openResult.Visibility = Visibility.Collapsed;
            // An element may have only one parent, so fileList and toolOptions are removed from
            // the previous screen before being added again.
            if (fileList.Parent is Panel oldListPanel) oldListPanel.Children.Remove(fileList); if (toolOptions.Parent is Panel oldOptionsPanel) oldOptionsPanel.Children.Remove(toolOptions);
            toolWorkspace.Children.Clear();
            toolOptions.Children.Clear();
            var sourcePanel = new StackPanel { Spacing = 16 };
            var buttons = new StackPanel { Spacing = 8 };
            buttons.Children.Add(ActionButton("Tambah file", async () => await PickFilesAsync()));
            // Does nothing when no file is selected.
            buttons.Children.Add(ActionButton("Keluarkan dari daftar", () => { if (fileList.SelectedIndex >= 0) RemoveToolInput(files[fileList.SelectedIndex]);}));
            buttons.Children.Add(ActionButton("↑", () => Move(-1), "Pindahkan file ke atas"));
            buttons.Children.Add(ActionButton("↓", () => Move(1), "Pindahkan file ke bawah"));
            sourcePanel.Children.Add(buttons);
            sourcePanel.Children.Add(fileList);
            editable.Add(fileList);
            sourcePanel.Children.Add(new TextBlock { Text = "Belum ada pratinjau halaman. Urutan daftar di atas digunakan untuk menyusun hasil.", TextWrapping = TextWrapping.Wrap, Foreground = Brush(100, 116, 139) });
            // The source panel becomes the first workspace child and the options the second.
            // LayoutCards then places them by column or by row.
            toolWorkspace.Children.Add(tool.Id == "merge" ? BuildMergeDocumentSection(sourcePanel) :
                tool.Id == "split" ? SplitFrame(sourcePanel) : Section("01  File sumber", "Pilih salinan uji. File asli tidak ditimpa.", sourcePanel));
            toolWorkspace.Children.Add(tool.Id == "merge" ? MergeResultFrame(false) : tool.Id == "split" ? SplitFrame(toolOptions) : Section("02  Pengaturan & hasil", "Tentukan opsi dan lokasi simpan.", toolOptions));
            body.Children.Add(toolWorkspace);
            LayoutCards();
            // The page range field is left out for tools that work on whole documents in this
            // list.
            if (tool.Id is not ("merge" or "images" or "protect" or "unlock" or "compress" or "word-pdf")) AddEditable(pages);
            // The draft's quality is used when the tool has a draft, and "medium" otherwise.
            var quality = toolDrafts.TryGetValue(tool.Id, out var qualityDraft) ? qualityDraft.Quality : "medium";
            outputQuality = quality;
            if (tool.Id == "images") toolOptions.Children.Add(BuildQualityOptions(true));
            if (tool.Id == "compress") toolOptions.Children.Add(Copy("Kualitas asli · Kompresi stream lossless. Ukuran bisa tetap atau bertambah.", 12));
            if (tool.Id == "watermark") AddEditable(watermark);
            if (tool.Id == "rotate") AddEditable(rotation);
            if (tool.Id == "crop") AddEditable(margin);
            // Every tool except images and word-pdf shows the current password field. Only protect
            // adds the new password field.
            if (tool.Id is not ("images" or "word-pdf")) AddEditable(password);
            if (tool.Id == "protect") AddEditable(newPassword);
            AddEditable(outputName);
            toolOptions.Children.Add(BuildOutputLocation());
            // The shared run, cancel and openResult controls are gathered into a new action stack.
            var actions = new StackPanel { Spacing = 12 }; actions.Children.Add(run); actions.Children.Add(cancel); actions.Children.Add(openResult);
            toolOptions.Children.Add(actions); toolOptions.Children.Add(progress); toolOptions.Children.Add(status);
            run.IsEnabled = true;
            // The draft is restored only after every input has been reset and attached, so its
            // values are not overwritten.
            RestoreToolDraft(tool.Id);
            // For these four tools the action stack is emptied after the restore, so run, cancel
            // and openResult are not shown in the options panel.
            if (tool.Id is "pdf-jpg" or "split" or "remove" or "extract") actions.Children.Clear();
            if (tool.Id == "merge") BuildMergeWorkspace(sourcePanel); else BuildSourceWorkspace(sourcePanel);
            if (tool.Id != "merge") body.Children.Add(DocumentCloseButton("Tutup dokumen"));
        }
    }
    /// <summary>
    /// Call order decides the order in toolOptions. Each control is also tracked in editable.
    /// </summary>
    void AddEditable(Control control)
    {
        // Taking the control from its old panel first avoids adding an element that already has a
        // parent.
        if (control.Parent is Panel old) old.Children.Remove(control);
        toolOptions.Children.Add(control);
        editable.Add(control);
    }

    void Move(int delta)
    {
        var i = fileList.SelectedIndex;
        // Moves past either end are ignored: index 0 with delta -1, or the last index with delta
        // +1.
        if (i < 0 || i + delta < 0 || i + delta >= files.Count) return;
        files.Move(i, i + delta);
        // The selection follows the moved file, so pressing ↑ again keeps moving the same file.
        fileList.SelectedIndex = i + delta;
    }

    async Task PickFolderAsync()
    {
        var picker = new Windows.Storage.Pickers.FolderPicker();
        picker.FileTypeFilter.Add("*");
        // A WinUI desktop picker needs the window handle before it can show.
        InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
        var folder = await picker.PickSingleFolderAsync();
        // If the picker is cancelled, folder is null and the previous output folder stays.
        if (folder is not null) { this.folder = folder.Path; location.Text = "Folder hasil: " + folder.Path; }
    }

    /// <summary>
    /// The history screen is not opened while an operation is active.
    /// </summary>
    void ShowHistory()
    {
        if (active is not null) return;
        BuildPersistentHistory();
    }
    /// <summary>
    /// Builds the help screen, and does nothing while an operation is active.
    /// </summary>
    void ShowHelp()
    {
        if (active is not null) return;
        body.Children.Clear();
        Heading("Bantuan", "Pilih alat → tambah file → atur opsi → pilih folder dan nama baru → proses → buka hasil.");
        body.Children.Add(Section("Butuh bantuan?", "Susun laporan masalah dan panduan screenshot tanpa upload otomatis.", ActionButton("Buat laporan masalah", ShowIssueReport)));
        body.Children.Add(new TextBlock { Text = "Untuk melaporkan masalah: tekan Win + Shift + S, pilih area layar, lalu tempel tangkapan layar di percakapan proyek. Hindari menampilkan isi dokumen sensitif atau kata sandi.\n\nAplikasi tidak menimpa sumber atau hasil existing. Pisahkan PDF menyimpan PDF langsung, dalam folder baru bila hasilnya lebih dari satu. Organize menerima urutan seperti 3,1,1,2. Crop hanya mengubah area tampil, bukan menghapus data.\n\nIni build pengembangan, bukan rilis produksi. Operasi parser berjalan di proses terpisah dengan pembatalan dan timeout; pemisahan proses bukan sandbox keamanan.", TextWrapping = TextWrapping.Wrap });
    }

    /// <summary>
    /// Opaque colour from RGB ints. Each int is cast to byte, so values outside 0–255 wrap.
    /// </summary>
    static SolidColorBrush Brush(int red, int green, int blue) => new(Microsoft.UI.ColorHelper.FromArgb(255, (byte)red, (byte)green, (byte)blue));
    /// <summary>
    /// The manual update fixture values, when set, replace the install root, the build label and
    /// the HTTP client.
    /// </summary>
    string ManualUpdateRoot => manualUpdateFixtureRoot ?? LocalAppUpdate.InstallRoot;
    string ManualUpdateBuild => manualUpdateFixtureBuild ?? RunningBuildLabel();
    HttpClient ManualUpdateHttp => manualUpdateFixtureClient ?? OnlineHttp;
}
