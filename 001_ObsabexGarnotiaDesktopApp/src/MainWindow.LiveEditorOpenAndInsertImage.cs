/*
 * Opens a local PDF into the live editor and adds PNG/JPG images to the current page, enforcing
 * size, page and pixel limits before any state changes. A PDF goes through path checks, a held
 * read lock, a worker metadata probe and a WinRT load, and only then replaces the old document and
 * resets the draft state. The clipboard and file-picker entry points both feed OpenAsync. Images
 * keep their own read-locked stream alongside a scaled preview.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Obsabex.Garnotia.LocalPdf;
using WinRT.Interop;
using Windows.ApplicationModel.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Data.Pdf;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI;

namespace Obsabex.Garnotia.Desktop.App;
internal sealed partial class MainWindow : Window {
    // All editor files are owned by one object. Moving into the editor opens the source PDF/image once;
    // replacing or closing it must close those handles before Windows can reliably remove temporary work.
    private sealed partial class LiveEditor {
        /// <summary>
        /// Returns silently while busy, while a dialog is open, or when the same path is already
        /// loaded (case-insensitive), so repeated clicks do nothing. A dirty draft needs
        /// confirmation, and messageOpen blocks reentry while the dialog is up. UNC paths, non-.pdf
        /// names and files over 100 MB throw into the catch below. During the worker probe,
        /// owner.active holds the token source, which is cleared afterwards.
        /// </summary>
        public async Task OpenAsync(string input) { try { input = Path.GetFullPath(input); } catch (Exception) { notice.Text = "Lokasi PDF tidak valid."; return; } if (Working || owner.messageOpen || string.Equals(path, input, StringComparison.OrdinalIgnoreCase)) return; if (Dirty) { owner.messageOpen = true; try { if (await new ContentDialog { XamlRoot = owner.root.XamlRoot, Title = "Ganti dokumen?", Content = "Draf editor yang belum disimpan akan dibuang. File asli tetap aman.", PrimaryButtonText = "Buang draf dan buka", CloseButtonText = "Batal", DefaultButton = ContentDialogButton.Close }.ShowAsync() != ContentDialogResult.Primary) return; } finally { owner.messageOpen = false; } } FileStream? probeLock = null; busy = true; Refresh(); try { if (!Path.IsPathFullyQualified(input) || input.StartsWith("\\\\", StringComparison.Ordinal) || !Path.GetExtension(input).Equals(".pdf", StringComparison.OrdinalIgnoreCase)) throw new IOException(); probeLock = new FileStream(input, FileMode.Open, FileAccess.Read, FileShare.Read); if (probeLock.Length > 104857600) throw new IOException(); using var check = new CancellationTokenSource(); owner.active = check;
        // Cheap PDFium metadata probe first: encrypted, malformed, or oversized documents stop
        // before C# allocates another full-document stream and before WinRT parses preview pages.
        PdfReply probe; try { probe = await WorkerClient.RunAsync(new("edit-check", [input], Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.pdf"), "", "", 90, 20, "", "", null, null, null, "original"), check.Token); } finally { owner.active = null; } if (!probe.Success || probe.PageSizes == null) { notice.Text = probe.Message; busy = false; Refresh(); return; } var file = await StorageFile.GetFileFromPathAsync(input); PdfDocument document = await PdfDocument.LoadFromFileAsync(file); if (document.PageCount == 0 || document.PageCount > 1000 || document.IsPasswordProtected || probe.PageSizes.Length != document.PageCount) throw new IOException();
        // Runs only after both the probe and the WinRT load have passed. probeLock moves into
        // sourceLock and is set to null, so the finally block does not dispose the lock the editor
        // now owns. Undo/redo history, marks and selection reset, and savedState matches the fresh
        // state.
        ReleaseFiles(); sourceLock = probeLock; probeLock = null; pdf = document; path = input; pageSizes = probe.PageSizes; pageReady = false; background.Source = null; resultButton.Visibility = Visibility.Collapsed; lastResult = null; marks.Clear(); past.Clear(); future.Clear(); savedState = State; chosen = -1; page = 0; InstallEditorPages(); filename.Text = Path.GetFileName(input); notice.Text = "PDF siap · Pilih Edit teks asli atau tambahkan objek. Draf tetap tersedia saat berpindah menu.";
        } catch (Exception exception) { LocalDiagnostics.Record("editor-open", exception); notice.Text = "PDF belum dapat dibuka. Gunakan PDF lokal tanpa kata sandi, maksimal 100 MB / 1000 halaman. Draf lama tetap tersedia."; } finally { probeLock?.Dispose(); busy = false; }
        // Runs after both success and the caught failure, so a failed open re-renders the previous
        // draft on its current page. The early returns above skip it.
        await RenderAsync(page, true, true); BuildProperties(); Refresh(); }

        /// <summary>
        /// Works only when the clipboard holds storage items. Any exception while reading it
        /// becomes a single notice.
        /// </summary>
        public async Task PasteOrganizerFilesAsync() { if (Working) return; HideSaveScreen(); try { var content = Clipboard.GetContent(); if (!content.Contains(StandardDataFormats.StorageItems)) { notice.Text = "Salin satu file PDF dari File Explorer."; return; } await OpenFromClipboardAsync(await content.GetStorageItemsAsync()); } catch (Exception) { notice.Text = "Clipboard belum dapat dibaca."; } }
        public async Task PickAsync() {
            if (Working || owner.messageOpen) return; picking = true;
            try {
                // The picker must be initialized with the window handle before it is shown.
                // picking is cleared once it returns, before OpenAsync runs, and a cancelled pick
                // opens nothing.
                var picker = new FileOpenPicker(); InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(owner)); picker.FileTypeFilter.Add(".pdf"); var file = await picker.PickSingleFileAsync(); picking = false; if (file != null) await OpenAsync(file.Path);
            } catch (Exception) { notice.Text = "Pemilih PDF tidak dapat dibuka. Coba kembali."; } finally { picking = false; }
        }
        /// <summary>
        /// When testImage is given, the picker is skipped and that path is loaded directly. The
        /// kept stream also checks the combined total. For example, a 95 MB PDF plus a 6 MB image
        /// comes to 101 MB and is rejected.
        /// </summary>
        public async Task InsertImageAsync(string? testImage = null) { if (!pageReady || Working || images.Count >= 20) { notice.Text = "Buka PDF terlebih dahulu. Maksimal 20 gambar per draf."; return; } picking = true; Refresh(); FileStream? length = null; try { StorageFile? file; if (testImage == null) { var picker = new FileOpenPicker(); InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(owner)); foreach (var ext in new[] { ".png", ".jpg", ".jpeg" }) picker.FileTypeFilter.Add(ext); file = await picker.PickSingleFileAsync(); } else file = await StorageFile.GetFileFromPathAsync(testImage); if (file == null) return; if (file.Path.StartsWith("\\\\", StringComparison.Ordinal)) throw new IOException(); length = new FileStream(file.Path, FileMode.Open, FileAccess.Read, FileShare.Read); if (length.Length > 10485760 || length.Length + (sourceLock?.Length ?? 0) + images.Sum(i => i.Item2.Length) > 104857600) throw new IOException();
        // The ulong cast keeps width times height from overflowing uint; 70000×70000 is 4.9
        // billion. Images with several frames or zero size are refused.
        using var stream = await file.OpenReadAsync(); var decoder = await BitmapDecoder.CreateAsync(stream); if ((ulong)decoder.PixelWidth * decoder.PixelHeight > 20000000 || decoder.PixelWidth == 0 || decoder.PixelHeight == 0 || decoder.FrameCount != 1) throw new IOException();
        // The decoder read the stream, so it is rewound before the preview decodes it. Setting
        // length to null passes the lock to images. The scale is the smallest of three limits: at
        // most 20 px margins on the sheet, and OrganizerCardHeight per pixel of width. On a
        // 600×800 sheet, a 2000×1000 image gets 0.28 and becomes 560×280, unless the card limit is
        // smaller.
        var preview = new BitmapImage { DecodePixelWidth = 1200 }; stream.Seek(0); await preview.SetSourceAsync(stream); images.Add((file.Path, length, preview)); length = null; var scale = Math.Min((sheet.Width - 40) / decoder.PixelWidth, Math.Min((sheet.Height - 40) / decoder.PixelHeight, OrganizerCardHeight / decoder.PixelWidth)); Add(new(page, "image", 20, 20, decoder.PixelWidth * scale, decoder.PixelHeight * scale, "", 14, "#111827", null, images.Count, -1, "", "", false));
        } catch (Exception) { notice.Text = "Gunakan JPG/PNG lokal maksimal 10 MB dan 20 megapiksel. Total dokumen dan gambar maksimal 100 MB."; } finally { length?.Dispose(); picking = false; Refresh(); } }
    }
}
