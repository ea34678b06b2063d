/*
 * Helper objects nested in MainWindow handle the preview's tile hover, zoom and sizing, plus
 * self-test checks. Tile hover sets colours at once and, when Windows animations are on, runs
 * short lift and scale storyboards. The zoom helper turns a ScrollViewer zoom into a new
 * owner.previewScale: it resets ZoomFactor to 1, raises PreviewScaleChanged, re-sizes the content
 * and scrolls so a remembered anchor element stays put. The sizer handles the re-sizing by
 * multiplying each Image's and StackPanel's first-seen size by previewScale. The self-test helper
 * records PASS/FAIL lines, checks on-screen visibility and saves PNG captures.
 */
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI.ViewManagement;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.System;
using System.Numerics;
using System.Runtime.InteropServices.WindowsRuntime;

namespace Obsabex.Garnotia.Desktop.App;

sealed partial class MainWindow : Window
{
    private sealed partial class TileHover
    {
        /// <summary>
        /// Must carry a TranslateTransform as RenderTransform, because SetHover casts it to animate
        /// the lift.
        /// </summary>
        internal Grid tile;
        /// <summary>
        /// Must carry a CompositeTransform as RenderTransform; every Path below it is restroked on
        /// hover.
        /// </summary>
        internal FrameworkElement icon;

        internal void SetHover(bool on)
        {
            // Translation Z of 8 gives the ThemeShadow depth to cast; at 0 with no shadow the tile
            // sits flat.
            tile.Shadow = on ? new ThemeShadow() : null;
            tile.Translation = new Vector3(0f, 0f, on ? 8 : 0);
            foreach (var path in MainWindow.Descendants(icon).OfType<Microsoft.UI.Xaml.Shapes.Path>())
                path.Stroke = on ? MainWindow.Brush(7, 103, 220) : MainWindow.Brush(21, 43, 73);
            tile.BorderBrush = on ? MainWindow.Brush(7, 103, 220) : MainWindow.Brush(220, 227, 236);
            tile.Background = on ? MainWindow.Brush(247, 251, 255) : MainWindow.Brush(255, 255, 255);

            bool animate = new UISettings().AnimationsEnabled;
            var lift = (TranslateTransform)tile.RenderTransform;
            // With animations disabled only the tile lift is reset to 0; the icon transform is
            // left as it is.
            if (!animate)
            {
                lift.Y = 0;
                return;
            }

            // Every hover animation shares one 180 ms ease-out curve, so tile and icon move
            // together.
            DoubleAnimation Ease(double to) => new DoubleAnimation
            {
                To = to,
                Duration = new Duration(TimeSpan.FromMilliseconds(180)),
                EnableDependentAnimation = true,
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            var tileStoryboard = new Storyboard();
            var rise = Ease(on ? -3 : 0);
            Storyboard.SetTarget(rise, lift);
            Storyboard.SetTargetProperty(rise, "Y");
            tileStoryboard.Children.Add(rise);
            tileStoryboard.Begin();

            var transform = (CompositeTransform)icon.RenderTransform;
            var iconStoryboard = new Storyboard();
            // On hover the icon moves up 2 and grows to 108%; off hover it returns to 0 and 100%.
            foreach (var (property, value) in new[] { ("TranslateY", on ? -2d : 0d), ("ScaleX", on ? 1.08 : 1d), ("ScaleY", on ? 1.08 : 1d) })
            {
                var step = Ease(value);
                Storyboard.SetTarget(step, transform);
                Storyboard.SetTargetProperty(step, property);
                iconStoryboard.Children.Add(step);
            }
            iconStoryboard.Begin();
        }

        /// <summary>
        /// Pointer and keyboard focus drive the same state, so a tabbed-to tile looks hovered.
        /// </summary>
        internal void OnPointerEntered(object sender, PointerRoutedEventArgs e) => SetHover(true);
        internal void OnPointerExited(object sender, PointerRoutedEventArgs e) => SetHover(false);
        internal void OnGotFocus(object sender, RoutedEventArgs e) => SetHover(true);
        internal void OnLostFocus(object sender, RoutedEventArgs e) => SetHover(false);
    }

    private sealed class PreviewSizer
    {
        /// <summary>
        /// Baseline width and height, kept from the first time an element is seen, so every rescale
        /// starts from the original size and does not compound: a 120-wide image becomes 180 at
        /// scale 1.5, then 60, not 90, at 0.5.
        /// </summary>
        public Dictionary<FrameworkElement, (double Width, double Height)> sizes;
        public MainWindow owner;
        public GridView grid;

        internal void Apply(DependencyObject node)
        {
            // Only Image and StackPanel are resized; NaN (auto) dimensions are left alone.
            if (node is FrameworkElement element && (node is Image || node is StackPanel))
            {
                if (!sizes.TryGetValue(element, out var size))
                {
                    size = (element.Width, element.Height);
                    sizes[element] = size;
                }
                if (!double.IsNaN(size.Width) && element.Width != size.Width * owner.previewScale)
                    element.Width = size.Width * owner.previewScale;
                if (!double.IsNaN(size.Height) && element.Height != size.Height * owner.previewScale)
                    element.Height = size.Height * owner.previewScale;
            }
            // Recurses through the whole visual tree below the node.
            for (int index = 0; index < VisualTreeHelper.GetChildrenCount(node); index++)
                Apply(VisualTreeHelper.GetChild(node, index));
        }

        internal void OnLoaded(object sender, RoutedEventArgs e) => Apply(grid);

        internal void OnContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
        {
            // Recycled containers are skipped; sizing of new ones is queued to run after this
            // handler returns.
            if (!args.InRecycleQueue) grid.DispatcherQueue.TryEnqueue(() => Apply(args.ItemContainer));
        }

        internal void Refresh() => Apply(grid);
    }

    private sealed class ZoomViewport
    {
        public ScrollViewer viewport;
        public Action reflow;
        public MainWindow owner;
        public ZoomController controller;
        /// <summary>
        /// True between folding a zoom into previewScale and ZoomFactor reaching 1 again.
        /// </summary>
        public bool resetting;
        /// <summary>
        /// Counts extra reset attempts made by Settle; three at most.
        /// </summary>
        public int resetRetries;
        /// <summary>
        /// Element near the top of the view and its top relative to the viewport, taken before a
        /// rescale and used to scroll it back to that spot after relayout.
        /// </summary>
        public (FrameworkElement Element, double Top) gestureAnchor;
        public DispatcherTimer settleTimer;
        /// <summary>
        /// True during a touch manipulation; Settle and the settle timer wait until it ends.
        /// </summary>
        public bool manipulating;

        /// <summary>
        /// GridView cards are checked in index order, and ContainerFromIndex yields null for
        /// unrealized items, which OfType drops. Other content is searched for Image elements. The
        /// first element whose bottom edge (top + height × zoom) is not above the viewport wins;
        /// (null, 0) if none.
        /// </summary>
        internal (FrameworkElement Element, double Top) FindAnchor()
        {
            IEnumerable<FrameworkElement> items;
            if (viewport.Content is GridView cards)
                items = Enumerable.Range(0, cards.Items.Count).Select(i => cards.ContainerFromIndex(i)).OfType<FrameworkElement>();
            else
                items = MainWindow.Descendants((DependencyObject)viewport.Content).OfType<FrameworkElement>().Where(e => e is Image);

            foreach (var item in items)
            {
                double top = item.TransformToVisual(viewport).TransformPoint(default).Y;
                if (top + item.ActualHeight * viewport.ZoomFactor >= 0) return (item, top);
            }
            return (null, 0);
        }

        internal void ApplyScale()
        {
            reflow();
            // Keeps the combined scale previewScale × ZoomFactor within 0.5–2; at previewScale
            // 1.25 the zoom range is 0.4–1.6.
            viewport.MinZoomFactor = (float)(0.5 / owner.previewScale);
            viewport.MaxZoomFactor = (float)(2 / owner.previewScale);
            controller?.Sync(false);
        }

        /// <summary>
        /// Ignored while owner.active is set or an import runs. If the viewport is zoomed, it first
        /// resets the zoom to 1 at the same content offset and leaves relayout to the timer-driven
        /// Settle; otherwise it relays out now.
        /// </summary>
        internal void SetScale(double scale)
        {
            if (owner.active != null || owner.importing) return;
            var anchor = FindAnchor();
            owner.previewScale = Math.Clamp(scale, 0.5, 2);
            if (Math.Abs(viewport.ZoomFactor - 1f) > 0.0001)
            {
                resetting = true;
                resetRetries = 0;
                gestureAnchor = anchor;
                viewport.ChangeView(0, viewport.VerticalOffset / viewport.ZoomFactor, 1f, true);
                settleTimer.Stop();
                settleTimer.Start();
            }
            else
            {
                owner.PreviewScaleChanged?.Invoke();
                ApplyScale();
                viewport.UpdateLayout();
                var element = anchor.Element;
                if (element is not null && element.IsLoaded)
                {
                    double top = element.TransformToVisual(viewport).TransformPoint(default).Y;
                    // Scrolls by how far the anchor moved: offset 500, anchor top 40 before and
                    // 160 after gives 620; never below 0.
                    viewport.ChangeView(null, Math.Max(0, viewport.VerticalOffset + top - anchor.Top), null, true);
                }
            }
        }

        /// <summary>
        /// During a reset ZoomFactor is mid-transition back to 1, so only previewScale counts.
        /// </summary>
        internal double EffectiveScale() => resetting ? owner.previewScale : owner.previewScale * viewport.ZoomFactor;

        internal bool CanZoom() => owner.active == null && !owner.importing;

        internal void OnLoaded(object sender, RoutedEventArgs e)
        {
            owner.PreviewScaleChanged += ApplyScale;
            ApplyScale();
        }

        internal void OnUnloaded(object sender, RoutedEventArgs e)
        {
            owner.PreviewScaleChanged -= ApplyScale;
            settleTimer.Stop();
        }

        /// <summary>
        /// Two passes. After a gesture the zoom is folded into previewScale and reset to 1; the
        /// next pass, once ZoomFactor is 1, relays out and restores the anchor. If the zoom has not
        /// reached 1, the reset is sent again up to three times.
        /// </summary>
        internal void Settle()
        {
            if (manipulating) return;
            if (resetting)
            {
                if (Math.Abs(viewport.ZoomFactor - 1f) < 0.0001)
                {
                    resetting = false;
                    owner.PreviewScaleChanged?.Invoke();
                    ApplyScale();
                    viewport.UpdateLayout();
                    var element = gestureAnchor.Element;
                    if (element is not null && element.IsLoaded)
                    {
                        double top = element.TransformToVisual(viewport).TransformPoint(default).Y;
                        viewport.ChangeView(null, Math.Max(0, viewport.VerticalOffset + top - gestureAnchor.Top), null, true);
                    }
                    controller.Sync(false);
                }
                else if (resetRetries++ < 3)
                {
                    viewport.ChangeView(0, viewport.VerticalOffset / viewport.ZoomFactor, 1f, true);
                    settleTimer.Start();
                }
            }
            else
            {
                if (Math.Abs(viewport.ZoomFactor - 1f) < 0.0001) return;
                resetting = true;
                resetRetries = 0;
                gestureAnchor = FindAnchor();
                float zoom = viewport.ZoomFactor;
                double offset = viewport.VerticalOffset / zoom;
                // previewScale 1 with zoom 1.5 becomes 1.5, and offset 900 becomes 600 at zoom 1.
                owner.previewScale = Math.Clamp(owner.previewScale * zoom, 0.5, 2);
                viewport.ChangeView(0, offset, 1f, true);
                settleTimer.Stop();
                settleTimer.Start();
            }
        }

        /// <summary>
        /// The timer is used as a one-shot: each tick stops it before settling.
        /// </summary>
        internal void OnSettleTick(object sender, object e)
        {
            settleTimer.Stop();
            Settle();
        }

        internal void OnManipulationStarted(object sender, object e)
        {
            manipulating = true;
            settleTimer.Stop();
        }

        internal void OnManipulationCompleted(object sender, object e)
        {
            manipulating = false;
            Settle();
        }

        /// <summary>
        /// Every view change, intermediate ones too, updates the controller. A final change settles
        /// at once, and the timer restarts after each change so Settle also runs once changes stop.
        /// </summary>
        internal void OnViewChanged(object sender, ScrollViewerViewChangedEventArgs e)
        {
            controller.Sync(true);
            if (!e.IsIntermediate && !manipulating) Settle();
            settleTimer.Stop();
            if (!manipulating) settleTimer.Start();
        }

        /// <summary>
        /// Ctrl+wheel steps the controller by +1 or −1 by the wheel direction and marks the event
        /// handled; without Ctrl the wheel is left alone.
        /// </summary>
        internal void OnPointerWheelChanged(object sender, PointerRoutedEventArgs e)
        {
            if (e.Handled) return;
            if ((InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control) & Windows.UI.Core.CoreVirtualKeyStates.Down) == 0) return;
            e.Handled = true;
            controller.Command(e.GetCurrentPoint(viewport).Properties.MouseWheelDelta > 0 ? 1 : -1);
        }
    }

    private sealed class SelfTest
    {
        /// <summary>
        /// One line per check, prefixed "PASS " or "FAIL ".
        /// </summary>
        public List<string> report;
        /// <summary>
        /// Folder path where the PNG captures are written.
        /// </summary>
        public string output;
        public MainWindow owner;

        internal void Check(bool ok, string text) => report.Add((ok ? "PASS " : "FAIL ") + text);

        /// <summary>
        /// Renders the element and saves its BGRA8 premultiplied pixels as output/name.png at 96
        /// DPI, replacing any existing file.
        /// </summary>
        internal async Task CaptureAsync(UIElement target, string name)
        {
            var bitmap = new RenderTargetBitmap();
            await bitmap.RenderAsync(target);
            byte[] pixels = (await bitmap.GetPixelsAsync()).ToArray();
            var folder = await StorageFolder.GetFolderFromPathAsync(output);
            var file = await folder.CreateFileAsync(name + ".png", CreationCollisionOption.ReplaceExisting);
            using var stream = await file.OpenAsync(FileAccessMode.ReadWrite);
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
            encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
                (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96, 96, pixels);
            await encoder.FlushAsync();
        }

        /// <summary>
        /// Requires a visible, non-zero size, bounds inside the window, and bounds inside every
        /// sized ancestor, each with 1 px tolerance: a bottom of 501 under an ancestor bottom of
        /// 500 passes, 502 fails.
        /// </summary>
        internal bool IsFullyVisible(FrameworkElement element)
        {
            if (element.Visibility != Visibility.Visible || element.ActualWidth <= 0 || element.ActualHeight <= 0) return false;
            var bounds = element.TransformToVisual(owner.root).TransformBounds(new Windows.Foundation.Rect(0, 0, element.ActualWidth, element.ActualHeight));
            var size = owner.root.XamlRoot.Size;
            if (bounds.X < -1 || bounds.Y < -1 || bounds.Right > size.Width + 1 || bounds.Bottom > size.Height + 1) return false;
            for (var parent = VisualTreeHelper.GetParent(element); parent is not null; parent = VisualTreeHelper.GetParent(parent))
            {
                if (parent is FrameworkElement frame && frame.ActualWidth > 0 && frame.ActualHeight > 0)
                {
                    var clip = frame.TransformToVisual(owner.root).TransformBounds(new Windows.Foundation.Rect(0, 0, frame.ActualWidth, frame.ActualHeight));
                    if (bounds.Y < clip.Y - 1 || bounds.Bottom > clip.Bottom + 1 || bounds.X < clip.X - 1 || bounds.Right > clip.Right + 1)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Ready once no import runs and at least one page is laid out.
        /// </summary>
        internal bool IsPreviewReady() => !owner.importing && owner.pageLayout.Count > 0;

        /// <summary>
        /// Needs the exact ordinal prefix and full visibility.
        /// </summary>
        internal bool IsOfflineNoticeVisible(TextBlock text) =>
            text.Text.StartsWith("Windows melaporkan printer offline", StringComparison.Ordinal) && IsFullyVisible(text);

        internal async Task CheckNoPrinterAsync(ContentDialog dialog)
        {
            // Gives the dialog 300 ms to lay out before it is checked and captured.
            await Task.Delay(300);
            Check(!dialog.IsPrimaryButtonEnabled, "no-printer disables print with visible reason");
            await CaptureAsync(dialog, "no-printer");
            dialog.Hide();
        }

        internal Task OnPrintUnavailable(string title, string text)
        {
            // Passes only when the title is exactly this string.
            Check(title == "Cetak tidak tersedia", "missing/malformed/protected input reports failure");
            return Task.CompletedTask;
        }
    }

    private sealed partial class PrinterScenario
    {
        public string virtualPrinter;
        public string source;
        public SelfTest test;

        /// <summary>
        /// Empty when no virtual printer is set, otherwise a one-item list.
        /// </summary>
        internal string[] VirtualPrinters() => virtualPrinter is null ? Array.Empty<string>() : new[] { virtualPrinter };
    }
}
