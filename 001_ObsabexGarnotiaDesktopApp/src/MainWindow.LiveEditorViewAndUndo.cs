/*
 * Builds the PDF editing screen in code and routes input into it. The constructor lays out five
 * rows: a header with document actions, a notice, a tool row, a three-column workspace
 * (thumbnails, a zoomable sheet canvas, properties) and a footer with paging, zoom and the output
 * location. Edits live in `marks`. Each change first calls `Snapshot` to push a copy onto `past`,
 * and `Restore` moves whole copies between `past` and `future`. Pointer presses on the sheet are
 * dispatched by the current `mode` string, and widths below 1000 collapse the side panels into
 * flyouts. Most handlers check `Working` and `pageReady` before acting.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Obsabex.Garnotia.Desktop;
using Obsabex.Garnotia.LocalPdf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Windows.ApplicationModel.DataTransfer;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    private sealed partial class LiveEditor
    {
        /// <summary>
        /// Root element handed to the window; its five row heights are set in the constructor.
        /// </summary>
        internal Grid View { get; } = new() { Padding = new Thickness(16), RowSpacing = 12, Background = Brush(245, 247, 251) };
        private readonly Grid workspace = new() { ColumnSpacing = 12 };
        private readonly Canvas editorSurface = new();
        private Canvas sheet = new() { Background = Brush(255, 255, 255), Width = 595, Height = 842 };
        private Image background = new() { IsHitTestVisible = false };
        private readonly StackPanel properties = new() { Spacing = 12, Padding = new Thickness(16) }, thumbnails = new() { Spacing = 8, Padding = new Thickness(8) };
        private readonly TextBlock filename = HistoryText("Pilih PDF untuk mulai", 13, false, true), notice = HistoryText("Edit teks asli yang didukung, atau tambahkan teks, gambar, bentuk dan coretan. Sumber tetap aman.", 13, false, true), pageStatus = HistoryText("0 / 0", 13);
        private readonly Button save = HistoryButton("file-text", "Simpan PDF baru", true, true), undo = HistoryButton("editor-undo", "Urungkan"), redo = HistoryButton("editor-redo", "Ulangi");
        /// <summary>
        /// The current edit objects; `chosen` indexes into this list.
        /// </summary>
        private readonly List<EditorMark> marks = [];
        /// <summary>
        /// Undo and redo history; each entry is a full array copy of `marks`, not a diff, and
        /// `Snapshot` keeps at most 50 entries in `past`.
        /// </summary>
        private readonly Stack<EditorMark[]> past = new(), future = new();
        /// <summary>
        /// Tool label to button, filled by the toolbar loop with the same strings that `mode` holds
        /// and that `Pressed` compares against.
        /// </summary>
        private readonly Dictionary<string, Button> modes = [];
        private readonly List<Windows.Foundation.Point> stroke = [];
        /// <summary>
        /// Stopped on Unloaded so no tick fires for a view that has left the tree.
        /// </summary>
        private readonly DispatcherTimer editorScrollTimer = new() { Interval = TimeSpan.FromMilliseconds(80) };
        private readonly List<(string Path, System.IO.FileStream Stream, Microsoft.UI.Xaml.Media.Imaging.BitmapImage Source)> images = [];
        private EditorPageSize[] pageSizes = [];
        private Canvas[] editorSheets = [];
        private Image[] editorImages = [];
        private uint[] editorRenderWidths = [];
        private double[] editorTops = [];
        private (int First, int Last) editorRetainedRange = (-1, -1);
        /// <summary>
        /// `mode` starts on the select tool; these values must match the toolbar labels exactly,
        /// since dispatch is by string comparison.
        /// </summary>
        private string mode = "Pilih", shape = "rectangle", inactiveDraftState = "", penColor = "#111827";
        private double penSize = 2;
        /// <summary>
        /// -1 means nothing selected; `Restore` and a select-mode press reset `chosen` to it, and
        /// `Add` points it at the new last index.
        /// </summary>
        private int inlineIndex = -1, chosen = -1;
        private EditorTextRun[] originalRuns = [];
        private string originalInspectionMessage = "";
        private int originalId = -1;
        private string[] localTextFonts = [];
        private readonly Button previous = HistoryButton("chevron-left", "Halaman sebelumnya"), next = HistoryButton("chevron-right", "Halaman berikutnya");
        private readonly NumberBox pageInput = new() { Minimum = 1, Value = 1, Width = 76, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
        private readonly Button resultButton = HistoryButton("file-text", "Lihat hasil", true);
        private string savedState = "[]";
        /// <summary>
        /// Rounded width from the last SizeChanged; a repeat of the same rounded width skips the
        /// whole relayout.
        /// </summary>
        private double lastLayoutWidth;

        internal LiveEditor(MainWindow owner)
        {
            this.owner = owner;
            filename.MaxLines = 1;
            filename.TextTrimming = TextTrimming.CharacterEllipsis;
            save.MinHeight = 44;
            // Rows are header, notice, tools, workspace and footer; only the workspace row is
            // star-sized, so it takes the remaining height.
            foreach (var height in new[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
                View.RowDefinitions.Add(new RowDefinition { Height = height });
            var heading = new Grid { ColumnSpacing = 12 };
            heading.ColumnDefinitions.Add(new ColumnDefinition());
            heading.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var title = new StackPanel { Spacing = 3 };
            title.Children.Add(HistoryText("Edit PDF", 24, true));
            title.Children.Add(filename);
            heading.Children.Add(title);
            var actions = new ResponsiveWrapPanel { Spacing = 8 };
            var open = HistoryButton("plus", "Buka PDF", true);
            open.Click += async (_, _) => await PickAsync();
            var close = HistoryButton("x", "Tutup dokumen", true);
            close.Click += async (_, _) => await CancelEditAsync();
            resultButton.Visibility = Visibility.Collapsed;
            // Ignored while an operation runs or before any result exists; `lastResult` opens in
            // the reader.
            resultButton.Click += async (_, _) => { if (Working || lastResult is null) return; await owner.OpenPdfReaderAsync(lastResult, true); };
            var readSource = HistoryButton("scan-eye", "Baca sumber", true);
            // With no source path the plain reader is shown; otherwise the source file opens in
            // it.
            readSource.Click += async (_, _) => { if (Working) return; if (path is null) owner.ShowPdfReader(); else await owner.OpenPdfReaderAsync(path); };
            actions.Children.Add(readSource);
            actions.Children.Add(open);
            actions.Children.Add(close);
            actions.Children.Add(resultButton);
            actions.Children.Add(save);
            Grid.SetColumn(actions, 1);
            heading.Children.Add(actions);
            // Uses the same 1000 threshold as the SizeChanged handler, so header and workspace
            // switch to compact together.
            ResponsiveLayout.Header(heading, title, actions, 1000);
            View.Children.Add(heading);
            save.Click += async (_, _) => await SaveAsync();
            Grid.SetRow(notice, 1);
            View.Children.Add(notice);
            var toolbar = new ResponsiveWrapPanel { Spacing = 6 };
            // Each label is both the button text and the mode key passed to `SelectTool`.
            foreach (var item in new[] { ("Pilih", "editor-pointer"), ("Edit teks asli", "editor-text"), ("Tambah teks", "editor-text-add"), ("Gambar", "favorite-image"), ("Gambar bebas", "editor-pen"), ("Bentuk", "editor-shapes") })
            {
                var tool = HistoryButton(item.Item2, item.Item1, true);
                tool.MinHeight = 44; tool.Click += (_, _) => SelectTool(item.Item1);
                toolbar.Children.Add(tool);
                modes[item.Item1] = tool;
            }
            // Undo pops from `past`; redo pops from `future`.
            undo.Click += (_, _) => Restore(false); redo.Click += (_, _) => Restore(true);
            toolbar.Children.Add(undo); toolbar.Children.Add(redo);
            var toolbarScroll = new ScrollViewer { Content = toolbar, HorizontalScrollMode = ScrollMode.Disabled, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 132 };
            Grid.SetRow(toolbarScroll, 2);
            View.Children.Add(toolbarScroll);
            workspace.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(132) });
            workspace.ColumnDefinitions.Add(new ColumnDefinition());
            workspace.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
            var thumbScroll = new ScrollViewer { Content = thumbnails, Background = Brush(255, 255, 255) };
            workspace.Children.Add(thumbScroll);
            // Zoom bounds 0.1–5 match the ZoomController limits and the clamp in `Fit`.
            viewport = new ScrollViewer { Content = editorSurface, IsTabStop = true, ZoomMode = ZoomMode.Enabled, MinZoomFactor = 0.1f, MaxZoomFactor = 5, Background = Brush(226, 232, 240), HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Top };
            Grid.SetColumn(viewport, 1);
            workspace.Children.Add(viewport);
            AutomationProperties.SetName(viewport, "Kanvas PDF · pilih objek lalu gunakan Delete atau tombol panah");
            var propertiesScroll = new ScrollViewer { Content = properties, Background = Brush(255, 255, 255) };
            Grid.SetColumn(propertiesScroll, 2);
            workspace.Children.Add(propertiesScroll);
            Grid.SetRow(workspace, 3);
            View.Children.Add(workspace);

            var footer = new ResponsiveWrapPanel { Spacing = 8 };
            var thumbButton = HistoryButton("file-text", "Halaman", true);
            var thumbDrawer = new Flyout();
            thumbButton.Flyout = thumbDrawer;
            footer.Children.Add(thumbButton);
            var drawerButton = HistoryButton("editor-shapes", "Pengaturan", true);
            var drawer = new Flyout();
            drawerButton.Flyout = drawer;
            footer.Children.Add(drawerButton);
            previous.Click += async (_, _) => { if (!Working) await RenderAsync(page - 1, true, true); };
            next.Click += async (_, _) => { if (!Working) await RenderAsync(page + 1, true, true); };
            AutomationProperties.SetName(pageInput, "Nomor halaman");
            pageInput.ValueChanged += async (_, _) =>
            {
                // A cleared box gives NaN and maps to the current page, so nothing renders.
                // Otherwise the 1-based entry becomes a 0-based index: typing 3 while on index 0
                // renders index 2.
                var value = double.IsNaN(pageInput.Value) ? page + 1 : (int)pageInput.Value;
                if (value != page + 1) await RenderAsync(value - 1, true, true);
            };
            footer.Children.Add(previous);
            footer.Children.Add(pageInput);
            footer.Children.Add(pageStatus);
            footer.Children.Add(next);
            // The toggle calls `Fit` when on and resets zoom to 1 when off. The last delegate
            // reports 100% when the zoom is within 0.01 of 1.
            editorZoom = new ZoomController(viewport, "Zoom", 0.1, 5, () => viewport.ZoomFactor, value => ApplyViewportZoom(viewport, value), value => { if (value) Fit(); else viewport.ChangeView(null, null, 1); Refresh(); }, () => Math.Abs(viewport.ZoomFactor - 1) < 0.01);
            // Every view change on a ready page restarts the debounced page switch; a zoom still
            // in progress holds it back.
            viewport.ViewChanged += (_, e) => { editorZoomIntermediate = e.IsIntermediate; Refresh(false); if (pageReady) QueueEditorScroll(); };
            footer.Children.Add(editorZoom.Toolbar);
            var destination = owner.BuildOutputLocation();
            destination.MaxWidth = 480;
            footer.Children.Add(destination);
            var footerScroll = new ScrollViewer { Content = footer, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 160 };
            Grid.SetRow(footerScroll, 4);
            View.Children.Add(footerScroll);

            var toolsDrawerButton = HistoryButton("editor-shapes", "Alat edit", true);
            var toolsDrawer = new Flyout();
            toolsDrawerButton.Flyout = toolsDrawer;
            actions.Children.Insert(0, toolsDrawerButton);

            // Below 1000 wide, the viewport spans the first two columns and the side columns
            // shrink to 0. The thumbnail and properties panels hide behind footer flyout buttons,
            // and the toolbar moves into the tools drawer. When widening again, undo and redo are
            // detached from their current panel before the toolbar returns to its scroller and
            // gets them back. An open drawer is hidden when the synced state no longer matches its
            // placement.
            View.SizeChanged += (_, _) => { if (Math.Round(View.ActualWidth) == lastLayoutWidth) return; lastLayoutWidth = Math.Round(View.ActualWidth); if (Working) return; var compact = View.ActualWidth < 1000; Grid.SetRow(notice, compact ? 2 : 1); Grid.SetRow(toolbarScroll, compact ? 3 : 2); Grid.SetRow(workspace, 4); Grid.SetColumn(viewport, compact ? 0 : 1); Grid.SetColumnSpan(viewport, compact ? 2 : 1); Grid.SetColumn(propertiesScroll, compact ? 0 : 2); Grid.SetColumnSpan(propertiesScroll, compact ? 2 : 1); propertiesScroll.Visibility = compact ? Visibility.Collapsed : Visibility.Visible; thumbScroll.Visibility = compact ? Visibility.Collapsed : Visibility.Visible; thumbButton.Visibility = compact ? Visibility.Visible : Visibility.Collapsed; drawerButton.Visibility = compact ? Visibility.Visible : Visibility.Collapsed; workspace.ColumnDefinitions[0].Width = compact ? new GridLength(0) : new GridLength(132); workspace.ColumnDefinitions[2].Width = compact ? new GridLength(0) : new GridLength(280); var gap = compact ? new Thickness(0) : new Thickness(0, 0, 12, 0); Grid.SetColumnSpan(toolbarScroll, compact ? 2 : 1); footerScroll.Margin = toolbarScroll.Margin = thumbScroll.Margin = gap; var syncToolDrawer = compact || toolsDrawerButton.Visibility == Visibility.Visible; toolbarScroll.Visibility = syncToolDrawer ? Visibility.Collapsed : Visibility.Visible; if (toolsDrawer is not null) { if (compact) toolsDrawer.Content = toolbar; else if (toolsDrawer.Content == toolbar && undo.Parent is Panel oldTools && redo.Parent is Panel oldRedo) { oldTools.Children.Remove(undo); oldTools.Children.Remove(redo); toolbarScroll.Content = toolbar; toolbar.Children.Add(undo); toolbar.Children.Add(redo); } if (syncToolDrawer != (toolsDrawer.Placement == FlyoutPlacementMode.Bottom)) toolsDrawer.Hide(); } };
            // Key handling is hooked as a preview on the root, so object keys are seen before
            // focused children handle them.
            sheet.PointerPressed += Pressed; sheet.PointerMoved += Moved; sheet.PointerReleased += Released; View.PreviewKeyDown += ObjectKeyDown;
            // A cancelled pointer or lost capture aborts any shape or stroke in progress, so no
            // half-drawn object is left.
            sheet.PointerCanceled += (_, _) => CancelGesture();
            sheet.PointerCaptureLost += (_, _) => CancelGesture();
            View.AllowDrop = true;
            // Drops are offered only with a ready page, and only for storage items or the app's
            // own data format.
            View.DragOver += (_, item) => { if (pageReady && (item.DataView.Contains(StandardDataFormats.StorageItems) || item.DataView.Contains("ObsabexGarnotiaApplication"))) { item.AcceptedOperation = DataPackageOperation.Copy; } };
            View.Drop += async (_, item) => { if ((item.DataView.Contains(StandardDataFormats.StorageItems) || item.DataView.Contains("ObsabexGarnotiaApplication")) && pageReady) await OpenFromClipboardAsync(await item.DataView.GetStorageItemsAsync()); };
            // The document, its image streams and draft are released only once this instance is no
            // longer the active editor; the active one keeps its session while another page shows.
            View.Unloaded += (_, _) => { editorScrollTimer.Stop(); if (!ReferenceEquals(owner.liveEditor, this)) ReleaseFiles(); };
            // Only the active editor reacts. If a document is open but its page was not rendered,
            // for example after returning from another screen, the current page renders again.
            View.Loaded += async (_, _) => { if (!ReferenceEquals(owner.liveEditor, this)) return; BuildProperties(); Refresh(false); if (!Working && pdf is not null && !pageReady) await RenderAsync(page, true); };
            // Initial build so the properties panel and canvas have content before the first
            // Loaded.
            BuildProperties();
            Refresh(false);
        }

        /// <summary>
        /// Scales so the whole sheet fits inside the viewport minus a 32-unit margin, taking the
        /// smaller of the two ratios. Example: an 800×600 viewport with a 595×842 sheet gives
        /// 768/595≈1.29 and 568/842≈0.67, so the factor is 0.67. `Max(1, …)` keeps a tiny or
        /// unmeasured viewport from producing a zero or negative ratio.
        /// </summary>
        private void Fit()
        {
            var factor = (float)Math.Clamp(Math.Min(Math.Max(1, viewport.ActualWidth - 32) / sheet.Width, Math.Max(1, viewport.ActualHeight - 32) / sheet.Height), 0.1, 5);
            // `editorTops` is in unzoomed units, so the page top is multiplied by the new factor.
            // If tops are not laid out yet for this page, the view scrolls to 0.
            viewport.ChangeView(0, editorTops.Length > page ? editorTops[page] * factor : 0, factor, true);
        }

        /// <summary>
        /// Must be called before `marks` changes, since it records the state to return to.
        /// </summary>
        private void Snapshot()
        {
            past.Push(marks.ToArray());
            // A Stack enumerates newest first, so `Take(50)` keeps the newest 50 and `Reverse`
            // re-pushes them oldest first, leaving the newest on top. With 51 entries, only the
            // oldest is dropped.
            if (past.Count > 50)
            {
                var kept = past.Take(50).Reverse().ToArray();
                past.Clear();
                foreach (var item in kept) past.Push(item);
            }
            // Any new edit makes redo history invalid.
            future.Clear();
        }

        /// <summary>
        /// `forward` false undoes from `past`; true redoes from `future`.
        /// </summary>
        internal void Restore(bool forward)
        {
            if (Working) return;
            // An open original-text draft is cancelled instead, and that alone consumes this undo
            // or redo.
            if (originalInlineDraft is not null) { CancelOriginalInline(); return; }
            EndInlineText();
            CancelGesture();
            var source = forward ? future : past;
            var destination = forward ? past : future;
            if (source.Count == 0) return;
            // Original-text replacements are compared as JSON. When the target snapshot differs in
            // them, the async original-history path takes over this step without being awaited,
            // and the plain swap below is skipped.
            var current = JsonSerializer.Serialize(marks.Where(m => m.Kind == "replace-text"));
            if (current != JsonSerializer.Serialize(source.Peek().Where(m => m.Kind == "replace-text"))) { _ = RestoreOriginalHistoryAsync(forward); return; }
            // The current state goes onto the opposite stack, so the step can be reversed again.
            destination.Push(marks.ToArray());
            marks.Clear();
            marks.AddRange(source.Pop());
            chosen = -1;
            BuildProperties();
            Refresh(false);
        }

        /// <summary>
        /// At 100 objects only the notice changes; the mark is dropped and no snapshot is taken.
        /// </summary>
        private void Add(EditorMark mark)
        {
            if (marks.Count >= 100) notice.Text = "Maksimal 100 objek per dokumen.";
            else { Snapshot(); marks.Add(mark); chosen = marks.Count - 1; mode = "Pilih"; BuildProperties(); Refresh(false); }
        }

        /// <summary>
        /// Entry point for sheet presses; the order is: inline editor first, then select-mode
        /// deselect, then tool-specific creation.
        /// </summary>
        private void Pressed(object? sender, PointerRoutedEventArgs args)
        {
            if (inlineText is not null)
            {
                // Walks up from the hit element; a press inside the inline text box is left to
                // that box.
                for (DependencyObject? v = args.OriginalSource as DependencyObject; v is not null; v = VisualTreeHelper.GetParent(v)) if (v == inlineText) return;
                // While an original run is being edited inline, a press outside commits it and
                // consumes the press, so no new object starts.
                if (inlineOriginalRun is not null) { _ = CommitOriginalInlineAsync(); args.Handled = true; return; }
                EndInlineText();
            }
            // In select mode, a left press on the sheet clears the selection and focuses the
            // viewport so Delete and arrow keys reach it.
            if (mode == "Pilih" && !Working && args.GetCurrentPoint(sheet).Properties.IsLeftButtonPressed) { chosen = -1; viewport.Focus(FocusState.Programmatic); BuildProperties(); Refresh(false); return; }
            // Creation needs a ready page, an open document, no running work, a creating tool, a
            // non-touch pointer and the left button.
            if (!pageReady || pdf is null || Working || mode is ("Pilih" or "Edit teks asli") || args.Pointer.PointerDeviceType == PointerDeviceType.Touch || !args.GetCurrentPoint(sheet).Properties.IsLeftButtonPressed) return;
            var pressed = args.GetCurrentPoint(sheet);
            // Capture ensures later moves and the release reach the sheet even off its edge; if
            // capture fails, no shape or stroke begins.
            if (mode == "Bentuk") { viewport.Focus(FocusState.Programmatic); if (sheet.CapturePointer(args.Pointer)) BeginShape(pressed.Position); args.Handled = true; }
            else if (mode == "Gambar bebas") { if (sheet.CapturePointer(args.Pointer)) BeginFreehand(pressed.Position); args.Handled = true; }
            else { PlaceObjectAt(pressed.Position); args.Handled = true; }
        }
    }
}
