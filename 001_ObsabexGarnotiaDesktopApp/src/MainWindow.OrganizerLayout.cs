/*
 * Lays out and builds the page organizer: a canvas board of page cards on a column grid, with
 * insertion gaps between them, inside a panel of tools, sources and save options.
 * ArrangeOrganizerCards sizes the cards from previewScale and places each one through
 * OrganizerSlot and MoveOrganizerVisual. It renumbers them through UpdateOrganizerNumber unless a
 * drag is in progress. SyncOrganizerGaps keeps one more gap than there are layout pages, and
 * CreateOrganizerCard shares page thumbnails through a cache keyed by source and page.
 * BuildOrganizerDesign assembles the panel, with a save-button style that StyleOrganizerSaveButton
 * can undo.
 */
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Input;
using Windows.Foundation;
using Windows.Storage;
using Windows.System;
using Windows.UI.Text;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Text;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow
{
    /// <summary>
    /// Places the cards of order on their slots in sequence and resizes cards, gaps and the drop
    /// placeholder to previewScale; an entry with no card in organizerCards is skipped.
    /// </summary>
    private void ArrangeOrganizerCards(IReadOnlyList<OrganizerPage> order, bool animate)
    {
        // The width used is at least 240 px; 32 px of margin is taken off and the rest is divided
        // by the horizontal pitch, giving never fewer than one column.
        organizerColumns = Math.Max(1, (int)((Math.Max(240, pageGrid.ActualWidth) - 32) / OrganizerPitchX));
        organizerBoard.Width = Math.Max(240, pageGrid.ActualWidth - 18);
        // Height covers every row plus 18 px and is never under one pitch; for example, 7 pages in
        // 3 columns need ceil(7/3) = 3 rows, so 3 × OrganizerPitchY + 18.
        organizerBoard.Height = Math.Max(OrganizerPitchY, Math.Ceiling((double)order.Count / organizerColumns) * OrganizerPitchY + 18);
        for (var renderedIndex = 0; renderedIndex < order.Count; renderedIndex++)
        {
            if (!organizerCards.TryGetValue(order[renderedIndex].Id, out var card)) continue;
            card.Root.Width = OrganizerCardWidth * previewScale;
            card.Root.Height = OrganizerCardHeight * previewScale;
            // Below 0.8 scale the padding, origin font and action buttons switch to their compact
            // sizes together.
            card.Frame.Padding = new Thickness(previewScale < .8 ? 6 : 12);
            card.Picture.Width = card.Root.Width - card.Frame.Padding.Left * 2 - 4;
            // The picture leaves 56 px for the number and origin rows and is never shorter than 30
            // px.
            card.Picture.Height = Math.Max(30, card.Root.Height - card.Frame.Padding.Top * 2 - 56);
            card.Origin.FontSize = previewScale < .8 ? 11 : 13;
            foreach (var button in card.Actions.Children.OfType<Button>())
            {
                button.Width = previewScale < .8 ? 24 : 32;
                button.Height = previewScale < .8 ? 28 : 32;
            }
            // The card being dragged is not moved here. Numbers are rewritten only when no drag is
            // active, so order labels keep their old values until the drop.
            if (organizerDrag?.MovingId != order[renderedIndex].Id)
            {
                var slot = OrganizerSlot(renderedIndex);
                MoveOrganizerVisual(card, slot, animate);
                if (organizerDrag is null) UpdateOrganizerNumber(card, renderedIndex);
            }
        }
        for (var gap = 0; gap < organizerGaps.Count; gap++)
        {
            // Gap i sits 28 px left of slot i. The trailing gap (index equal to the page count,
            // with at least one page) goes 2 px right of the last card, because no slot follows
            // it. With no pages, the single gap uses slot 0.
            var slot = gap == order.Count && gap > 0 ? OrganizerSlot(gap - 1) : OrganizerSlot(gap);
            organizerGaps[gap].Height = OrganizerCardHeight * previewScale;
            Canvas.SetLeft(organizerGaps[gap], gap == order.Count && gap > 0 ? slot.X + OrganizerCardWidth * previewScale + 2 : slot.X - 28);
            Canvas.SetTop(organizerGaps[gap], slot.Y);
            // Gaps are collapsed for the whole of a drag and shown again when no drag is recorded.
            organizerGaps[gap].Visibility = organizerDrag is null ? Visibility.Visible : Visibility.Collapsed;
        }
        organizerPlaceholder.Width = OrganizerCardWidth * previewScale;
        organizerPlaceholder.Height = OrganizerCardHeight * previewScale;
    }

    /// <summary>
    /// Slot i lies in column i % organizerColumns and row i / organizerColumns. The card is centred
    /// in its pitch: 14 px of board margin plus half the 32 px gap on the left, half the 28 px gap
    /// on top, so the drop math in PreviewOrganizerDrag lands on the slot under the pointer.
    /// </summary>
    private Point OrganizerSlot(int index) =>
        new(30 + index % organizerColumns * OrganizerPitchX, 14 + index / organizerColumns * OrganizerPitchY);

    /// <summary>
    /// Counts, undo/redo readiness and the save button follow the current layout. Saving needs at
    /// least one source and one result page, and no job or import running.
    /// </summary>
    private void UpdateOrganizerSummary()
    {
        // Idle means no job is active and no import is running; undo, redo and save all require
        // it.
        bool idle = active is null && !importing;
        if (organizerCount is not null) organizerCount.Text = $"{pageLayout.Count} halaman hasil · {organizerSources.Count} file sumber";
        if (organizerUndoButton is not null) organizerUndoButton.IsEnabled = idle && layoutUndo.Count > 0;
        if (organizerRedoButton is not null) organizerRedoButton.IsEnabled = idle && layoutRedo.Count > 0;
        bool ready = idle && organizerDrag is null && pageLayout.Count > 0 && organizerSources.Count > 0;
        if (organizerReady is not null) organizerReady.Text = ready ? $"{pageLayout.Count} halaman siap disimpan sebagai PDF baru." : "Tambahkan PDF dan minimal satu halaman hasil.";
        // The enabled state of run is changed here only while organizerVisible is set.
        if (organizerVisible) run.IsEnabled = ready;
    }

    /// <summary>
    /// Builds a card for one layout entry: picture, order number and origin, with the preview,
    /// rotate and remove actions on top and duplicate/move in its context menu. The page picture
    /// is rendered once per source page and shared through organizerThumbnails.
    /// </summary>
    private OrganizerCard CreateOrganizerCard(OrganizerPage page)
    {
        var card = new OrganizerCard(page);
        // The position transform moves the whole card, while the angle transform rotates only the
        // picture, so the number, origin and buttons stay upright.
        card.Root.RenderTransform = card.Position;
        card.Picture.RenderTransform = card.Angle;
        var buttons = new Dictionary<string, Button>();
        foreach (var (operation, glyph, label) in new[] { ("preview", "\uE8A3", "Pratinjau halaman"), ("rotate", "\uE7AD", "Putar halaman"), ("remove", "\uE74D", "Keluarkan halaman") })
        {
            var button = new Button { Content = new FontIcon { Glyph = glyph, FontSize = 14 }, Padding = new Thickness(0), Width = 32, Height = 32 };
            AutomationProperties.SetName(button, label);
            ToolTipService.SetToolTip(button, label);
            card.Actions.Children.Add(button);
            buttons[operation] = button;
        }
        var menu = new MenuFlyout();
        var items = new Dictionary<string, MenuFlyoutItem>();
        foreach (var (operation, label) in new[] { ("duplicate", "Duplikat halaman · Ctrl+D"), ("left", "Pindah ke kiri · Ctrl+Panah kiri"), ("right", "Pindah ke kanan · Ctrl+Panah kanan") })
        {
            var item = new MenuFlyoutItem { Text = label };
            menu.Items.Add(item);
            items[operation] = item;
        }
        card.Root.ContextFlyout = menu;
        // Buttons and menu items are collected by operation key so the binding step can find each
        // one by name.
        BindOrganizerCardActions(card, buttons, items);
        var content = new Grid { RowSpacing = 4 };
        content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(card.Number, 1);
        Grid.SetRow(card.Origin, 2);
        content.Children.Add(card.Picture);
        content.Children.Add(card.Number);
        content.Children.Add(card.Origin);
        // Actions is added last with no row set, so it shares row 0 with the picture and is drawn
        // above it.
        content.Children.Add(card.Actions);
        card.Frame.Child = content;
        card.Root.Content = card.Frame;
        card.Root.PointerEntered += (_, _) => OnOrganizerCardPointerEnter(card);
        card.Root.PointerExited += (_, _) => OnOrganizerCardPointerLeave(card);
        card.Root.GotFocus += (_, _) => OnOrganizerCardFocusEnter(card);
        card.Root.LostFocus += (_, _) => OnOrganizerCardFocusLeave(card);
        card.Root.KeyDown += (_, e) => OnOrganizerCardKeyDown(card, e);
        AttachOrganizerDrag(card);
        // A blank page (negative source) has no picture to render.
        if (page.Source >= 0)
        {
            // The cache holds the load task itself, so duplicate cards of one source page await
            // the same render, even while it is still running.
            if (!organizerThumbnails.TryGetValue((page.Source, page.Page), out var thumbnail))
                organizerThumbnails[(page.Source, page.Page)] = thumbnail = LoadPagePreviewAsync(page.Source, page.Page)!;
            ShowThumbnail();
            // ShowThumbnail is async void, so a failed load is caught and recorded here instead of
            // escaping as an unhandled exception.
            async void ShowThumbnail() { try { card.Picture.Source = await thumbnail; } catch (Exception error) { LocalDiagnostics.Record("organizer-thumbnail", error); } }
        }
        return card;
    }

    /// <summary>
    /// Keeps one insertion gap before each page and one after the last. Gap i takes tab stop 2i,
    /// so keyboard focus reaches each gap before its card; its insert button stays hidden until
    /// RefreshOrganizerGapVisibility shows it.
    /// </summary>
    private void SyncOrganizerGaps()
    {
        while (organizerGaps.Count < pageLayout.Count + 1)
        {
            // The insert button starts fully transparent and not hit-testable, so a new gap cannot
            // be clicked until it is revealed.
            var add = new Button { Content = new FontIcon { Glyph = "\uE710", FontSize = 12 }, Width = 24, Height = 32, Padding = new Thickness(0), Opacity = 0, IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(add, "Sisipkan halaman kosong A4");
            ToolTipService.SetToolTip(add, "Sisipkan halaman kosong A4");
            var gap = new Grid { Width = 26, Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), Children = { add } };
            InsertGap(gap, add);
            gap.Loaded += OrganizerGapLoaded;
            add.GotFocus += OrganizerGapChanged;
            add.LostFocus += OrganizerGapChanged;
            organizerGaps.Add(gap);
            organizerBoard.Children.Add(gap);
        }
        // Surplus gaps are removed from the end; a gap holds no per-page data, because
        // ArrangeOrganizerCards positions gaps by index alone.
        while (organizerGaps.Count > pageLayout.Count + 1)
        {
            organizerBoard.Children.Remove(organizerGaps[^1]);
            organizerGaps.RemoveAt(organizerGaps.Count - 1);
        }
        for (var index = 0; index < organizerGaps.Count; index++) organizerGaps[index].TabIndex = index * 2;
    }

    /// <summary>
    /// Writes the order label, origin text, tab stops and screen-reader name for the card at layout
    /// position index.
    /// </summary>
    private void UpdateOrganizerNumber(OrganizerCard card, int index)
    {
        // Each card takes tab index 5i+1 and its action buttons follow from 5i+2; at index 0 that
        // gives 1 for the card, then 2, 3 and 4 for the three buttons.
        card.Root.TabIndex = index * 5 + 1;
        for (var action = 0; action < card.Actions.Children.Count; action++) ((Button)card.Actions.Children[action]).TabIndex = index * 5 + 2 + action;
        var order = (index + 1).ToString(CultureInfo.InvariantCulture);
        card.Number.Text = "Urutan " + order;
        card.Origin.Text = OrganizerOrigin(card.Page);
        var file = card.Page.Source < 0 ? "Halaman kosong A4" : Path.GetFileName(organizerSources[card.Page.Source]);
        // A page counts as a copy when more than one layout entry points to the same source and
        // page; blank pages are never marked.
        var duplicate = card.Page.Source >= 0 && pageLayout.Count(p => p.Source == card.Page.Source && p.Page == card.Page.Page) > 1 ? " Salinan halaman; instance terpisah." : string.Empty;
        AutomationProperties.SetName(card.Root, "Halaman " + order + ", " + OrganizerOrigin(card.Page) + ", " + file + "." + duplicate + " Urutan hasil " + order + ". Seret untuk pindah. Ctrl+panah: pindah, Ctrl+D: duplikat.");
    }

    /// <summary>
    /// Moves a card to target, animating over 150 ms with an ease-out curve when animate is set and
    /// the card has been placed before.
    /// </summary>
    private static void MoveOrganizerVisual(OrganizerCard card, Point target, bool animate)
    {
        // A card already on target is left alone, so a rearrange that keeps it in place does not
        // restart its motion.
        if (card.X == target.X && card.Y == target.Y) return;
        // The start point is read before the running storyboard is stopped, so a card caught
        // mid-move starts its new animation from where it was drawn.
        var from = new Point(card.Position.X, card.Position.Y);
        card.Motion?.Stop();
        // A NaN X marks a card that has never been placed; its first placement jumps straight to
        // the slot.
        var changed = !double.IsNaN(card.X);
        card.X = target.X;
        card.Y = target.Y;
        // The transform is set to the target before any animation is built, so the card ends there
        // even when no animation runs.
        card.Position.X = target.X;
        card.Position.Y = target.Y;
        if (!animate || !changed) return;
        var storyboard = new Storyboard();
        foreach (var item in new[] {("X", from.X, target.X), ("Y", from.Y, target.Y)})
        {
            var animation = new DoubleAnimation { From = item.Item2, To = item.Item3, Duration = new Duration(TimeSpan.FromMilliseconds(150)), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }, EnableDependentAnimation = true };
            Storyboard.SetTarget(animation, card.Position);
            Storyboard.SetTargetProperty(animation, item.Item1);
            storyboard.Children.Add(animation);
        }
        card.Motion = storyboard;
        storyboard.Begin();
    }

    private static Image OrganizerBiblo(double size) => new()
    {
        Width = size,
        Height = size,
        Stretch = Stretch.Uniform,
        HorizontalAlignment = HorizontalAlignment.Center,
        Source = new BitmapImage(new(Path.Combine(AppContext.BaseDirectory, "Assets", "Biblo", "031-atur-ulang-halaman-pdf.png")))
    };

    /// <summary>
    /// Turns a zero-based source index into letters: 0 gives A, 25 gives Z and 26 gives AA. For 26
    /// the loop starts at value 27, prepends A from (27-1) % 26 = 0, moves on to (27-1)/26 = 1,
    /// prepends A again, then stops at 0. A negative index returns an empty string.
    /// </summary>
    private static string OrganizerSourceCode(int source)
    {
        var text = string.Empty;
        for (var value = source + 1; value > 0; value = (value - 1) / 26)
        {
            var letter = (char)('A' + (value - 1) % 26);
            text = letter + text;
        }
        return text;
    }

    /// <summary>
    /// Source 1, page 0 reads 'B · Hal. 1', because the page number is shown one-based; a negative
    /// source is a blank A4 page.
    /// </summary>
    private static string OrganizerOrigin(OrganizerPage page)
        => page.Source < 0 ? "Kosong · A4" : $"{OrganizerSourceCode(page.Source)} · Hal. {page.Page + 1}";

    private static Border OrganizerFrame(UIElement content) => new()
    {
        Child = content,
        Padding = new Thickness(14),
        CornerRadius = new CornerRadius(10),
        Background = Brush(255, 255, 255),
        BorderBrush = Brush(172, 207, 252),
        BorderThickness = new Thickness(1)
    };

    private InfoBar BuildOrganizerStatus(FrameworkElement owner)
    {
        // IsClosable is false, so the user cannot dismiss the warning bar.
        var notice = new InfoBar { Name = "OrganizerInputNotice", IsClosable = false, Severity = InfoBarSeverity.Warning, HorizontalAlignment = HorizontalAlignment.Stretch };
        // The notice repeats the organizer's status text that is not a routine confirmation, such
        // as rejected imports; BindStatusNotice follows it while the notice is loaded.
        BindStatusNotice(notice);
        // A polite live setting lets screen readers announce changes to the notice without cutting
        // off current speech.
        AutomationProperties.SetLiveSetting(notice, AutomationLiveSetting.Polite);
        return notice;
    }

    /// <summary>
    /// Restyles button as the accent button with fixed blue brushes, and returns an action that
    /// puts back its earlier resources and its local Style, Background and Foreground values.
    /// </summary>
    private static Action StyleOrganizerSaveButton(Button button)
    {
        var resources = button.Resources;
        var properties = new DependencyProperty[] { FrameworkElement.StyleProperty, Control.BackgroundProperty, Control.ForegroundProperty };
        // ReadLocalValue gives UnsetValue for a property with no local value, and the restore
        // action uses this to choose between clearing and setting.
        var previous = properties.Select(button.ReadLocalValue).ToArray();
        var theme = new ResourceDictionary();
        // The rest, PointerOver and Pressed states each use one brush for both background and
        // border, with white text.
        foreach (var state in new[] { ("", Brush(0, 103, 255)), ("PointerOver", Brush(0, 85, 210)), ("Pressed", Brush(9, 65, 150)) })
        {
            theme["AccentButtonBackground" + state.Item1] = state.Item2;
            theme["AccentButtonBorderBrush" + state.Item1] = state.Item2;
            theme["AccentButtonForeground" + state.Item1] = Brush(255, 255, 255);
        }
        theme["AccentButtonBackgroundDisabled"] = Brush(225, 230, 238);
        theme["AccentButtonBorderBrushDisabled"] = Brush(225, 230, 238);
        theme["AccentButtonForegroundDisabled"] = Brush(113, 123, 139);
        // A new dictionary replaces the button's own, so the overrides are not written into the
        // dictionary kept for restoring.
        button.Resources = new();
        button.Resources.ThemeDictionaries["Default"] = theme;
        // An empty HighContrast dictionary keeps the blue overrides out of high-contrast lookups.
        button.Resources.ThemeDictionaries["HighContrast"] = new ResourceDictionary();
        // Local Background and Foreground are cleared because a local value takes precedence over
        // the brushes the style reads from these resources.
        button.ClearValue(Control.BackgroundProperty);
        button.ClearValue(Control.ForegroundProperty);
        button.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
        return () =>
        {
            button.Resources = resources;
            for (var index = 0; index < properties.Length; index++)
            {
                if (previous[index] == DependencyProperty.UnsetValue) button.ClearValue(properties[index]); else button.SetValue(properties[index], previous[index]);
            }
        };
    }

    /// <summary>
    /// Builds the organizer panel: a header with a favourite toggle, the limits notice, the board
    /// canvas with its tools and drop area, the source list, and the output options ending in the
    /// save button.
    /// </summary>
    private void BuildOrganizerDesign()
    {
        var restoreSaveStyle = StyleOrganizerSaveButton(run);
        var favorite = new ToggleButton { Content = "★ Favorit", IsChecked = favorites.Contains("organize") };
        var stack = new StackPanel { Spacing = 4 };
        // The first two children of body are taken as header and history and moved into the new
        // header grid, so body must already hold at least two children.
        var originalHeader = body.Children[0];
        var originalHistory = body.Children[1];
        body.Children.Clear();
        stack.Children.Add(originalHeader);
        stack.Children.Add(originalHistory);
        var headerGrid = new Grid { ColumnSpacing = 12 };
        headerGrid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        headerGrid.Children.Add(stack);
        Grid.SetColumn(favorite, 1);
        headerGrid.Children.Add(favorite);
        body.Children.Add(headerGrid);
        var notice = new Expander
        {
            Header = "Versi pengembangan · Periksa hasil sebelum digunakan. · Lihat batasan",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = Brush(255, 249, 230),
            BorderBrush = Brush(245, 209, 133),
            BorderThickness = new(1),
            Content = Copy("Maksimal 50 PDF lokal, 100 MB total dan 1000 halaman hasil. PDF terkunci atau rusak dapat ditolak. Halaman kosong menggunakan A4. Periksa hasil sebelum digunakan.", 13)
        };
        // The notice uses warm tints in the default theme, and its empty HighContrast dictionary
        // leaves high-contrast colours untouched.
        notice.Resources.ThemeDictionaries["Default"] = new ResourceDictionary { ["ExpanderHeaderBackground"] = Brush(255, 248, 234), ["ExpanderHeaderBorderBrush"] = Brush(248, 213, 146), ["ExpanderContentBackground"] = Brush(255, 252, 245) };
        notice.Resources.ThemeDictionaries["HighContrast"] = new ResourceDictionary();
        body.Children.Add(notice);
        organizerCanvas = new() { Spacing = 10 };
        // PrepareOrganizerTool captures the output controls before any change below, so
        // restoreOrganizerPresentation can put them back; it also wires the favourite and the
        // canvas drop, and returns the pick, undo and redo actions.
        var tool = PrepareOrganizerTool(favorite, organizerCanvas, restoreSaveStyle);
        restoreOrganizerPresentation = tool.Restore;
        var columns = new Grid { ColumnSpacing = 10 };
        columns.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        columns.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        columns.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        columns.Children.Add(OrganizerBiblo(58));
        var title = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        title.Children.Add(HistoryText("Susunan halaman", 20, true));
        organizerCount = Copy("", 13);
        title.Children.Add(organizerCount);
        Grid.SetColumn(title, 1);
        columns.Children.Add(title);
        var close = DocumentCloseButton("Tutup dokumen");
        StyleMergeDocumentCloseButton(close);
        Grid.SetColumn(close, 2);
        columns.Children.Add(close);
        organizerCanvas.Children.Add(columns);
        var tools = new ResponsiveWrapPanel { Spacing = 8 };
        tools.Children.Add(HomeButton("Tambah PDF", "\uE710", tool.Pick, true));
        // Undo and redo call the tool's Collapse and Expand actions; UpdateOrganizerSummary
        // enables them from layoutUndo and layoutRedo.
        organizerUndoButton = HomeButton("Undo", "\uE7A7", tool.Collapse);
        organizerRedoButton = HomeButton("Redo", "\uE7A6", tool.Expand);
        ToolTipService.SetToolTip(organizerUndoButton, "Urungkan perubahan · Ctrl+Z");
        ToolTipService.SetToolTip(organizerRedoButton, "Ulangi perubahan · Ctrl+Y");
        tools.Children.Add(organizerUndoButton);
        tools.Children.Add(organizerRedoButton);
        organizerCanvas.Children.Add(tools);
        var drop = MergeLabel("\uE8A5", "Seret atau tempel PDF di area ini");
        organizerCanvas.Children.Add(new Border { Child = drop, Padding = new Thickness(12), BorderBrush = Brush(201, 218, 245), BorderThickness = new(1), CornerRadius = new(7) });
        organizerCanvas.Children.Add(BuildOrganizerStatus(organizerCanvas));
        layoutStatus.FontSize = 12;
        organizerCanvas.Children.Add(layoutStatus);
        organizerCanvas.Children.Add(OrganizerZoomHost());
        organizerCanvas.Children.Add(Copy("A/B = file sumber · Hal. = halaman asli · Urutan = posisi pada hasil", 12));
        toolWorkspace.Children.Add(OrganizerFrame(organizerCanvas));
        var resultStack = new StackPanel { Spacing = 8 };
        var sourceCard = new StackPanel { Spacing = 6 };
        sourceCard.Children.Add(HistoryText("File sumber", 18, true));
        // The source summary scrolls vertically within a maximum of 210 px, with horizontal
        // scrolling turned off.
        organizerSourceViewport = new ScrollViewer { Content = sourceSummary, MaxHeight = 210, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        sourceCard.Children.Add(organizerSourceViewport);
        sourceCard.Children.Add(Copy("Keluarkan dari daftar tidak menghapus file asli.", 11));
        var sourcePanel = OrganizerFrame(sourceCard);
        sourcePanel.Padding = new Thickness(10);
        resultStack.Children.Add(sourcePanel);
        outputName.Header = MergeLabel("\uE8A5", "Nama file hasil");
        outputName.Text = organizerOutput;
        outputName.MinHeight = 44;
        toolOptions.Spacing = 6;
        toolOptions.Children.Add(outputName);
        toolOptions.Children.Add(BuildOutputLocation());
        password.Visibility = Visibility.Visible;
        // The password box is made visible so it shows when the expander is opened.
        toolOptions.Children.Add(new Expander { Header = MergeLabel("\uE72E", "Kata sandi sumber (opsional)"), Content = password, HorizontalAlignment = HorizontalAlignment.Stretch });
        organizerReady = Copy("", 13);
        toolOptions.Children.Add(new Border { Child = organizerReady, Padding = new Thickness(12), CornerRadius = new(8), Background = Brush(231, 249, 239), BorderBrush = Brush(158, 224, 187), BorderThickness = new(1) });
        run.Content = "Simpan PDF baru";
        run.MinHeight = 48;
        run.HorizontalAlignment = HorizontalAlignment.Stretch;
        toolOptions.Children.Add(run);
        toolOptions.Children.Add(MergeLabel("\uE73E", "File asli tidak ditimpa.", true));
        resultStack.Children.Add(MergeResultFrame(true));
        toolWorkspace.Children.Add(resultStack);
        body.Children.Add(toolWorkspace);
        editable.Add(outputName);
        editable.Add(password);
        editable.Add(pageGrid);
        editable.Add(close);
        foreach (var control in tools.Children.OfType<Button>()) editable.Add(control);
        // Undo/redo and save readiness are refreshed when the canvas loads; a drag in progress
        // ends when it unloads.
        organizerCanvas.Loaded += (_, _) => UpdateOrganizerSummary();
        // Leaving the canvas cancels any drag, so a drag cannot outlive the board it started on.
        organizerCanvas.Unloaded += (_, _) => CancelOrganizerDrag();
    }
}
