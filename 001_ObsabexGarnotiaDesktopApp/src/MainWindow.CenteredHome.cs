/*
 * Builds the centred home screen and keeps it in step with its filter state. BuildCenteredHome
 * rebuilds the whole body: a header with a reader button, a search box, six category toggles, a
 * count line, the shared card grid, an empty-state panel and a footer. Typing, filter clicks and
 * star toggles each update the shared fields centeredQuery, centeredCategory or favorites, then
 * call RefreshCenteredCards. That method rebuilds the cards from those fields and restyles the
 * toggles. PrepareCenteredAudit and AuditCenteredHomeAsync step the screen through its empty and
 * favorite states and save PNG captures into an output folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow
{
    /// <summary>
    /// Clearing body before refilling it matters because centeredGrid is a long-lived field added
    /// again at the end. A XAML element can have only one parent, so re-adding it while it still
    /// sat in the old tree would throw. The toggles, centeredCount and centeredEmpty must exist
    /// before the final RefreshCenteredCards call, or that call returns early.
    /// </summary>
    private void BuildCenteredHome()
    {
        BeginScreen("Mau mengerjakan apa hari ini?", "");
        selected = null;
        body.Children.Clear();
        body.Spacing = 0;
        root.Background = Brush(245, 247, 250);
        // The null check lets this run before the standard page header has ever been created.
        if (standardPageHeader is not null) standardPageHeader.Visibility = Visibility.Collapsed;

        Grid header = new() { ColumnSpacing = 20, Margin = new(0,0,0,22) };
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        StackPanel titles = new() { Spacing = 6 };
        titles.Children.Add(new TextBlock { Text = "Pilih alat, mulai bekerja", FontSize = 25, FontWeight = FontWeights.SemiBold, Foreground = Brush(21, 43, 73), TextWrapping = TextWrapping.Wrap });
        titles.Children.Add(new TextBlock { Text = "Alat PDF yang Anda perlukan, tanpa menu berulang.", FontSize = 13, Foreground = Brush(88, 106, 128), TextWrapping = TextWrapping.Wrap });
        header.Children.Add(titles);
        Button read = HomeButton("Buka & baca PDF", "\uE8A5", async() => await OpenCenteredReaderAsync(), true, false);
        read.CornerRadius = new(6); read.MinHeight = 44; read.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(read, 1); header.Children.Add(read);
        ResponsiveLayout.Header(header, titles, read, 700, null);
        body.Children.Add(header);

        // The box starts from centeredQuery, so a rebuilt screen keeps the search text typed
        // earlier.
        centeredSearch = new TextBox { Text = centeredQuery, PlaceholderText = "Cari alat PDF...", FontSize = 16, MinHeight = 46, CornerRadius = new(7), Background = Brush(255,255,255), BorderBrush = Brush(220,227,236) };
        AutomationProperties.SetName(centeredSearch, "Cari alat PDF");
        // Each keystroke copies the text into centeredQuery and rebuilds the cards at once; there
        // is no debounce.
        centeredSearch.TextChanged += (_,_) => { centeredQuery = centeredSearch.Text; RefreshCenteredCards(); };
        Grid search = new() { ColumnSpacing = 10, Background = Brush(255,255,255), BorderBrush = Brush(220,227,236), BorderThickness = new(1), CornerRadius = new(7), Padding = new(12,0,12,0) };
        search.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        search.ColumnDefinitions.Add(new ColumnDefinition());
        search.Children.Add(HistoryIcon("search", 19));
        // The inner TextBox loses its own border and fill, so the outer grid draws one frame
        // around both the icon and the text.
        centeredSearch.BorderThickness = new(0); centeredSearch.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent); centeredSearch.Padding = new(0,9,0,9);
        Grid.SetColumn(centeredSearch, 1); search.Children.Add(centeredSearch);
        body.Children.Add(search);

        ResponsiveWrapPanel filterPanel = new() { Spacing = 7, Margin = new(0,15,0,8) };
        // The dictionary is refilled so it refers only to this build's toggles;
        // RefreshCenteredCards restyles whatever it holds.
        centeredFilters.Clear();
        foreach (var item in new[] { ("all","Semua (16)"), ("favorites","Favorit"), ("pages","Halaman"), ("convert","Konversi"), ("edit","Edit"), ("security","Keamanan") })
        {
            var (id, label) = item;
            ToggleButton f = new() { Content = label, MinHeight = 39, Padding = new(13,7,13,7), CornerRadius = new(6), BorderThickness = new(1) };
            f.Template = CenteredToggleTemplate();
            AutomationProperties.SetName(f, label);
            // A ToggleButton flips its own IsChecked on click, including a click on the active
            // filter, which would uncheck it. RefreshCenteredCards then resets every toggle, so
            // only the current category shows as checked.
            f.Click += (_,_) => { centeredCategory = id; RefreshCenteredCards(); };
            centeredFilters[id] = f;
            filterPanel.Children.Add(f);
        }
        body.Children.Add(filterPanel);
        Grid countLine = new() { Margin = new(0,11,0,14) };
        countLine.ColumnDefinitions.Add(new ColumnDefinition());
        countLine.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The polite live setting makes screen readers announce count changes without interrupting
        // other speech.
        centeredCount = Copy("", 12); AutomationProperties.SetLiveSetting(centeredCount, AutomationLiveSetting.Polite);
        countLine.Children.Add(centeredCount);
        Microsoft.UI.Xaml.Controls.TextBlock hint = Copy("Bintang menyimpan alat favorit", 12); Grid.SetColumn(hint, 1); countLine.Children.Add(hint);
        ResponsiveLayout.Header(countLine, centeredCount, hint, 440, null);
        body.Children.Add(countLine);
        body.Children.Add(centeredGrid);
        centeredEmpty = new StackPanel { Spacing = 8, Padding = new(20,48,20,48) };
        body.Children.Add(centeredEmpty);
        body.Children.Add(new Border { Margin = new(0,24,0,0), Padding = new(0,14,0,0), BorderThickness = new(0,1,0,0), BorderBrush = Brush(220,227,236), Child = Copy($"●  Alat lokal · Dokumen tetap di perangkat     |     OBSABEX GARNOTIA · Pengembangan {ApplicationVersion.Running().ProductVersion}", 12) });
        RefreshCenteredCards(); LayoutCards();
    }

    /// <summary>
    /// Filters FindTools(centeredQuery) to available tools, then narrows by category: "all" keeps
    /// everything, "favorites" checks membership, and any other id compares CenteredCategory. Cards
    /// are ordered by their position in preferred. An id missing from that list gets IndexOf -1 and
    /// sorts ahead of every listed id; OrderBy is stable, so ties keep FindTools order. Example: an
    /// empty query, the "favorites" category and favorites {"merge"} give one card and the count "1
    /// alat favorit".
    /// </summary>
    private void RefreshCenteredCards()
    {
        // These fields are set only by BuildCenteredHome, so calls before the first build do
        // nothing.
        if (centeredCount is null || centeredEmpty is null) return;
        string[] preferred = ["merge","split","organize","compress","remove","extract","images","word-pdf","pdf-jpg","rotate","numbers","watermark","crop","edit","unlock","protect"];
        ToolCard[] visible = FindTools(centeredQuery).Where(t => t.Available && (centeredCategory=="all" || (centeredCategory=="favorites" ? favorites.Contains(t.Id) : CenteredCategory(t)==centeredCategory))).OrderBy(t => Array.IndexOf(preferred,t.Id)).ToArray();
        centeredGrid.Children.Clear();
        foreach (var tool in visible) centeredGrid.Children.Add(BuildCenteredCard(tool));
        centeredCount.Text = $"{visible.Length} alat" + (centeredCategory == "favorites" ? " favorit" : " tersedia");
        // The checked state and the colours are both set here because the toggle template has no
        // visual states, so these brushes are the only sign of which filter is active.
        foreach (var pair in centeredFilters) { pair.Value.IsChecked = pair.Key == centeredCategory; pair.Value.Background = pair.Key == centeredCategory ? Brush(238,246,255) : Brush(245,247,250); pair.Value.BorderBrush = pair.Key == centeredCategory ? Brush(7,103,220) : Brush(245,247,250); pair.Value.Foreground = pair.Key == centeredCategory ? Brush(7,103,220) : Brush(88,106,128); }
        // The favorites label is replaced on every refresh, overriding the build-time label so it
        // always shows the current favorites count.
        if (centeredFilters.TryGetValue("favorites", out ToggleButton? viewCenteredFavorite)) viewCenteredFavorite.Content = $"☆ Favorit ({favorites.Count})";
        centeredEmpty.Children.Clear(); centeredEmpty.Visibility = visible.Length==0 ? Visibility.Visible : Visibility.Collapsed;
        if (visible.Length==0)
        {
            // One message is for a favorites view with no favorites at all; the other covers every
            // other case with no matches.
            centeredEmpty.Children.Add(HistoryText(centeredCategory=="favorites" && favorites.Count==0 ? "Belum ada alat favorit" : "Tidak ada alat yang cocok", 17, true));
            centeredEmpty.Children.Add(Copy(centeredCategory=="favorites" && favorites.Count==0 ? "Tandai bintang pada alat yang sering Anda gunakan." : "Coba kata lain atau tampilkan semua alat.", 14));
            // centeredQuery is cleared before the box text. Setting Text raises TextChanged when
            // the text actually changes, and that handler then refreshes against the same cleared
            // state.
            Button reset = HomeButton("Tampilkan semua alat", "\uE80A", () => { centeredCategory="all"; centeredQuery=""; centeredSearch!.Text=""; RefreshCenteredCards(); });
            centeredEmpty.Children.Add(reset);
        }
        LayoutCenteredCards();
    }

    /// <summary>
    /// Asks the card grid to measure again so it lays out the new set of children.
    /// </summary>
    private void LayoutCenteredCards() => centeredGrid.InvalidateMeasure();

    /// <summary>
    /// The template draws only a bordered box around the content, bound to the control's own
    /// brushes, padding and corner radius. Hover, pressed and checked therefore change nothing
    /// visually unless code sets the brushes.
    /// </summary>
    private static ControlTemplate CenteredToggleTemplate()
    {
        return (ControlTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load("<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" TargetType=\"ToggleButton\"><Border Background=\"{TemplateBinding Background}\" BorderBrush=\"{TemplateBinding BorderBrush}\" BorderThickness=\"{TemplateBinding BorderThickness}\" CornerRadius=\"{TemplateBinding CornerRadius}\"><ContentPresenter Content=\"{TemplateBinding Content}\" Padding=\"{TemplateBinding Padding}\" Foreground=\"{TemplateBinding Foreground}\" HorizontalContentAlignment=\"Center\" VerticalContentAlignment=\"Center\"/></Border></ControlTemplate>");
    }

    /// <summary>
    /// The full-size button and the star share the tile's single cell. The star is added later, so
    /// it sits on top and its clicks do not reach the card button.
    /// </summary>
    private Grid BuildCenteredCard(ToolCard tool)
    {
        (string name, string copy) = CenteredCopy(tool);
        var tile = new Grid { Height = 160, CornerRadius = new(7), Background = Brush(255,255,255), BorderBrush = Brush(220,227,236), BorderThickness = new(1), RenderTransform = new TranslateTransform() };
        FrameworkElement icon = CenteredIcon(tool.Id);
        // The transform centre (17,17) is half of the 34×34 Viewbox that CenteredIcon builds for
        // path icons.
        icon.RenderTransform = new CompositeTransform { CenterX = 17, CenterY = 17 };
        StackPanel content = new() { Spacing = 11, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Stretch };
        content.Children.Add(icon);
        StackPanel labels = new() { Spacing = 3 };
        labels.Children.Add(new TextBlock { Text = name, FontSize = 15, FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Left, TextWrapping = TextWrapping.Wrap, Foreground = Brush(21,43,73) });
        labels.Children.Add(new TextBlock { Text = copy, FontSize = 12, TextAlignment = TextAlignment.Left, TextWrapping = TextWrapping.Wrap, Foreground = Brush(88,106,128) });
        content.Children.Add(labels);
        Button button = new() { Content = content, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Center, Padding = new(35,24,35,18), Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), BorderThickness = new(0), CornerRadius = new(6) };
        // Like the toggle template, this one has no visual states, so hover and focus feedback
        // comes only from the tile's pointer and focus handlers.
        button.Template = (ControlTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load("<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" TargetType=\"Button\"><Border Background=\"{TemplateBinding Background}\" CornerRadius=\"{TemplateBinding CornerRadius}\"><ContentPresenter Content=\"{TemplateBinding Content}\" Padding=\"{TemplateBinding Padding}\" HorizontalContentAlignment=\"Stretch\" VerticalContentAlignment=\"Center\"/></Border></ControlTemplate>");
        AutomationProperties.SetName(button, name);
        ToolTipService.SetToolTip(button, tool.Description);
        button.Click += async (_, _) => await OpenToolAsync(tool);
        tile.Children.Add(button);
        // The initial glyph, checked state and colour all come from favorites.Contains(tool.Id).
        // The Checked and Unchecked handlers are attached after this, so setting IsChecked here
        // does not fire them.
        ToggleButton favorite = new() { Content = favorites.Contains(tool.Id) ? "★" : "☆", IsChecked = favorites.Contains(tool.Id), Width = 35, Height = 35, MinWidth = 35, MinHeight = 35, FontSize = 21, Padding = new(0), Margin = new(0,5,5,0), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), BorderThickness = new(0), Foreground = favorites.Contains(tool.Id) ? Brush(169,102,0) : Brush(88,106,128) };
        favorite.Template = CenteredToggleTemplate();
        AutomationProperties.SetName(favorite, "Favorit " + name);
        // SaveLibrary runs before RefreshCenteredCards, and that refresh replaces the whole grid,
        // including this tile and its star.
        favorite.Checked += (_,_) => { favorites.Add(tool.Id); SaveLibrary(); RefreshCenteredCards(); status.Text = "Favorit disimpan."; };
        favorite.Unchecked += (_,_) => { favorites.Remove(tool.Id); SaveLibrary(); RefreshCenteredCards(); status.Text = "Favorit dihapus."; };
        tile.Children.Add(favorite);
        // On hover or focus the content lifts 1 px and scales by 0.6% around (160,42). Leaving or
        // losing focus clears the transform.
        tile.PointerEntered += (_, _) => { tile.Background = Brush(255,255,255); content.RenderTransform = new CompositeTransform { TranslateY=-1, ScaleX=1.006, ScaleY=1.006, CenterX=160, CenterY=42 }; };
        tile.PointerExited += (_, _) => { tile.Background = Brush(255,255,255); content.RenderTransform = null; };
        tile.GotFocus += (_, _) => { tile.Background = Brush(255,255,255); content.RenderTransform = new CompositeTransform { TranslateY=-1, ScaleX=1.006, ScaleY=1.006, CenterX=160, CenterY=42 }; };
        tile.LostFocus += (_, _) => { tile.Background = Brush(255,255,255); content.RenderTransform = null; };
        return tile;
    }
    /// <summary>
    /// "merge" and "organize" come from their own builders at size 48. Every other id becomes a
    /// stroked path on a 24×24 canvas, which a 34×34 Viewbox scales. Any id not matched in the
    /// switch gets the default path.
    /// </summary>
    private static FrameworkElement CenteredIcon(string id)
    {
        if (id == "merge") return MergeBiblo(48);
        if (id == "organize") return OrganizerBiblo(48);
        string path = id switch
        {
            "merge" => "M8,3 L17,3 L21,7 L21,20 L8,20 Z M17,3 L17,7 L21,7 M5,7 L3,7 L3,23 L16,23 L16,22",
            "split" => "M12,22 L12,12 M12,12 C12,7 5,9 5,3 M2,6 L5,3 L8,6 M12,12 C12,7 19,9 19,3 M16,6 L19,3 L22,6",
            "organize" => "M3,3 L10,3 L10,10 L3,10 Z M14,3 L21,3 L21,10 L14,10 Z M3,14 L10,14 L10,21 L3,21 Z M14,14 L21,14 L21,21 L14,21 Z",
            "compress" => "M3,3 L9,9 M3,9 L9,9 L9,3 M21,21 L15,15 M21,15 L15,15 L15,21",
            "remove" => "M3,6 L21,6 M9,6 L9,3 L15,3 L15,6 M5,6 L6,21 L18,21 L19,6 M10,10 L10,17 M14,10 L14,17",
            "extract" => "M14,2 L6,2 L6,22 L18,22 L18,15 M14,2 L18,6 L14,6 Z M11,11 L23,11 M20,8 L23,11 L20,14",
            "images" => "M3,3 L21,3 L21,21 L3,21 Z M3,17 L9,11 L14,16 L17,13 L21,17 M14,7 A2,2 0 1 0 18,7 A2,2 0 1 0 14,7",
            "word-pdf" => "M14,2 L4,2 L4,22 L20,22 L20,8 L14,2 L14,8 L20,8 M7,12 L17,12 M12,12 L12,19 M9,19 L15,19",
            "pdf-jpg" => "M14,2 L4,2 L4,22 L20,22 L20,8 L14,2 L14,8 L20,8 M4,19 L10,13 L15,18 L18,15 L20,17",
            "rotate" => "M21,10 A9,9 0 1 0 21,16 M21,3 L21,10 L14,10",
            "numbers" => "M10,6 L21,6 M10,12 L21,12 M10,18 L21,18 M3,3 L5,3 L5,8 M3,10 L6,10 L6,12 L3,15 L6,15 M3,17 L6,17 L6,22 L3,22 M3,19 L6,19",
            "watermark" => "M12,3 C10,7 5,11 5,15 A7,7 0 0 0 19,15 C19,11 14,7 12,3 Z M9,15 C9,18 11,19 13,19",
            "crop" => "M6,3 L6,18 L21,18 M3,6 L18,6 L18,21",
            "edit" => "M12,3 L3,3 L3,21 L21,21 L21,12 M9,15 L10,10 L19,1 L23,5 L14,14 Z M16,4 L20,8",
            "unlock" => "M8,10 L8,6 A4,4 0 0 1 16,6 M5,10 L19,10 L19,22 L5,22 Z M12,15 L12,18",
            _ => "M8,10 L8,6 A4,4 0 0 1 16,6 L16,10 M5,10 L19,10 L19,22 L5,22 Z M12,15 L12,18"
        };
        // The path string is placed directly into the XAML markup, which XamlReader.Load then
        // parses into a Viewbox.
        return (FrameworkElement)Microsoft.UI.Xaml.Markup.XamlReader.Load("<Viewbox xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' Width='34' Height='34' HorizontalAlignment='Center'><Canvas Width='24' Height='24'><Path Data='" + path + "' Stroke='#152B49' StrokeThickness='1.65' StrokeLineJoin='Round' StrokeStartLineCap='Round' StrokeEndLineCap='Round'/></Canvas></Viewbox>");
    }

    /// <summary>
    /// This is static and sets libraryTestPath to a JSON file inside output, creating the folder
    /// first. It should run before AuditCenteredHomeAsync, which adds a favorite and calls
    /// SaveLibrary.
    /// </summary>
    internal static void PrepareCenteredAudit(string output)
    {
        Directory.CreateDirectory(output);
        libraryTestPath = Path.Combine(output, "isolated-library.json");
    }

    /// <summary>
    /// Produces four captures in order: the empty search result, the empty panel on its own, the
    /// favorites view, and the all-tools view after "merge" is starred.
    /// </summary>
    internal async Task AuditCenteredHomeAsync(string output)
    {
        BuildCenteredHome();
        // The query field is set before the box text, so the TextChanged handler sees a matching
        // value. The search text is chosen to match no tool and force the empty state.
        centeredQuery = "bukan alat yang tersedia";
        centeredSearch!.Text = centeredQuery;
        RefreshCenteredCards();
        // Only the first capture waits for SettleAsync; later captures follow their refresh
        // directly.
        await SettleAsync();
        await CapturePngAsync(output, "centered-empty");
        // Passing centeredEmpty limits this capture to the empty-state panel.
        await CapturePngAsync(output, "centered-empty-visual", centeredEmpty!);

        centeredQuery = ""; centeredCategory = "favorites"; centeredSearch.Text = "";
        RefreshCenteredCards();
        await CapturePngAsync(output, "centered-favorites");
        // Adding directly to favorites skips the star handlers, so SaveLibrary is called here
        // explicitly.
        favorites.Add("merge");
        SaveLibrary();
        centeredCategory = "all";
        RefreshCenteredCards();
        await CapturePngAsync(output, "centered-favorites-mixed");
    }

}
