/*
 * Small helper classes that carry state into event callbacks and async work for the PDF reader
 * view, each setting its public fields before its methods run. The waiters complete a
 * TaskCompletionSource once a ScrollViewer view change stops being intermediate. The page handlers
 * forward button clicks to the view's GoAsync. The diagnostics session records checks and saves
 * PNG captures, and the frame sampler gathers per-tick rendering statistics through that session.
 * A render request decides whether a pending render still matches the view, and the landing
 * handlers adapt the landing layout and refresh its sections.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Win32;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.System;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    private sealed partial class PdfReaderView : IDisposable
    {
        internal sealed partial class PathFileSource
        {
            public string full;
            /// <summary>
            /// Resolves the stored path afresh on every call, so each call returns a new
            /// StorageFile.
            /// </summary>
            internal async Task<StorageFile> OpenAsync() => await StorageFile.GetFileFromPathAsync(full);
        }

        internal sealed class ViewSettledWaiter
        {
            public TaskCompletionSource settled;

            internal void OnViewChanged(object sender, ScrollViewerViewChangedEventArgs e)
            {
                // TrySetResult is used because further non-intermediate events may arrive after
                // completion, and SetResult would throw on those.
                if (!e.IsIntermediate) settled.TrySetResult();
            }
        }

        internal sealed class PageJumpHandlers
        {
            public PdfReaderView view;
            public int start;

            internal async void OnPreviousClick(object _, RoutedEventArgs e)
            {
                // GoAsync receives start - 1 as is, which is -1 when start is 0.
                await view.GoAsync(start - 1, true);
            }

            internal async void OnNextClick(object _, RoutedEventArgs e)
            {
                await view.GoAsync(start + 8, true);
            }
        }

        internal sealed class PageButtonHandler
        {
            public int index;
            public PageJumpHandlers jump;

            internal async void OnClick(object _, RoutedEventArgs e)
            {
                await jump.view.GoAsync(index, true);
            }
        }

        internal sealed class ZoomSettledWaiter
        {
            public TaskCompletionSource settled;

            internal void OnViewChanged(object sender, ScrollViewerViewChangedEventArgs e)
            {
                if (!e.IsIntermediate) settled.TrySetResult();
            }
        }

        internal sealed class DiagnosticsSession
        {
            public bool baseline;
            public List<string> report;
            public string output;
            public PdfReaderView view;

            internal void Check(bool value, string name)
            {
                // In baseline mode a failure is only recorded. Otherwise the first failing check
                // throws with its name, before any FAIL line is added to the report.
                if (!value && !baseline) throw new InvalidOperationException(name);
                report.Add((value ? "PASS " : "FAIL ") + name);
            }

            internal async Task CaptureAsync(string name)
            {
                var bitmap = new RenderTargetBitmap();
                // The view's current visual is rendered into the bitmap, and its pixel buffer is
                // read back as a byte array.
                await bitmap.RenderAsync(view.View);
                var bytes = (await bitmap.GetPixelsAsync()).ToArray();
                var folder = await StorageFolder.GetFolderFromPathAsync(output);
                // Saves the image as name.png in the output folder, overwriting any earlier
                // capture with that name.
                var file = await folder.CreateFileAsync(name + ".png", CreationCollisionOption.ReplaceExisting);
                using var stream = await file.OpenAsync(FileAccessMode.ReadWrite);
                var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
                // The pixel layout is given as premultiplied BGRA8 at 96 DPI on both axes.
                encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96, 96, bytes);
                await encoder.FlushAsync();
            }
        }

        private sealed class FrameSampler
        {
            public bool intermediate;
            public int frames;
            public int blank;
            public List<string> blankSamples;
            public int lost;
            public double peakPixels;
            public int scaleChangingRenders;
            public int lastRenderCount;
            public DiagnosticsSession session;
            public PageSlot[] retained;

            internal void OnViewChanged(object sender, ScrollViewerViewChangedEventArgs e) => intermediate = e.IsIntermediate;

            internal void Sample(object sender, object e)
            {
                var view = session.view;
                frames++;
                // Scroll offsets are divided by the zoom factor to get unzoomed page coordinates.
                // For example, an offset of 2000 at zoom 2 with an 800-high viewport gives top
                // 1000 and bottom 1400.
                var top = view.viewport.VerticalOffset / view.viewport.ZoomFactor;
                var bottom = top + view.viewport.ActualHeight / view.viewport.ZoomFactor;
                // The overlap test is strict, so a page that ends exactly at top is not counted as
                // visible.
                var visible = view.pageSlots.Where(p => p.Top + p.Image.Height > top && p.Top < bottom).ToArray();
                // A frame is blank only when at least one page is visible and none of them has a
                // source. Only the first 20 blank frames are described.
                if (visible.Length > 0 && visible.All(p => p.Image.Source is null))
                {
                    blank++;
                    if (blankSamples.Count < 20) blankSamples.Add(FormattableString.Invariant($"z={view.viewport.ZoomFactor},offset={view.viewport.VerticalOffset},page={view.PageAt(top)},range={view.renderedRange},sources={string.Join(',', view.pageSlots.Select((p, i) => (p, i)).Where(x => x.p.Image.Source is not null).Select(x => x.i))}"));
                }
                // Counts frames where any retained slot that overlaps the viewport has lost its
                // source.
                if (retained.Any(p => p.Top + p.Image.Height > top && p.Top < bottom && p.Image.Source is null)) lost++;
                // Estimates the rendered pixels as RenderWidth times the height it implies at the
                // image's aspect ratio. For example, RenderWidth 1000 on a 600×800 image gives
                // about 1,333,333.
                peakPixels = Math.Max(peakPixels, view.pageSlots.Sum(p => (double)p.RenderWidth * p.RenderWidth * p.Image.Height / p.Image.Width));
                // Only requests made since the previous tick are added, and the baseline moves on
                // every tick, so requests made while settled are never counted later.
                if (intermediate) scaleChangingRenders += view.pageRenderRequests - lastRenderCount;
                lastRenderCount = view.pageRenderRequests;
            }
        }

        internal sealed class RenderRequest
        {
            public int ticket;
            public PdfReaderView view;
            public Windows.Data.Pdf.PdfDocument pdf;
            public float scale;
            public Func<bool>? stillCurrent;
            public object? pages;

            internal bool IsCurrent()
            {
                // Any change of generation, document or slot array, hiding, suspension, or a zoom
                // change of 0.001 or more makes the request stale. A missing stillCurrent callback
                // counts as true.
                return ticket == view.generation
                    && ReferenceEquals(pdf, view.document)
                    && ReferenceEquals(pages, view.pageSlots)
                    && view.Visible
                    && !view.suspended
                    && Math.Abs(scale - view.viewport.ZoomFactor) < 0.001
                    && (stillCurrent?.Invoke() ?? true);
            }

            /// <summary>
            /// For example, page 7 while pageIndex is 4 gives a distance of 3.
            /// </summary>
            internal int Distance(int i) => Math.Abs(i - view.pageIndex);
        }

        internal sealed partial class LandingHandlers
        {
            public PdfReaderView view;
            public Grid defaultLayout;
            public bool? defaultCompact;
            public StackPanel defaultActions;
            public StackPanel content;

            internal void OnDefaultLayoutSizeChanged(object sender, SizeChangedEventArgs e)
            {
                // Because defaultCompact starts null, the first call always applies a layout, and
                // later calls return early unless the 850 threshold is crossed.
                var compact = defaultLayout.ActualWidth < 850;
                if (compact == defaultCompact) return;
                defaultCompact = compact;
                // In compact mode the actions move below the text, with a 12 top margin and no
                // width cap. Otherwise they sit to the right, capped at 300.
                Grid.SetColumn(defaultActions, compact ? 0 : 1);
                Grid.SetRow(defaultActions, compact ? 1 : 0);
                defaultActions.Margin = new Thickness(0, compact ? 12 : 0, 0, 0);
                defaultActions.MaxWidth = compact ? double.PositiveInfinity : 300;
                view.landingDefaultButton.HorizontalAlignment = compact ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            }

            internal void OnHistoryClick(object sender, RoutedEventArgs e) => view.owner.ShowHistory();

            /// <summary>
            /// Content width is the landing width minus 64, clamped between 0 and 1240. For
            /// example, 1000 gives 936, 1400 gives 1240, and 50 gives 0.
            /// </summary>
            internal void OnLandingSizeChanged(object sender, SizeChangedEventArgs e) => content.Width = Math.Max(0, Math.Min(1240, view.landing.ActualWidth - 64));

            internal void OnWindowActivated(object sender, WindowActivatedEventArgs e)
            {
                // The refresh is skipped on deactivation, before the landing has loaded, and while
                // the owner is configuring the PDF default.
                if (e.WindowActivationState != WindowActivationState.Deactivated && view.landing.IsLoaded && !view.owner.configuringPdfDefault) view.RefreshLandingDefault();
            }

            internal void OnLandingLoaded(object sender, RoutedEventArgs e)
            {
                view.RefreshLandingDefault();
                view.RefreshLandingRecent();
            }
        }
    }
}
