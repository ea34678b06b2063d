/*
 * Routes a home-screen tool request to the right workspace view and feeds it the documents chosen
 * on the home screen, and also accepts dropped files into the organizer. OpenToolAsync checks that
 * the selected files suit the tool, asks for one file when the tool takes a single PDF, then opens
 * the organizer, the editor or the generic tool view. The flags openingEmptyInput and messageOpen
 * are set around view switches and dialogs and are cleared in finally blocks. Failures are
 * recorded through LocalDiagnostics and then shown to the user as a menu message.
 */
#pragma warning disable CA1869, IDE1006, IDE0060, CA1001
using System.Linq;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Windowing;
using Microsoft.Win32;
using Obsabex.Garnotia.Distribution;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Graphics.Printing;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    private async Task OpenOnlineDownloadPageAsync()
    {
        try
        {
            // LaunchUriAsync can return false without throwing, so both that case and an exception
            // end in a message telling the user to open the page manually.
            if (!await Windows.System.Launcher.LaunchUriAsync(ReleaseInfo.DownloadPage))
                await MenuMessageAsync("Buka halaman unduhan", "Buka https://garnotia.example melalui browser Anda.");
        }
        catch (Exception error)
        {
            LocalDiagnostics.Record("online-download-page", error);
            await MenuMessageAsync("Halaman belum terbuka", "Buka https://garnotia.example melalui browser Anda.");
        }
    }

    private async Task AcceptDroppedFilesAsync(IEnumerable<string> paths)
    {
        // The flag is raised only while ShowOrganizer runs, and the finally clears it even if that
        // call throws.
        openingEmptyInput = true;
        try { ShowOrganizer(); }
        finally { openingEmptyInput = false; }
        var items = new List<IStorageItem>();
        // Only the first 50 paths are taken. A path that cannot be resolved updates the status
        // text and is skipped, so the organizer receives only the files that resolved.
        foreach (var path in paths.Take(50))
        {
            try { items.Add(await StorageFile.GetFileFromPathAsync(System.IO.Path.GetFullPath(path))); }
            catch { status.Text = "File contoh tidak tersedia."; }
        }
        await AcceptOrganizerFilesAsync(items);
    }

    private async Task OpenToolAsync(ToolCard tool)
    {
        try
        {
            // The request is ignored while a workspace is active, an import is running or a dialog
            // is open.
            if (active is null && !importing && !messageOpen)
        {
            CaptureWorkspaceContext();
            SaveToolDraft();
            if (!tool.Available)
            {
                ShowEmptyTool(tool);
                return;
            }
            // The result keeps homeFiles order and is filtered to the chosen paths.
            var selectedDocuments = homeFiles.Where(chosenFiles.Contains).ToArray();
            bool images = tool.Id == "images";
            // The images tool lowercases the extension, so "a.PNG" passes, and the PDF check
            // ignores case, so "B.PDF" passes. One file that does not match cancels the whole
            // open.
            if (selectedDocuments.Any(path => images
                ? System.IO.Path.GetExtension(path).ToLowerInvariant() is not (".jpg" or ".jpeg" or ".png")
                : !string.Equals(System.IO.Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase)))
            {
                await MenuMessageAsync("Jenis dokumen tidak sesuai",
                    images ? "Pilih JPG atau PNG di Beranda untuk alat ini. Dokumen Anda tetap tersedia."
                           : "Pilih dokumen PDF di Beranda untuk alat ini. Dokumen Anda tetap tersedia.");
                return;
            }
            var workspaceFiles = selectedDocuments;
            // Only merge, images and organize take several files. Three PDFs sent to any other
            // tool bring up the picker.
            bool chooseOne = workspaceFiles.Length > 1 && tool.Id is not ("merge" or "images" or "organize");
            if (chooseOne)
            {
                // Setting this makes other OpenToolAsync calls return early while the picker
                // dialog is shown.
                messageOpen = true;
                try
                {
                    var picker = new ComboBox { ItemsSource = workspaceFiles.Select(System.IO.Path.GetFileName).ToArray(), SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
                    var content = new StackPanel { Spacing = 12 };
                    content.Children.Add(Copy("Alat ini memakai satu PDF. Pilih dokumen; file lain tetap tersedia di Beranda.", 14));
                    content.Children.Add(picker);
                    var dialog = new ContentDialog { XamlRoot = root.XamlRoot, Title = "Pilih dokumen", Content = content, PrimaryButtonText = "Gunakan dokumen", CloseButtonText = "Batal", DefaultButton = ContentDialogButton.Close };
                    // Cancelling returns at once, and the finally still clears messageOpen.
                    if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
                    workspaceFiles = [workspaceFiles[picker.SelectedIndex]];
                }
                finally { messageOpen = false; }
            }
            if (tool.Id == "organize")
            {
                ShowOrganizer();
                return;
            }
            if (tool.Id == "edit")
            {
                if (workspaceFiles.Length == 1) await OpenEditorDocumentAsync(workspaceFiles[0]);
                else ShowLiveEditor(false);
                return;
            }
            openingEmptyInput = workspaceFiles.Length != 0;
            try
            {
                ShowTool(tool);
                // The tool's file list is replaced only when it differs, ignoring case. An empty
                // selection leaves the current list as it is.
                if (workspaceFiles.Length != 0 && !files.SequenceEqual(workspaceFiles, StringComparer.OrdinalIgnoreCase))
                {
                    files.Clear();
                    foreach (var workspaceFile in workspaceFiles) files.Add(workspaceFile);
                }
                if (workspaceFiles.Length != 0) status.Text = $"{workspaceFiles.Length} dokumen dipakai. File asli tidak berubah.";
            }
            finally
            {
                openingEmptyInput = false;
            }
        }
        }
        catch (Exception error)
        {
            LocalDiagnostics.Record("open-workspace-tool", error);
            await MenuMessageAsync("Alat belum dapat dibuka", "Dokumen di komputer tetap aman. Coba buka kembali dari Beranda.");
        }
    }
}
#pragma warning restore CA1869, IDE1006, IDE0060, CA1001
