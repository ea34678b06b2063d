/*
 * Holds two groups of window code: helpers that check the native notes dialog and save images of
 * it, and the input handlers of the remove tool. Pass adds a line to a report when its check holds
 * and throws when it fails, so the first failed check ends the run. FindOpenDialogAsync and
 * CapturePanelAsync use the shared root element to find the open dialog and render it to PNG.
 * Picking, pasting and dropping a file all hand the file to the remove tool's loading code, and
 * text edits are applied unless removeUpdating is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using Windows.Storage;
using Panel = Microsoft.UI.Xaml.Controls.Panel;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    private static void Pass(List<string> report, bool value, string label)
    {
        if (!value) throw new InvalidOperationException(label);
        report.Add("PASS " + label);
    }

    private async Task<ContentDialog> FindOpenDialogAsync()
    {
        // Polls 30 times with a 100 ms wait between tries, giving the three seconds named in the
        // exception, and refreshes layout before each search of the open popups.
        for (var attempt = 0; attempt < 30; attempt++)
        {
            root.UpdateLayout();
            var dialog = VisualTreeHelper.GetOpenPopupsForXamlRoot(root.XamlRoot)
                .SelectMany(p => Descendants(p.Child)).OfType<ContentDialog>().FirstOrDefault();
            if (dialog is not null) return dialog;
            await Task.Delay(100);
        }
        throw new InvalidOperationException("Native notes dialog did not open within three seconds.");
    }

    private async Task SettleAsync()
    {
        await Task.Delay(350);
        root.UpdateLayout();
    }

    private async Task CapturePanelAsync(List<string> report, string output, ContentDialog dialog, string name)
    {
        await SettleAsync();
        // Looks up the element named BackgroundElement inside the dialog's visual tree; First
        // throws if no element has that name.
        var panel = Descendants(dialog).OfType<FrameworkElement>().First(e => e.Name == "BackgroundElement");
        // The panel passes only if both its width and its height fit within the root element.
        Pass(report, panel.ActualWidth <= root.ActualWidth && panel.ActualHeight <= root.ActualHeight, "panel within viewport " + name);
        var bitmap = new RenderTargetBitmap();
        await bitmap.RenderAsync(panel);
        var pixels = await bitmap.GetPixelsAsync();
        var folder = await StorageFolder.GetFolderFromPathAsync(output);
        var file = await folder.CreateFileAsync(name + ".png", CreationCollisionOption.ReplaceExisting);
        using var stream = await file.OpenAsync(FileAccessMode.ReadWrite);
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
        // The pixels are written as premultiplied BGRA8 at 96 DPI, and any existing file with the
        // same name is replaced.
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)bitmap.PixelWidth,
            (uint)bitmap.PixelHeight, 96, 96, pixels.ToArray());
        await encoder.FlushAsync();
    }

    private static async Task UnlockAsync(PdfReaderView reader, PasswordBox secret, string input)
    {
        var password = secret.Password;
        // The password box is cleared before the open call, so the typed text is gone from the box
        // even if OpenAsync throws.
        secret.Password = "";
        await reader.OpenAsync(input, password);
    }

    private static void NotifyDisplayed(Action? displayed) => displayed?.Invoke();

    private static void RequestDetail(ref bool requestDetail, ContentDialog? dialog)
    {
        // Sets the caller's flag through ref and then closes the dialog if one was passed.
        requestDetail = true;
        dialog?.Hide();
    }

    private Task PickRemoveFileAsync() => PickSinglePdfAsync(AcceptRemoveDropAsync);

    /// <summary>
    /// The remove tool's paste is PasteRemoveFiles (MainWindow.SourcePasteAndPick.cs).
    /// </summary>
    private Task PasteRemoveFileAsync() => PasteRemoveFiles();

    private async void OnPickRemoveFile(object _, RoutedEventArgs __) => await PickRemoveFileAsync();

    private async void OnPasteRemoveFile(object _, RoutedEventArgs __) => await PasteRemoveFileAsync();

    private async void OnRefreshRemoveSource(object _, RoutedEventArgs __)
    {
        // Skips the reload when the preview already has items and removeSource matches the first
        // file, ignoring case.
        if (removeCount > 0 && string.Equals(removeSource, files.FirstOrDefault(), StringComparison.OrdinalIgnoreCase)) return;
        await LoadRemovePreviewAsync();
    }

    /// <summary>
    /// Offers a copy only while active is null and the drag carries storage items; otherwise the
    /// drop is refused.
    /// </summary>
    private void OnRemoveDragOver(object _, DragEventArgs e) =>
        e.AcceptedOperation = active is null && e.DataView.Contains(StandardDataFormats.StorageItems)
            ? DataPackageOperation.Copy
            : DataPackageOperation.None;

    private async void OnRemoveDrop(object _, DragEventArgs e)
    {
        e.Handled = true;
        // The deferral keeps the drop pending during the awaits, and finally completes it even
        // when reading the items fails.
        var deferral = e.GetDeferral();
        try
        {
            if (e.DataView.Contains(StandardDataFormats.StorageItems))
            {
                var items = await e.DataView.GetStorageItemsAsync();
                await AcceptRemoveDropAsync(items);
            }
        }
        catch (Exception)
        {
            // Any failure while reading or accepting the items is shown as a status message
            // instead of being thrown from this async void handler.
            status.Text = "File tidak dapat dibaca. Pilih satu PDF lokal.";
        }
        finally
        {
            deferral.Complete();
        }
    }

    private void OnRemoveTextChanged(object _, TextChangedEventArgs __)
    {
        // removeUpdating stops text changes from being applied again while it is set.
        if (!removeUpdating) ApplyRemoveText();
    }

    private void OnClearRemoveSelection(object _, RoutedEventArgs __)
    {
        removeSelection.Clear();
        SyncRemoveSelection();
    }
}
