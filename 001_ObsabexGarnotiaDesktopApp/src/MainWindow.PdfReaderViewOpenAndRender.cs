/*
 * Handles the ways a PDF reaches the reader view (clipboard paste, file picker) and saving a copy
 * of the open file into a chosen folder. It also renders a range of pages into image slots under
 * zoom and display scale limits. Renders are tied to a generation ticket and a caller check, so a
 * newer request makes older async work stop without touching the slots. Rendering across windows
 * is serialized through the shared MainWindow.RenderGate semaphore, and the outcome of each
 * operation is reported through Failure.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
namespace Obsabex.Garnotia.Desktop.App;
internal sealed partial class MainWindow : Window
{
    private sealed partial class PdfReaderView : IDisposable
    {
        internal async Task PasteAsync()
        {
            try
            {
                var content = Clipboard.GetContent();
                // Only storage items are handed to AcceptAsync; other clipboard formats are
                // ignored.
                if (content.Contains(StandardDataFormats.StorageItems))
                    await AcceptAsync(await content.GetStorageItemsAsync());
            }
            catch (Exception e) { Failure("reader-paste", e); }
        }

        internal async Task PickAsync()
        {
            if (busy || owner.messageOpen) return;
            var picker = new Windows.Storage.Pickers.FileOpenPicker();
            picker.FileTypeFilter.Add(".pdf");
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(owner));
            try
            {
                var file = await picker.PickSingleFileAsync();
                // Visible is checked again because the view may have been hidden while the picker
                // was open.
                if (file != null && Visible) await OpenAsync(file.Path, "");
            }
            catch (Exception e) { Failure("reader-pick", e); }
        }

        private async Task BrowseAsync()
        {
            if (path == null || busy) return;
            // The current path is captured before the await, so the copy uses the file that was
            // open when browsing began.
            var boundary = path;
            busy = true;
            UpdateControls();
            try
            {
                var picker = new Windows.Storage.Pickers.FolderPicker();
                picker.FileTypeFilter.Add("*");
                WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(owner));
                if (await picker.PickSingleFolderAsync() is { } inputs)
                {
                    await CopyAsync(boundary, inputs);
                    notice.Text = "Salinan tersimpan. File asli tidak ditimpa.";
                }
            }
            catch (Exception e) { Failure("reader-copy", e); }
            finally { busy = false; UpdateControls(); }
        }

        private async Task RenderAsync(int first, int last, int ticket, bool prepareNavigation, Func<bool> stillCurrent)
        {
            // Work is stale once the caller's check fails or a newer generation has started.
            bool current() => stillCurrent() && generation == ticket;
            // Document, slots and zoom are read once, so one pass never mixes values that change
            // during its awaits.
            var pdf = document; var pages = pageSlots; var scale = viewport.ZoomFactor;
            if (!current()) return;
            const double renderPixels = 8_000_000;
            double perPage = renderPixels / (last - first + 1);
            // Slots in the previously retained range keep their bitmaps, so the screen stays
            // filled until this pass finishes.
            for (int i = 0; i < pages.Length; i++) if ((i < first || i > last) && (i < retainedRange.Item1 || i > retainedRange.Item2))
                { if (pages[i].Image.Source != null) bitmapEvictions++; pages[i].Image.Source = null; pages[i].RenderWidth = 0; }
            try
            {
                foreach (int pageIndex in Enumerable.Range(first, last - first + 1).OrderBy(i => Math.Abs(i - first)))
                {
                    var slot = pages[pageIndex];
                    double heightRatio = slot.Image.Height / slot.Image.Width;
                    double widthPixels = slot.Image.Width * scale * (View.XamlRoot?.RasterizationScale ?? 1);
                    // Example: four pages give 2,000,000 pixels each; a 600×800 slot at zoom 1 and
                    // scale 1.5 gives 900, capped by 3200/1.333=2400 and √1,500,000≈1225, so 900.
                    uint requestedWidth = (uint)Math.Max(1, Math.Min(Math.Min(Math.Max(320, widthPixels), 3200 / Math.Max(1, heightRatio)), Math.Sqrt(perPage / heightRatio)));
                    // A slot already rendered at this width is skipped.
                    if (slot.Image.Source != null && slot.RenderWidth == requestedWidth) continue;
                    await MainWindow.RenderGate.WaitAsync();
                    try
                    {
                        if (!current()) return;
                        using var page = pdf.GetPage((uint)pageIndex);
                        using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
                        pageRenderRequests++;
                        await page.RenderToStreamAsync(stream, new() { DestinationWidth = requestedWidth });
                        stream.Seek(0); var bitmap = new BitmapImage(); await bitmap.SetSourceAsync(stream);
                        // Checked again after the async decode, so a stale bitmap is never
                        // assigned.
                        if (!current()) return;
                        slot.Image.Source = bitmap; slot.RenderWidth = requestedWidth;
                    }
                    finally { MainWindow.RenderGate.Release(); }
                }
                // Navigation-preparation passes stop here and leave the retained range and
                // thumbnails unchanged.
                if (!current() || prepareNavigation) return;
                renderedZoom = scale;
                retainedRange = (first, last);
                for (int i = 0; i < pages.Length; i++) if (i < first || i > last)
                {
                    if (pages[i].Image.Source != null) bitmapEvictions++;
                    pages[i].Image.Source = null; pages[i].RenderWidth = 0;
                }
                await DrawThumbnailsAsync(ticket);
            }
            catch (Exception e) { if (ticket == generation) Failure("reader-render", e); }
        }

        private async Task RefreshLandingDefaultAsync(int request)
        {
            var status = await Task.Run<PdfAssociation.DefaultStatus>(PdfAssociation.QueryStatus);
            // The status is applied only for the latest request and while the landing view is
            // loaded.
            if (request == defaultStatusGeneration && landing?.IsLoaded == true)
                ApplyLandingDefault(status);
        }
    }
    private sealed record RestartWork(string Name, string Tool, Action Review, string Reason = "Pengaturan atau susunan hasil belum disimpan");
    private sealed partial record FolderPreference(string DefaultFolder);
}
