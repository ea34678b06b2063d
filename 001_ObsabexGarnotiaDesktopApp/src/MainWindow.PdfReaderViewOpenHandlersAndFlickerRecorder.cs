/*
 * Wires the PDF reader view's buttons, recent-file entries and session picker to the shared open
 * routine. It also provides a per-frame recorder and small helpers for diagnostic checks. Recent
 * entries are checked on disk before opening or previewing, so a moved file yields a message
 * rather than a failed open. The search and scroll helpers capture a snapshot or await a settled
 * view, so async work can tell whether the reader state changed while it waited.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Path = System.IO.Path;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    private sealed partial class PdfReaderView : IDisposable
    {
        private async void ConfigureDefaultPdfClick(object _, RoutedEventArgs e)
        {
            await owner.ConfigurePdfDefaultAsync();
            // Runs only after the owner's configuration finishes, so the landing view shows the
            // new default.
            RefreshLandingDefault();
        }

        private async void PickClick(object _, RoutedEventArgs e) => await PickAsync();

        private RoutedEventHandler OpenInput(string input) => async (_, _) => await OpenAsync(input, "");

        private RoutedEventHandler OpenRecent((SavedJob, string) entry) => async (_, _) =>
        {
            // A recent entry can point to a file that has since moved; the notice replaces the
            // open attempt.
            if (!File.Exists(entry.Item2))
            {
                notice.Text = "File sudah dipindah atau tidak ditemukan. Pilih PDF dari lokasi barunya.";
                return;
            }
            await OpenAsync(entry.Item2, "");
        };

        /// <summary>
        /// Fills a recent-file row in place: page 0 is rendered into the image at 100u, and the
        /// detail line becomes pages, size and local time. The page prefix is dropped when the
        /// render reports zero pages.
        /// </summary>
        private static RoutedEventHandler LoadRecentDetail((SavedJob, string) entry, TextBlock detail, Image image) => async (_, _) =>
        {
            if (!File.Exists(entry.Item2))
            {
                detail.Text += " · File tidak ditemukan";
                return;
            }
            try
            {
                var size = HistoryFileSize(new FileInfo(entry.Item2).Length);
                var pagesLabel = HistoryText("", 13d, false, false);
                var pages = await RenderPreviewAsync(entry.Item2, 0u, image, pagesLabel, 100u, "", null);
                detail.Text = (pages > 0u ? $"{pages} halaman · " : "") + size + " · " + entry.Item1.When.ToLocalTime().ToString("dd MMM yyyy, HH:mm", CultureInfo.CurrentCulture);
            }
            catch (Exception ex)
            {
                // Any failure is logged under the reader-recent tag and leaves a fallback text
                // instead of a partial line.
                LocalDiagnostics.Record("reader-recent", ex);
                detail.Text = "Metadata belum dapat dibaca";
            }
        };

        /// <summary>
        /// Overwrites the single stage file in the output folder, so it holds only the latest stage
        /// name.
        /// </summary>
        private static void WriteFlickerStage(string output, string stage) => File.WriteAllText(Path.Combine(output, "flicker-stage.txt"), stage);

        /// <summary>
        /// Fields marked null! must be assigned before RecordFrame or ViewChanged is attached, or
        /// the first call throws.
        /// </summary>
        private sealed class FlickerRecorder(PdfReaderView view)
        {
            internal double peakPixels;
            internal int emptyFrames;
            internal int blankThumbnailFrames;
            internal List<object> frames = null!;
            internal Stopwatch clock = null!;
            internal UIElement[] beforeThumbnails = null!;
            internal UIElement[] beforeMarkers = null!;
            internal List<double> events = null!;

            internal void RecordFrame(object? sender, object e)
            {
                // Estimates rendered area as RenderWidth squared times the image's height-to-width
                // ratio, e.g. 1000 × 1000 × 700 / 500 = 1,400,000; the double cast keeps the
                // product in floating point.
                var pixels = view.pageSlots.Sum(p => (double)p.RenderWidth * p.RenderWidth * p.Image.Height / p.Image.Width);
                peakPixels = Math.Max(peakPixels, pixels);
                // All is true on an empty sequence, so a frame with no page slots also counts as
                // empty.
                if (view.pageSlots.All(p => p.Image.Source is null)) emptyFrames++;
                var thumbs = view.thumbnails.Children.OfType<Button>().Select(button => button.Content).OfType<StackPanel>().SelectMany(p => p.Children).OfType<Image>().ToArray();
                // Requires at least one thumbnail, so a list with no thumbnails is not counted as
                // blank.
                if (thumbs.Length > 0 && thumbs.All(p => p.Source is null)) blankThumbnailFrames++;
                // The stable flags compare current thumbnails and search markers with the starting
                // arrays by element and order.
                frames.Add(new
                {
                    ms = clock.Elapsed.TotalMilliseconds,
                    offset = view.viewport.VerticalOffset,
                    zoom = view.viewport.ZoomFactor,
                    active = view.searchResults.SelectedIndex,
                    page = view.pageIndex,
                    visibleBitmaps = view.pageSlots.Select((p, i) => (p, i)).Where(p => p.p.Image.Source is not null).Select(p => p.i).ToArray(),
                    pixels,
                    thumbs = view.thumbnails.Children.Count,
                    thumbstable = beforeThumbnails.SequenceEqual(view.thumbnails.Children),
                    markerstable = beforeMarkers.SequenceEqual(view.pageSlots.SelectMany(p => p.SearchOverlay.Children))
                });
            }

            internal void ViewChanged(object? sender, ScrollViewerViewChangedEventArgs e)
            {
                // Only settled offsets are logged; intermediate scroll steps are skipped.
                if (!e.IsIntermediate) events.Add(view.viewport.VerticalOffset);
            }
        }

        private Func<bool> SearchNavigationCurrent(int ticket, int navigation, string original, object pages, int index, float zoom) =>
            () => ticket == searchGeneration && navigation == searchNavigationGeneration && path == original && ReferenceEquals(pages, pageSlots) && searchResults.SelectedIndex == index && Visible && !suspended && Math.Abs(viewport.ZoomFactor - zoom) < 0.0001;

        private static EventHandler<ScrollViewerViewChangedEventArgs> SettleOnViewChanged(TaskCompletionSource settled) =>
            (_, e) =>
            {
                // TrySetResult lets later settled events pass without throwing once the task is
                // complete.
                if (!e.IsIntermediate) settled.TrySetResult();
            };

        private bool IsCurrentPath(string p) => p.Equals(path, StringComparison.OrdinalIgnoreCase);

        private async void SessionPickerChanged(object _, SelectionChangedEventArgs e)
        {
            // Ignores selection changes while the session list is being refreshed, and items
            // without a string tag.
            if (refreshingSession || sessionPicker.SelectedItem is not ComboBoxItem { Tag: string selected })
            {
                return;
            }
            await OpenAsync(selected, "");
            SetIdentity(selected, owner.readerResults.Contains(selected));
            RefreshSession(false);
        }

        private static Func<string, bool> ListedIn(List<string> files) => p => files.Contains(p, StringComparer.OrdinalIgnoreCase);

        private async void OpenWhenLoaded(string candidate)
        {
            await WaitLoadedAsync();
            // Skips the open if the reader was closed, already has a file, or became hidden while
            // waiting.
            if (explicitlyClosed || path is not null || !Visible)
            {
                return;
            }
            await OpenAsync(candidate, "");
            SetIdentity(candidate, owner.readerResults.Contains(candidate));
            RefreshSession(false);
        }

        private static void Check(List<string> report, bool condition, string label)
        {
            // Stops at the first failed condition, so the report lists only the checks that passed
            // before it.
            if (!condition) throw new InvalidOperationException(label);
            report.Add("PASS " + label);
        }
    }
}
