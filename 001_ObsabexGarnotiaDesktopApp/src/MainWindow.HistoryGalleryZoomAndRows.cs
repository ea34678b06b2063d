/*
 * Builds, lays out and zooms the history gallery of saved jobs, drawn as rows on a canvas inside a
 * scroll viewer in either card or details mode. RenderHistory filters and sorts savedJobs, creates
 * one row per job under day headings, and then calls ArrangeHistory, which places every heading
 * and row at absolute canvas coordinates from the viewport width, the mode and historyScale. Pinch
 * or viewport zoom is folded into historyScale: ApplyHistoryZoom runs from the scroll, zoom and
 * manipulation events. It records an anchor row, returns the viewport to zoom 1 and lays out again
 * at the new scale. Thumbnails are rendered lazily by QueueHistoryThumbnails after each arrange,
 * scroll and row load. RenderHistory and ArrangeHistory do nothing unless galleryGeneration equals
 * historyNavigationGeneration.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System.Globalization;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    private async void OnHistoryResume(object _, RoutedEventArgs __)
    {
        await PickHistoryPdfAsync();
    }

    private void ArrangeHistory()
    {
        // The arranging flag stops re-entry, because setting canvas and element sizes below can
        // raise SizeChanged, whose handlers call straight back into this method.
        if (arranging || galleryGeneration != historyNavigationGeneration) return;
        arranging = true;
        try
        {
        ResizeHistoryPanels();
        // Usable width keeps 16 px for margins and never drops below 180; for example, a 1000 px
        // viewport gives 984.
        double width = Math.Max(180, historyViewport.ActualWidth - 16);
        bool details = historyDetails;
        // The separate pages, size and date columns appear only in details mode at 730 px or more;
        // otherwise the row shows that information on its inline line.
        bool sidePreview = width >= 730 && details;
        bool preview = historyPreviewFrame.Visibility == Visibility.Visible;
        // When the library pane is narrow (under 360 px with the preview open, otherwise under
        // 530), filter and views move to toolbar row 1 and sort moves to row 2, spanning four
        // columns.
        bool narrowParent = historyLibrary.ActualWidth < (preview ? 360 : 530);
        toolbar.RowSpacing = narrowParent ? 8 : 0;
        toolbar.Padding = preview ? new Thickness(12) : new Thickness(16, 14, 16, 14);
        sort.Visibility = Visibility.Visible;
        Grid.SetRow(sort, narrowParent ? 2 : 0); Grid.SetColumn(sort, narrowParent ? 0 : 2); Grid.SetColumnSpan(sort, narrowParent ? 4 : 1);
        Grid.SetColumnSpan(searchHost, narrowParent ? 4 : 1); Grid.SetRow(filter, narrowParent ? 1 : 0); Grid.SetColumn(filter, narrowParent ? 0 : 1);
        Grid.SetRow(views, narrowParent ? 1 : 0); views.HorizontalAlignment = HorizontalAlignment.Right;
        offline.Visibility = historyPage.ActualWidth < 500 ? Visibility.Collapsed : Visibility.Visible;
        hint.Visibility = preview || width < 400 ? Visibility.Collapsed : Visibility.Visible;
        columnHeadings.Visibility = sidePreview ? Visibility.Visible : Visibility.Collapsed;
        // The two mode buttons swap colours, so the active one gets 224,237,255 and the other
        // 244,247,251.
        cardsButton.Background = Brush(details ? 244 : 224, details ? 247 : 237, details ? 251 : 255);
        detailsButton.Background = Brush(details ? 224 : 244, details ? 237 : 247, details ? 255 : 251);
        AutomationProperties.SetItemStatus(cardsButton, details ? "" : "Aktif");
        AutomationProperties.SetItemStatus(detailsButton, details ? "Aktif" : "");
        historyCanvas.Width = width;
        // Minimum card width at scale 1 is max(190, 198) = 198; at scale 0.5 it is 123, which is
        // lifted to 140. The upper bound is at least 140, so the clamp's minimum never exceeds its
        // maximum.
        double minCard = Math.Clamp(Math.Max(190 * historyScale, 150 * historyScale + 48), 140, Math.Max(140, width - 24));
        // Worked example: width 984 and minCard 198 give (984 − 12) / 210 = 4.6, so 4 columns, and
        // gridWidth = (984 − 60) / 4 = 231.
        int columns = details ? 1 : Math.Max(1, (int)((width - 12) / (minCard + 12)));
        double gridWidth = details ? minCard : (width - 12 * (columns + 1)) / columns;
        // y is the running top of the next group; each heading uses 40 px before its rows.
        double y = 0;
        foreach (var group in groups)
        {
            group.heading.Width = Math.Max(80, width - 32);
            Canvas.SetLeft(group.heading, 20); Canvas.SetTop(group.heading, y + 12); y += 40;
            for (int itemIndex = 0; itemIndex < group.rows.Count; itemIndex++)
            {
                var row = group.rows[itemIndex];
                // At scale 1 a card is 230 + 70 = 300 px tall, with a 12 px gap below; a details
                // row is 88 px with no gap.
                double cardHeight = details ? 88 : (230 * historyScale) + 70;
                row.Frame.Width = details ? width - 12 : gridWidth;
                row.Frame.Height = cardHeight;
                row.Frame.Padding = new Thickness(10, 10, 8, 10);
                row.Columns.ColumnSpacing = sidePreview ? 12 : details ? 4 : 0;
                // Column 4 holds the More button only in details mode; in card mode it has zero
                // width, and the button sits in column 0 at the top right over the content.
                row.Columns.ColumnDefinitions[4].Width = details ? new GridLength(36) : new GridLength(0);
                Grid.SetColumn(row.More, details ? 4 : 0);
                row.More.HorizontalAlignment = HorizontalAlignment.Right;
                row.More.VerticalAlignment = details ? VerticalAlignment.Center : VerticalAlignment.Top;
                row.Top = y + ((itemIndex / columns) * (cardHeight + (details ? 0 : 12)));
                Canvas.SetTop(row.Frame, row.Top);
                // The same item 5 lands in column 5 % 4 = 1, so its left edge is 12 + 1 × (231 +
                // 12) = 255.
                Canvas.SetLeft(row.Frame, details ? 6 : 12 + ((itemIndex % columns) * (gridWidth + 12)));
                // Columns 1 to 3 take their widths from the heading grid so that the cells line up
                // under the headings, and they collapse to zero when those headings are hidden.
                for (int column = 1; column <= 3; column++) row.Columns.ColumnDefinitions[column].Width = sidePreview ? columnHeadings.ColumnDefinitions[column].Width : new GridLength(0);
                row.Size.Visibility = row.Date.Visibility = row.Pages.Visibility = sidePreview ? Visibility.Visible : Visibility.Collapsed;
                row.Inline.Visibility = sidePreview ? Visibility.Collapsed : Visibility.Visible;
                row.Name.MaxLines = 2; row.Detail.MaxLines = 1; row.Inline.MaxLines = 1;
                row.Picture.Width = details ? 44 : Math.Max(70, Math.Min(gridWidth - 48, 150 * historyScale));
                row.Picture.Height = details ? 60 : 205 * historyScale;
                // In details mode the thumbnail has a fixed 56 px column with the names beside it;
                // in card mode the thumbnail fills the width and the names go below it in row 1.
                row.Content.ColumnDefinitions[0].Width = details ? new GridLength(56) : new GridLength(1, GridUnitType.Star);
                row.Content.ColumnDefinitions[1].Width = details ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
                Grid.SetColumn(row.Names, details ? 1 : 0); Grid.SetRow(row.Names, details ? 0 : 1); row.Names.Margin = new Thickness(0, details ? 0 : 8, 0, 0);
            }
            // A group's height uses the same card height and gap as each row; for example, 5 items
            // in 4 columns make 2 lines × 312 = 624.
            if (group.rows.Count > 0) y += Math.Ceiling(group.rows.Count / (double)columns) * ((details ? 88 : (230 * historyScale) + 70) + (details ? 0 : 12));
        }
        // The canvas is given at least 160 px of height, so an empty gallery still has room for
        // its message.
        historyCanvas.Height = Math.Max(y + 12, 160);
        UpdateHistorySelection();
        QueueHistoryThumbnails();
        }
        finally { arranging = false; }
    }

    /// <summary>
    /// Applies a new gallery scale, clamped to 0.5–1.8. If the viewport is still zoomed, it records
    /// an anchor row and asks the viewport to return to zoom 1, and ApplyHistoryZoom finishes the
    /// work once that completes. Otherwise it lays out at once and keeps the top row in place.
    /// </summary>
    private void SetHistoryScale(double scale)
    {
        if (Math.Abs(historyViewport.ZoomFactor - 1) > .0001 && !resetting)
        {
            // The anchor is the first row whose bottom, in zoomed coordinates, is at or below the
            // scroll offset; gestureY is its top's distance on screen from the viewport top.
            gestureAnchor = historyRows.FirstOrDefault(r => (r.Top + r.Frame.Height) * historyViewport.ZoomFactor >= historyViewport.VerticalOffset);
            gestureY = gestureAnchor is null ? 0 : gestureAnchor.Top * historyViewport.ZoomFactor - historyViewport.VerticalOffset;
            historyScale = Math.Clamp(scale, .5, 1.8);
            resetting = true;
            resetRetries = 0;
            // Dividing by the zoom factor converts the offset into unzoomed coordinates; true
            // turns off the animation.
            historyViewport.ChangeView(0, historyViewport.VerticalOffset / historyViewport.ZoomFactor, 1, true);
            settleTimer.Stop();
            settleTimer.Start();
        }
        else
        {
            // Without zoom, the anchor is the first visible row, and offset is how far the
            // viewport has scrolled into it.
            var anchor = historyRows.FirstOrDefault(r => r.Top + r.Frame.Height >= historyViewport.VerticalOffset);
            double offset = anchor is null ? 0 : historyViewport.VerticalOffset - anchor.Top;
            historyScale = Math.Clamp(scale, .5, 1.8);
            ArrangeHistory();
            // Forces layout so that the viewport's extent includes the new canvas height before
            // the anchor is scrolled back into view.
            historyCanvas.UpdateLayout();
            if (anchor is not null) historyViewport.ChangeView(0, Math.Max(0, anchor.Top + offset), null, true);
            // Zoom limits are divided by the scale, so that scale × zoom stays within 0.5–1.8; for
            // example, scale 1.2 allows zoom 0.417–1.5.
            historyViewport.MinZoomFactor = (float)(.5 / historyScale);
            historyViewport.MaxZoomFactor = (float)(1.8 / historyScale);
            cardZoom?.Sync(false);
        }
    }

    /// <summary>
    /// During a reset the viewport zoom is a passing value, so only historyScale counts; otherwise
    /// scale 1 at zoom 1.3 gives 1.3.
    /// </summary>
    private double EffectiveScale => resetting ? historyScale : historyScale * historyViewport.ZoomFactor;

    /// <summary>
    /// Card mode turns on viewport zoom and shows the zoom toolbar; the mode is set before
    /// ArrangeHistory reads it.
    /// </summary>
    private void OnCardsToggle(object _, RoutedEventArgs __)
    {
        historyDetails = false;
        historyViewport.ZoomMode = ZoomMode.Enabled;
        ArrangeHistory();
        cardZoom.Toolbar.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Details mode turns off viewport zoom and hides the zoom toolbar, since details rows keep a
    /// fixed size.
    /// </summary>
    private void OnDetailsToggle(object _, RoutedEventArgs __)
    {
        historyDetails = true;
        historyViewport.ZoomMode = ZoomMode.Disabled;
        ArrangeHistory();
        cardZoom.Toolbar.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Skipped while a gesture is in progress. Details mode just forces zoom 1. A pending reset
    /// finishes once the zoom reaches 1; otherwise a new zoom factor is folded into historyScale.
    /// </summary>
    private void ApplyHistoryZoom()
    {
        if (manipulating) return;
        if (historyDetails)
        {
            resetting = false;
            if (Math.Abs(historyViewport.ZoomFactor - 1.0f) > .001f) historyViewport.ChangeView(null, null, 1, true);
            return;
        }
        if (resetting)
        {
            if (Math.Abs(historyViewport.ZoomFactor - 1.0f) < .001f)
            {
                resetting = false;
                // The zoom is now 1, so SetHistoryScale takes its immediate branch and lays out
                // again at the new scale.
                SetHistoryScale(historyScale);
                // This puts the anchor back at its earlier screen position: with a new top of 600
                // and gestureY 40, the offset becomes 560.
                if (gestureAnchor is not null) historyViewport.ChangeView(0, Math.Max(0, gestureAnchor.Top - gestureY), null, true);
                cardZoom.Sync(true);
                return;
            }
            // After the first reset request, at most three more ChangeView requests are made.
            if (resetRetries++ < 3)
            {
                historyViewport.ChangeView(0, historyViewport.VerticalOffset / historyViewport.ZoomFactor, 1, true);
                settleTimer.Start();
            }
            return;
        }
        // A zoom within 0.005 of 1 counts as unzoomed and is ignored.
        if (Math.Abs(historyViewport.ZoomFactor - 1.0f) < .005f) return;
        resetting = true;
        resetRetries = 0;
        // The factor is captured before ChangeView resets the zoom.
        float factor = historyViewport.ZoomFactor;
        gestureAnchor = historyRows.FirstOrDefault(r => (r.Top + r.Frame.Height) * factor >= historyViewport.VerticalOffset);
        gestureY = gestureAnchor is null ? 0 : gestureAnchor.Top * factor - historyViewport.VerticalOffset;
        // Scale 1 at zoom 1.4 becomes 1.4; scale 1.5 at zoom 1.4 would be 2.1 and is clamped to
        // 1.8.
        historyScale = Math.Clamp(historyScale * factor, .5, 1.8);
        // A zoomed offset of 700 at factor 1.4 becomes 500 in unzoomed coordinates.
        historyViewport.ChangeView(0, historyViewport.VerticalOffset / factor, 1, true);
        settleTimer.Stop();
        settleTimer.Start();
    }

    private void OnHistoryZoomCompleted(object _, object __) { settleTimer.Stop(); ApplyHistoryZoom(); }
    /// <summary>
    /// While a manipulation is in progress, ApplyHistoryZoom returns early and settleTimer stays
    /// stopped; completing the manipulation applies the zoom once.
    /// </summary>
    private void OnHistoryManipulationStarted(object _, object __) { manipulating = true; settleTimer.Stop(); }
    private void OnHistoryManipulationCompleted(object _, object __) { manipulating = false; ApplyHistoryZoom(); }
    private void OnHistoryZoomChanging(object _, RoutedEventArgs __) => settleTimer.Stop();

    /// <summary>
    /// Each view change queues thumbnails for newly visible rows; only a final, non-intermediate
    /// change outside a gesture applies the zoom.
    /// </summary>
    private void OnHistoryScroll(object _, ScrollViewerViewChangedEventArgs e)
    {
        QueueHistoryThumbnails();
        cardZoom.Sync(true);
        if (!e.IsIntermediate && !manipulating) ApplyHistoryZoom();
        settleTimer.Stop();
        if (!manipulating) settleTimer.Start();
    }

    private void OnHistoryPointerWheel(object _, PointerRoutedEventArgs e)
    {
        // Only Ctrl+wheel is taken; without Ctrl the viewport scrolls as usual.
        if ((Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Control) & Windows.UI.Core.CoreVirtualKeyStates.Down) == 0) return;
        e.Handled = true;
        // The event is marked handled, so the viewport does not zoom by itself. Card mode steps
        // the zoom by ±1, and details mode ignores the wheel.
        if (!historyDetails) cardZoom.Command(e.GetCurrentPoint(historyViewport).Properties.MouseWheelDelta > 0 ? 1 : -1);
    }

    private void OnHistoryLibrarySize(object _, SizeChangedEventArgs __) => ArrangeHistory();

    private void OnHistoryCanvasSize(object _, SizeChangedEventArgs __) => ArrangeHistory();

    private void RenderHistory()
    {
        // All rows, groups and canvas children are rebuilt from scratch on every call.
        if (galleryGeneration != historyNavigationGeneration) return;
        historyRows.Clear(); groups.Clear(); historyCanvas.Children.Clear();
        // A job passes if any of its file names contains the search text, ignoring case. Filter
        // index 0 means any tool; otherwise the tool's catalog name must equal the selected filter
        // text.
        var items = savedJobs.Where(j => j.Paths.Any(p => Path.GetFileName(p).Contains(search.Text, StringComparison.OrdinalIgnoreCase)) && (filter.SelectedIndex <= 0 || ToolCatalog.All.Any(t => t.Id == j.Tool && CatalogName(t) == filter.SelectedItem as string)));
        // Sort 1 is oldest first, sort 2 is by first file name in the current culture ignoring
        // case, and any other value is newest first.
        items = sort.SelectedIndex == 1 ? items.OrderBy(j => j.When) : sort.SelectedIndex == 2 ? items.OrderBy(j => Path.GetFileName(j.Paths.FirstOrDefault() ?? string.Empty), StringComparer.CurrentCultureIgnoreCase) : items.OrderByDescending(j => j.When);
        string? heading = null;
        foreach (var job in items)
        {
            var date = job.When.LocalDateTime.Date;
            // Date sorts keep each day's jobs together, giving one group per day; the name sort
            // puts everything under a single group.
            string day = sort.SelectedIndex == 2 ? "Semua dokumen" : date == DateTime.Today ? "Hari ini" : date == DateTime.Today.AddDays(-1) ? "Kemarin" : date.ToString("dd MMM yyyy", CultureInfo.GetCultureInfo("id-ID"));
            if (day != heading)
            {
                // heading starts as null, so the first job always opens a group and groups[^1]
                // below always exists.
                var marker = HistoryText(day, 12, false, true); groups.Add((marker, [])); historyCanvas.Children.Add(marker); heading = day;
            }
            var row = CreateHistoryRow(job); historyRows.Add(row); groups[^1].rows.Add(row); historyCanvas.Children.Add(row.Frame);
        }
        count.Text = $"{historyRows.Count} pekerjaan";
        if (historyRows.Count == 0)
        {
            // The empty message is not part of any group, so ArrangeHistory never positions it; it
            // relies on its own margin.
            var empty = HistoryText(savedJobs.Count == 0 ? "Belum ada riwayat. Buka PDF atau mulai mengolah dokumen." : "Tidak ada dokumen yang cocok.", 14, false, true);
            empty.Margin = new Thickness(20, 28, 20, 0); empty.MaxWidth = 340; historyCanvas.Children.Add(empty);
        }
        ArrangeHistory();
    }

    private void OnHistorySearchChanged(object _, TextChangedEventArgs __)
    {
        historySearch = search.Text;
        RenderHistory();
    }

    private void OnHistoryFilterChanged(object _, SelectionChangedEventArgs __)
    {
        historyFilter = filter.SelectedIndex;
        RenderHistory();
    }

    private void OnHistorySortChanged(object _, SelectionChangedEventArgs __)
    {
        historySort = sort.SelectedIndex;
        RenderHistory();
    }

    /// <summary>
    /// Builds the row of one job for its first file. The row's buttons, menu and Loaded handler
    /// act through a HistoryRowHandlers. A missing file says so in place of its size and date;
    /// pages and the thumbnail are filled in later by QueueHistoryThumbnails.
    /// </summary>
    private HistoryRow CreateHistoryRow(SavedJob job)
    {
        // A row represents only the job's first path; the handlers object carries the job, window
        // and path for each event.
        var handlers = new HistoryRowHandlers { job = job, owner = this, path = job.Paths.FirstOrDefault() ?? "" };
        var file = new FileInfo(handlers.path);
        var tool = ToolCatalog.All.FirstOrDefault(handlers.MatchesTool);
        var date = job.When.ToLocalTime().ToString("dd MMM yyyy, HH:mm", CultureInfo.GetCultureInfo("id-ID"));
        var picture = new Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform };
        // The placeholder says it is loading only when the file exists; for a missing file it
        // stays empty.
        var placeholder = HistoryText(file.Exists ? "Memuat…" : "", 11, false, true);
        placeholder.HorizontalAlignment = HorizontalAlignment.Center; placeholder.VerticalAlignment = VerticalAlignment.Center;
        var thumbnail = new Grid(); thumbnail.Children.Add(picture); thumbnail.Children.Add(placeholder);
        var name = HistoryText(Path.GetFileName(handlers.path), 13, true);
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        var detail = HistoryText(tool is null ? job.Detail : CatalogName(tool), 11, false, true);
        var inline = HistoryText(file.Exists ? HistoryFileSize(file.Length) + " · " + date : "File tidak ditemukan", 11, false, true);
        var names = new StackPanel { Spacing = 2 };
        names.Children.Add(name); names.Children.Add(detail); names.Children.Add(inline);
        var content = new Grid { ColumnSpacing = 12 };
        content.ColumnDefinitions.Add(new ColumnDefinition()); content.ColumnDefinitions.Add(new ColumnDefinition());
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.Children.Add(thumbnail); content.Children.Add(names);
        // The columns are the heading grid's: name, pages, size, date and the More button.
        var columns = HistoryColumns();
        var pages = HistoryText("", 12, false, true); Grid.SetColumn(pages, 1);
        var size = HistoryText(file.Exists ? HistoryFileSize(file.Length) : "", 12, false, true); Grid.SetColumn(size, 2);
        var when = HistoryText(date, 12, false, true); Grid.SetColumn(when, 3);
        var menu = new MenuFlyout();
        var open = new MenuFlyoutItem { Text = "Buka" }; open.Click += handlers.OnOpenMenuClick; menu.Items.Add(open);
        var folder = new MenuFlyoutItem { Text = "Tampilkan di folder" }; folder.Click += handlers.OnShowFolderClick; menu.Items.Add(folder);
        var remove = new MenuFlyoutItem { Text = "Hapus dari riwayat" }; remove.Click += handlers.OnRemoveClick; menu.Items.Add(remove);
        // The More button opens the menu flyout; its minimum size matches the 36 px column
        // reserved for it in details mode.
        var more = new Button { Content = new FontIcon { Glyph = "\uE712", FontSize = 14 }, Flyout = menu, MinWidth = 36, MinHeight = 36, Background = Brush(255, 255, 255) };
        AutomationProperties.SetName(more, "Pilihan dokumen");
        foreach (var element in new FrameworkElement[] { content, pages, size, when, more }) columns.Children.Add(element);
        var frame = new Border { Child = columns, CornerRadius = new CornerRadius(8), Background = Brush(255, 255, 255) };
        AutomationProperties.SetName(frame, Path.GetFileName(handlers.path));
        // Tapping anywhere on the row opens the file, and loading a row triggers another thumbnail
        // pass.
        frame.Tapped += handlers.OnOpenClick;
        frame.Loaded += handlers.OnRowLoaded;
        return new HistoryRow
        {
            Job = job, Path = handlers.path, Frame = frame, Columns = columns, Content = content, Picture = picture, Names = names,
            Name = name, Detail = detail, Inline = inline, Pages = pages, Size = size, Date = when, Placeholder = placeholder, More = more
        };
    }

    /// <summary>
    /// Renders each row's first page once. Each call walks the rows in order, one render at a
    /// time, and skips a row that another call is rendering (Loading) or has finished (Attempted,
    /// whatever the result); a render started before the page was left is dropped.
    /// </summary>
    private async void QueueHistoryThumbnails()
    {
        // Iterates a snapshot, because RenderHistory can clear historyRows while a render is being
        // awaited.
        foreach (var row in historyRows.ToArray())
        {
            if (row.Loading || row.Attempted) continue;
            row.Loading = true;
            // The generation captured here is checked by the callback, which tells the renderer
            // whether the page is still current.
            var generation = historyNavigationGeneration;
            if (File.Exists(row.Path))
            {
                var pageCount = await RenderPreviewAsync(row.Path, 0, row.Picture, row.Placeholder, 240, "", () => generation == historyNavigationGeneration);
                // The page count is shown only when a picture actually arrived.
                if (pageCount > 0 && row.Picture.Source is not null) row.Pages.Text = pageCount.ToString(CultureInfo.CurrentCulture);
            }
            row.Placeholder.Visibility = row.Picture.Source is null ? Visibility.Visible : Visibility.Collapsed;
            // Attempted is set even for missing files or failed renders, so such rows are never
            // tried again.
            row.Loading = false; row.Attempted = true;
        }
    }

    /// <summary>
    /// Removes the job from the saved history only; its files stay on disk. A preview showing one
    /// of its files is closed first.
    /// </summary>
    private void RemoveHistoryJob(SavedJob job)
    {
        // Paths are compared ignoring case, matching the selected preview path against any of the
        // job's files.
        if (historySelectedPath is not null && job.Paths.Contains(historySelectedPath, StringComparer.OrdinalIgnoreCase)) CloseHistoryPreview();
        savedJobs.Remove(job);
        // The trimmed library is saved before the gallery is rebuilt from it.
        SaveLibrary();
        RenderHistory();
    }

    /// <summary>
    /// Holds one row's job, owner window and path, so that the row's event handlers can be instance
    /// methods; the fields are set only by CreateHistoryRow's object initializer.
    /// </summary>
    private sealed class HistoryRowHandlers
    {
        public SavedJob job = null!;
        public MainWindow owner = null!;
        public string path = null!;

        /// <summary>
        /// Predicate for finding the row's tool card in ToolCatalog.All by the job's tool id.
        /// </summary>
        internal bool MatchesTool(ToolCard t) => t.Id == job.Tool;

        internal async void OnOpenClick(object _, RoutedEventArgs __)
        {
            await owner.OpenInternalPdfAsync(path);
        }

        internal async void OnOpenMenuClick(object _, RoutedEventArgs __)
        {
            await owner.OpenInternalPdfAsync(path);
        }

        internal async void OnShowFolderClick(object _, RoutedEventArgs __)
        {
            await owner.OpenHistoryFolderAsync(path);
        }

        internal void OnRemoveClick(object _, RoutedEventArgs __) => owner.RemoveHistoryJob(job);

        internal void OnRowLoaded(object _, RoutedEventArgs __) => owner.QueueHistoryThumbnails();
    }
}
