/*
 * Builds the history gallery screen: a header with an offline indicator and an open button, a
 * library pane with a search, filter and sort toolbar, column headings, a zoomable canvas viewport
 * and a summary row, plus a preview column and a notice line. BuildHistoryGallery clears the
 * shared history state and records the current navigation generation. It points resizeHistory at
 * ArrangeHistory and drawHistory at RenderHistory, then hooks size, scroll, zoom and input events
 * to them and to the zoom handlers. Toolbar edits write back to historySearch, historyFilter and
 * historySort and redraw. PickHistoryPdfAsync shows a picker only while that generation is still
 * current.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Pickers;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    // The gallery's controls and gesture state, built anew by BuildHistoryGallery and read by the
    // history handlers (MainWindow.HistoryGalleryZoomAndRows.cs).
    private Grid toolbar = default!, searchHost = default!, columnHeadings = default!;
    private TextBox search = default!;
    private ComboBox filter = default!, sort = default!;
    private StackPanel views = default!, offline = default!;
    private Button cardsButton = default!, detailsButton = default!;
    private TextBlock count = default!, hint = default!;
    /// <summary>
    /// Pairs each group heading with the rows under it; replaced by an empty list on every build.
    /// </summary>
    private List<(TextBlock heading, List<HistoryRow> rows)> groups = new();
    /// <summary>
    /// While arranging is true, the two SizeChanged handlers skip resizeHistory.
    /// </summary>
    private bool arranging, resetting, manipulating;
    /// <summary>
    /// galleryGeneration keeps the navigation generation seen at build time, so later async work
    /// can tell whether the user has moved on.
    /// </summary>
    private int resetRetries, galleryGeneration;
    /// <summary>
    /// Ticks after 180 ms into OnHistoryZoomCompleted; stopped when the viewport unloads.
    /// </summary>
    private DispatcherTimer settleTimer = default!;
    private HistoryRow? gestureAnchor;
    private double gestureY;
    private ZoomController? cardZoom;

    private void BuildHistoryGallery()
    {
        BeginScreen("Riwayat", "Dokumen terakhir Anda");
        body.Children.Clear();
        // Snapshot compared in PickHistoryPdfAsync against the live historyNavigationGeneration.
        galleryGeneration = historyNavigationGeneration;
        historyPage.Children.Clear();
        historyPage.RowDefinitions.Clear();
        historySelectedPath = null;
        historyExpanded = false;
        historyRows.Clear();
        // Page rows: header (auto), library shell (star) and notice (auto).
        foreach (var height in new GridLength[] { GridLength.Auto, new(1, GridUnitType.Star), GridLength.Auto })
            historyPage.RowDefinitions.Add(new RowDefinition { Height = height });

        var header = new Grid
        {
            Padding = new Thickness(24, 18, 24, 18), MinHeight = 94,
            BorderBrush = Brush(229, 235, 242), BorderThickness = new(0, 0, 0, 1), ColumnSpacing = 12
        };
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var title = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        title.Children.Add(HistoryText("Riwayat", 26, true, false));
        title.Children.Add(HistoryText("Dokumen terakhir Anda", 13, false, true));
        header.Children.Add(title);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 22, VerticalAlignment = VerticalAlignment.Center };
        offline = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, VerticalAlignment = VerticalAlignment.Center };
        offline.Children.Add(new Border
        {
            Width = 7, Height = 7, CornerRadius = new(4), Background = Brush(32, 162, 76)
        });
        offline.Children.Add(HistoryText("Offline", 12, false, false));
        actions.Children.Add(offline);
        var add = HistoryButton("plus", "Buka PDF", true, true);
        add.Click += OnHistoryResume;
        actions.Children.Add(add);
        Grid.SetColumn(actions, 1);
        header.Children.Add(actions);
        ResponsiveLayout.Header(header, title, actions, 480);
        historyPage.Children.Add(header);

        historyShell = new Grid();
        historyShell.ColumnDefinitions.Add(new ColumnDefinition());
        // The preview column starts at zero width, and the frame placed in it starts collapsed.
        historyShell.ColumnDefinitions.Add(new ColumnDefinition { Width = new(0) });
        historyLibrary = new Grid
        {
            BorderBrush = Brush(229, 235, 242), BorderThickness = new(0, 0, 1, 0)
        };
        // Library rows: toolbar, column headings, scrolling canvas (star) and summary.
        foreach (var height in new GridLength[] { GridLength.Auto, GridLength.Auto, new(1, GridUnitType.Star), GridLength.Auto })
            historyLibrary.RowDefinitions.Add(new RowDefinition { Height = height });
        toolbar = new Grid
        {
            Padding = new(16, 14, 16, 14), ColumnSpacing = 10, RowSpacing = 8,
            BorderBrush = Brush(229, 235, 242), BorderThickness = new(0, 0, 0, 1)
        };
        toolbar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        toolbar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Column 0 (star) holds the search box; columns 1–3 (auto) hold the filter, the sort and
        // the view toggles.
        for (var index = 0; index < 4; index++)
            toolbar.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = index == 0 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto
            });

        search = new TextBox
        {
            PlaceholderText = "Cari dokumen…", FontSize = 13, MinWidth = 80,
            MinHeight = 36, CornerRadius = new(6), Padding = new(32, 7, 8, 7),
            BorderBrush = Brush(223, 230, 239), Text = historySearch
        };
        historySearchBox = search;
        AutomationProperties.SetName(search, "Cari nama dokumen");
        searchHost = new Grid();
        searchHost.Children.Add(search);
        var searchIcon = HistoryIcon("search", 16);
        searchIcon.HorizontalAlignment = HorizontalAlignment.Left;
        searchIcon.Margin = new(10, 0, 0, 0);
        searchHost.Children.Add(searchIcon);
        toolbar.Children.Add(searchHost);

        // The filter list is AllToolsFilter followed by the names of catalog tools whose status is
        // Available, so historyFilter is an index into this combined array.
        var toolFilters = AllToolsFilter.Concat(ToolCatalog.All
            .Where(card => card.Status == ToolStatus.Available).Select(CatalogName)).ToArray();
        filter = new ComboBox
        {
            ItemsSource = toolFilters,
            SelectedIndex = Math.Clamp(historyFilter, 0, toolFilters.Length - 1),
            MaxWidth = 145, MinWidth = 100, MinHeight = 36, FontSize = 12, CornerRadius = new(6)
        };
        sort = new ComboBox
        {
            ItemsSource = new[] { "Terbaru", "Terlama", "Nama A–Z" },
            SelectedIndex = historySort, MinWidth = 100, MinHeight = 36,
            FontSize = 12, CornerRadius = new(6)
        };
        AutomationProperties.SetName(filter, "Filter alat");
        AutomationProperties.SetName(sort, "Urutan dokumen");
        Grid.SetColumn(filter, 1);
        toolbar.Children.Add(filter);
        Grid.SetColumn(sort, 2);
        toolbar.Children.Add(sort);
        views = new StackPanel
        {
            Orientation = Orientation.Horizontal, Background = Brush(244, 247, 251),
            CornerRadius = new(6)
        };
        cardsButton = HistoryButton("layout-grid", "Tampilan kartu", false, false);
        detailsButton = HistoryButton("list", "Tampilan detail", false, false);
        views.Children.Add(cardsButton);
        views.Children.Add(detailsButton);
        Grid.SetColumn(views, 3);
        toolbar.Children.Add(views);
        historyLibrary.Children.Add(toolbar);

        columnHeadings = HistoryColumns();
        columnHeadings.Padding = new(24, 10, 24, 10);
        columnHeadings.BorderBrush = Brush(229, 235, 242);
        columnHeadings.BorderThickness = new(0, 0, 0, 1);
        // Pairs each heading with its position 0–3 so it lands in the matching column of the
        // HistoryColumns grid.
        foreach (var (heading, index) in new[]
            {
                "Nama dokumen", "Halaman", "Ukuran", "Waktu proses"
            }.Select((heading, index) => (heading, index)))
        {
            var label = HistoryText(heading, 12, false, true);
            Grid.SetColumn(label, index);
            columnHeadings.Children.Add(label);
        }
        Grid.SetRow(columnHeadings, 1);
        historyLibrary.Children.Add(columnHeadings);
        historyCanvas = new Canvas { Background = Brush(255, 255, 255), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        // Horizontal scrolling is disabled, so content only scrolls vertically; the zoom limits
        // set here are replaced below once historyScale is known.
        historyViewport = new ScrollViewer
        {
            Content = historyCanvas, ZoomMode = ZoomMode.Enabled, MinZoomFactor = 0.5f,
            MaxZoomFactor = 2, HorizontalContentAlignment = HorizontalAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Top,
            HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        Grid.SetRow(historyViewport, 2);
        historyLibrary.Children.Add(historyViewport);
        var summary = new Grid
        {
            Padding = new(20, 12, 20, 12),
            BorderBrush = Brush(229, 235, 242), BorderThickness = new(0, 1, 0, 0)
        };
        summary.ColumnDefinitions.Add(new ColumnDefinition());
        summary.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        count = HistoryText($"0 dokumen", 11, false, true);
        summary.Children.Add(count);
        hint = HistoryText("Cubit untuk ukuran kartu", 11, false, true);
        Grid.SetColumn(hint, 1);
        summary.Children.Add(hint);
        Grid.SetRow(summary, 3);
        historyLibrary.Children.Add(summary);
        // Adds two more auto rows (four in all) so row 3 can host the card-zoom toolbar across all
        // four columns.
        toolbar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        toolbar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        historyPreview = new Grid();
        historyPreviewFrame = new Border { Child = historyPreview, Background = Brush(230, 234, 240), Visibility = Visibility.Collapsed };
        historyShell.Children.Add(historyLibrary);
        Grid.SetColumn(historyPreviewFrame, 1);
        historyShell.Children.Add(historyPreviewFrame);
        Grid.SetRow(historyShell, 1);
        historyPage.Children.Add(historyShell);
        // The notice is visible only when libraryNotice has text.
        historyNotice = HistoryText(libraryNotice, 12, false, true);
        historyNotice.Margin = new(20, 8, 20, 8);
        historyNotice.Visibility = string.IsNullOrEmpty(libraryNotice)
            ? Visibility.Collapsed : Visibility.Visible;
        // A polite live region lets screen readers announce notice changes without interrupting.
        AutomationProperties.SetLiveSetting(historyNotice,
            AutomationLiveSetting.Polite);
        Grid.SetRow(historyNotice, 2);
        historyPage.Children.Add(historyNotice);

        // Every gesture and layout flag starts clean because the controls it referred to were just
        // replaced.
        groups = new();
        arranging = false;
        resetting = false;
        manipulating = false;
        resetRetries = 0;
        settleTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
        gestureAnchor = null;
        gestureY = 0.0;
        cardZoom = null;
        // Set before any SizeChanged handler is attached, so the first resize already reaches
        // ArrangeHistory.
        resizeHistory = ArrangeHistory;
        // The card-size control spans 0.5–1.8; it reads the scale from EffectiveScale and applies
        // changes through SetHistoryScale.
        cardZoom = new ZoomController(historyViewport, "Ukuran kartu", 0.5, 1.8,
            () => EffectiveScale, SetHistoryScale);
        Grid.SetRow(cardZoom.Toolbar, 3);
        Grid.SetColumnSpan(cardZoom.Toolbar, 4);
        toolbar.Children.Add(cardZoom.Toolbar);
        cardsButton.Click += OnCardsToggle;
        detailsButton.Click += OnDetailsToggle;
        // Applies the current view mode before the first resize runs. This mirrors the settings of
        // OnCardsToggle/OnDetailsToggle and SetHistoryScale.
        cardZoom.Toolbar.Visibility = historyDetails ? Visibility.Collapsed : Visibility.Visible;
        historyViewport.ZoomMode = historyDetails ? ZoomMode.Disabled : ZoomMode.Enabled;
        // Dividing by historyScale keeps the combined card scale inside 0.5–1.8: with historyScale
        // 1.2 the viewport allows about 0.417–1.5, and 1.2 × 1.5 = 1.8.
        historyViewport.MinZoomFactor = (float)(0.5 / historyScale);
        historyViewport.MaxZoomFactor = (float)(1.8 / historyScale);
        settleTimer.Tick += OnHistoryZoomCompleted;
        historyViewport.DirectManipulationStarted += OnHistoryManipulationStarted;
        historyViewport.DirectManipulationCompleted += OnHistoryManipulationCompleted;
        // Stopping the timer on unload keeps it from ticking into a gallery that has been torn
        // down.
        historyViewport.Unloaded += (_, _) => settleTimer.Stop();
        historyViewport.ViewChanged += OnHistoryScroll;
        historyCanvas.PointerWheelChanged += OnHistoryPointerWheel;
        // Both the viewport and the shell trigger a relayout, since the shell can resize when the
        // preview column opens or closes.
        historyViewport.SizeChanged += (_, _) =>
        {
            if (!arranging) resizeHistory?.Invoke();
        };
        historyShell.SizeChanged += (_, _) =>
        {
            if (!arranging) resizeHistory?.Invoke();
        };
        drawHistory = RenderHistory;
        search.TextChanged += (_, _) =>
        {
            // Stores an empty string rather than null so filtering code always gets text.
            historySearch = search.Text ?? "";
            drawHistory?.Invoke();
        };
        filter.SelectionChanged += (_, _) =>
        {
            // SelectedIndex is -1 when nothing is selected; Math.Max maps that to index 0.
            historyFilter = Math.Max(0, filter.SelectedIndex);
            drawHistory?.Invoke();
        };
        sort.SelectionChanged += (_, _) =>
        {
            historySort = Math.Max(0, sort.SelectedIndex);
            drawHistory?.Invoke();
        };

        // Shows the page before the first render so the rows are drawn into visible controls.
        SetHistoryPageVisible(true);
        drawHistory();
        // Removing the handler before adding it keeps repeated builds from attaching it twice.
        historyPage.Loaded -= HistoryPageLoaded;
        historyPage.Loaded += HistoryPageLoaded;
    }

    private async Task PickHistoryPdfAsync()
    {
        // Does nothing if another navigation happened after this gallery was built.
        if (historyNavigationGeneration != galleryGeneration) return;
        var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
        // File types come from the app resource "PdfTypes" only when it is a string array;
        // otherwise no type is added.
        if (Application.Current?.Resources["PdfTypes"] is string[] filters)
            foreach (var filter in filters) picker.FileTypeFilter.Add(filter);
        // WinUI 3 desktop pickers need the owning window handle before they can be shown.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
        var file = await picker.PickSingleFileAsync();
        // A cancelled picker returns null, and then nothing is opened.
        if (file is not null)
            await OpenInternalPdfAsync(file.Path);
    }

    private void HistoryPageLoaded(object sender, RoutedEventArgs e)
    {
        // Runs once per build. It lays out again after load, when the viewport has a real width;
        // before that the canvas width falls back to 180.
        historyPage.Loaded -= HistoryPageLoaded;
        resizeHistory?.Invoke();
    }
}
