using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Obsabex.Garnotia.Desktop.App;

sealed partial class MainWindow : Window
{
    readonly List<Button> aboutButtons = [];
    readonly List<(Control Control, bool Enabled)> aboutDisabled = [];
    readonly Dictionary<string, string> automaticOutputNames = [];
    readonly ContentCenteredCatalogPanel centeredGrid = new() { Spacing = 12 };
    string centeredCategory = "all", centeredQuery = "";
    readonly Dictionary<string, ToggleButton> centeredFilters = [];
    readonly List<string> homeFiles = [];
    readonly Grid quickTools = new() { ColumnSpacing = 10, RowSpacing = 10 };
    readonly HashSet<string> closedToolSessions = [];
    readonly HashSet<string> removedToolInputs = [];
    readonly Dictionary<string, SessionSecret> toolSessionSecrets = [];
    /// <summary>
    /// Paths compare ordinally and ignore case, so one file path written in different casing counts
    /// as one entry; ShowLegacyCatalog counts the homeFiles entries that appear in this set.
    /// </summary>
    readonly HashSet<string> chosenFiles = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Merge angles and merge cards are keyed by path with the same case-insensitive comparer as
    /// chosenFiles, so lookups match however the path is cased.
    /// </summary>
    readonly Dictionary<string, int> mergeAngles = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, StackPanel> mergeCards = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<UIElement, Visibility> mergeProcessingVisibility = [];
    /// <summary>
    /// Each undo or redo entry for the home list is a whole string array, not a single edit.
    /// </summary>
    readonly Stack<string[]> homeUndo = new(), homeRedo = new();
    readonly List<OrganizerPage> pageLayout = [];
    readonly List<string> organizerSources = [];
    /// <summary>
    /// Each layout undo or redo entry holds a full OrganizerPage array for one step.
    /// </summary>
    readonly Stack<OrganizerPage[]> layoutUndo = new(), layoutRedo = new();
    readonly HashSet<int> chosenPages = [];
    /// <summary>
    /// Horizontal scrolling is disabled and the height is capped at 650, so the page grid only
    /// scrolls vertically.
    /// </summary>
    readonly ScrollViewer pageGrid = new() { MaxHeight = 650, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    readonly StackPanel sourceSummary = new() { Spacing = 10 };
    readonly TextBlock layoutStatus = new() { TextWrapping = TextWrapping.Wrap };
    readonly List<(ToggleButton button, Image thumbnail, TextBlock number)> extractTiles = [];
    readonly List<int> extractSelection = [];
    TextBox? extractPages = new();
    TextBlock? extractSummary = new();
    Button? extractRun = new();
    readonly List<(ToggleButton Tile, Image Image, TextBlock Number, Border Overlay)> removeTiles = [];
    readonly HashSet<int> removeSelection = [];
    readonly Dictionary<string, string> restartSavedTools = [];
    readonly Dictionary<string, int> restartSourcePageCounts = new(StringComparer.OrdinalIgnoreCase);
    string preferenceNotice = "";
    TextBox? removePages = new();
    TextBlock? removeSummary = new();
    Button? removeRun = new();
    double historyScale = .6;
    string splitPreviewKey = "", splitPreviewSecret = ""; SoftwareBitmap? splitPreviewThumbnail; readonly Dictionary<int, ImageSource> splitPreviewBitmaps = [];
    bool historyDetails = true; string historySearch = "";
    readonly List<SplitRange> splitRanges = [];
    /// <summary>
    /// Split state starts at step 1 with an empty selection string and no groups.
    /// </summary>
    int splitStep = 1; string splitSelection = ""; int[][] splitGroups = [];
    StackPanel splitFields = new();
    TextBlock splitSummary = new(), splitError = new(), splitFile = new();
    Button splitRun = new(), splitCancel = new(), splitFolderButton = new();
    ProgressBar splitProgress = new();
    StackPanel splitResults = new();
    readonly HashSet<string> favorites = [];
    readonly List<string> history = [];
    readonly List<(ToolCard Tool, string Time)> completedActivities = [];
    /// <summary>
    /// Heading rewrites this text on every standard page.
    /// </summary>
    readonly TextBlock breadcrumb = new() { VerticalAlignment = VerticalAlignment.Center, Foreground = Brush(100, 116, 139) };
    Button? centeredHomeNavigation;
    HttpClient? automaticUpdateHttpClient;
    RadioButton? profileInternal, profileExternal, quickAllTools, quickFavoriteTools;
    readonly Grid homeEntries = new() { ColumnSpacing = 16, RowSpacing = 16 };
    readonly TextBox globalSearch = new() { PlaceholderText = "Cari alat atau kategori", MinWidth = 120 };
    ScrollViewer? splitCenteredList;
    readonly List<(CheckBox Check, Border Card, TextBlock Label)> splitTiles = [];
    readonly List<ToggleButton> splitTabs = [];
    ContentControl splitInputControls = new();
    ContentControl splitOptionControls = new();
    PasswordBox splitPassword = new();
    ComboBox? mergeFolderMode, mergeSourceOrder;
    Button? mergeFolderButton;
    ScrollViewer? mergeFileList;

    /// <summary>
    /// The window is built in a fixed order. Preferences and library load first, then the layout
    /// tree is assembled and handlers are attached. ShowHome runs last, so the first page is drawn
    /// into a fully wired window.
    /// </summary>
    internal MainWindow()
    {
        Title = "OBSABEX GARNOTIA — Desktop Offline · Development";
        // Any failure while setting the icon is swallowed, so a missing or unreadable icon file
        // cannot stop the window from opening.
        try { AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "garnotia.ico")); } catch (Exception) { }
        // The folder preference and the library are loaded before any page is built or shown.
        LoadFolderPreference();
        LoadLibrary();
        AppWindow.Resize(new SizeInt32(1480, 960));
        root.Background = Brush(246, 248, 251);
        // The first column has zero width, so the star-sized second column, where the workspace is
        // placed, takes all of root's width.
        root.ColumnDefinitions.Add(new() { Width = new(0) });
        root.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        // Horizontal scrolling is disabled so body content wraps to the available width; the
        // viewer is also kept in standardPageScroll.
        ScrollViewer pageScroll = new() { Content = body, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        standardPageScroll = pageScroll;
        var workspace = new Grid();
        workspace.RowDefinitions.Add(new() { Height = GridLength.Auto });
        workspace.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        standardPageHeader = BuildHeader(); workspace.Children.Add(standardPageHeader);
        // pageScroll and historyPage share row 1 under the header; Heading calls
        // SetHistoryPageVisible(false) before drawing each standard page.
        Grid.SetRow(pageScroll, 1); workspace.Children.Add(pageScroll);
        Grid.SetRow(historyPage, 1); workspace.Children.Add(historyPage);
        Grid.SetColumn(workspace, 1); root.Children.Add(workspace);
        var windowBody = new Grid();
        windowBody.RowDefinitions.Add(new() { Height = GridLength.Auto });
        windowBody.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        // The centered shell takes the auto-height top row, and root fills the star-sized row
        // below it.
        windowBody.Children.Add(BuildCenteredShell());
        Grid.SetRow(root, 1); windowBody.Children.Add(root);
        InitializeOnlineUpdates(windowBody);
        Content = windowBody;
        AddWorkspaceShortcuts();
        // Four handlers run on each change to files. The Word and merge refreshes run only while
        // the matching tool id is selected, and the merge and source-preview refreshes wait until
        // their controls are loaded.
        fileList.ItemsSource = files;
        files.CollectionChanged += (_, _) => UpdateAutomaticOutputName();
        files.CollectionChanged += (_, _) => { if (selected?.Id == "word-pdf") RefreshWordSource(); };
        files.CollectionChanged += (_, _) => { if (mergeTiles?.IsLoaded == true && selected?.Id == "merge") RefreshMergeTiles(); };
        files.CollectionChanged += (_, _) => { if (sourcePreviewHost?.IsLoaded == true) RefreshSourcePreview(); };
        run.Background = Brush(22, 93, 222); run.Foreground = Brush(255, 255, 255);
        run.Click += ExecuteClicked;
        cancel.Click += (_, _) => { active?.Cancel(); };
        openResult.Click += OpenResult;
        // On close, any active run is cancelled and the live editor and PDF reader are released;
        // null-conditional calls skip whichever of these was never created.
        Closed += (_, _) => { active?.Cancel(); liveEditor?.ReleaseFiles(); pdfReader?.Dispose(); };
        // Closing is cancelled unless allowClose is set, and the confirmation runs later on the
        // dispatcher queue. closeCheckQueued stops a second confirmation while one is pending. It
        // is cleared in finally after the check, or at once if enqueueing fails, so a later close
        // attempt can try again.
        AppWindow.Closing += (AppWindow _, AppWindowClosingEventArgs args) =>
        {
            if (allowClose) return;
            args.Cancel = true;
            if (closeCheckQueued) return;
            closeCheckQueued = true;
            if (!DispatcherQueue.TryEnqueue(async () =>
            {
                // Errors from the confirmation are recorded under close-window instead of escaping
                // the dispatcher callback.
                try { await ConfirmCloseAsync(); }
                catch (Exception error) { LocalDiagnostics.Record("close-window", error); }
                finally { closeCheckQueued = false; }
            })) closeCheckQueued = false;
        };
        // Cards are laid out again on every size change of root.
        root.SizeChanged += (_, _) => LayoutCards();
        ShowHome();
    }

    /// <summary>
    /// The default output folder is kept beside the library; the restart audit points it at its
    /// own file.
    /// </summary>
    private static string PreferenceFile => restartAuditPreference ?? Path.Combine(PortableProfile.DataRoot, "preferences.json");

    /// <summary>
    /// The saved default folder becomes the output folder of this session. A missing, unreadable or
    /// malformed file leaves both as they are.
    /// </summary>
    private void LoadFolderPreference()
    {
        try
        {
            if (!File.Exists(PreferenceFile)) return;
            // Only a non-empty DefaultFolder is taken, and it is assigned to both defaultFolder
            // and folder; a stored empty string leaves both unchanged.
            if (JsonSerializer.Deserialize<FolderPreference>(File.ReadAllText(PreferenceFile))?.DefaultFolder is { Length: > 0 } saved) defaultFolder = folder = saved;
        }
        catch (Exception) { }
    }

    /// <summary>
    /// A failing control action is recorded under its label and shown in the status line, so the
    /// exception never escapes the event handler.
    /// </summary>
    private void ReportControlFailure(string action, Action work)
    {
        try { work(); }
        catch (Exception error) { LocalDiagnostics.Record(action, error); status.Text = $"Tidak dapat {action}. Coba kembali."; }
    }

    /// <summary>
    /// Builds a full-width, left-aligned navigation button and gives it the label as both
    /// automation name and tooltip. The button is registered in navigation. Clicks run through
    /// ReportControlFailure, so a failing page switch shows in the status line instead of throwing.
    /// </summary>
    Button Nav(string glyph, string label, Action click)
    {
        var button = new Button { Content = IconLabel(glyph, label), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, Background = Brush(7, 29, 61), Foreground = Brush(255, 255, 255), Padding = new(14), CornerRadius = new(10), BorderThickness = new(0), MinHeight = 48 };
        AutomationProperties.SetName(button, label); ToolTipService.SetToolTip(button, label);
        button.Click += (_, _) => ReportControlFailure("buka halaman", click);
        navigation.Add(button); return button;
    }

    /// <summary>
    /// The glyph is drawn in Segoe Fluent Icons at a fixed 24-pixel width, so labels beside
    /// different glyphs start at the same offset.
    /// </summary>
    static StackPanel IconLabel(string glyph, string label)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        panel.Children.Add(new FontIcon { Glyph = glyph, FontFamily = new("Segoe Fluent Icons"), FontSize = 20, Width = 24 });
        panel.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
        return panel;
    }

    /// <summary>
    /// Heading only appends the title and description to body, so callers clear body first, as
    /// ShowLegacyCatalog does. It also hides the history page, resets spacing and background,
    /// records the screen with TrackScreen and updates the breadcrumb.
    /// </summary>
    void Heading(string title, string description)
    {
        SetHistoryPageVisible(false);
        body.Spacing = 20;
        root.Background = Brush(246, 248, 251);
        TrackScreen(title);
        if (centeredHomeNavigation != null)
        {
            // The home navigation button gets a 3-pixel bottom border and the accent colour only
            // when the title equals the dashboard heading; any other title removes both.
            bool dashboard = title == "Mau mengerjakan apa hari ini?";
            centeredHomeNavigation.BorderThickness = new(0, 0, 0, dashboard ? 3 : 0);
            centeredHomeNavigation.Foreground = dashboard ? Brush(7, 103, 220) : Brush(21, 43, 73);
        }
        breadcrumb.Text = "Ruang kerja  /  " + title;
        body.Children.Add(new TextBlock { Text = title, FontSize = 30, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        body.Children.Add(new TextBlock { Text = description, FontSize = 14, Foreground = Brush(76, 91, 112), TextWrapping = TextWrapping.Wrap });
    }

    /// <summary>
    /// Catalog requests go to the home page; ShowLegacyCatalog builds the separate all-tools list.
    /// </summary>
    void ShowCatalog() => ShowHome();

    void ShowLegacyCatalog()
    {
        // Does nothing while a tool run is active, an import is in progress or a message is open,
        // so the page is not replaced underneath them.
        if (active != null || importing || messageOpen) return;
        // The workspace context and the tool draft are saved before selected is cleared and body
        // is rebuilt, while they still describe the current tool.
        CaptureWorkspaceContext(); SaveToolDraft(); organizerVisible = false;
        // The description counts all tools and their distinct groups; for example, three tools in
        // groups A, A and B give 3 and 2.
        body.Children.Clear(); selected = null; string heading = "Semua alat"; Heading(heading, $"{ToolCatalog.All.Length} alat dalam {ToolCatalog.All.Select(t => t.Group).Distinct().Count()} kategori");
        body.Children.Add(Copy($"● {ToolCatalog.All.Count(t => t.Available)} aktif · fungsi dasar     ◷ {ToolCatalog.All.Count(t => !t.Available)} belum aktif", 13));
        // Only paths that are in homeFiles and also in chosenFiles are counted; chosen paths
        // missing from homeFiles are left out.
        body.Children.Add(Copy($"{homeFiles.Count(chosenFiles.Contains)} dokumen dipilih · Alat yang Anda pilih akan memakai dokumen ini.", 13));
        body.Children.Add(ActionButton("Lihat / pilih dokumen", ShowHome));
        var search = new TextBox { PlaceholderText = "Cari alat: gabung, kecilkan, putar…", MinHeight = 44, CornerRadius = new(10) };
        // Every text change refills the cards with the current search text.
        AutomationProperties.SetName(search, "Cari alat PDF"); search.TextChanged += (_, _) => FillCards(search.Text);
        body.Children.Add(search); body.Children.Add(cards);
        FillCards("");
        body.Children.Add(Copy("Versi pengembangan · Gunakan salinan dokumen uji · File tetap di perangkat", 12));
    }

    /// <summary>
    /// Rebuilds cards from FindTools, adding one category per group in the order each group first
    /// appears. When nothing matches, a hint text is shown instead.
    /// </summary>
    void FillCards(string search)
    {
        cards.Children.Clear();
        foreach (var group in FindTools(search).GroupBy(tool => tool.Group)) cards.Children.Add(BuildCategory(group.Key, [.. group]));
        if (cards.Children.Count == 0) cards.Children.Add(Copy("Tidak ditemukan. Coba kata lain, misalnya gabung atau putar.", 14));
        // columns and responsiveSignature are cleared so LayoutCards starts from no recorded
        // column count or signature when it lays out the new cards.
        columns = 0; responsiveSignature = null; LayoutCards();
    }
}
