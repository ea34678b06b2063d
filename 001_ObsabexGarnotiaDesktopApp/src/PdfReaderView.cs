/*
 * Lays out every page of an open PDF as one vertical strip on a canvas and tracks which page is
 * current. MeasurePages reads each page's size once and rejects unusable sizes. It builds one slot
 * per page holding the page's top offset, image, white frame and search overlay. InstallPages then
 * replaces any earlier slots, centres each frame on the widest page and sizes the surface through
 * UpdatePageExtent. SelectPage and PageAt index into the installed slots, so InstallPages must run
 * before them.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Obsabex.Garnotia.LocalPdf;
using Windows.Data.Pdf;
using WinRT.Interop;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow
{
    private sealed partial class PdfReaderView : IDisposable
    {
        private readonly Canvas pageSurface;
        private readonly DispatcherTimer resizeTimer;
        private readonly DispatcherTimer zoomRenderTimer;
        private float renderedZoom;
        private bool readerZoomIntermediate;
        /// <summary>
        /// Tops ascend in page order because MeasurePages accumulates them, and PageAt's binary
        /// search relies on that order.
        /// </summary>
        private MainWindow.PdfReaderView.PageSlot[] pageSlots;
        private float fittedZoom;
        private (int, int, int) renderedRange;
        private (int, int) retainedRange;
        private int pageRenderRequests;
        private int bitmapEvictions;
        private ScrollViewer landing;
        private FrameworkElement[] readerChrome;
        private readonly StackPanel recentLanding;
        private readonly StackPanel landingSessions;
        private readonly TextBlock landingDefaultStatus;
        private readonly TextBlock defaultHeading;
        private readonly TextBlock defaultSubtitle;
        private Button landingDefaultButton;
        private Button landingOpen;
        private int defaultStatusGeneration;
        private PdfAssociation.DefaultStatus? landingDefaultTestStatus;
        private readonly TextBox searchInput;
        private readonly Button searchButton;
        private readonly Button searchCancel;
        private readonly Button searchPrevious;
        private readonly Button searchNext;
        private readonly TextBlock searchStatus;
        private readonly StackPanel searchPanel;
        private readonly ListView searchResults;
        private CancellationTokenSource searchCancellation;
        private int searchGeneration;
        private PdfSearchHit[] searchHits;
        private string searchedText;
        private Task searchNavigation;
        private string searchCoverage;
        private int searchNavigationGeneration;
        private int searchViewportGeneration;
        private PdfSearchHit[] overlayHits;
        private MainWindow.PdfReaderView.PageSlot[] overlayPages;
        private List<Border>[] searchMarkers;
        private int activeMarker;
        private bool searchCompleted;
        private int searchWorkerRuns;
        private readonly ComboBox sessionPicker;
        private bool refreshingSession;
        private bool sessionWired;
        private double savedHorizontal;
        private double savedVertical;
        private float savedZoom;
        private bool suspended;
        private bool explicitlyClosed;
        private readonly StackPanel readerCloseNotice;
        private readonly MainWindow owner;
        private readonly bool previewOnly;
        internal Action<Image> PageSelected;
        private readonly TextBlock title;
        private readonly TextBlock metadata;
        private readonly TextBlock notice;
        private Image picture;
        private readonly ScrollViewer viewport;
        private readonly Grid workspace;
        private readonly StackPanel thumbnails;
        private readonly StackPanel empty;
        private readonly TextBox pageInput;
        private readonly TextBlock count;
        private readonly ZoomController zoomControls;
        private bool fitWidth;
        private readonly Button previous;
        private readonly Button next;
        private readonly Button print;
        private readonly Button edit;
        private readonly Button organize;
        private readonly Button bookmark;
        private readonly Button more;
        private readonly HashSet<int> marks;
        private readonly Grid canvas;
        private PdfDocument document;
        private FileStream sourceLock;
        private string path;
        private bool busy;
        private bool fit;
        private bool settingZoom;
        private bool bookmarksOnly;
        private int pageIndex;
        private int generation;
        private int thumbnailGeneration;
        private int openGeneration;
        private PdfDocument thumbnailDocument;
        private string thumbnailKey;
        private int thumbnailRenderRequests;
        private int thumbnailRebuilds;

        internal static void WritePrintMixed(string path) => WriteZoomSurfaceFixture(path);

        /// <summary>
        /// False both when no document is open and while busy is set.
        /// </summary>
        internal bool CanPrint => document != null && !busy;

        private static MainWindow.PdfReaderView.PageSlot[] MeasurePages(PdfDocument pdf)
        {
            // Tops accumulate each page's height plus a 24 DIP gap: pages 792 and 612 high get
            // tops 0 and 816, and a third page would start at 1452.
            var slots = new MainWindow.PdfReaderView.PageSlot[(int)pdf.PageCount]; var top = 0d;
            for (uint p = 0; p < pdf.PageCount; p++)
            {
                using var page = pdf.GetPage(p);
                // WinRT returns WIDTH-first in DIPs.
                double width = page.Size.Width, height = page.Size.Height, ratio = height / width;
                // Any page with a non-finite or non-positive side, or a height-to-width ratio
                // outside 0.05 to 20, aborts the whole measurement with IOException. For example,
                // 100 by 3000 gives a ratio of 30, so no slot array is returned.
                if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0 ||
                    !double.IsFinite(ratio) || ratio is < .05 or > 20) throw new IOException("Unsupported page dimensions");
                var image = new Image { Width = width, Height = height, Stretch = Stretch.Uniform };
                Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(image, $"Halaman PDF {p + 1}");
                var pageFrame = new Grid(); pageFrame.Children.Add(image);
                var frame = new Border { Width = width, Height = height, Background = Brush(255, 255, 255), Child = pageFrame };
                slots[p] = new MainWindow.PdfReaderView.PageSlot(top, image, frame);
                // The overlay is added after the image, so as the later Grid child it draws above
                // the page.
                pageFrame.Children.Add(slots[p].SearchOverlay);
                top += height + 24;
            }
            return slots;
        }

        private void InstallPages(MainWindow.PdfReaderView.PageSlot[] pages)
        {
            // ClearPageBitmaps is called while pageSlots still holds the previous slots.
            ClearPageBitmaps();
            pageSlots = pages; pageSurface.Children.Clear(); thumbnails.Children.Clear();
            pageSurface.Width = pages.Max(p => p.Image.Width);
            foreach (var slot in pages)
            {
                Canvas.SetTop(slot.Frame, slot.Top);
                // Horizontal centering follows the largest page, but every frame keeps its own
                // native height so mixed Portrait/landscape pages can never overlap or leave gaps.
                Canvas.SetLeft(slot.Frame, (pageSurface.Width - slot.Image.Width) / 2);
                pageSurface.Children.Add(slot.Frame);
            }
            picture = pages[0].Image;
            // Uses the viewport's current zoom, so the extent matches what is shown now.
            UpdatePageExtent(viewport.ZoomFactor);
        }

        private void UpdatePageExtent(float zoom)
        {
            if (pageSlots.Length == 0) return;
            var last = pageSlots[^1];
            // Below its top, the last page gets at least one viewport height in DIPs, so it can
            // scroll up to the top edge. Example: last top 1452, height 792 and a 1000 px viewport
            // at zoom 0.5 give 2000, so the surface is 3452 high.
            pageSurface.Height = last.Top + Math.Max(last.Image.Height, viewport.ActualHeight / zoom);
        }

        private void SelectPage(int index)
        {
            // index is not range-checked; it must be a valid slot index or the array access
            // throws. The box shows the 1-based number in invariant digits.
            pageIndex = index; picture = pageSlots[index].Image; pageInput.Text = (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // PageSelected fires after UpdateControls and receives the newly selected page's
            // image.
            UpdateControls(); PageSelected?.Invoke(picture);
        }

        /// <summary>
        /// Returns the last page whose Top is no more than offset + 0.5, which is the page whose
        /// strip contains the offset. Offsets before the first page, and an empty slot array, give
        /// 0.
        /// </summary>
        private int PageAt(double offset)
        {
            int lo = 0, hi = pageSlots.Length - 1;
            // mid rounds up, so setting lo = mid always advances lo and the loop ends. With tops
            // 0, 816, 1452 and offset 900: mid 1 fits and sets lo 1, mid 2 does not and sets hi 1,
            // so the result is 1.
            while (lo < hi) { int mid = (lo + hi + 1) / 2; if (pageSlots[mid].Top <= offset + .5) lo = mid; else hi = mid - 1; }
            return lo;
        }

    }
}
