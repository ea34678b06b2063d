/*
 * Brings PDF files into the window and renders their page thumbnails. Files dropped on the empty
 * panel go to AcceptEmptyInputsAsync. The merge list can be moved into the page organizer as one
 * page entry per source page. Message dialogs are shown here, and a history entry's folder can be
 * opened. The shared flags messageOpen and importing stop dialogs and imports from overlapping.
 * Preview rendering runs one call at a time through RenderGate and reuses loaded documents from a
 * small cache keyed by path.
 */
using Windows.ApplicationModel.DataTransfer;
using Windows.Data.Pdf;
using Windows.Storage.FileProperties;
using Windows.Storage.AccessCache;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI;
using WinRT.Interop;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.Media.Ocr;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Graphics;

namespace Obsabex.Garnotia.Desktop.App;

sealed partial class MainWindow : Window
{
    async void FileDropped(object sender, DragEventArgs e)
    {
        if (!PdfEmptyActive || !e.DataView.Contains(StandardDataFormats.StorageItems)) return;
        // The panel is captured before any await, so later steps act only if emptyPanel is still
        // that same instance and the empty state is still active.
        e.Handled = true; SetMergeEmptyDragHighlight(false); var target = emptyPanel;
        // The deferral keeps the drop operation open across the awaits, and the finally block
        // completes it on success or failure.
        var deferral = e.GetDeferral(); try { var items = await e.DataView.GetStorageItemsAsync(); if (PdfEmptyActive && ReferenceEquals(target, emptyPanel)) await AcceptEmptyInputsAsync(items); }
        catch { if (PdfEmptyActive && ReferenceEquals(target, emptyPanel) && emptyNotice != null) emptyNotice.Text = "File tidak dapat dibaca."; }
        finally { deferral.Complete(); }
    }
    async Task OpenHistoryFolderAsync(string path)
    { try { var folder = await StorageFolder.GetFolderFromPathAsync(System.IO.Path.GetDirectoryName(path)!); await Windows.System.Launcher.LaunchFolderAsync(folder); } catch (Exception ex) { LocalDiagnostics.Record("history-folder", ex); SetHistoryNotice("Folder tidak ditemukan. File mungkin sudah dipindahkan."); } }
    async Task ReimportFromOrganizerHistoryAsync()
    {
        // Nothing happens if an import or dialog is already running, active is set, or the merge
        // list is empty.
        if (active != null || importing || messageOpen || files.Count == 0) return;
        // An existing organizer layout would be replaced, so the user must confirm first, with
        // messageOpen set so no other dialog opens meanwhile.
        if (pageLayout.Count > 0)
        {
            messageOpen = true;
            try
            {
                if (await ShowOrganizerTransferConfirmation() != ContentDialogResult.Primary) return;
            }
            finally
            { messageOpen = false; }
        }
        var sources = files.ToArray(); var pages = new List<OrganizerPage>(); importing = true;
        try
        {
            long totalBytes = 0;
            for (var documentIndex = 0; documentIndex < sources.Length; documentIndex++)
            {
                totalBytes += new System.IO.FileInfo(sources[documentIndex]).Length;
                // The 100 MB cap counts all sources together, so two 60 MB files fail on the
                // second one and end up in the catch block.
                if (totalBytes > 104857600L) throw new InvalidOperationException();
                var organizerFile = await StorageFile.GetFileFromPathAsync(sources[documentIndex]);
                // The single password field is used for every source document.
                PdfDocument doc = password.Password.Length == 0 ? await PdfDocument.LoadFromFileAsync(organizerFile) : await PdfDocument.LoadFromFileAsync(organizerFile, password.Password);
                // The 1000-page cap is also a running total across documents.
                if (pages.Count + doc.PageCount > 1000) throw new InvalidOperationException();
                // Each page takes its source file's merge rotation, or the default value when none
                // is stored.
                for (var p = 0; p < (int)doc.PageCount; p++) pages.Add(OrganizerPage.Create(documentIndex, p, mergeAngles.GetValueOrDefault(sources[documentIndex])));
            }
            // Organizer state is replaced only after every source has loaded, so a failure leaves
            // the previous layout untouched.
            SaveToolDraft();
            pageLayout.Clear(); pageLayout.AddRange(pages); organizerSources.Clear(); organizerSources.AddRange(sources); organizerThumbnails.Clear(); layoutUndo.Clear(); layoutRedo.Clear();
            // Sources are added to homeFiles only if not already present, while chosenFiles is
            // rebuilt in source order.
            chosenFiles.Clear(); foreach (var sourcePath in sources) { if (!homeFiles.Contains(sourcePath)) homeFiles.Add(sourcePath); chosenFiles.Add(sourcePath); }
            importing = false; ShowOrganizer();
        }
        catch (Exception ex)
        {
            LocalDiagnostics.Record("merge-organizer-transfer", ex);
            status.Text = "Dokumen belum dapat dibuka di Atur halaman. Periksa kata sandi dan batas 100 MB / 1000 halaman. Daftar Gabung PDF tetap tersedia.";
        }
        finally { importing = false; }
    }
    /// <summary>
    /// If a dialog is already open this returns at once, so the message is dropped rather than
    /// queued.
    /// </summary>
    async Task ShowMessageAsync(string title, string message)
    { if (messageOpen) return; messageOpen = true; try { await new ContentDialog { XamlRoot = root.XamlRoot, Title = title, Content = message, CloseButtonText = "Tutup" }.ShowAsync(); } catch (Exception ex) { LocalDiagnostics.Record("message-dialog", ex); } finally { messageOpen = false; } }
    async Task<ImageSource?> LoadPagePreviewAsync(int source, int page)
    {
        // The gate is released in finally, so an exception cannot leave later renders blocked.
        await RenderGate.WaitAsync();
        try
        {
            var path = organizerSources[source];
            var (file, properties) = await OpenPreviewStorageAsync(path);
            if (properties.Size > 104857600UL) return null;
            // A cached document is reused only while the file's modified time and size both match.
            if (!PreviewDocuments.TryGetValue(path, out var cached) || cached.Modified != properties.DateModified || cached.Size != properties.Size)
            {
                var document = password.Password.Length == 0 ? await PdfDocument.LoadFromFileAsync(file) : await PdfDocument.LoadFromFileAsync(file, password.Password);
                // The cache holds at most two documents; adding a third path clears both entries
                // first.
                if (PreviewDocuments.Count >= 2) PreviewDocuments.Clear();
                cached = (properties.DateModified, properties.Size, document);
                PreviewDocuments[path] = cached;
            }
            // Casting to uint turns a negative page such as -1 into 4294967295, so it fails the
            // bounds check.
            if (cached.Document.PageCount is 0 or > 1000 || (uint)page >= cached.Document.PageCount) return null;
            using var rendered = cached.Document.GetPage((uint)page);
            using var rendering = new InMemoryRandomAccessStream();
            await rendered.RenderToStreamAsync(rendering, new PdfPageRenderOptions { DestinationWidth = 240 });
            // The stream is rewound so the bitmap reads from the start of the rendered image.
            rendering.Seek(0);
            var bitmap = new BitmapImage(); await bitmap.SetSourceAsync(rendering); return bitmap;
        }
        catch (Exception) { return null; }
        finally { RenderGate.Release(); }
    }
}
