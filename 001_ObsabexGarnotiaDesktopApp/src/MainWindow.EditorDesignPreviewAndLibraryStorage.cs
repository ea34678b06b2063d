/*
 * Builds a non-editing design preview of the PDF editor inside historyPage, and loads the local
 * library store of favorites and saved jobs, with a self-test for that store.
 * ShowPdfEditorDesignPreview assembles a five-row shell and hands the page, zoom and thumbnail
 * controls to a ReportPreview helper for navigation. It then selects a default tool through
 * SetEditorDesignMode, which restyles the mode buttons and rebuilds the properties panel.
 * LoadLibrary merges a validated library.json into favorites and savedJobs rather than replacing
 * them, and sets libraryUnreadable on any failure. TestLibraryStorage points LibraryPath at a
 * throwaway folder through libraryTestPath, runs save/load round trips and writes PASS/FAIL lines
 * to library-selftest.txt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    internal void ShowPdfEditorDesignPreview()
    {
        BeginScreen("Edit PDF", "Pratinjau desain");
        SetHistoryPageVisible(true);
        foreach (Button button in navigation)
            button.Background = AutomationProperties.GetName(button) == "Semua Alat" ? Brush(23, 104, 212) : Brush(7, 29, 61);
        // LayoutCards runs after the flag is set, so it lays out with the sidebar collapsed.
        sidebarCollapsed = true;
        LayoutCards();
        // Both containers are emptied before rebuilding, so calling this again replaces the
        // preview instead of stacking a second copy or re-adding mode labels that are already
        // registered.
        historyPage.Children.Clear();
        editorModeButtons.Clear();
        Grid shell = new() { Padding = new(16), RowSpacing = 12, Background = Brush(245, 247, 251) };
        editorDesign = shell;
        ReportPreview preview = new() { owner = this, shell = shell };
        // Five rows in order: header (0), notice (1), toolbar (2), workspace (3, the only star
        // row, which takes the leftover height) and page controls (4).
        foreach (GridLength rowHeight in new[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
            shell.RowDefinitions.Add(new RowDefinition { Height = rowHeight });

        Grid header = new() { ColumnSpacing = 16 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        StackPanel title = new() { Spacing = 3 };
        title.Children.Add(HistoryText("Edit PDF", 24, true, false));
        title.Children.Add(HistoryText("Laporan inspeksi.pdf · Dokumen contoh", 13, false, true));
        header.Children.Add(title);
        editorSave = HistoryButton("file-text", "Simpan PDF baru", true, false);
        // Saving stays disabled in the preview, and the tooltip tells the user why.
        editorSave.IsEnabled = false;
        editorSave.MinHeight = 44;
        ToolTipService.SetToolTip(editorSave, "Belum tersedia: mesin edit belum lolos pemeriksaan integrasi.");
        Grid.SetColumn(editorSave, 1);
        header.Children.Add(editorSave);
        shell.Children.Add(header);
        InfoBar notice = new()
        {
            IsOpen = true,
            IsClosable = false,
            Severity = InfoBarSeverity.Informational,
            Title = "Pratinjau desain — bukan editor aktif",
            Message = "Pilihan alat dapat ditinjau. Dokumen tidak diubah dan belum dapat disimpan."
        };
        Grid.SetRow(notice, 1);
        shell.Children.Add(notice);

        StackPanel tools = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
        // Each tool button is registered in editorModeButtons under its label, and
        // SetEditorDesignMode matches that label to decide which button to highlight.
        foreach (var (label, icon) in new[] { ("Pilih", "editor-pointer"), ("Edit teks asli", "editor-text"), ("Tambah teks", "editor-text-add"), ("Gambar", "favorite-image"), ("Gambar bebas", "editor-pen"), ("Bentuk", "editor-shapes") })
        {
            Button tool = HistoryButton(icon, label, true, false);
            tool.MinHeight = 44;
            tool.Click += delegate { SetEditorDesignMode(label); };
            editorModeButtons.Add(label, tool);
            tools.Children.Add(tool);
        }
        // Undo and Redo appear only as disabled placeholders and get no click handlers.
        foreach (var (label, icon) in new[] { ("Undo", "editor-undo"), ("Redo", "editor-redo") })
        {
            Button action = HistoryButton(icon, label, true, false);
            action.IsEnabled = false;
            action.MinHeight = 44;
            tools.Children.Add(action);
        }

        ScrollViewer toolbarScroll = new() { Content = tools, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
        Grid.SetRow(toolbarScroll, 2);
        shell.Children.Add(toolbarScroll);

        Grid workspace = new() { ColumnSpacing = 12 };
        // The three fixed/star/fixed widths give 132 px for thumbnails and 280 px for properties,
        // and the page viewport takes the rest.
        workspace.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(132) });
        workspace.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        workspace.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
        StackPanel thumbnails = new() { Spacing = 12, Padding = new(12) };
        thumbnails.Children.Add(HistoryText("Halaman", 14, true, false));
        StackPanel pageCanvas = new() { Spacing = 18, Width = 500, Padding = new(36), Background = Brush(255, 255, 255), MinHeight = 690 };
        TextBlock pageLabel = HistoryText("LAPORAN INSPEKSI", 22, true, false);
        for (int i = 1; i <= 3; i++)
        {
            // A for-loop variable is shared across iterations, so without this copy every click
            // handler would see i after the loop ends (4) instead of its own page.
            int number = i;
            StackPanel thumbContent = new() { Spacing = 8 };
            StackPanel thumbnail = new() { Spacing = 5, Width = 68, Padding = new(8), Background = Brush(255, 255, 255), Height = 95 };
            // Nine fake text lines per thumbnail: the first is 5 px tall as a heading and the rest
            // are 2 px, with right margins cycling 0, 8, 16 (line % 3 * 8) to look like ragged
            // text.
            for (int line = 0; line < 9; line++) thumbnail.Children.Add(new Border { Height = line == 0 ? 5 : 2, Background = Brush(182, 192, 206), Margin = new(0, 2, line % 3 * 8, 0) });
            thumbContent.Children.Add(thumbnail);
            thumbContent.Children.Add(HistoryText($"{i}", 12, false, false));
            Button thumbButton = new() { Content = thumbContent, HorizontalAlignment = HorizontalAlignment.Stretch, Padding = new(8), Background = Brush(240, 246, 255), CornerRadius = new(6) };
            AutomationProperties.SetName(thumbButton, $"Halaman contoh {i}");
            // Besides calling ShowPage, this handler also retitles the sample page heading with
            // the chosen number.
            thumbButton.Click += delegate { pageLabel.Text = $"CONTOH HALAMAN {number}"; preview.ShowPage(number); };
            thumbnails.Children.Add(thumbButton);
        }
        ScrollViewer thumbScroll = new() { Content = thumbnails, Background = Brush(255, 255, 255) };
        workspace.Children.Add(thumbScroll);
        pageCanvas.Children.Add(HistoryText("OBSABEX GARNOTIA", 16, true, false));
        pageCanvas.Children.Add(pageLabel);
        pageCanvas.Children.Add(HistoryText("Peralatan Operasional · CONTOH", 14, false, true));
        foreach (string line in new[] { "Lokasi                 Area inspeksi contoh", "Tanggal              18 September 2026", "Peralatan           Pompa transfer", "Kondisi               Baik" })
            pageCanvas.Children.Add(new Border { Padding = new(10), Background = Brush(235, 242, 250), Child = HistoryText(line, 13, false, false) });
        pageCanvas.Children.Add(HistoryText("Hasil inspeksi", 16, true, false));
        pageCanvas.Children.Add(new Border { BorderBrush = Brush(8, 102, 232), BorderThickness = new(1), Padding = new(8), Child = HistoryText("Kondisi peralatan baik dan siap digunakan.", 14, false, false) });
        pageCanvas.Children.Add(HistoryText("Dokumen ilustrasi untuk meninjau tata letak editor. Area ini bukan teks PDF yang sudah bisa diedit.", 13, false, true));
        // Pinch or wheel zoom is clamped to 40%–300%, and the page canvas stays centred
        // horizontally inside the grey backdrop.
        ScrollViewer viewport = new()
        {
            Content = pageCanvas,
            Background = Brush(226, 232, 240),
            Padding = new(20),
            ZoomMode = ZoomMode.Enabled,
            MinZoomFactor = .4f,
            MaxZoomFactor = 3f,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        Grid.SetColumn(viewport, 1);
        workspace.Children.Add(viewport);
        editorProperties = new() { Spacing = 16, Padding = new(20) };
        ScrollViewer propertiesScroll = new() { Content = editorProperties, Background = Brush(255, 255, 255) };
        Grid.SetColumn(propertiesScroll, 2);
        workspace.Children.Add(propertiesScroll);
        Grid.SetRow(workspace, 3);
        shell.Children.Add(workspace);

        StackPanel pageControls = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        TextBlock pageStatus = HistoryText("1 / 3", 13, true, false);
        Button previousPage = HistoryButton("chevron-left", "Halaman sebelumnya", false, false);
        Button nextPage = HistoryButton("chevron-right", "Halaman berikutnya", false, false);
        // The preview gets its labels, buttons and scroll areas before ShowPage(1) is called
        // below.
        preview.pageLabel = pageLabel; preview.pageStatus = pageStatus; preview.previousPage = previousPage; preview.nextPage = nextPage; preview.thumbnails = thumbnails;
        preview.viewport = viewport; preview.thumbScroll = thumbScroll; preview.propertiesScroll = propertiesScroll; preview.workspace = workspace;
        // Index 0 of thumbnails is the "Halaman" heading text, so children 1..3 are the page
        // buttons and each index equals its page number.
        for (int thumbnailIndex = 1; thumbnailIndex < thumbnails.Children.Count; thumbnailIndex++)
        {
            // The copy gives each handler its own page number, for the same reason as the
            // thumbnail loop above.
            int number = thumbnailIndex;
            if (thumbnails.Children[thumbnailIndex] is Button button) button.Click += delegate { preview.ShowPage(number); };
        }
        // The handlers read preview.currentPage at click time, the page ShowPage last showed.
        previousPage.Click += preview.PreviousPage_Click;
        nextPage.Click += preview.NextPage_Click;
        // Page 1 is shown initially, matching the "1 / 3" status text.
        preview.ShowPage(1);
        pageControls.Children.Add(previousPage);
        pageControls.Children.Add(pageStatus);
        pageControls.Children.Add(nextPage);
        Button zoomOut = HistoryButton("minus", "Perkecil", false, false); Button zoomIn = HistoryButton("plus", "Perbesar", false, false);
        zoomOut.Click += preview.ZoomOut_Click; zoomIn.Click += preview.ZoomIn_Click;
        Button fit = HistoryButton("scan", "Sesuaikan", true, false);
        fit.Click += preview.FitWidth_Click;
        pageControls.Children.Add(zoomOut); pageControls.Children.Add(zoomIn); pageControls.Children.Add(fit);
        TextBlock zoomStatus = HistoryText("100%", 12, false, false);
        // The guard skips a zero factor. For example, a factor of 1.25 rounds to 125 and shows
        // "125%".
        viewport.ViewChanged += delegate { if (viewport.ZoomFactor > 0) zoomStatus.Text = $"{Math.Round(viewport.ZoomFactor * 100):0}%"; };
        pageControls.Children.Add(zoomStatus);
        pageControls.Children.Add(HistoryText("Cubit untuk zoom · Dokumen contoh", 12, false, true));
        ScrollViewer pageControlScroll = new() { Content = pageControls, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
        Grid.SetRow(pageControlScroll, 4);
        shell.Children.Add(pageControlScroll);
        Button showProperties = HistoryButton("editor-shapes", "Pengaturan alat", true, false);
        Flyout propertyFlyout = new();
        showProperties.Flyout = propertyFlyout;
        // Inserting at index 0 puts the properties button first in the bottom row, ahead of the
        // page arrows.
        pageControls.Children.Insert(0, showProperties);
        preview.zoomStatus = zoomStatus; preview.showProperties = showProperties; preview.propertyFlyout = propertyFlyout;
        // The preview reacts to shell resizes through its own handler.
        shell.SizeChanged += preview.Shell_SizeChanged;
        historyPage.Children.Add(shell);
        // This must run last: it needs editorProperties and the mode buttons created above, or it
        // would return early or have nothing to highlight.
        SetEditorDesignMode("Edit teks asli");
    }

    private void SetEditorDesignMode(string mode)
    {
        // Before a preview has been built there is no panel to fill, so the call does nothing.
        if (editorProperties is null) return;
        foreach (KeyValuePair<string, Button> item in editorModeButtons)
        {
            // The active tool gets a light-blue fill, a 2 px blue border and an "Alat aktif" item
            // status for screen readers. The others are reset to white, 1 px grey and an empty
            // status.
            item.Value.Background = item.Key == mode ? Brush(219, 234, 254) : Brush(255, 255, 255);
            item.Value.BorderThickness = new(item.Key == mode ? 2 : 1);
            item.Value.BorderBrush = item.Key == mode ? Brush(8, 102, 232) : Brush(218, 226, 237);
            AutomationProperties.SetItemStatus(item.Value, item.Key == mode ? "Alat aktif" : "");
        }
        // The panel is rebuilt from scratch on each switch, so the controls of the previous mode
        // don't pile up.
        editorProperties.Children.Clear();
        editorProperties.Children.Add(HistoryText(mode, 20, true, false));
        editorProperties.Children.Add(HistoryText("Contoh pengaturan · belum diterapkan ke PDF", 12, false, true));
        // Both text modes share the same font controls and differ only in the closing hint.
        if (mode is "Edit teks asli" or "Tambah teks")
        {
            AddEditorProperty("Font", ["Arial", "Times New Roman", "Courier New"]);
            AddEditorProperty("Ukuran", ["12 pt", "14 pt", "16 pt", "24 pt"]);
            AddEditorProperty("Gaya", ["Normal", "Tebal", "Miring", "Garis bawah"]);
            AddEditorProperty("Warna teks", ["Hitam", "Biru", "Merah"]);
            AddEditorProperty("Perataan", ["Kiri", "Tengah", "Kanan"]);
            editorProperties.Children.Add(HistoryText(mode == "Edit teks asli" ? "Font yang tidak mendukung karakter harus ditolak. Tidak menggunakan kotak penutup." : "Klik halaman untuk menambahkan teks setelah mesin editor aktif.", 13, false, true));
        }
        else if (mode == "Gambar")
        {
            AddEditorPropertyButton("Pilih gambar", "favorite-image");
            AddEditorProperty("Proporsi", ["Kunci proporsi", "Bebas"]);
            AddEditorProperty("Putaran", ["0°", "90°", "180°", "270°"]);
            AddEditorProperty("Transparansi", ["100%", "75%", "50%"]);
        }
        else if (mode is "Gambar bebas" or "Bentuk")
        {
            // "Bentuk" adds shape type and fill around the stroke settings it shares with free
            // drawing.
            if (mode == "Bentuk") AddEditorProperty("Jenis bentuk", ["Kotak", "Lingkaran", "Garis", "Panah"]);
            AddEditorProperty("Warna garis", ["Hitam", "Biru", "Merah"]);
            AddEditorProperty("Ketebalan", ["2 pt", "1 pt", "4 pt", "6 pt"]);
            if (mode == "Bentuk") AddEditorProperty("Isi", ["Tanpa isi", "Putih", "Biru muda"]);
            AddEditorProperty("Transparansi", ["100%", "75%", "50%"]);
        }
        else
        {
            editorProperties.Children.Add(HistoryText("Pilih objek tambahan untuk mengatur posisi dan ukurannya.", 14, false, true));
            AddEditorProperty("Putaran", ["0°", "90°", "180°", "270°"]);
            AddEditorPropertyButton("Duplikasi", "file-text");
            AddEditorPropertyButton("Hapus objek", "x");
        }
    }
    /// <summary>
    /// While libraryTestPath is set, every load and save goes to the test file instead of the
    /// profile's library.json.
    /// </summary>
    private static string LibraryPath => libraryTestPath ?? Path.Combine(PortableProfile.DataRoot, "library.json");
    internal void TestLibraryStorage()
    {
        // A unique GUID-named folder keeps each run from reading files left by an earlier run.
        string dir = Path.Combine(AppContext.BaseDirectory, "library-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        libraryTestPath = Path.Combine(dir, "library.json");
        List<string> report = [];
        try
        {
            // The in-memory collections are emptied first, because LoadLibrary adds to them rather
            // than replacing them, and the checks need to see only what came from disk.
            favorites.Clear(); savedJobs.Clear(); libraryUnreadable = false;
            // The job points at a file that is never created, to check that a record is kept even
            // when its file is gone.
            favorites.Add("merge"); savedJobs.Add(new(Guid.NewGuid(), DateTimeOffset.Now, "merge", [Path.Combine(dir, "missing.pdf")], "2 halaman"));
            SaveLibrary(); favorites.Clear(); savedJobs.Clear(); LoadLibrary();
            Check(favorites.Contains("merge") && savedJobs.Count == 1, "favorites and history reload from disk");
            // If the reload failed and savedJobs is empty, the index throws, and the catch records
            // a FAIL with the exception type.
            Check(!File.Exists(savedJobs[0].Paths[0]), "missing file record retained");
            favorites.Remove("merge"); savedJobs.Clear(); SaveLibrary(); favorites.Clear(); LoadLibrary();
            Check(favorites.Count == 0 && savedJobs.Count == 0, "removals survive reload");
            // After a corrupt file sets libraryUnreadable, the check expects SaveLibrary to leave
            // the file's bytes unchanged even though a favorite was added.
            File.WriteAllText(LibraryPath, "invalid json"); LoadLibrary(); favorites.Add("merge"); SaveLibrary();
            Check(libraryUnreadable && File.ReadAllText(LibraryPath) == "invalid json", "corrupt store preserved without overwrite");
            // Any failed check sets the process exit code to 1, so a failing run can be told apart
            // from a passing one by its exit code.
            void Check(bool pass, string name) { report.Add((pass ? "PASS " : "FAIL ") + name); if (!pass) Environment.ExitCode = 1; }
        }
        catch (Exception ex) { report.Add("FAIL " + ex.GetType().Name); Environment.ExitCode = 1; }
        finally { libraryTestPath = null; File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "library-selftest.txt"), report); }
    }
    private void LoadLibrary()
    {
        try
        {
            // A missing file counts as an empty library: nothing is added and libraryUnreadable is
            // not set.
            if (!File.Exists(LibraryPath)) return;
            // Files over 8 MiB (8,388,608 bytes) are rejected through the same catch path as a
            // parse error.
            if (new FileInfo(LibraryPath).Length > 8L * 1024 * 1024) throw new IOException();
            SavedLibrary? saved = JsonSerializer.Deserialize<SavedLibrary>(File.ReadAllText(LibraryPath));
            // Only version 1 with both lists present is accepted. Anything else, including a JSON
            // null, is treated as unreadable.
            if (saved is not { Version: 1, Favorites: not null, Jobs: not null }) throw new IOException();
            // Favorite IDs not found in ToolCatalog.All are dropped silently instead of failing
            // the load.
            favorites.UnionWith(saved.Favorites.Where(id => ToolCatalog.All.Any(t => t.Id == id)));
            // A job survives only if it has 1–1000 paths and each one is non-empty, fully
            // qualified and not a UNC share. For example, "C:\docs\a.pdf" passes, while
            // "docs\a.pdf" and "\\srv\a.pdf" fail. Only the first 200 valid jobs are kept.
            savedJobs.AddRange(saved.Jobs.Where(j => j is not null && j.Paths is { Length: > 0 and <= 1000 } && j.Paths.All(p => !string.IsNullOrEmpty(p) && Path.IsPathFullyQualified(p) && !p.StartsWith(@"\\", StringComparison.Ordinal))).Take(200));
        }
        catch (Exception ex)
        {
            // Any failure, including invalid JSON, marks the store unreadable and sets a notice
            // saying that changes from this session can't yet be saved.
            libraryUnreadable = true;
            libraryNotice = "Data lokal tidak dapat dibaca. Data lama dipertahankan; perubahan sesi ini belum dapat disimpan.";
            LocalDiagnostics.Record("library-load", ex);
        }
    }
}
