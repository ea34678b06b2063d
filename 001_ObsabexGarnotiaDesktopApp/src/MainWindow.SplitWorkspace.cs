/*
 * Builds and refreshes the PDF split tool's workspace: the source picker, page-preview gallery,
 * mode tabs, password retry, result-folder settings and run/cancel controls. BuildSplitWorkspace
 * creates the controls and stores them in shared fields such as sourcePreviewHost, splitFields,
 * splitRun and splitProgress. RefreshSplitDesign later fills the gallery from splitSource,
 * splitCount, splitMode and splitGroups. In range modes the gallery shows one card per group, and
 * hovering a card highlights the matching field row. In selected-pages mode it shows one checkbox
 * per page, and ticking boxes rewrites splitSelection and calls UpdateSplitPlan.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Streams;
using WinRT.Interop;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Dispatching;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Runs only while the split tool is selected, a source is set and it has pages. The gallery is
    /// rebuilt only when the cache key changes, which avoids rebuilding thumbnails on every
    /// refresh.
    /// </summary>
    private void RefreshSplitDesign()
    {
        if (sourcePreviewHost is null || splitSource is null || splitCount == 0 || selected?.Id != "split") return;
        var ranges = splitMode is SplitMode.PageRange or SplitMode.FixedCount;
        // For example, source "a.pdf" with groups [1,2,3] and [4,5] gives "a.pdf:1,2,3;4,5". Page
        // mode always gives "a.pdf:pages", so toggling checkboxes never forces a rebuild.
        var key = splitSource + ":" + (ranges ? string.Join(";", splitGroups.Select(g => string.Join(",", g))) : "pages");
        if (splitPreviewKey == key) return;
        // splitTiles is cleared together with the host, so the checkbox handlers below only index
        // tiles of the current gallery.
        splitPreviewKey = key; sourcePreviewHost.Children.Clear(); splitTiles.Clear();
        var gallery = new GridView { SelectionMode = ListViewSelectionMode.None, IsItemClickEnabled = false, MaxHeight = 600 };
        sourcePreviewHost.Children.Add(ZoomablePreview(gallery));
        if (ranges)
        {
            for (var groupIndex = 0; groupIndex < splitGroups.Length; groupIndex++)
            {
                var group = splitGroups[groupIndex];
                var content = new StackPanel { Spacing = 10 };
                content.Children.Add(Copy($"Bagian {groupIndex + 1} · {group.Length} halaman", 13));
                content.Children.Add(Copy("Halaman " + SplitPlan.Describe(group), 12));
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
                // Only the first and last page of each group get a card. A group of one page shows
                // a single card and no ellipsis.
                row.Children.Add(SplitPageCard(group[0]));
                if (group.Length > 1)
                {
                    row.Children.Add(new TextBlock { Text = "…", VerticalAlignment = VerticalAlignment.Center, FontSize = 22 });
                    row.Children.Add(SplitPageCard(group[^1]));
                }
                content.Children.Add(row);
                var frame = new Border { Child = content, Padding = new Thickness(10), BorderBrush = Brush(202, 213, 231), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10) };
                // The loop variable is copied because a C# for-loop variable is shared across
                // iterations. Without the copy, every handler would see splitGroups.Length.
                int rangeIndex = groupIndex; frame.PointerEntered += (_, _) => HighlightSplitRange(rangeIndex, true); frame.PointerExited += (_, _) => HighlightSplitRange(rangeIndex, false);
                gallery.Items.Add(frame);
            }
        }
        else
        {
            // Pages are 1-based, so tile i in splitTiles stands for page i + 1.
            for (var page = 1; page <= splitCount; page++)
            {
                var check = new CheckBox { Content = SplitPageContent(page), Padding = new Thickness(4) };
                var frame = SplitHoverFrame(check); var state = Copy("", 11);
                // Clicks are ignored while fields are being updated programmatically, while an
                // operation is running, or outside selected-pages mode. In those cases the
                // checkbox state can drift from splitSelection.
                check.Click += (_, _) => { if (splitUpdating || active != null || splitMode != SplitMode.SelectedPages) return;
                    // Rebuilds the whole selection from every checked tile, in page order. For
                    // example, ticking pages 1 and 3 gives "1,3".
                    splitSelection = string.Join(",", splitTiles.Select((t, i) => (t, i)).Where(t => t.t.Check.IsChecked == true).Select(t => t.i + 1));
                    if (splitSelectionBox != null) splitSelectionBox.Text = splitSelection; UpdateSplitPlan(); };
                splitTiles.Add((check, frame, state)); gallery.Items.Add(frame);
            }
        }
    }

    /// <summary>
    /// Tints the field row at the given index in splitFields to mirror the hovered gallery card. It
    /// acts only in page-range mode without combining, and only on Border children. An index past
    /// the last row is ignored.
    /// </summary>
    private void HighlightSplitRange(int index, bool highlighted)
    {
        if (splitMode != SplitMode.PageRange || splitCombine) return;
        var rows = splitFields!.Children.OfType<Border>().ToArray();
        if (index < rows.Length) rows[index].Background = Brush((byte)(highlighted ? 224 : 242), (byte)(highlighted ? 237 : 245), (byte)(highlighted ? 255 : 250));
    }

    private Border SplitPageCard(int page) => SplitHoverFrame(SplitPageContent(page));
    /// <summary>
    /// Shared hover and focus styling for page cards. The border turns blue on pointer enter or
    /// focus and returns to grey on exit or focus loss.
    /// </summary>
    private static Border SplitHoverFrame(UIElement content)
    {
        var viewer = new Border { Child = content, Padding = new Thickness(10), Background = Brush(255,255,255), BorderBrush = Brush(226, 231, 240), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8) };
        viewer.PointerEntered += (_, _) => viewer.BorderBrush = Brush(22, 93, 222);
        viewer.PointerExited += (_, _) => viewer.BorderBrush = Brush(226, 231, 240);
        viewer.GotFocus += (_, _) => viewer.BorderBrush = Brush(22, 93, 222);
        viewer.LostFocus += (_, _) => viewer.BorderBrush = Brush(226, 231, 240);
        return viewer;
    }

    /// <summary>
    /// Builds a fixed-size page thumbnail with its page number. The caller must ensure splitSource
    /// is non-null, which RefreshSplitDesign checks before building tiles.
    /// </summary>
    private StackPanel SplitPageContent(int page)
    {
        var content = new StackPanel { Width = 145, Spacing = 8 };
        var image = new Image { Height = 190, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform };
        // Generation, source and secret are captured now, at creation, and handed to the loader
        // below rather than read when the image loads.
        int generation = splitGeneration; string source = splitSource!, secret = splitPreviewSecret;
        bool loaded = false;
        // A cached bitmap is shown at once, and loaded = true is passed on to the loader.
        if (splitPreviewBitmaps.TryGetValue(page, out var cached)) { image.Source = cached; loaded = true; }
        image.Loaded += new SplitThumbnail { loaded = loaded, generation = generation, owner = this, source = source, page = page, image = image, secret = secret, content = content }.OnLoaded;
        content.Children.Add(image); content.Children.Add(new TextBlock { Text = page.ToString(System.Globalization.CultureInfo.InvariantCulture), FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center });
        ToolTipService.SetToolTip(content, $"Halaman {page}");
        return content;
    }

    private static Border SplitFrame(UIElement content) => new() { Child = content, Padding = new Thickness(16), Background = Brush(255,255,255), CornerRadius = new CornerRadius(12), BorderBrush = Brush(221,229,241), BorderThickness = new Thickness(1) };

    /// <summary>
    /// Opens a given PDF directly in the split tool, replacing any previously chosen files with the
    /// single full path. The flag stays set for the whole refresh and is reset in the finally block
    /// even if opening throws.
    /// </summary>
    internal async Task OpenSplitFileAsync(string path)
    {
        openingEmptyInput = true;
        try
        {
            // First throws if the catalog has no tool with Id "split".
            ShowTool(ToolCatalog.All.First(tool => tool.Id == "split"));
            files.Clear();
            files.Add(Path.GetFullPath(path));
            await RefreshSplitSourceAsync();
        }
        finally { openingEmptyInput = false; }
    }

    /// <summary>
    /// Recreates every split control from scratch. It must run before RefreshSplitDesign,
    /// BuildSplitFields or HighlightSplitRange use the fields it assigns.
    /// </summary>
    private void BuildSplitWorkspace(StackPanel inputArea)
    {
        // Clearing the cache key forces the next RefreshSplitDesign to rebuild the gallery into
        // the new host.
        splitPreviewKey = ""; toolOptions.Visibility = Visibility.Visible; inputArea.Children.Clear();
        if (run.Parent is Panel oldAction) oldAction.Children.Clear();
        toolOptions.Children.Clear(); splitResults = new() { Spacing = 8 };
        var source = new StackPanel { Spacing = 12 };
        splitFile = Copy("Pilih PDF untuk memulai.", 15);
        source.Children.Add(splitFile);
        var change = new Button { Content = "Ganti PDF", HorizontalAlignment = HorizontalAlignment.Right };
        // Picking another PDF is blocked while an operation is active. After the picker, the
        // source is reloaded.
        change.Click += async (_, _) => { if (active != null) return; await PickFilesAsync(); await RefreshSplitSourceAsync(); };
        source.Children.Add(change);
        sourcePreviewHost = new StackPanel { Spacing = 10 };
        source.Children.Add(sourcePreviewHost);
        splitInputControls = new ContentControl { Content = source, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        inputArea.Children.Add(splitInputControls); inputArea.Children.Add(splitResults);
        // The gallery is drawn once the host enters the visual tree.
        sourcePreviewHost.Loaded += (_, _) => RefreshSplitDesign();
        var modes = new StackPanel { Spacing = 12 };
        var tabs = new Grid { ColumnSpacing = 6 };
        tabs.ColumnDefinitions.Add(new ColumnDefinition()); tabs.ColumnDefinitions.Add(new ColumnDefinition()); tabs.ColumnDefinitions.Add(new ColumnDefinition());
        splitTabs.Clear();
        foreach (var (label, index) in new[] { ("Rentang", 0), ("Halaman", 1), ("Ukuran", 2) })
        {
            var content = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
            content.Children.Add(new FontIcon { Glyph = index == 0 ? "\uE8A5" : index == 1 ? "\uE8B3" : "\uE9D9", FontSize = 26 });
            content.Children.Add(new TextBlock { Text = label, FontSize = 13, TextWrapping = TextWrapping.Wrap });
            if (index == 2) content.Children.Add(Copy("Belum tersedia", 10));
            var tab = new ToggleButton { Content = content, HorizontalAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(5, 12, 5, 12), IsEnabled = index != 2 };
            if (index == 2) ToolTipService.SetToolTip(tab, "Belum tersedia: pembagian berdasarkan batas KB/MB. Bukan kompresi.");
            // Tab 1 selects SelectedPages; tab 0 selects PageRange and also turns combining off.
            // Tab 2 is disabled and its clicks return early. Checking only the clicked tab makes
            // the toggles behave like radio buttons before the fields and plan are rebuilt.
            tab.Click += (_, _) => { if (active != null || splitUpdating || !tab.IsEnabled) return; splitMode = index == 1 ? SplitMode.SelectedPages : SplitMode.PageRange; if (index == 0) splitCombine = false; foreach (var tabButton in splitTabs) tabButton.IsChecked = tabButton == tab; BuildSplitFields(); UpdateSplitPlan(); };
            Grid.SetColumn(tab, index); tabs.Children.Add(tab); splitTabs.Add(tab);
        }
        modes.Children.Add(tabs);
        splitFields = new StackPanel { Spacing = 10 }; modes.Children.Add(splitFields);
        splitError = Copy("", 12); splitError.Foreground = Brush(180, 30, 45); modes.Children.Add(splitError);
        splitSummary = Copy("", 13);
        // The owner password entered here is capped at 127 characters.
        splitPassword = new PasswordBox { Header = "Kata sandi pemilik (jika diperlukan)", MaxLength = 127 };
        var secure = new StackPanel { Spacing = 8 }; secure.Children.Add(splitPassword);
        // Retrying reloads the same source, for example after an owner password is entered. Retry
        // is ignored while an operation runs.
        var retry = new Button { Content = "Buka ulang PDF" }; retry.Click += async (_, _) => { if (active != null) return; await RefreshSplitSourceAsync(); }; secure.Children.Add(retry);
        modes.Children.Add(new Expander { Header = "PDF dengan kata sandi", Content = secure, HorizontalAlignment = HorizontalAlignment.Stretch });
        modes.Children.Add(new Expander { Header = "Batasan versi pengembangan", HorizontalAlignment = HorizontalAlignment.Stretch, Content = Copy("Gunakan salinan uji. Maksimal 100 MB dan 1000 halaman hasil. Form, bookmark, tautan, dan tanda tangan digital perlu diperiksa kembali pada hasil.", 12) });
        splitOptionControls = new ContentControl { Content = modes, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        var optionsScroll = new ScrollViewer { Content = splitOptionControls, MaxHeight = 290, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        // Keeps the options panel 16 pixels narrower than its scroll viewer and never negative, so
        // the vertical scroll bar does not cover it and no horizontal scrolling appears.
        inputArea.SizeChanged += (_, _) => splitOptionControls.Width = Math.Max(0, optionsScroll.ActualWidth - 16);
        toolOptions.Children.Add(optionsScroll);
        toolOptions.Children.Add(new Border { Child = splitSummary, Padding = new Thickness(10), Background = Brush(225, 241, 255), CornerRadius = new CornerRadius(8) });
        var saveSettings = new StackPanel { Spacing = 4 };
        // The text mirrors location.Text through a binding, so folder changes appear here without
        // extra code.
        var saveText = Copy("", 12); saveText.SetBinding(TextBlock.TextProperty, new Binding { Source = location, Path = new PropertyPath("Text") });
        saveSettings.Children.Add(saveText);
        var changeFolder = splitFolderButton = new Button { Content = "Ubah folder hasil" }; changeFolder.Click += new ToolPageActions { owner = this }.OnPickFolderClicked;
        saveSettings.Children.Add(changeFolder);
        toolOptions.Children.Add(saveSettings);
        splitRun = new Button { Content = "Pisahkan PDF", HorizontalAlignment = HorizontalAlignment.Stretch, MinHeight = 52, Background = Brush(22,93,222), Foreground = Brush(255,255,255), FontSize = 17, CornerRadius = new CornerRadius(8) };
        splitRun.Click += async (_, _) => await ExecuteSplitAsync();
        splitCancel = new Button { Content = "Batalkan", Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Stretch };
        // Cancel only signals the active operation. It does nothing when none is running.
        splitCancel.Click += (_, _) => active?.Cancel();
        splitProgress = new ProgressBar { Minimum = 0, Maximum = 100, Visibility = Visibility.Collapsed };
        toolOptions.Children.Add(splitRun); toolOptions.Children.Add(splitCancel); toolOptions.Children.Add(splitProgress); toolOptions.Children.Add(status);
        toolOptions.Children.Add(Copy("Lokal · Tanpa upload · File asli tetap aman", 12));
        // Fills the mode-specific fields for whatever splitMode is current.
        BuildSplitFields();
    }
}
