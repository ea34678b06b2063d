/*
 * Routes the PDF reader's button, resize and scroll events from ReaderHandlers to the
 * PdfReaderView and its owning MainWindow, and adds small static helpers that pair page slots with
 * their indices and measure rendered pages. Handlers read and change the view's shared state (page
 * index, bookmarks, fit flag, zoom) and then ask the view to redraw. Resizing is debounced: size
 * changes only restart a timer, and the timer tick does the refit or relayout.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    private sealed partial class PdfReaderView : IDisposable
    {
        private static (PageSlot, int) WithIndex(PageSlot p, int i) => (p, i);
        /// <summary>
        /// Casting to object makes this a plain reference null check, true once the slot's image
        /// has a source assigned.
        /// </summary>
        private static bool IsRendered((PageSlot, int) x) => (object)x.Item1.Image.Source is not null;
        private static int SlotIndex((PageSlot, int) x) => x.Item2;
        /// <summary>
        /// Render width times the height scaled by the image aspect ratio; with RenderWidth 800 and
        /// an image 100 wide and 150 high, 800 * 800 * 150 / 100 = 960000.
        /// </summary>
        private static double RenderedArea(PageSlot p) => (double)p.RenderWidth * p.RenderWidth * p.Image.Height / p.Image.Width;
        private static Border FrameOf(PageSlot p) => p.Frame;
        private static double RenderedPixels(PageSlot p) => (double)p.RenderWidth * p.RenderWidth * p.Image.Height / p.Image.Width;
        private static bool HasImage(PageSlot p) => (object)p.Image.Source is not null;

        internal sealed partial class ReaderHandlers
        {
            /// <summary>
            /// Handlers dereference view and owner without null checks, so both must be set before
            /// any handler is wired up.
            /// </summary>
            public PdfReaderView view;
            public MainWindow owner;
            public bool previewOnly;

            internal async void OnOpenClick(object _, RoutedEventArgs a) => await view.PickAsync();
            internal void OnCloseClick(object a, RoutedEventArgs b) => view.CloseReaderDocument();
            internal void OnCloseDocumentClick(object a, RoutedEventArgs b) => view.CloseReaderDocument();
            /// <summary>
            /// Only the first pending restart item is reviewed; an empty list does nothing.
            /// </summary>
            internal void OnReviewRestartClick(object a, RoutedEventArgs b)
            {
                List<RestartWork> c = owner.RestartPendingWork();

                if (c.Count > 0)
                    c[0].Review();
            }

            internal async void OnEditClick(object _, RoutedEventArgs a) => await view.UseToolAsync("edit");

            internal void OnAddToCatalogClick(object a, RoutedEventArgs b)
            {
                // Without an open path, or while the view is busy, the click is ignored.
                if (view.path is null || view.busy)
                    return;

                // The Contains check keeps the home list free of duplicates; the selection is then
                // replaced by this single path before the catalog is shown.
                if (!owner.homeFiles.Contains(view.path))
                    owner.homeFiles.Add(view.path);

                owner.chosenFiles.Clear();
                owner.chosenFiles.Add(view.path);
                owner.ShowCatalog();
            }
            /// <summary>
            /// True at 400 or more of actual height.
            /// </summary>
            internal bool IsTallEnough() => view.View.ActualHeight >= 400;

            internal async void OnBookmarkClick(object _, RoutedEventArgs a)
            {
                // Remove doubles as a toggle: it succeeds when the page was already bookmarked;
                // otherwise the page is added only while fewer than 100 marks exist.
                if (!view.marks.Remove(view.pageIndex))
                    if (view.marks.Count < 100)
                        view.marks.Add(view.pageIndex);
                    else
                    {
                        view.notice.Text = "Maksimal 100 penanda dalam sesi ini.";

                        // At the limit the notice is set and the method returns without updating
                        // controls or thumbnails.
                        return;
                    }

                view.UpdateControls();
                await view.DrawThumbnailsAsync(view.generation);
            }
            internal async void OnAllPagesClick(object _, RoutedEventArgs a)
            {
                // The filter flag is set first so the thumbnail redraw uses it.
                view.bookmarksOnly = false;
                await view.DrawThumbnailsAsync(view.generation);
            }
            internal async void OnBookmarkedPagesClick(object _, RoutedEventArgs a)
            {
                view.bookmarksOnly = true;
                await view.DrawThumbnailsAsync(view.generation);
            }
            internal async void OnPickClick(object _, RoutedEventArgs a) => await view.PickAsync();

            internal double GetZoom() => view.viewport.ZoomFactor;
            internal void SetZoom(double scale)
            {
                if (view.document is null)
                    return;

                // Clearing fit keeps OnResizeTick from snapping the zoom back to the fit factor.
                view.fit = false;
                ApplyViewportZoom(view.viewport, scale);
            }
            internal bool CanZoom() => view.document is not null && !view.busy;

            internal async void OnPreviousClick(object _, RoutedEventArgs a) => await view.GoAsync(view.pageIndex - 1, true);
            internal async void OnNextClick(object _, RoutedEventArgs a) => await view.GoAsync(view.pageIndex + 1, true);

            /// <summary>
            /// Toggles between the full-screen and default presenters based on the current kind.
            /// </summary>
            internal void OnFullScreenClick(object a, RoutedEventArgs b) => owner.AppWindow.SetPresenter(owner.AppWindow.Presenter.Kind == AppWindowPresenterKind.FullScreen ? AppWindowPresenterKind.Default : AppWindowPresenterKind.FullScreen);
            internal void OnFullScreenToggle(object a, RoutedEventArgs b) => owner.AppWindow.SetPresenter(owner.AppWindow.Presenter.Kind == AppWindowPresenterKind.FullScreen ? AppWindowPresenterKind.Default : AppWindowPresenterKind.FullScreen);
            internal void OnViewSizeChanged(object a, SizeChangedEventArgs b)
            {
                // Every size change restarts the timer, so the tick fires only once changes pause;
                // hidden views or views without a document leave it stopped.
                view.resizeTimer.Stop();
                if (view.Visible && view.document is not null)
                    view.resizeTimer.Start();
            }
            internal void OnResizeTick(object a, object b)
            {
                // Returns without stopping the timer, so the tick repeats until the zoom change
                // finishes.
                if (view.settingZoom)
                    return;

                view.resizeTimer.Stop();
                if (!view.Visible || view.document is null)
                    return;

                // In fit mode the view refits only when the fit factor differs from the current
                // zoom by more than 0.0001, which absorbs floating-point drift; otherwise the page
                // extent and scroll are recomputed at the current zoom.
                if (view.fit && Math.Abs(view.FitFactor() - view.viewport.ZoomFactor) > 0.0001)
                    view.Fit();
                else
                {
                    view.UpdatePageExtent(view.viewport.ZoomFactor);
                    view.RefreshScroll(false);
                }
            }
            internal void OnViewChanged(object a, ScrollViewerViewChangedEventArgs e) => view.OnReaderViewChanged(e);

            internal void OnResumeClick(object a, RoutedEventArgs b) => view.Resume();
        }
    }
}
