/*
 * Takes files dropped into the main window and routes them by the current screen: a single PDF for
 * the extract tool, extra PDFs for the merge list, PDFs split into per-page entries for the
 * organizer, or any matching files that open a tool from the empty panel. Each path skips items
 * without a local path or whose path starts with \\, and caps input at 50 files and 104857600
 * bytes (100 × 1024 × 1024). Guards on active, selected or visibility are checked again after
 * awaits, since the window can change while file properties load. ApiCrossGuard queues menu
 * commands on the dispatcher and refuses them while a job or import is running.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    private async Task TrySelectExtractPdfAsync(IEnumerable<IStorageItem> items)
    {
        if (active != null || selected?.Id != "extract") return;
        // Taking two items is enough to tell exactly one from several without enumerating the
        // whole drop.
        var picked = items.Take(2).ToArray();
        if (picked.Length != 1 || picked[0] is not StorageFile file || !file.FileType.Equals(".pdf", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(file.Path) || file.Path.StartsWith(@"\\", StringComparison.Ordinal)) { status.Text = "Pilih satu file PDF lokal."; return; }
        var props = await file.GetBasicPropertiesAsync();
        if (props.Size > 104857600) { status.Text = "PDF dibatasi 100 MB."; return; }
        // Checked again because the tool or job state may have changed while the size was being
        // read.
        if (active != null || selected?.Id != "extract") return;
        // Clearing first makes the dropped file replace any earlier selection and its password.
        password.Password = ""; files.Clear(); files.Add(file.Path);
    }
    private async Task TryAddPdfsAsync(IEnumerable<IStorageItem> items)
    {
        if (active != null || selected?.Id != "merge") return;
        var loaded = new List<string>();
        long loadedBytes = 0;
        // The running total starts from the current on-disk sizes of the files already listed.
        foreach (var existing in files) loadedBytes += new FileInfo(existing).Length;
        foreach (var file in items.OfType<StorageFile>())
        {
            // Duplicates are skipped case-insensitively against both the existing list and this
            // drop's pending batch.
            if (!file.FileType.Equals(".pdf", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(file.Path) || file.Path.StartsWith(@"\\", StringComparison.Ordinal) || files.Contains(file.Path, StringComparer.OrdinalIgnoreCase) || loaded.Contains(file.Path, StringComparer.OrdinalIgnoreCase)) continue;
            long nextBytes = loadedBytes;
            var props = await file.GetBasicPropertiesAsync();
            if (active != null || selected?.Id != "merge") return;
            if (files.Contains(file.Path, StringComparer.OrdinalIgnoreCase)) continue;
            // checked throws OverflowException if the unsigned size does not fit in a long.
            nextBytes = nextBytes + checked((long)props.Size);
            // Example: with 48 listed and 2 pending, a third candidate hits 50 and stops.
            // Returning here skips the final loop, so no file from this drop is added.
            if (files.Count + loaded.Count >= 50 || nextBytes > 104857600) { status.Text = "Maksimal 50 PDF dengan total 100 MB. File tambahan belum dimasukkan."; return; }
            loaded.Add(file.Path);
            loadedBytes = nextBytes;
        }
        // Files are added only after the whole drop has passed the checks.
        foreach (string path in loaded) files.Add(path);
        if (loaded.Count == 0) status.Text = "Tidak ada PDF baru. Pilih file PDF lokal yang belum ada dalam daftar.";
    }
    private async Task AcceptOrganizerFilesAsync(IEnumerable<IStorageItem> items)
    {
        if (active != null || importing || !organizerVisible) return;
        CancelOrganizerDrag();
        // importing blocks overlapping imports and the run button stays disabled until the finally
        // block.
        importing = true; run.IsEnabled = false; int rejected = 0;
        try
        {
            long loadedBytes = organizerSources.Sum(p => new FileInfo(p).Length);
            foreach (var item in items.Take(51))
            {
                if (!organizerVisible) return;
                if (item is not StorageFile file || string.IsNullOrEmpty(file.Path) || file.Path.StartsWith(@"\\", StringComparison.Ordinal) || !file.FileType.Equals(".pdf", StringComparison.OrdinalIgnoreCase)) { rejected++; continue; }
                if (organizerSources.Contains(file.Path, StringComparer.OrdinalIgnoreCase)) continue;
                try
                {
                    var props = await file.GetBasicPropertiesAsync();
                    long size = (long)props.Size;
                    // Files over the 50-source or 100 MB limit are counted as rejected rather than
                    // ending the import.
                    if (organizerSources.Count >= 50 || loadedBytes + size > 104857600) { rejected++; continue; }
                    // Loading the PDF supplies its page count; load failures land in the catch
                    // below and count as rejected.
                    var pdf = await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file);
                    if (!organizerVisible) return;
                    // Empty PDFs and any file that would push the organizer past 1000 pages are
                    // rejected.
                    if (pdf.PageCount == 0 || pageLayout.Count + pdf.PageCount > 1000) { rejected++; continue; }
                    SaveLayout();
                    // The new source's position in organizerSources is the index each of its page
                    // entries points to.
                    int index = organizerSources.Count;
                    organizerSources.Add(file.Path);
                    loadedBytes += size;
                    restartSourcePageCounts[file.Path] = (int)pdf.PageCount;
                    // Adds one layout entry per page, in document order.
                    for (int page = 0; page < pdf.PageCount; page++) pageLayout.Add(OrganizerPage.Create(index, page, 0));
                }
                catch (Exception) { rejected++; }
            }
            status.Text = rejected == 0 ? "PDF ditambahkan. Seret halaman untuk mengatur urutan." : $"{rejected} file ditolak: format, lokasi, terkunci/rusak, atau batas 50 file / 100 MB / 1000 halaman.";
        }
        catch (Exception) { status.Text = "Sumber tidak dapat dibaca. Periksa apakah file masih tersedia."; }
        finally { importing = false; if (organizerVisible) RefreshPageGrid(); }
    }
    private async Task AcceptEmptyInputsAsync(IEnumerable<IStorageItem> items)
    {
        // Captured so that after each await the code can detect that the panel was replaced.
        var tool = emptyTool; var panel = emptyPanel;
        // acceptingEmptyInput keeps a second drop from running while this one is still being
        // processed.
        if (tool == null || !tool.Available || active != null || importing || acceptingEmptyInput || panel?.IsLoaded != true || !body.Children.Contains(panel)) return;
        acceptingEmptyInput = true;
        try
        {
            var paths = new List<string>();
            ulong bytes = 0;
            foreach (var item in items.Take(51))
            {
                if (item is not StorageFile file || string.IsNullOrEmpty(file.Path) || file.Path.StartsWith(@"\\", StringComparison.Ordinal)) continue;
                var ext = file.FileType.ToLowerInvariant();
                // The images tool takes JPEG or PNG, word-pdf takes DOCX, and every other tool
                // takes PDF.
                bool supported = tool.Id == "images" ? ext is ".jpg" or ".jpeg" or ".png" : ext == (tool.Id == "word-pdf" ? ".docx" : ".pdf");
                if (!supported || paths.Contains(file.Path, StringComparer.OrdinalIgnoreCase)) continue;
                ulong next = bytes + (await file.GetBasicPropertiesAsync()).Size;
                if (panel != emptyPanel || !body.Children.Contains(panel)) return;
                if (next > 104857600 || paths.Count >= 50) { emptyNotice.Text = "Maksimal 50 file, total 100 MB."; return; }
                paths.Add(file.Path); bytes = next;
            }
            if (paths.Count == 0) { emptyNotice.Text = "Belum ada file dengan format yang sesuai."; return; }
            // Only merge, images and organize accept several files; the other tools need exactly
            // one.
            if (tool.Id is not ("merge" or "images" or "organize") && paths.Count != 1) { emptyNotice.Text = "Alat ini menerima satu dokumen. Pilih satu file saja."; return; }
            openingEmptyInput = true;
            if (tool.Id == "merge") DetachMergeEmptyDrop();
            try
            {
                if (tool.Id == "edit") await OpenEditorDocumentAsync(paths[0]);
                else if (tool.Id == "organize")
                {
                    // homeFiles gains each path it lacks, while chosenFiles receives every dropped
                    // path.
                    foreach (string path in paths) { if (!homeFiles.Contains(path)) homeFiles.Add(path); chosenFiles.Add(path); }
                    ShowOrganizer();
                }
                else
                {
                    ShowTool(tool); files.Clear(); foreach (string path in paths) files.Add(path);
                    status.Text = $"{files.Count} file siap. Periksa opsi dan pilih folder hasil.";
                }
            }
            finally { openingEmptyInput = false; }
        }
        finally { acceptingEmptyInput = false; }
    }
    /// <summary>
    /// Returns at once; the action runs later on the UI dispatcher, and any exception it throws is
    /// shown as a message dialog instead of propagating.
    /// </summary>
    private void ApiCrossGuard(Func<Task> action)
    {
        async Task RunGuardedAsync()
        {
            // Commands are refused while a tool job or an organizer import is in progress.
            if (active != null || importing)
            { await MenuMessageAsync("Pekerjaan sedang berjalan", "Tunggu hingga selesai atau gunakan tombol Batalkan pada halaman alat."); return; }
            try { await action(); }
            catch { await MenuMessageAsync("Perintah belum dapat dijalankan", "Coba kembali setelah menutup dialog lain. File asli tidak diubah oleh menu ini."); }
        }
        DispatcherQueue.TryEnqueue(async () => await RunGuardedAsync());
    }
}
