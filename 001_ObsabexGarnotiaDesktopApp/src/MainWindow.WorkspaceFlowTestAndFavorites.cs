/*
 * Runs a scripted self-test of screen navigation and tool editors, and builds the window header,
 * section cards, tool icons and the favorites screen. TestWorkspaceFlow drives the real screen
 * methods (ShowTool, ShowCatalog, ShowOrganizer and others) and checks the shared fields after
 * each step. It collects PASS lines, adds one FAIL line on the first exception, and writes the
 * lines to flow-selftest.txt in the application folder. Screen builders share the body panel;
 * BeginScreen saves the open tool's draft before clearing it. The favorites screen filters
 * ToolCatalog.All by the favorites set and a search box, and lays the cards out in one to three
 * columns depending on width.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;
using Windows.Graphics.Imaging;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Text;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window {
    /// <summary>
    /// Checks run in sequence and each failure throws, so the first failure skips all later checks
    /// and the results hold only the passes before it plus one FAIL line.
    /// </summary>
    internal void TestWorkspaceFlow() {
        var results = new List<string>();
        try {
            // Inputs and drafts are emptied first, so any draft found in toolDrafts afterwards can
            // only have been written by this loop.
            homeFiles.Clear(); chosenFiles.Clear(); files.Clear(); toolDrafts.Clear();
            // merge appears twice, so one tool is revisited after it already has a saved draft.
            string[] order = { "pdf-jpg", "merge", "split", "remove", "extract", "rotate", "watermark", "protect", "merge" };
            foreach (var id in order) {
                // The flag is reset in finally, so a throwing ShowTool cannot leave it set for
                // later navigation.
                openingEmptyInput = true;
                try { ShowTool(ToolCatalog.All.First(t => t.Id == id)); }
                finally { openingEmptyInput = false; }
                outputName.Text = $"check-{id}.pdf";
                // Leaving the editor for the catalog has to store the typed output name as the
                // tool's draft, and the check below fails if it did not.
                ShowCatalog();
                if (!toolDrafts.TryGetValue(id, out var saved) || saved.Output != $"check-{id}.pdf")
                    throw new InvalidOperationException($"draft {id}");
                results.Add($"PASS editor/catalog transition and draft {id}");
            }
            ShowHome(); ShowFavorites(); ShowHistory(); ShowCatalog();
            results.Add("PASS home/favorites/history/catalog transitions");
            // Three cycles through organizer, catalog and merge confirm that repeated screen
            // rebuilding does not throw.
            for (int cycle = 0; cycle < 3; cycle++) {
                openingEmptyInput = true;
                try { ShowOrganizer(); ShowCatalog(); ShowTool(ToolCatalog.All.First(t => t.Id == "merge")); }
                finally { openingEmptyInput = false; }
            }
            results.Add("PASS repeated organizer/catalog/merge transitions");
            // Records the page order and horizontal pitch at the current scale; after zooming to
            // 1.8 the pitch must strictly grow while the order stays the same. As the PASS text
            // says, the layout is empty here.
            var beforeZoom = pageLayout.Select(p => p.Id).ToArray();
            double widePitch = OrganizerPitchX;
            previewScale = 1.8;
            ArrangeOrganizerCards(pageLayout, animate: false);
            if (OrganizerPitchX <= widePitch || !beforeZoom.SequenceEqual(pageLayout.Select(p => p.Id)))
                throw new InvalidOperationException("zoom layout");
            // Restores scale 1 so the organizer is not left zoomed for later checks.
            previewScale = 1;
            ArrangeOrganizerCards(pageLayout, animate: false);
            results.Add("PASS zoom geometry and order preservation (empty layout)");
            files.Clear(); files.Add("test-a.pdf"); files.Add("test-b.pdf"); files.Add("test-c.pdf");
            RefreshMergeTiles();
            // Moving index 0 to 1 gives the order b, a, c, so test-c stays at index 2. Both cards
            // must be the same objects as before the refresh, which shows that reordering reuses
            // cards rather than rebuilding them.
            var first = mergeCards["test-a.pdf"]; var third = mergeCards["test-c.pdf"];
            files.Move(0, 1);
            RefreshMergeTiles();
            if (!ReferenceEquals(first, mergeCards["test-a.pdf"]) || !ReferenceEquals(third, mergeTiles.Items[2]))
                throw new InvalidOperationException("merge card identity");
            // Removing test-b must leave exactly two tiles and drop its entry from mergeCards.
            files.Remove("test-b.pdf");
            RefreshMergeTiles();
            if (mergeTiles.Items.Count != 2 || mergeCards.ContainsKey("test-b.pdf"))
                throw new InvalidOperationException("merge card removal");
            results.Add("PASS merge reorder preserves cards and removal updates only selected document");
            files.Clear(); RefreshMergeTiles();
            openingEmptyInput = true;
            try { ShowTool(ToolCatalog.All.First(t => t.Id == "remove")); }
            finally { openingEmptyInput = false; }
            // Simulates a loaded three-page document with nothing selected; the run button must be
            // disabled.
            removeCount = 3; removeLoading = false; removeSelection.Clear();
            UpdateRemoveSummary();
            if (removeRun.IsEnabled) throw new InvalidOperationException("remove empty selection");
            // Selecting page 2 must enable the run button, label it with a one-page count, and
            // mirror the selection into pages as "2".
            removeSelection.Add(2);
            SyncRemoveSelection();
            if (!removeRun.IsEnabled || !Equals(removeRun.Content, "Hapus 1 halaman & simpan") || pages.Text != "2")
                throw new InvalidOperationException("remove selected count");
            // Adding pages 1 and 3 selects all three pages, so the run button must be disabled and
            // the summary must warn that at least one page has to remain.
            removeSelection.UnionWith([1, 3]);
            SyncRemoveSelection();
            if (removeRun.IsEnabled || !removeSummary.Text.Contains("Sisakan minimal satu halaman", StringComparison.Ordinal))
                throw new InvalidOperationException("remove all guard");
            // Clearing the selection must disable the run button again and empty the pages text.
            removeSelection.Clear(); SyncRemoveSelection();
            if (removeRun.IsEnabled || pages.Text.Length != 0) throw new InvalidOperationException("remove undo selection");
            results.Add("PASS remove selection, count label, deselection and keep-one-page guard");
            openingEmptyInput = true;
            try { ShowTool(ToolCatalog.All.First(t => t.Id == "split")); }
            finally { openingEmptyInput = false; }
            // With 8 pages and custom ranges 1–3 and 5–8, the plan must have two groups, and the
            // three mode tabs must have the third one disabled.
            splitSource = "preview-test.pdf"; splitCount = 8; splitRanges.Clear();
            splitRanges.Add(new(1, 3)); splitRanges.Add(new(5, 8));
            splitMode = SplitMode.Custom; splitCombine = false; BuildSplitFields();
            if (splitGroups.Length != 2 || splitTabs.Count != 3 || splitTabs[2].IsEnabled)
                throw new InvalidOperationException("split visual modes");
            // AllPages mode must show one tile per page, 8 in all, and check every tile.
            splitMode = SplitMode.AllPages; BuildSplitFields();
            if (splitTiles.Count != 8 || splitTiles.Any(t => t.Check.IsChecked != true))
                throw new InvalidOperationException("split all pages preview");
            // The first tile's card is kept so the check can confirm that switching to selected
            // pages "1,3,5" reuses it. The tile for page 2 must be unchecked, and each selected
            // page must form its own group.
            var selectedCard = splitTiles[0].Card;
            splitMode = SplitMode.SelectedPages; splitSelection = "1,3,5"; BuildSplitFields();
            if (splitGroups.Length != 3 || !ReferenceEquals(selectedCard, splitTiles[0].Card) || splitTiles[1].Check.IsChecked == true)
                throw new InvalidOperationException("split selection preview");
            // Combining is applied through UpdateSplitPlan alone, and it must fold the three
            // selected pages into a single group of length 3.
            splitCombine = true; UpdateSplitPlan();
            if (splitGroups.Length != 1 || splitGroups[0].Length != 3)
                throw new InvalidOperationException("split combined selection");
            results.Add("PASS split mode cards, range groups, stable page selection and combined output plan");
        } catch (Exception error) {
            // Only the exception type name goes into the results file; the full error goes to
            // LocalDiagnostics under "flow-selftest", and exit code 1 marks the run as failed.
            results.Add($"FAIL {error.GetType().Name}");
            LocalDiagnostics.Record("flow-selftest", error);
            Environment.ExitCode = 1;
        }
        finally {
            // Runs in finally, so the file is rewritten on every run, including a failed one.
            File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "flow-selftest.txt"), results);
        }
    }


    /// <summary>
    /// Builds a two-column header: the breadcrumb takes the star column and the offline notice
    /// takes the auto-sized column.
    /// </summary>
    private Grid BuildHeader() {
        var header = new Grid {
            Padding = new Thickness(20, 14, 20, 14),
            Background = Brush(255, 255, 255),
            ColumnSpacing = 12
        };
        header.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        AutomationProperties.SetName(globalSearch, "Cari alat atau kategori");
        // Typing is ignored while a tool is active. Otherwise the catalog is rebuilt first and
        // then filtered by the search text.
        globalSearch.TextChanged += (_, _) => {
            if (active != null) return;
            ShowCatalog(); FillCards(globalSearch.Text);
        };
        header.Children.Add(breadcrumb);
        var net = new TextBlock {
            Text = "Offline · File tetap di perangkat",
            Foreground = Brush(17, 115, 82),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(net, 1);
        header.Children.Add(net);
        // Limits the breadcrumb to one trimmed line so a long path cannot grow the header's
        // height.
        breadcrumb.TextTrimming = TextTrimming.CharacterEllipsis;
        breadcrumb.MaxLines = 1;
        // 540 is the same width below which the favorites header moves its button onto a second
        // row.
        ResponsiveLayout.Header(header, breadcrumb, net, 540);
        return header;
    }


    /// <summary>
    /// Stacks the title, then the detail, then the optional action inside a white rounded card; a
    /// null action is simply left out.
    /// </summary>
    private static Border Section(string title, string detail, UIElement? action = null) {
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = detail, FontSize = 14, TextWrapping = TextWrapping.Wrap, Foreground = Brush(100, 116, 139) });
        if (action != null) panel.Children.Add(action);
        return new Border {
            Child = panel,
            Padding = new Thickness(24),
            CornerRadius = new(16),
            Background = Brush(255, 255, 255),
            BorderBrush = Brush(223, 229, 238),
            BorderThickness = new(1)
        };
    }


    private static Border ToolIcon(ToolCard tool) {
        // Group names that match none of the listed cases get the default blue.
        var color = tool.Group switch { "Organize PDF" => Brush(112, 71, 235), "Optimize PDF" => Brush(229, 72, 77), "Convert to PDF" => Brush(21, 153, 87), "Convert from PDF" => Brush(7, 149, 159), "PDF Security" => Brush(233, 118, 22), _ => Brush(23, 104, 212) };
        return new Border {
            Width = 44,
            Height = 44,
            CornerRadius = new(12),
            Background = Brush(237, 243, 251),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = tool.Id == "merge" ? MergeBiblo(40) : tool.Id == "organize" ? OrganizerBiblo(40) : new FontIcon { Glyph = tool.Glyph, FontFamily = new("Segoe Fluent Icons"), Foreground = color, FontSize = 24 }
        };
    }


    private void BeginScreen(string title, string description) {
        // Runs first, while the current editor's controls still hold their values, before body and
        // editable are cleared.
        SaveToolDraft();
        organizerVisible = false;
        body.Children.Clear();
        editable.Clear();
        Heading(title, description);
    }


    private void ShowHome() {
        // Ignored while a tool is active, an import is running or a message is open.
        if (active != null || importing || messageOpen) return;
        CaptureWorkspaceContext();
        SaveToolDraft();
        BuildDesignedHome();
    }


    private void ShowFavorites() {
        if (active != null) return;
        BeginScreen("Favorit", "Alat pilihan Anda, satu klik untuk mulai.");
        // Clears the heading BeginScreen just added, because this screen builds its own title
        // card.
        body.Children.Clear();
        // Highlights the navigation item named "Favorit" in blue and resets every other item to
        // the dark background.
        foreach (var item in navigation) item.Background = AutomationProperties.GetName(item) == "Favorit" ? Brush(23, 104, 212) : Brush(7, 29, 61);

        var header = new Grid { ColumnSpacing = 20, RowSpacing = 16 };
        header.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        header.RowDefinitions.Add(new() { Height = GridLength.Auto });
        header.RowDefinitions.Add(new() { Height = GridLength.Auto });
        var title = new StackPanel { Spacing = 6 };
        title.Children.Add(HistoryText("Favorit", 28, true, false));
        title.Children.Add(HistoryText("Alat pilihan Anda, satu klik untuk mulai.", 14));
        header.Children.Add(title);
        var add = HistoryButton("plus", "Tambah favorit", true);
        add.MinHeight = 44;
        // Sends the user to the catalog, where stars add favorites, as the tooltip explains.
        add.Click += (_, _) => { CaptureWorkspaceContext(); ShowCatalog(); };
        ToolTipService.SetToolTip(add, "Pilih bintang pada halaman Semua Alat untuk menambahkan favorit.");
        Grid.SetColumn(add, 1);
        header.Children.Add(add);
        // Below 540 pixels wide the button moves under the title and spans both columns; at 540 or
        // more it goes back to column 1, row 0.
        header.SizeChanged += (_, size) => {
            if (size.NewSize.Width < 540) {
                Grid.SetColumn(add, 0); Grid.SetRow(add, 1); Grid.SetColumnSpan(add, 2);
            } else {
                Grid.SetColumn(add, 1); Grid.SetRow(add, 0); Grid.SetColumnSpan(add, 1);
            }
        };
        body.Children.Add(new Border {
            Child = header, Padding = new(24), Background = Brush(255,255,255), CornerRadius = new(10), BorderBrush = Brush(221,229,241), BorderThickness = new(1)
        });

        var controls = new Grid { ColumnSpacing = 16 };
        controls.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        controls.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var search = new TextBox { PlaceholderText = "Cari alat favorit…", MinHeight = 44 };
        AutomationProperties.SetName(search, "Cari alat favorit");
        var stack = new Grid();
        // The left padding of 38 leaves room for the 18-pixel search icon overlaid at a left
        // margin of 12.
        search.Padding = new(38, 10, 12, 10);
        stack.Children.Add(search);
        var searchIcon = HistoryIcon("search", 18);
        searchIcon.HorizontalAlignment = HorizontalAlignment.Left;
        searchIcon.Margin = new(12, 0, 0, 0);
        stack.Children.Add(searchIcon);
        controls.Children.Add(stack);
        var count = HistoryText("", 13);
        Grid.SetColumn(count, 1);
        controls.Children.Add(count);
        body.Children.Add(controls);
        var cardsGrid = new Grid { ColumnSpacing = 20, RowSpacing = 20 };
        body.Children.Add(cardsGrid);
        var emptyText = HistoryText("", 15);
        emptyText.Margin = new(8, 20, 8, 20);
        body.Children.Add(emptyText);

        var shown = ToolCatalog.All.Where(t => favorites.Contains(t.Id)).ToArray();
        Border[] rows = Array.Empty<Border>();

        // Picks 3 columns at 900 pixels or more, 2 at 600 or more, and 1 otherwise. For example,
        // 1120 pixels gives 3 columns of (1120 − 40) / 3 = 360 each, and 5 cards in 2 columns fill
        // 3 rows with card index 4 at row 2, column 0.
        void Layout(double width) {
            // With no cards it does nothing; Refresh has already cleared the grid's children and
            // hides the grid.
            if (rows.Length == 0) return;
            int columns = width >= 900 ? 3 : width >= 600 ? 2 : 1;
            double gap = 20, cardWidth = (width - (columns - 1) * gap) / columns;
            cardsGrid.ColumnSpacing = cardsGrid.RowSpacing = gap;
            cardsGrid.ColumnDefinitions.Clear(); cardsGrid.RowDefinitions.Clear(); cardsGrid.Children.Clear();
            for (int i = 0; i < columns; i++) cardsGrid.ColumnDefinitions.Add(new() { Width = new(cardWidth) });
            for (int i = 0; i < rows.Length; i += columns) cardsGrid.RowDefinitions.Add(new() { Height = GridLength.Auto });
            for (int i = 0; i < rows.Length; i++) {
                var row = i / columns; var column = i % columns;
                Grid.SetRow(rows[i], row); Grid.SetColumn(rows[i], column); cardsGrid.Children.Add(rows[i]);
            }
        }

        void Refresh() {
            string query = search.Text.Trim();
            // An empty query matches every favorite; otherwise the query is a case-insensitive
            // substring test on name, group or description. The result follows the ToolCatalog.All
            // order, not the order in which favorites were added.
            shown = ToolCatalog.All.Where(t => favorites.Contains(t.Id) && (query.Length == 0 || t.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || t.Group.Contains(query, StringComparison.OrdinalIgnoreCase) || t.Description.Contains(query, StringComparison.OrdinalIgnoreCase))).ToArray();
            rows = shown.Select(tool => {
                string safe = CatalogName(tool);
                var row = new Grid { RowSpacing = 16 };
                foreach (var height in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto }) row.RowDefinitions.Add(new() { Height = height });
                var iconHolder = new Grid();
                // Images, pdf-jpg and organize get their own background and icon; every other tool
                // gets the file-text icon on a lilac background.
                var iconBack = new Border { Width = 52, Height = 52, CornerRadius = new(12), HorizontalAlignment = HorizontalAlignment.Left, Background = tool.Id == "images" ? Brush(231,247,238) : tool.Id == "pdf-jpg" ? Brush(229,245,252) : Brush(241,235,255), Child = HistoryIcon(tool.Id == "organize" ? "favorite-organize" : tool.Id == "images" ? "favorite-images" : tool.Id == "pdf-jpg" ? "favorite-image" : "file-text", 28) };
                var star = HistoryButton("favorite-star", $"Hapus {safe} dari favorit", false, false);
                star.MinWidth = 44; star.MinHeight = 44; star.HorizontalAlignment = HorizontalAlignment.Right;
                ToolTipService.SetToolTip(star, "Hapus dari favorit — tidak menghapus alat atau file");
                // Removal is saved right away. The whole screen is rebuilt only when no tool is
                // active, and the rebuild also resets the search box.
                star.Click += (_, _) => { favorites.Remove(tool.Id); SaveLibrary(); if (active == null) ShowFavorites(); };
                iconHolder.Children.Add(iconBack); iconHolder.Children.Add(star);
                row.Children.Add(iconHolder);
                var title = HistoryText(safe, 18, true, false);
                Grid.SetRow(title, 1);
                row.Children.Add(title);
                var descriptionText = tool.Id == "organize" ? "Susun ulang, putar, atau hapus halaman PDF." : tool.Id == "images" ? "Gabungkan gambar menjadi satu file PDF." : tool.Id == "pdf-jpg" ? "Ubah halaman PDF menjadi gambar JPG." : tool.Description;
                var description = HistoryText(descriptionText, 14);
                Grid.SetRow(description, 2);
                row.Children.Add(description);
                var open = HistoryButton("favorite-arrow", tool.Available ? "Buka alat" : "Lihat keterangan", true, false);
                // The cast relies on HistoryButton content being a StackPanel with the icon first;
                // moving the icon to the end places the arrow after the label.
                var openContent = (StackPanel)open.Content;
                var openIcon = openContent.Children[0];
                openContent.Children.RemoveAt(0); openContent.Children.Add(openIcon);
                open.Foreground = Brush(8, 102, 232);
                open.MinHeight = 44; open.HorizontalAlignment = HorizontalAlignment.Left;
                // Unavailable tools get ", belum aktif" appended to the accessible name, matching
                // their different button label.
                AutomationProperties.SetName(open, $"Buka {safe}{(tool.Available ? "" : ", belum aktif")}");
                open.Click += (_, _) => { CaptureWorkspaceContext(); ShowTool(tool); };
                Grid.SetRow(open, 3);
                row.Children.Add(open);
                return new Border {
                    Child = row, Tag = safe, MinHeight = 252, Padding = new(24), Background = Brush(255,255,255), BorderBrush = Brush(221,229,241), BorderThickness = new(1), CornerRadius = new(10)
                };
            }).ToArray();
            cardsGrid.Children.Clear();
            // Falls back to 1120 when body has not been measured yet, for example when ActualWidth
            // is still 0 on first build.
            Layout(body.ActualWidth > 100 ? body.ActualWidth : 1120);
            emptyText.Text = "Tidak ada alat favorit yang cocok dengan pencarian.";
            // The same no-match text is shown both when nothing matches the query and when there
            // are no favorites at all.
            emptyText.Visibility = shown.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            cardsGrid.Visibility = shown.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            // Uses a separate string for exactly one tool; every other count, including 0, uses
            // the interpolated form.
            count.Text = shown.Length == 1 ? "1 alat favorit" : $"{shown.Length} alat favorit";
        }
        search.TextChanged += (_, _) => { if (active == null) Refresh(); };
        // Re-layout on resize reuses the existing card borders rather than rebuilding them.
        cardsGrid.SizeChanged += (_, size) => Layout(size.NewSize.Width);
        Refresh();
        // A non-empty libraryNotice replaces the default storage message.
        body.Children.Add(HistoryText(libraryNotice.Length == 0 ? "Favorit tersimpan otomatis di perangkat." : libraryNotice, 12));
        body.Children.Add(HistoryText("Klik bintang untuk menghapus dari favorit.", 12));
    }
}
