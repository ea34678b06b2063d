/*
 * Loads the PDF chosen for splitting and renders page previews into image controls.
 * RefreshSplitSourceAsync resets the split view and checks the first selected file against size
 * and page limits. When that file is a new source, it also resets the split settings before
 * building the fields. LoadPreviewAsync renders one PDF page, or decodes an ordinary image, into
 * an Image. It waits on RenderGate and drops stale results using a per-image generation counter
 * and an optional callback, and it caches unprotected PDFs by path so repeated previews skip
 * reloading.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Input;
using Microsoft.Win32;
using Windows.ApplicationModel.DataTransfer;
using Windows.Data.Pdf;
using Windows.Globalization;
using Windows.Graphics;
using Windows.Media.Ocr;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Foundation;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace Obsabex.Garnotia.Desktop.App;
internal sealed partial class MainWindow : Window
{
    private async Task RefreshSplitSourceAsync()
    {
        // Returns without resetting anything unless the split tool is selected, a preview host
        // exists and active is null.
        if (this.selected?.Id != "split" || this.sourcePreviewHost == null || this.active is not null) return;
        // Each call takes a new generation number, so after an await a call whose number no longer
        // matches splitGeneration knows a newer refresh has started.
        int generation = ++this.splitGeneration;
        var host = this.sourcePreviewHost;
        var path = this.files.FirstOrDefault();
        var password = this.splitPassword.Password;
        // Clears previews, tiles and results before loading, so a failed load does not leave the
        // previous file's pages on screen.
        this.splitPreviewKey="";this.splitPreviewBitmaps.Clear();
        this.splitCount=0;
        this.splitTiles.Clear();
        host.Children.Clear();
        this.splitResults.Children.Clear();
        UpdateSplitPlan();
        if (path is null) { this.splitFile.Text = "Pilih PDF untuk memulai."; return; }
        this.splitFile.Text=Path.GetFileName(path)+" · Memuat halaman…";
        try
        {
            // Paths starting with two backslashes (UNC network paths) are rejected by throwing
            // into the catch below.
            if(path.StartsWith(@"\\",StringComparison.Ordinal))throw new IOException();
            var (file,properties)=await OpenPreviewStorageAsync(path).ConfigureAwait(true);
            // Size must be from 1 byte to 104857600 bytes (100 MiB), so an empty file or a 200 MB
            // file fails here.
            if(properties.Size is not(>0ul and <=104857600ul))throw new IOException();
            var document=await PdfDocument.LoadFromFileAsync(file,password);
            // Checked after the PDF load, the longest await, so a stale call returns before
            // touching any split state.
            if(generation!=this.splitGeneration||this.selected?.Id!="split"||host!=this.sourcePreviewHost)return;
            if(document.PageCount is not(>0u and <=1000u))throw new IOException();
            this.splitCount=(int)document.PageCount;
            // Settings are reset only when the path changes, so reopening the same file, for
            // example with a new password, keeps the user's ranges.
            if(!string.Equals(path,this.splitSource,StringComparison.Ordinal))
            {
                // Example: a 2-page file gets splitStep 2 and one range 1–2, while a 10-page file
                // gets splitStep 3 and range 1–10.
                this.splitSource=path;this.splitMode=SplitMode.Custom;this.splitCombine=false;this.splitSelection="";this.splitStep=Math.Min(3,this.splitCount);this.splitRanges.Clear();this.splitRanges.Add(new(1,this.splitCount));
            }
            this.splitFile.Text=$"{Path.GetFileName(path)} · {this.splitCount} halaman";
        this.splitPreviewSecret=password;BuildSplitFields();
        this.status.Text="Atur pilihan, periksa preview, lalu pisahkan.";
        }
        catch(Exception)
        {
            // Errors from a stale call, or after leaving the split tool, are ignored so they
            // cannot overwrite newer text.
            if(generation!=this.splitGeneration||this.selected?.Id!="split")return;
            this.splitFile.Text=Path.GetFileName(path);this.splitCount=0;UpdateSplitPlan();
            this.status.Text="PDF tidak dapat dibuka. Periksa kata sandi, kondisi file, dan batas 100 MB / 1000 halaman.";
        }
    }
    private static async Task<uint> LoadPreviewAsync(
        string path,
        uint index,
        Image picture,
        TextBlock info,
        uint width,
        string previewPassword,
        Func<bool>? stillCurrent = null)
    {
        // Per-image state is created on first use and reused by later calls for the same Image.
        var raster = previewRasters.GetValue(picture, static _ => new PreviewRaster());
        raster.Path = path;
        raster.Page = index;
        raster.Password = previewPassword;
        // Incrementing Generation invalidates any earlier call for this Image that is still
        // waiting or rendering.
        int token = ++raster.Generation;
        // The gate is released in the finally block on every path once the wait completes.
        await RenderGate.WaitAsync();
        try
        {
            // Checks run again after each await because the image may have unloaded, a newer call
            // may have started, or the caller's condition may have changed; returning 0 leaves the
            // Image untouched.
            if (!picture.IsLoaded || token != raster.Generation || stillCurrent?.Invoke() == false) return 0;
            var (file, source) = await OpenPreviewStorageAsync(path);
            if (!picture.IsLoaded || token != raster.Generation || stillCurrent?.Invoke() == false)
                return 0;
            if (source.Size > 104857600ul)
                throw new InvalidOperationException();
            using var stream = new InMemoryRandomAccessStream();
            uint count;
            if (file.FileType.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                PdfDocument document;
                // Password-protected documents are loaded fresh each time and never cached.
                if(previewPassword.Length>0)
                    document=await PdfDocument.LoadFromFileAsync(file,previewPassword);
                else
                {
                    // Preview can be toggled back and forth constantly.
                    // Cache the expensive PDF backend object by Storage
                    // version; a changed DateModified or size reloads it.
                    if (!PreviewDocuments.TryGetValue(path, out var cached)
                        || cached.Modified != source.DateModified
                        || cached.Size != source.Size)
                    {
                        var loaded = await PdfDocument.LoadFromFileAsync(file);
                        // A cache already holding two documents is emptied before the new one is
                        // added, so it never holds more than two.
                        if (PreviewDocuments.Count >= 2)
                            PreviewDocuments.Clear();
                        cached = (source.DateModified, source.Size, loaded);
                        PreviewDocuments[path] = cached;
                    }
                    document = cached.Document;
                }
                count = document.PageCount;
                // index is zero-based, so for a 5-page PDF indexes 0–4 render and 5 fails.
                if (count == 0 || count > 1000 || index >= count) throw new InvalidOperationException();
                using var page = document.GetPage(index);
                await page.RenderToStreamAsync(stream, new PdfPageRenderOptions { DestinationWidth = width });
                // Rewinds the stream so the bitmap reads the rendered data from its start.
                stream.Seek(0);
                var bitmap = new BitmapImage();
                await bitmap.SetSourceAsync(stream);
                if (raster.Generation != token || !picture.IsLoaded || stillCurrent?.Invoke() == false) return 0;
                picture.Source = bitmap;
            }
            else
            {
                using var decoded = await file.OpenReadAsync();
                // Non-PDF files are decoded as one image scaled to width pixels and reported as
                // one page.
                var bitmap = new BitmapImage { DecodePixelWidth = (int)width };
                await bitmap.SetSourceAsync(decoded);
                if (raster.Generation != token || !picture.IsLoaded || stillCurrent?.Invoke() == false) return 0;
                picture.Source = bitmap;
                count = 1;
            }
            raster.Width = width;
            // Shown one-based, so index 0 of 5 reads "Halaman 1 dari 5".
            info.Text = $"Halaman {index + 1} dari {count}";
            return count;
        }
        catch (Exception)
        {
            // Any failure, including the size and page limits, ends here and returns 0.
            info.Text = "Preview tidak tersedia: file terkunci, rusak, atau di luar batas. Sumber tidak diubah.";
            return 0;
        }
        finally
        {
            RenderGate.Release();
        }
    }
}
