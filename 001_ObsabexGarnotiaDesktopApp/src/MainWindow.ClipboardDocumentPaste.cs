/*
 * Routes a paste of copied files to whichever screen is showing: the merge-empty tool, live
 * editor, PDF reader, result card, empty tool panel, organizer, a selected tool's workspace, or
 * Home. PasteDocument is the entry point. It blocks re-entry through the pastingDocument and
 * messageOpen flags, refuses while other work runs, and picks one target by checking screens in a
 * fixed priority order. Each Paste helper rereads the clipboard, requires storage items and passes
 * them on to an accept or receive method. A helper reports failures in its own screen's notice
 * area and does not throw.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;

namespace Obsabex.Garnotia.Desktop.App;

sealed partial class MainWindow : Window
{
    async Task PasteDocument()
    {
        // Returns silently while a dialog is open or another paste is running, so repeated Ctrl+V
        // presses cannot stack dialogs or overlapping pastes.
        if (messageOpen || pastingDocument) return;
        if (active != null || importing || liveEditor?.Working == true)
        {
            await MenuMessageAsync("Pekerjaan sedang berjalan", "Tunggu hingga selesai atau batalkan proses sebelum menempel dokumen baru.");
            return;
        }
        // The finally block clears this flag on every exit path, including the early returns and
        // exceptions.
        pastingDocument = true;
        try
        {
            // Checked before the clipboard format test, so the merge-empty tool shows its own
            // notice when the clipboard holds text.
            if (MergeEmptyActive)
            {
                await PasteEmptyToolAsync();
                return;
            }
            var clipboard = Clipboard.GetContent();
            if (!clipboard.Contains(StandardDataFormats.StorageItems))
            {
                await MenuMessageAsync("Tidak ada file untuk ditempel", "Salin dokumen dari File Explorer, lalu tekan Ctrl+V. Teks dapat ditempel langsung di kotak ketik.");
                return;
            }
            if (liveEditor?.Visible == true)
            {
                await liveEditor.PasteOrganizerFilesAsync();
                return;
            }
            if (pdfReader?.Visible == true)
            {
                await pdfReader.PasteAsync();
                return;
            }
            // The checks run in priority order and the first match wins. For example, while the
            // live editor is visible, the result card is never consulted.
            if (latestResultCard?.IsLoaded == true)
            {
                // Held true while the dialog is up, so a second paste returns at the guard. It is
                // cleared even when the user cancels.
                messageOpen = true;
                try
                {
                    var replace = await new ContentDialog { XamlRoot = root.XamlRoot, Title = "Mulai dengan dokumen baru?", Content = "Hasil sebelumnya tetap tersimpan. Dokumen dari clipboard akan dibuka di Beranda untuk memilih alat.", PrimaryButtonText = "Lanjutkan", CloseButtonText = "Batal", DefaultButton = ContentDialogButton.Close }.ShowAsync();
                    if (replace != ContentDialogResult.Primary) return;
                }
                finally { messageOpen = false; }
                ShowHome(); await PasteHomeAsync(); return;
            }
            // If the selected tool is unavailable while its empty panel is loaded, the user gets a
            // message and nothing is pasted.
            if (emptyPanel?.IsLoaded == true && selected != null && !selected.Available)
            {
                await MenuMessageAsync("Alat belum tersedia", "Pilih alat yang sudah aktif untuk mengolah dokumen.");
                return;
            }
            if (emptyPanel?.IsLoaded == true) { await PasteEmptyToolAsync(); return; }
            if (organizerVisible) { await PasteOrganizerFiles(); return; }
            if (toolWorkspace?.IsLoaded == true && selected?.Available == true)
            {
                if (selected.Id == "merge") await PasteMergeAsync();
                else if (selected.Id == "remove") await PasteRemoveFileAsync();
                else if (selected.Id == "extract") await PasteExtractFileAsync();
                else await PasteFiles();
                return;
            }
            // This is the fallback for any other state. Home is shown only if it isn't already
            // loaded.
            if (!homeEntries.IsLoaded) ShowHome();
            await PasteHomeAsync();
        }
        catch (Exception error)
        {
            // The error is logged before the message is shown. The await here completes before the
            // finally clears pastingDocument.
            LocalDiagnostics.Record("paste-document", error);
            await MenuMessageAsync("Dokumen belum dapat ditempel", "Coba salin file kembali dari File Explorer atau gunakan Buka / pilih dokumen.");
        }
        finally { pastingDocument = false; }
    }

    async Task PasteEmptyToolAsync()
    {
        // The panel is captured before the awaits. After the clipboard read, the items are
        // accepted only if that same panel is still current, loaded and inside body; otherwise
        // they are dropped.
        var panel = emptyPanel;
        try
        {
            var content = Clipboard.GetContent();
            if (!content.Contains(StandardDataFormats.StorageItems))
            {
                if (emptyNotice != null) emptyNotice.Text = "Salin file dari File Explorer, bukan teks atau screenshot.";
                return;
            }
            var items = await content.GetStorageItemsAsync();
            if (panel == emptyPanel && panel?.IsLoaded == true && body.Children.Contains(panel))
                await AcceptEmptyInputsAsync(items);
        }
        catch (Exception)
        {
            if (emptyNotice != null) emptyNotice.Text = "Clipboard tidak dapat dibaca.";
        }
    }

    async Task PasteExtractFileAsync()
    {
        // Skips silently while an operation is active, with no status text.
        if (active != null) return;
        try
        {
            var content = Clipboard.GetContent();
            if (!content.Contains(StandardDataFormats.StorageItems))
            {
                status.Text = "Salin file PDF dari File Explorer, bukan teks atau screenshot.";
                return;
            }
            var items = await content.GetStorageItemsAsync();
            await AcceptExtractFileAsync(items);
        }
        catch (Exception)
        {
            status.Text = "Clipboard tidak dapat dibaca.";
        }
    }

    async Task PasteHomeAsync()
    {
        try
        {
            var content = Clipboard.GetContent();
            if (!content.Contains(StandardDataFormats.StorageItems))
            {
                HomeNotice("Salin file dari File Explorer, bukan teks atau gambar screenshot, lalu tempel di sini.");
                return;
            }
            var items = await content.GetStorageItemsAsync();
            await ReceiveHomeFilesAsync(items);
        }
        catch (Exception)
        {
            // This catch also covers failures inside ReceiveHomeFilesAsync, not only clipboard
            // reads.
            HomeNotice("Clipboard tidak dapat dibaca. Gunakan Pilih file.");
        }
    }

}
