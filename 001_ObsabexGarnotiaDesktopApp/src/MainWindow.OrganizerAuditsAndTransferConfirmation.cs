/*
 * Runs self-checks on the page organizer and builds its confirmation dialog and page helpers. The
 * audit and revision tests load PDFs through OpenOrganizerFilesAsync, then drive the same methods
 * the UI uses: imports, card drags through UpdateOrganizerPointer, card actions, blank insertion
 * and layout restore. Each test compares the shared state (pageLayout, organizerCards,
 * organizerThumbnails, undo and redo stacks) before and after each step.
 * BuildOrganizerTransferConfirmation returns a dialog view whose Result is set by its buttons and
 * keyboard accelerators. OrganizerColor and InsertOrganizerBlank both give blank pages the source
 * value -1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.System;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Microsoft.UI.Xaml.Window
{
    /// <summary>
    /// Audits how the organizer reports rejected input: a valid import, an invalid-only import, a
    /// mixed import, a narrow-window layout, notice clearing and reopening, and the save button's
    /// states. Results go through the caller's check callback, settle is awaited after changes so
    /// layout can catch up, and capture records screenshots by name. The expected total of 6 pages
    /// after adding b depends on the page counts of the a and b fixtures.
    /// </summary>
    private async Task AuditOrganizerFeedbackAsync(string output, string a, string b, Action<bool, string> check, Func<Task> settle, Func<string, UIElement?, Task> capture)
    {
        // The non-PDF fixture is written into the output folder, overwriting any earlier copy, so
        // every run starts from the same bytes.
        string invalid = Path.Combine(output, "invalid.txt"); File.WriteAllText(invalid, "Synthetic non-PDF input; no user data.");
        // Hashed before any import, so the final check can show that rejecting the file left its
        // contents unchanged.
        string invalidHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(invalid)));
        // Looks the notice up by name on each call, so every check sees the InfoBar currently in
        // the canvas; Single throws if there is none or more than one.
        InfoBar NotificationOf() => Descendants(organizerCanvas).OfType<InfoBar>().Single(n => n.Name == "OrganizerInputNotice");
        await OpenOrganizerFilesAsync([a]); folder = output; await settle();
        // Snapshot of the draft and of the undo and redo depths, used to prove the following
        // invalid-only import changes nothing.
        var before = pageLayout.ToArray(); int undoCount = layoutUndo.Count, redoCount = layoutRedo.Count;
        check(!NotificationOf().IsOpen, "QA-02 successful import starts with notification hidden");
        await AcceptOrganizerFilesAsync([invalid]);
        check(pageLayout.SequenceEqual(before) && organizerSources.Count == 1 && layoutUndo.Count == undoCount && layoutRedo.Count == redoCount, "QA-02 invalid-only import retains exact draft sources and Undo/Redo");
        // ActualHeight above zero requires the notice to be laid out, not merely flagged open.
        var notice = NotificationOf(); check(notice is { IsOpen: true, Visibility: Visibility.Visible, ActualHeight: > 0 } && NotificationOf().Message.StartsWith("1 file ditolak", StringComparison.Ordinal), "QA-02 invalid-only rejection renders after hidden state");
        await AcceptOrganizerFilesAsync([b, invalid]);
        // The existing pages must stay at the front unchanged, so b's pages are appended after
        // them.
        check(pageLayout.Count == 6 && organizerSources.Count == 2 && pageLayout.Take(before.Length).SequenceEqual(before), "QA-02 mixed import accepts valid PDF and excludes invalid item");
        // Refreshing the grid must not close the rejection notice or disable saving.
        RefreshPageGrid(); await settle(); check(NotificationOf().IsOpen && NotificationOf().Message.StartsWith("1 file ditolak", StringComparison.Ordinal) && run.IsEnabled, "QA-02 mixed rejection survives grid refresh with saving enabled");
        await capture("feedback-mixed-1400", null);
        AppWindow.Resize(new Windows.Graphics.SizeInt32(660, 810)); await settle();
        // Scrolls the standard page view to the top without animation, so the bounds measured next
        // are final.
        standardPageScroll!.ChangeView(null, 0, null, true); await settle();
        // Maps the notice's own rectangle into root coordinates, so it can be compared with the
        // window content size.
        var noticeBounds = NotificationOf().TransformToVisual(root).TransformBounds(new Windows.Foundation.Rect(0, 0, NotificationOf().ActualWidth, NotificationOf().ActualHeight));
        check(noticeBounds.Top >= 0 && noticeBounds.Bottom <= root.ActualHeight && noticeBounds.Right <= root.ActualWidth, "QA-02 warning visible by drop area at minimum window width");
        await capture("feedback-mixed-660", null);
        AppWindow.Resize(new Windows.Graphics.SizeInt32(1400, 1000)); await settle();
        await AcceptOrganizerFilesAsync([a]); check(!NotificationOf().IsOpen, "QA-02 following valid import clears old rejection");
        await AcceptOrganizerFilesAsync([invalid]); check(NotificationOf().IsOpen, "QA-02 repeated rejection reopens notification after collapse");
        check(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(invalid))) == invalidHash, "QA-02 rejected file bytes unchanged");
        // Compares by reference against the application's AccentButtonStyle resource.
        check(run.Style == (Microsoft.UI.Xaml.Style)Application.Current.Resources["AccentButtonStyle"] && run.IsEnabled, "Organizer save uses enabled primary button style");
        foreach (var state in new[] { "Normal", "PointerOver", "Pressed" })
        {
            // GoToState returns false if the button's template has no such state, which fails the
            // check.
            check(VisualStateManager.GoToState(run, state, false), "Organizer save native state " + state);
            await capture("save-button-" + state, run);
        }
        // Disables the button by hand and then refreshes the grid, to prove that the refresh
        // recomputes whether saving is allowed.
        run.IsEnabled = false; await capture("save-button-disabled", run); RefreshPageGrid(); await settle(); check(run.IsEnabled, "Organizer save readiness restores enabled state");
    }
    /// <summary>
    /// Opens the organizer and loads the given PDFs into it, as a drop of the same files would.
    /// </summary>
    internal async Task OpenOrganizerFilesAsync(IEnumerable<string> paths)
    {
        // The flag is raised only while ShowOrganizer runs; the finally block lowers it again even
        // if ShowOrganizer throws.
        openingEmptyInput = true;
        try { ShowOrganizer(); }
        finally { openingEmptyInput = false; }
        await AcceptOrganizerFilesAsync(paths);
    }

    /// <summary>
    /// Converts paths to storage files for the IStorageItem overload. Each path is made absolute
    /// first, and a path that cannot be opened makes the whole call throw before any file is handed
    /// on.
    /// </summary>
    private async Task AcceptOrganizerFilesAsync(IEnumerable<string> paths)
    {
        var items = new List<Windows.Storage.IStorageItem>();
        foreach (var path in paths) items.Add(await Windows.Storage.StorageFile.GetFileFromPathAsync(Path.GetFullPath(path)));
        await AcceptOrganizerFilesAsync(items);
    }

    /// <summary>
    /// Drives a card drag as the pointer handlers do: pressed moves the held card to the point
    /// (given in pageGrid coordinates), released drops it there.
    /// </summary>
    private void UpdateOrganizerPointer(long id, Point gridPoint, bool pressed)
    {
        // The point is converted to root coordinates, which PreviewOrganizerDrag receives; on
        // release it is computed but not used.
        var position = pageGrid.TransformToVisual(root).TransformPoint(gridPoint);
        // Release finishes the drag using organizerValidDrop as left by the last preview.
        if (!pressed) { FinishOrganizerDrag(organizerValidDrop); return; }
        // Only the first pressed call starts a drag, and the indexer throws for an unknown id;
        // later pressed calls just move the drag.
        if (organizerDrag is null) { organizerHeld = organizerCards[id]; BeginOrganizerDrag(organizerHeld); }
        PreviewOrganizerDrag(position);
    }
    /// <summary>
    /// Runs a scripted revision test on one fixture and writes a PASS or FAIL log to the evidence
    /// folder, or to the app folder if none is given. The first failed check throws, which skips
    /// all later checks, records the failure and sets the process exit code to 1.
    /// </summary>
    internal async Task TestOrganizerRevisionAsync(string fixture, string? evidence = null)
    {
        var log = new List<string>();
        void check(string name, bool ok)
        {
            if (!ok) throw new InvalidOperationException(name);
            log.Add("PASS " + name);
        }
        try
        {
            await OpenOrganizerFilesAsync(new[] { fixture });
            check("fixture loaded", pageLayout.Count >= 3);
            var original = pageLayout.ToArray();
            while (pageLayout.Count < 15) pageLayout.Add(original[pageLayout.Count % original.Length].Duplicate());
            RefreshPageGrid();
            root.UpdateLayout();
            // Waits for every cached thumbnail task, then lays out again, so the identity snapshot
            // below holds loaded bitmaps.
            await Task.WhenAll(organizerThumbnails.Values);
            await Task.Delay(150);
            root.UpdateLayout();
            ArrangeOrganizerCards(pageLayout, false);
            // Records each card's root, picture and bitmap source by page id; later checks compare
            // these by reference.
            var identities = organizerCards.ToDictionary(p => p.Key, p => (p.Value.Root, p.Value.Picture, p.Value.Picture.Source));
            int cached = organizerThumbnails.Count;
            // Passes only if the thumbnail cache size is unchanged and every recorded card still
            // exists with the very same visual objects. Cards added later, such as blanks and
            // duplicates, are not in the snapshot.
            void unchanged(string name) => check(name, organizerThumbnails.Count == cached && identities.All(p => organizerCards.TryGetValue(p.Key, out var current) && ReferenceEquals(current.Root, p.Value.Item1) && ReferenceEquals(current.Picture, p.Value.Item2) && ReferenceEquals(current.Picture.Source, p.Value.Item3)));
            // Drags the card at index from onto the centre of the card at index to, either
            // dropping it there or cancelling the drag.
            void drag(int from, int to, bool commit)
            {
                long id = pageLayout[from].Id;
                var target = organizerCards[pageLayout[to].Id].Root;
                var end = target.TransformToVisual(pageGrid).TransformPoint(new Windows.Foundation.Point(target.ActualWidth / 2, target.ActualHeight / 2));
                UpdateOrganizerPointer(id, end, true);
                if (commit) UpdateOrganizerPointer(id, end, false); else CancelOrganizerDrag();
            }
            check("real thumbnail bitmaps loaded", identities.Values.All(p => p.Item3 != null));
            // Scrolls the grid first, so the final check can show that edits keep the scroll
            // offset.
            pageGrid.ChangeView(null, 100, null, true);
            await Task.Delay(100);
            double scroll = pageGrid.VerticalOffset;
            check("scroll fixture has nonzero offset", scroll > 0);
            drag(0, 9, true);
            drag(9, 0, true);
            // Moving to organizerColumns + 1 drops the card one row further down.
            drag(1, organizerColumns + 1, true);
            drag(6, 2, false);
            long rotateId = pageLayout[3].Id;
            int angle = pageLayout[3].Rotation;
            ActOnOrganizerCard(rotateId, "rotate");
            // The angle wraps: a page at 270 must show 0 after rotating.
            check("rotation updates target transform", organizerCards[rotateId].Angle.Angle == (angle + 90) % 360);
            unchanged("rotation retains unrelated thumbnails");
            foreach (int location in new[] { 0, 1, 2 })
            {
                // Gaps tried are the start, after the fourth page, and the end. From 15 pages, the
                // blanks land at 0 (16 pages), at 4 (17 pages), then at 17 (18 pages).
                int gap = location == 0 ? 0 : location == 1 ? 4 : pageLayout.Count, count = pageLayout.Count;
                InsertOrganizerBlank(gap);
                check("blank inserted at requested gap", pageLayout.Count == count + 1 && pageLayout[gap].Source == -1);
                unchanged("blank insertion retains unrelated cards");
            }
            check("start/end and inter-page gaps available", organizerGaps.Count == pageLayout.Count + 1);
            // Gap i must have tab index 2i, leaving the odd indexes between the gaps.
            check("keyboard reaches each gap before its card", organizerGaps.Select((gap, index) => gap.TabIndex == index * 2).All(ok => ok));
            check("gap controls hidden without hover/focus", organizerGaps.All(g => g.Children.OfType<Button>().Single().Opacity == 0));
            long removeId = pageLayout[5].Id;
            ActOnOrganizerCard(removeId, "remove");
            // Dropped from the snapshot, so unchanged does not require the removed card to still
            // exist.
            identities.Remove(removeId);
            check("only removed card detached", !organizerCards.ContainsKey(removeId));
            unchanged("delete retains unrelated cards");
            // Used here as the undo step; the next checks expect the removed page and its card to
            // be back.
            RestoreLayout(false);
            check("undo restores deleted page identity", pageLayout.Any(p => p.Id == removeId && organizerCards.ContainsKey(p.Id)));
            unchanged("undo retains remaining cards");
            long duplicateId = pageLayout[2].Id;
            int countBefore = pageLayout.Count;
            ActOnOrganizerCard(duplicateId, "duplicate");
            // The copy must add exactly one page, and all page ids must remain distinct.
            check("duplicate gets a unique identity", pageLayout.Count == countBefore + 1 && pageLayout.Select(p => p.Id).Distinct().Count() == pageLayout.Count);
            unchanged("duplicate shares cached bitmap without replacing existing visuals");
            // Allows less than one pixel of drift from the offset recorded before the edits.
            check("edit operations retain scroll", Math.Abs(pageGrid.VerticalOffset - scroll) < 1);
            log.Add($"{log.Count} checks PASS. GUI pointer timing/animation smoothness still needs visual acceptance.");
        }
        catch (Exception error) { log.Add("FAIL " + error.GetType().Name + ": " + error.Message); Environment.ExitCode = 1; }
        // Reached on both the pass and the fail path, so the log is always written.
        await File.WriteAllLinesAsync(Path.Combine(evidence ?? AppContext.BaseDirectory, "organizer-revision-tests.txt"), log);
    }
    /// <summary>
    /// Builds the dialog that asks whether the merge document should replace the open page
    /// arrangement, and returns a view holding the dialog, both buttons and a Result. Clicks and
    /// keyboard accelerators set Result to Primary for replace or Secondary for return, then hide
    /// the dialog.
    /// </summary>
    private OrganizerTransferDialogView BuildOrganizerTransferConfirmation()
    {
        // In high contrast, system foreground and background colours replace every fixed brush
        // chosen below.
        bool highContrast = new Windows.UI.ViewManagement.AccessibilitySettings().HighContrast;
        var system = new Windows.UI.ViewManagement.UISettings();
        var foreground = highContrast ? new SolidColorBrush(system.GetColorValue(Windows.UI.ViewManagement.UIColorType.Foreground)) : Brush(15, 35, 72);
        var dialog = new ContentDialog { XamlRoot = root.XamlRoot, RequestedTheme = ElementTheme.Light, DefaultButton = ContentDialogButton.None };
        AutomationProperties.SetName(dialog, "Ganti susunan halaman?");
        var surface = highContrast ? new SolidColorBrush(system.GetColorValue(Windows.UI.ViewManagement.UIColorType.Background)) : Brush(255, 255, 255);
        dialog.Resources["ContentDialogBackground"] = surface;
        dialog.Resources["ContentDialogCornerRadius"] = new CornerRadius(14);
        TextBlock Text(string value, double size, bool bold = false) => new TextBlock { Text = value, FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap, Foreground = foreground };
        Button Action(string name, string text) => new Button { Name = name, MinHeight = 48, MinWidth = 44, CornerRadius = new CornerRadius(8), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center, Content = Text(text, 16, true) };
        var panel = new StackPanel { Spacing = 18 };
        var message = new Grid { ColumnSpacing = 20 };
        message.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        message.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var textPanel = new StackPanel { Spacing = 10 };
        textPanel.Children.Add(Text("Ganti susunan halaman?", 28, true));
        textPanel.Children.Add(Text("Dokumen Gabung PDF akan menggantikan susunan yang sedang terbuka di Atur halaman.", 16));
        message.Children.Add(textPanel);
        var biblo = new Image { Name = "OrganizerTransferBiblo", Width = 112, Height = 112, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center, Source = new BitmapImage(new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "Biblo", "031-atur-ulang-halaman-pdf.png"))) };
        // The image is marked Raw, which keeps it out of the automation tree's content and control
        // views.
        AutomationProperties.SetAccessibilityView(biblo, AccessibilityView.Raw); Grid.SetColumn(biblo, 1); message.Children.Add(biblo); panel.Children.Add(message);
        var warning = Text("Susunan sebelumnya akan diganti. Simpan hasil yang diperlukan sebelum melanjutkan.", 15);
        warning.Foreground = highContrast ? foreground : Brush(133, 83, 15);
        panel.Children.Add(new Border { Padding = new Thickness(14), CornerRadius = new CornerRadius(8), Background = highContrast ? surface : Brush(255, 248, 231), BorderBrush = highContrast ? foreground : Brush(239, 211, 152), BorderThickness = new Thickness(1), Child = warning });
        var safety = Text("File asli dan hasil yang sudah disimpan tetap aman.", 15);
        safety.Foreground = highContrast ? foreground : Brush(18, 104, 49);
        panel.Children.Add(new Border { Padding = new Thickness(12), CornerRadius = new CornerRadius(8), Background = highContrast ? surface : Brush(232, 250, 237), Child = safety });
        var replace = Action("OrganizerTransferReplace", "Gunakan dokumen ini");
        var back = Action("OrganizerTransferReturn", "Kembali ke Gabung PDF");
        var buttonResources = new ResourceDictionary();
        buttonResources["ButtonBackground"] = Brush(255, 248, 231); buttonResources["ButtonBorderBrush"] = Brush(224, 180, 98); buttonResources["ButtonForeground"] = Brush(133, 83, 15);
        buttonResources["ButtonBackgroundPointerOver"] = Brush(255, 237, 194); buttonResources["ButtonBorderBrushPointerOver"] = Brush(175, 120, 30); buttonResources["ButtonForegroundPointerOver"] = Brush(113, 67, 10);
        buttonResources["ButtonBackgroundPressed"] = Brush(251, 219, 153); buttonResources["ButtonBorderBrushPressed"] = Brush(133, 83, 15); buttonResources["ButtonForegroundPressed"] = Brush(94, 55, 8);
        // Overrides the replace button's brushes only in the Default theme; the empty HighContrast
        // dictionary leaves high-contrast colours to the system.
        replace.Resources.ThemeDictionaries["Default"] = buttonResources; replace.Resources.ThemeDictionaries["HighContrast"] = new ResourceDictionary();
        back.Style = (Microsoft.UI.Xaml.Style?)Application.Current.Resources["AccentButtonStyle"];
        AutomationProperties.SetName(replace, "Gunakan dokumen ini"); AutomationProperties.SetHelpText(replace, "Ganti susunan Atur halaman dengan dokumen Gabung PDF saat ini."); AutomationProperties.SetName(back, "Kembali ke Gabung PDF");
        back.TabIndex = 0; replace.TabIndex = 1;
        var grid = new Grid { ColumnSpacing = 12, RowSpacing = 12 }; grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.Children.Add(replace); grid.Children.Add(back); panel.Children.Add(grid);
        // Horizontal scrolling is disabled so text wraps to the dialog width; long content scrolls
        // vertically.
        var scroll = new ScrollViewer { Content = panel, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, HorizontalScrollMode = ScrollMode.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        dialog.Content = scroll;
        var organizerDialog = new OrganizerTransferDialogView { Dialog = dialog, Replace = replace, Return = back };
        bool closing = false;
        // heldReturnKeys holds keys seen going down and not yet released; returnRequested marks an
        // Enter press that started while the dialog had it.
        var heldReturnKeys = new HashSet<VirtualKey>(); bool returnRequested = false;
        replace.Click += (_, _) => { organizerDialog.Result = ContentDialogResult.Primary; closing = true; dialog.Hide(); };
        back.Click += (_, _) => { organizerDialog.Result = ContentDialogResult.Secondary; closing = true; dialog.Hide(); };
        // Handles events already marked handled. Escape is marked handled as it tunnels through
        // the dialog, and Enter sets returnRequested only on its first down event, because Add
        // returns false while Enter is still recorded as held.
        dialog.AddHandler(UIElement.PreviewKeyDownEvent, new KeyEventHandler((_, e) => { if (e.Key == VirtualKey.Escape) e.Handled = true; if (e.Key == VirtualKey.Enter && heldReturnKeys.Add(e.Key)) returnRequested = true; }), true);
        // Releasing Enter clears the request, so a press that started elsewhere cannot later count
        // as a return.
        dialog.AddHandler(UIElement.PreviewKeyUpEvent, new KeyEventHandler((_, e) => { heldReturnKeys.Remove(e.Key); if (e.Key == VirtualKey.Enter && !heldReturnKeys.Contains(VirtualKey.Enter)) returnRequested = false; }), true);
        // Picks a visual state per button, with focus taking precedence over pointer hover.
        void SetState()
        {
            string state = replace.FocusState != FocusState.Unfocused ? "Focused" : replace.IsPointerOver ? "PointerOver" : "Normal";
            VisualStateManager.GoToState(replace, state, false);
            VisualStateManager.GoToState(back, back.FocusState != FocusState.Unfocused ? "Focused" : back.IsPointerOver ? "PointerOver" : "Normal", false);
        }
        SetState();
        dialog.Opened += (_, _) =>
        {
            // Keyboard focus starts on the replace button each time the dialog opens.
            SetState(); replace.Focus(FocusState.Keyboard);
            // A mouse tap on replace moves focus to the return button; touch and pen taps leave
            // focus alone.
            void FocusReturnKey(object? sender, TappedRoutedEventArgs e) { if (e.PointerDeviceType == Microsoft.UI.Input.PointerDeviceType.Mouse) back.Focus(FocusState.Pointer); }
            replace.AddHandler(UIElement.TappedEvent, new TappedEventHandler(FocusReturnKey), true);
            // The return button carries Escape and Enter accelerators and the replace button only
            // Escape, each scoped to its own button.
            back.KeyboardAccelerators.Add(new KeyboardAccelerator { Key = VirtualKey.Escape, ScopeOwner = back }); back.KeyboardAccelerators.Add(new KeyboardAccelerator { Key = VirtualKey.Enter, ScopeOwner = back });
            replace.KeyboardAccelerators.Add(new KeyboardAccelerator { Key = VirtualKey.Escape, ScopeOwner = replace });
            foreach (var button in new[] { replace, back }) button.AddHandler(UIElement.PreviewKeyDownEvent, new KeyEventHandler((object? _, KeyRoutedEventArgs e) => { if (e.Key == VirtualKey.Escape) heldReturnKeys.Add(e.Key); }), true);
            // Ignores invocations whose element is neither button.
            bool duplicate(KeyboardAcceleratorInvokedEventArgs e) => !ReferenceEquals(e.Element, back) && !ReferenceEquals(e.Element, replace);
            // Escape always chooses the return result. Removing Escape from the held set is
            // queued, so it runs after the current key handling finishes.
            TypedEventHandler<KeyboardAccelerator, KeyboardAcceleratorInvokedEventArgs> escape = (_, e) => { if (duplicate(e) || e.KeyboardAccelerator.Key != VirtualKey.Escape) return; organizerDialog.Result = ContentDialogResult.Secondary; closing = true; e.Handled = true; dialog.Hide(); DispatcherQueue.TryEnqueue(() => heldReturnKeys.Remove(VirtualKey.Escape)); };
            foreach (var key in replace.KeyboardAccelerators.Concat(back.KeyboardAccelerators)) key.Invoked += escape;
            // Enter closes with Primary only when invoked on the replace button while it has
            // keyboard focus. On the return button it needs both a recorded Enter press and
            // keyboard focus; that branch only marks the event handled and clears returnRequested,
            // without setting Result or hiding.
            TypedEventHandler<KeyboardAccelerator, KeyboardAcceleratorInvokedEventArgs> accept = (_, e) => { if (duplicate(e) || e.KeyboardAccelerator.Key != VirtualKey.Enter) return; bool keyboard = back.FocusState == FocusState.Keyboard; bool fromReplace = ReferenceEquals(e.Element, replace) && replace.FocusState == FocusState.Keyboard; bool enter = ReferenceEquals(e.Element, back) && returnRequested && keyboard; if (!enter && !fromReplace) return; DispatcherQueue.TryEnqueue(() => heldReturnKeys.Remove(VirtualKey.Enter)); if (!fromReplace) e.Handled = true; returnRequested = false; if (fromReplace) { organizerDialog.Result = ContentDialogResult.Primary; closing = true; dialog.Hide(); } };
            foreach (var key in replace.KeyboardAccelerators.Concat(back.KeyboardAccelerators)) key.Invoked += accept;
        };
        // Resets both buttons' visual states after the dialog closes.
        dialog.Closed += (_, _) => {
            SetState();
        };
        return organizerDialog;
    }
    /// <summary>
    /// Gives each source a colour: fixed ones for blanks (negative), 0 and 1, and hues stepped by
    /// 137.508 degrees for the rest, so neighbouring sources differ widely.
    /// </summary>
    private static SolidColorBrush OrganizerColor(int source)
    {
        if (source < 0) return Brush(100, 116, 139);
        if (source == 0) return Brush(204, 78, 92);
        if (source == 1) return Brush(0, 137, 157);
        // Hue sector in the range 0 up to 6. For source 2: 275.016 degrees gives 4.5836.
        double hue = source * 137.508 % 360 / 60;
        // Continuing the example: the distance from the sector edge gives 0.5836, so mid = 0.62 ×
        // 0.5836 ≈ 0.3618.
        double mid = 0.62 * (1 - Math.Abs(hue % 2 - 1));
        var (red, green, blue) = hue switch
        {
            < 1 => (0.62, mid, 0d),
            < 2 => (mid, 0.62, 0d),
            < 3 => (0d, 0.62, mid),
            < 4 => (0d, mid, 0.62),
            < 5 => (mid, 0d, 0.62),
            _ => (0.62, 0d, mid)
        };
        // Adding 0.18 keeps each channel between 45 and 204. Source 2 gives (0.3618, 0, 0.62),
        // which becomes the RGB value 138, 45, 204.
        return Brush((byte)((red + 0.18) * 255), (byte)((green + 0.18) * 255), (byte)((blue + 0.18) * 255));
    }
    /// <summary>
    /// Ignored while active is set or while importing; any drag in progress is cancelled first.
    /// </summary>
    private void InsertOrganizerBlank(int position)
    {
        if (active is not null || importing) return;
        CancelOrganizerDrag();
        if (pageLayout.Count >= 1000) { status.Text = "Maksimal 1000 halaman hasil."; return; }
        // The layout is saved before the insert so undo can revert it. The position is clamped
        // into 0 to Count, and the new page has source -1, the value the tests and OrganizerColor
        // treat as blank.
        SaveLayout(); pageLayout.Insert(Math.Clamp(position, 0, pageLayout.Count), OrganizerPage.Create(-1, -1, 0)); RefreshPageGrid(); status.Text = "Halaman kosong A4 ditambahkan. Undo untuk membatalkan.";
    }

    /// <summary>
    /// Points libraryTestPath at a JSON file in the application folder.
    /// </summary>
    internal static void PrepareOriginalFontAuditStorage()
    {
        libraryTestPath = Path.Combine(AppContext.BaseDirectory, "font-audit-library.json");
    }
}
