/*
 * Builds the PDF reader's thumbnail strip, moves the viewport to a search hit, and opens the
 * folder that holds the current file. Each async method copies a generation counter at the start
 * and checks it again after every await. A newer request or a replaced document therefore makes
 * stale work stop quietly rather than overwrite newer state. Thumbnails are built in a local list
 * and put into the panel in one step only after all of them are done. Page rendering goes through
 * the shared MainWindow.RenderGate.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Obsabex.Garnotia.LocalPdf;
using Windows.ApplicationModel.DataTransfer;
using Windows.Data.Pdf;
using Windows.Graphics;
using Windows.Graphics.Printing;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI.Popups;
using WinRT.Interop;
namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
private sealed partial class PdfReaderView : IDisposable
{
private async Task DrawThumbnailsAsync(int ticket)
    {
        if (document == null || ticket != generation || !Visible) return;
        PdfDocument source = document;
        // Rounds down to a block of eight pages. For example, pageIndex 19 gives start 16, and
        // with 20 pages Min(8, 4) shows pages 16 to 19.
        int start = pageIndex / 8 * 8;
        // In bookmark mode the strip shows at most the 100 lowest marked pages, in ascending
        // order.
        int[] indexes = bookmarksOnly ? marks.Order().Take(100).ToArray() : Enumerable.Range(start, Math.Min(8, (int)source.PageCount - start)).ToArray();
        // The key names the exact page set. If the document and key are unchanged and the panel is
        // filled, only the selection styling is refreshed.
        string key = (bookmarksOnly ? "marks:" : "pages:") + string.Join(',', indexes);
        // Incrementing this counter makes any earlier call that is still running fail its checks
        // and return.
        int currentGeneration = ++thumbnailGeneration;
        if (ReferenceEquals(thumbnailDocument, source) && thumbnailKey == key && thumbnails.Children.Count > 0)
        {
            UpdateThumbnailSelection();
            return;
        }
        var nodes = new List<UIElement>();
        if (bookmarksOnly) nodes.Add(MainWindow.HistoryText(indexes.Length == 0 ? "Belum ada penanda. Tekan bintang untuk menandai halaman." : "Penanda sesi", 12, false, true));
        if (!bookmarksOnly && start > 0)
        {
            var previous = MainWindow.HistoryButton("chevron-left", "8 sebelumnya", true, false);
            previous.Click += (_, _) => _ = GoAsync(start - 8);
            nodes.Add(previous);
        }
        foreach (int i in indexes)
        {
            // Checked before each page so that a superseded call stops building as soon as
            // possible.
            if (ticket != generation || currentGeneration != thumbnailGeneration || !Visible) return;
            var image = new Image { Width = 116, Height = 155, Stretch = Stretch.Uniform };
            var column = new StackPanel { Spacing = 6 };
            column.Children.Add(image);
            column.Children.Add(MainWindow.HistoryText((i + 1).ToString(CultureInfo.InvariantCulture), 12, false, false));
            var button = new Button { Content = column, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center, Background = MainWindow.Brush(255, 255, 255), BorderBrush = i == pageIndex ? MainWindow.Brush(8, 102, 232) : MainWindow.Brush(220, 227, 235), BorderThickness = new Thickness(i == pageIndex ? 2 : 1), Padding = new Thickness(8), CornerRadius = new CornerRadius(6) };
            button.Tag = i;
            AutomationProperties.SetName(button, $"Buka halaman {i + 1}");
            button.Click += (_, _) => _ = GoAsync(i);
            nodes.Add(button);
            try
            {
                // The gate is released in the finally block, even when the code below returns,
                // continues or throws.
                await MainWindow.RenderGate.WaitAsync();
                try
                {
                    // Checked again because waiting on the gate may have taken long enough for a
                    // newer request to start.
                    if (ticket != generation || currentGeneration != thumbnailGeneration || !Visible) return;
                    using var page = source.GetPage((uint)i);
                    using var stream = new InMemoryRandomAccessStream();
                    double aspect = page.Size.Height / page.Size.Width;
                    // Pages with a non-finite or extreme height-to-width ratio keep their button
                    // and number but get no image.
                    if (!double.IsFinite(aspect) || aspect < .05 || aspect > 20) continue;
                    thumbnailRenderRequests++;
                    // Width is capped at 220 px and narrowed for tall pages. An A4 portrait ratio
                    // of about 1.414 gives about 155, while landscape (0.707) would give 311 and
                    // is capped to 220. Max keeps the width at least 1.
                    await page.RenderToStreamAsync(stream, new PdfPageRenderOptions { DestinationWidth = (uint)Math.Max(1, Math.Min(220, 220 / aspect)) });
                    // The stream must be rewound after rendering, otherwise the bitmap would read
                    // from its end.
                    stream.Seek(0);
                    var bitmap = new BitmapImage();
                    await bitmap.SetSourceAsync(stream);
                    if (ticket == generation && currentGeneration == thumbnailGeneration && Visible) image.Source = bitmap;
                }
                finally
                {
                    MainWindow.RenderGate.Release();
                }
            }
            catch (Exception error)
            {
                // A failure on one page is logged and the loop goes on to the next page.
                LocalDiagnostics.Record("reader-thumbnail", error);
            }
        }
        if (!bookmarksOnly && start + 8 < source.PageCount)
        {
            var more = MainWindow.HistoryButton("chevron-right", "8 berikutnya", true, false);
            more.Click += (_, _) => _ = GoAsync(start + 8);
            nodes.Add(more);
        }
        // Also requires the same document object, because the document may have been replaced
        // during the awaits.
        if (ticket != generation || currentGeneration != thumbnailGeneration || !Visible || !ReferenceEquals(source, document)) return;
        thumbnailRebuilds++;
        thumbnails.Children.Clear();
        foreach (var node in nodes) thumbnails.Children.Add(node);
        thumbnailDocument = source;
        thumbnailKey = key;
        UpdateThumbnailSelection();
    }

    private async Task ShowSearchResultAsync(int index)
    {
        // Out-of-range indexes, a missing document, a suspended state or a hidden view make this a
        // no-op.
        if (index < 0 || index >= searchHits.Length || document == null || suspended || !Visible) return;
        int ticket = searchGeneration;
        int navigation = ++searchNavigationGeneration;
        var hit = searchHits[index];
        string? original = path;
        var pages = pageSlots;
        double zoom = viewport.ZoomFactor;
        // Snapshot check. The call stays valid only while the search and navigation counters, the
        // path and the pageSlots array all still match.
        bool Current() => ticket == searchGeneration && navigation == searchNavigationGeneration && original == path && ReferenceEquals(pages, pageSlots) && document != null && Visible;
        DrawSearchOverlay();
        searchStatus.Text = $"Hasil {index + 1} dari {searchHits.Length} · Halaman {hit.Page + 1}. " + searchCoverage + (hit.Boxes is not { Length: > 0 } ? " Teks ditemukan di halaman ini; posisi tepat belum tersedia." : "");
        fit = false;
        notice.Text = "";
        var slot = pages[hit.Page];
        // Without boxes, the default view centres the surface horizontally and aligns to the top
        // of the hit's page.
        double horizontal = Math.Max(0, (pageSurface.Width * zoom - viewport.ActualWidth) / 2);
        double vertical = slot.Top * zoom;
        if (hit.Boxes is { Length: > 0 })
        {
            var box = hit.Boxes[0];
            // Box values are fractions of the page image, and the image is centred on the surface.
            // For example, surface 1000, image 800 and X 0.5 give 100 + 400 = 500 before zoom.
            double left = (pageSurface.Width - slot.Image.Width) / 2 + box.X * slot.Image.Width;
            double top = (slot.Top + box.Y * slot.Image.Height) * zoom;
            // When boxes exist, the view starts from the current offsets and moves only on the
            // axis where the box is not fully visible.
            horizontal = viewport.HorizontalOffset;
            vertical = viewport.VerticalOffset;
            // Puts the box about 30% of the viewport width in from the left edge.
            if (left * zoom < horizontal || (left + box.Width * slot.Image.Width) * zoom > horizontal + viewport.ViewportWidth) horizontal = Math.Max(0, left * zoom - viewport.ViewportWidth * .3);
            // Puts the box about 25% down the viewport, but never scrolls above the top of its
            // page.
            if (top < vertical || top + box.Height * slot.Image.Height * zoom > vertical + viewport.ViewportHeight) vertical = Math.Max(slot.Top * zoom, top - viewport.ViewportHeight * .25);
        }
        // Renders from one page before the first visible page through one page after the last
        // visible page.
        int first = PageAt(vertical / zoom);
        int start = Math.Max(0, first - 1);
        int end = Math.Min(pages.Length - 1, PageAt((vertical + viewport.ViewportHeight) / zoom) + 1);
        // Incrementing generation invalidates other renders and thumbnail builds that used the
        // previous value.
        int renderTicket = ++generation;
        Rendering = RenderAsync(start, end, renderTicket, true, Current);
        await Rendering;
        if (!Current() || renderTicket != generation) return;
        // settingZoom and searchViewportGeneration mark the scroll below as programmatic for the
        // duration of this block.
        settingZoom = true;
        searchViewportGeneration = renderTicket;
        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside the
        // ViewChanged handler.
        var settled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void ViewChanged(object? _, ScrollViewerViewChangedEventArgs e)
        {
            // Only the final, non-intermediate view change counts as settled.
            if (!e.IsIntermediate) settled.TrySetResult();
        }
        viewport.ViewChanged += ViewChanged;
        try
        {
            UpdatePageExtent((float)zoom);
            // Skips ChangeView when both offsets are within half a pixel, and waits at most 250 ms
            // for the scroll to settle.
            if ((Math.Abs(horizontal - viewport.HorizontalOffset) > .5 || Math.Abs(vertical - viewport.VerticalOffset) > .5) && viewport.ChangeView(horizontal, vertical, null, true))
                await Task.WhenAny(settled.Task, Task.Delay(250));
        }
        finally
        {
            viewport.ViewChanged -= ViewChanged;
            // Both flags are reset only if no newer call has taken them over in the meantime.
            if (searchViewportGeneration == renderTicket) searchViewportGeneration = -1;
            if (renderTicket == generation) settingZoom = false;
        }
        if (!Current() || renderTicket != generation) return;
        // Awaits whatever task is in Rendering after the refresh, so the method finishes only
        // after that render completes.
        RefreshScroll(true);
        await Rendering;
    }

    private async Task OpenFolderAsync()
    {
        try
        {
            // Without a current file path there is no folder to open.
            if (path == null) return;
            var folder = await StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(path));
            await Launcher.LaunchFolderAsync(folder);
        }
        catch (Exception error)
        {
            // Errors from looking up the folder or launching it are both passed to Failure.
            Failure("reader-folder", error);
        }
    }
}
}
