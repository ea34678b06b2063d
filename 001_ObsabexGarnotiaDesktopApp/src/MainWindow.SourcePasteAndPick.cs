/*
 * Gathers input files for the window's tools from the clipboard or a file picker, and either hands
 * them to a tool's accept method or writes their paths into the shared files list. Each paste path
 * reads the clipboard, requires storage items rather than text or a bitmap, and reports an
 * unreadable clipboard through status text. Pickers are bound to the window handle before they are
 * shown. Most entry points return at once while active is set, and some also while importing is
 * set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow
{
    /// <summary>
    /// Returns silently while active is set. Checking which pasted items are usable is left to
    /// AcceptRemoveDropAsync.
    /// </summary>
    private async Task PasteRemoveFiles()
    {
        if (active != null)
        {
            return;
        }

        try
        {
            DataPackageView content = Clipboard.GetContent();
            // Checking the format first stops text or screenshot content before the async item
            // read, and gives a specific hint instead of the generic clipboard error.
            if (!content.Contains(StandardDataFormats.StorageItems))
            {
                status.Text = "Salin file PDF dari File Explorer, bukan teks atau screenshot.";
                return;
            }

            await AcceptRemoveDropAsync(await content.GetStorageItemsAsync());
        }
        catch (Exception)
        {
            status.Text = "Clipboard tidak dapat dibaca.";
        }
    }

    private async Task PasteOrganizerFiles()
    {
        // Unlike the remove paste, this also returns while importing is set.
        if (active != null || importing)
        {
            return;
        }

        try
        {
            DataPackageView content = Clipboard.GetContent();
            if (!content.Contains(StandardDataFormats.StorageItems))
            {
                status.Text = "Salin PDF dari File Explorer, lalu tekan Ctrl+V.";
                return;
            }

            await AcceptOrganizerFilesAsync(await content.GetStorageItemsAsync());
        }
        catch (Exception)
        {
            status.Text = "Clipboard tidak dapat dibaca.";
        }
    }

    private async Task PasteFiles()
    {
        // The property pattern also covers a null selected, so no tool or an unavailable tool ends
        // the paste.
        if (active != null || selected is not { Available: true })
        {
            return;
        }

        // The word-pdf tool is sent to PasteWordAsync, which has its own DOCX-specific message.
        if (selected.Id == "word-pdf")
        {
            await PasteWordAsync();
            return;
        }

        try
        {
            DataPackageView content = Clipboard.GetContent();
            if (!content.Contains(StandardDataFormats.StorageItems))
            {
                status.Text = "Salin file dari File Explorer, bukan teks atau screenshot.";
                return;
            }

            bool images = selected.Id == "images";
            IReadOnlyList<IStorageItem> items = await content.GetStorageItemsAsync();
            // The extension is compared without regard to case, so ".PNG" matches. For example,
            // pasting three PDFs keeps only the first, and pasting 60 images keeps the first 50 in
            // clipboard order.
            StorageFile[] pasted = items
                .OfType<StorageFile>()
                .Where(file => images
                    ? file.FileType.ToLowerInvariant() is ".jpg" or ".jpeg" or ".png"
                    : file.FileType.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                .Take(images ? 50 : 1)
                .ToArray();
            if (pasted.Length == 0)
            {
                status.Text = "Tidak ada file dengan format yang sesuai.";
                return;
            }

            // Non-image tools replace the list with the single PDF; the images tool appends to
            // what is already there.
            if (!images) files.Clear();
            foreach (StorageFile file in pasted)
            {
                // The 50 cap applies to the whole list. With 45 paths already listed and 10
                // pasted, only 5 are added, and a duplicate path is skipped without using a slot.
                if (files.Count >= 50) break;
                if (!files.Contains(file.Path)) files.Add(file.Path);
            }
        }
        catch (Exception)
        {
            status.Text = "Clipboard tidak dapat dibaca.";
        }
    }

    private async Task PasteWordAsync()
    {
        try
        {
            DataPackageView content = Clipboard.GetContent();
            if (!content.Contains(StandardDataFormats.StorageItems))
            {
                status.Text = "Salin satu DOCX dari File Explorer, bukan teks.";
                return;
            }

            await AcceptWordDropAsync(await content.GetStorageItemsAsync());
        }
        catch (Exception)
        {
            status.Text = "Clipboard tidak dapat dibaca.";
        }
    }

    private async Task PickEmptyInputsAsync()
    {
        if (emptyTool is not { Available: true } || active != null || importing)
        {
            return;
        }

        // The mode is read once before any await, so the finally block resets the same flag that
        // was set here.
        bool mergeEmpty = PdfEmptyActive;
        if (mergeEmpty && (pickingMergeEmptyInput || messageOpen))
        {
            return;
        }

        // The flag blocks a second picker from opening in merge-empty mode while this one is open.
        if (mergeEmpty) pickingMergeEmptyInput = true;
        // Capturing the panel lets the code tell whether the empty panel was replaced while the
        // picker was open.
        Border? panel = emptyPanel;
        try
        {
            FileOpenPicker picker = new();
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
            if (emptyTool.Id == "images")
            {
                picker.FileTypeFilter.Add(".jpg");
                picker.FileTypeFilter.Add(".jpeg");
                picker.FileTypeFilter.Add(".png");
            }
            else picker.FileTypeFilter.Add(emptyTool.Id == "word-pdf" ? ".docx" : ".pdf");

            IReadOnlyList<StorageFile> pickedFiles = await picker.PickMultipleFilesAsync();
            // In merge-empty mode a cancelled pick returns here. In other modes an empty result
            // can still reach AcceptEmptyInputsAsync.
            if (mergeEmpty && pickedFiles.Count == 0)
            {
                return;
            }

            // Files are accepted only if the same panel is still loaded and still a child of body.
            if (ReferenceEquals(panel, emptyPanel) && panel is { IsLoaded: true } && body.Children.Contains(panel))
            {
                await AcceptEmptyInputsAsync(pickedFiles);
            }
        }
        catch (Exception)
        {
            // Errors are shown on the panel's notice rather than in status, and are dropped if
            // there is no notice.
            if (emptyNotice is not null)
            {
                emptyNotice.Text = "File tidak dapat dibuka. Coba kembali.";
            }
        }
        finally
        {
            // Runs on success, cancel and error alike, so the merge-empty picker can be opened
            // again.
            if (mergeEmpty) pickingMergeEmptyInput = false;
        }
    }

    private Task PickExtractFileAsync() => PickSinglePdfAsync(AcceptExtractFileAsync);

    /// <summary>
    /// Picks one PDF and hands it to the tool's accept step (extract and remove).
    /// </summary>
    private async Task PickSinglePdfAsync(Func<IEnumerable<IStorageItem>, Task> accept)
    {
        if (active != null)
        {
            return;
        }

        try
        {
            FileOpenPicker picker = new();
            picker.FileTypeFilter.Add(".pdf");
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
            StorageFile? file = await picker.PickSingleFileAsync();
            if (file is not null)
            {
                // The collection expression wraps the single file into the sequence the accept
                // step expects.
                await accept([file]);
            }
        }
        catch (Exception)
        {
            status.Text = "Pemilih file tidak dapat dibuka.";
        }
    }

    /// <summary>
    /// No active or importing guard here.
    /// </summary>
    private async Task PickFilesAsync()
    {
        try
        {
            FileOpenPicker picker = new();
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
            // With no selected tool, the filter falls back to PDF.
            string[] fileTypes = selected?.Id == "images"
                ? new[] { ".jpg", ".jpeg", ".png" }
                : selected?.Id == "word-pdf" ? new[] { ".docx" } : new[] { ".pdf" };
            foreach (string fileType in fileTypes) picker.FileTypeFilter.Add(fileType);

            IReadOnlyList<StorageFile> pickedFiles = await picker.PickMultipleFilesAsync();
            if (pickedFiles.Count == 0)
            {
                return;
            }

            if (selected?.Id == "word-pdf")
            {
                await AcceptWordDropAsync(pickedFiles);
                return;
            }

            if (selected?.Id == "merge")
            {
                await AcceptMergeFilesAsync(pickedFiles);
                return;
            }

            bool keepList = selected?.Id is "merge" or "images";
            // For images the new picks append; any other tool clears the list first.
            if (!keepList) files.Clear();
            foreach (StorageFile file in pickedFiles)
            {
                if (files.Count >= 50) break;
                if (selected?.Id == "merge" && files.Contains(file.Path)) continue;
                files.Add(file.Path);
                // For non-image tools the loop stops after the first file, so picking three PDFs
                // leaves one path.
                if (selected?.Id is not ("merge" or "images")) break;
            }

            // Invariant culture keeps the count's formatting independent of the user's locale.
            status.Text = string.Create(CultureInfo.InvariantCulture, $"{files.Count} file dipilih. Urutan daftar dipakai saat proses.");
        }
        catch (Exception)
        {
            status.Text = "Pemilih file tidak dapat dibuka. Coba kembali.";
        }
    }
}
