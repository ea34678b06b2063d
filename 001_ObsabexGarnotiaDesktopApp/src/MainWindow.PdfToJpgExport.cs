/*
 * Converts one local PDF into JPG images, one per selected page, after checking the request: a
 * quality preset, a single input, local paths, a free output name, a size of at most 100 MB and
 * 1–1000 pages. Each page is rendered to PNG in memory, decoded, optionally rotated and re-encoded
 * as JPEG into a hidden temporary folder beside the output. Only after every page is written are
 * results moved into place: a lone page goes to the output path, and several pages become a folder
 * named after the output without its extension. The method records the first result file in
 * jpgResultFile and writes progress to status.Text, and its finally block deletes whatever
 * temporary folder remains.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Data.Pdf;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;
using Obsabex.Garnotia.LocalPdf;
using Windows.Devices.Geolocation;

namespace Obsabex.Garnotia.Desktop.App;

sealed partial class MainWindow : Window
{
    /// <summary>
    /// Failures come back as an unsuccessful PdfReply instead of being thrown, and cancellation
    /// gets its own message.
    /// </summary>
    async Task<PdfReply> RunJpgExportAsync(PdfRequest request, CancellationToken token)
    {
        // tempDir is set to null once the folder has been moved into place, so the finally block
        // does not delete the finished result.
        string? tempDir = null, source = null;
        try
        {
            OutputQualityProfile profile = OutputQualityProfile.For(request.Quality);
            if (request.Quality == "original") return new(false, "JPG memerlukan preset kualitas; PDF sumber tetap asli.");
            if (request.Inputs.Length != 1) return new(false, "Pilih satu PDF.");
            source = Path.GetFullPath(request.Inputs[0]);
            string output = Path.GetFullPath(request.Output);
            // Paths starting with two backslashes are UNC network paths and are refused for both
            // source and output.
            if (source.StartsWith(@"\\", StringComparison.Ordinal) || output.StartsWith(@"\\", StringComparison.Ordinal)) return new(false, "Gunakan lokasi lokal.");
            // Output is refused if any file or folder already exists there, or if it equals the
            // source regardless of case.
            if (File.Exists(output) || Directory.Exists(output) || string.Equals(source, output, StringComparison.OrdinalIgnoreCase)) return new(false, "Hasil sudah ada. Pilih nama baru.");
            // The stream stays open until the method ends, so other processes can read the source
            // but not write it during the export.
            using var sourceStream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
            long sourceBytes = sourceStream.Length;
            // 104857600 is 100 × 1024 × 1024 bytes, and an empty file is also rejected.
            if (sourceBytes <= 0 || sourceBytes > 104857600) return new(false, "PDF harus berukuran maksimal 100 MB.");
            token.ThrowIfCancellationRequested();
            var file = await StorageFile.GetFileFromPathAsync(source);
            // A wrong or missing password makes loading throw, which ends in the general failure
            // reply.
            var document = await PdfDocument.LoadFromFileAsync(file, request.Password).AsTask(token);
            if (document.PageCount is 0 or > 1000) return new(false, "PDF harus berisi 1–1000 halaman.");
            var pageIndexes = new List<uint>();
            // An empty page list selects every page, as zero-based indexes.
            if (string.IsNullOrWhiteSpace(request.Pages)) pageIndexes.AddRange(Enumerable.Range(0, (int)document.PageCount).Select(i => (uint)i));
            else
            {
                // Pages use one-based numbers and ranges in the order given, so "1-3,5" yields
                // indexes 0, 1, 2, 4. "3-1" fails because last is below first, "2,2" fails as a
                // repeat, and an empty segment such as in "1,,2" fails to parse.
                foreach (string raw in request.Pages.Split(','))
                {
                    var parts = raw.Trim().Split('-');
                    if (parts.Length > 2 || !uint.TryParse(parts[0], out uint first)) return new(false, "Rentang halaman tidak valid.");
                    uint last = first;
                    if (parts.Length == 2 && !uint.TryParse(parts[1], out last)) return new(false, "Rentang halaman tidak valid.");
                    if (first < 1 || last < first || last > document.PageCount) return new(false, "Halaman di luar rentang PDF.");
                    for (uint page = first; page <= last; page++) { if (pageIndexes.Contains(page - 1)) return new(false, "Halaman tidak boleh berulang."); pageIndexes.Add(page - 1); }
                }
            }
            // With an output of C:\out\report.jpg this is C:\out\report, the folder used when more
            // than one page is exported.
            string singleDestination = Path.Combine(Path.GetDirectoryName(output)!, Path.GetFileNameWithoutExtension(output));
            if (pageIndexes.Count > 1 && (Directory.Exists(singleDestination) || File.Exists(singleDestination))) return new(false, "Folder hasil sudah ada. Pilih nama baru.");
            // The temporary folder sits in the output folder, so the later Directory.Move stays on
            // one volume, which that call requires.
            tempDir = Path.Combine(Path.GetDirectoryName(output)!, ".garnotia-jpg-" + Guid.NewGuid().ToString("N") + ".tmp");
            Directory.CreateDirectory(tempDir);
            long totalBytes = 0;
            for (int i = 0; i < pageIndexes.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                status.Text = $"Mengubah halaman {i + 1} dari {pageIndexes.Count} menjadi JPG…";
                using var page = document.GetPage(pageIndexes[i]);
                // The page size is capped by the profile's longest-edge limit. With a hypothetical
                // Scale of 2 and MaxEdge of 2000, a 612×792 page gives min(2, 2000/792 ≈ 2.53) = 2
                // and renders at 1224×1584.
                double scale = Math.Min(profile.Scale, profile.MaxEdge / Math.Max(page.Size.Width, page.Size.Height));
                using var rendered = new InMemoryRandomAccessStream();
                // JPEG has no alpha, so transparent areas are rendered onto white.
                await page.RenderToStreamAsync(rendered, new PdfPageRenderOptions
                {
                    BitmapEncoderId = Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId,
                    DestinationWidth = (uint)Math.Max(1, Math.Round(page.Size.Width * scale)),
                    DestinationHeight = (uint)Math.Max(1, Math.Round(page.Size.Height * scale)),
                    BackgroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255)
                }).AsTask(token);
                rendered.Seek(0);
                var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(rendered).AsTask(token);
                // A decoded image with zero width or height counts as a failed page.
                if (decoder.PixelWidth == 0 || decoder.PixelHeight == 0) throw new InvalidDataException();
                rendered.Seek(0);
                using var prepared = new InMemoryRandomAccessStream();
                Windows.Graphics.Imaging.BitmapTransform transform = new();
                // Any rotation other than 90, 180 or 270 leaves the image unrotated.
                int toRotate = request.Rotation;
                {
                    transform.Rotation = toRotate switch { 90 => Windows.Graphics.Imaging.BitmapRotation.Clockwise90Degrees, 180 => Windows.Graphics.Imaging.BitmapRotation.Clockwise180Degrees, 270 => Windows.Graphics.Imaging.BitmapRotation.Clockwise270Degrees, _ => Windows.Graphics.Imaging.BitmapRotation.None };
                }
                var provider = await decoder.GetPixelDataAsync(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Ignore, transform, Windows.Graphics.Imaging.ExifOrientationMode.IgnoreExifOrientation, Windows.Graphics.Imaging.ColorManagementMode.DoNotColorManage).AsTask(token);
                var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(Windows.Graphics.Imaging.BitmapEncoder.JpegEncoderId, prepared, JpegOptions(profile.JpegQuality)).AsTask(token);
                // Pixel data rotated by 90 or 270 degrees has its width and height swapped, so a
                // 1224×1584 page is encoded as 1584×1224.
                bool turned = toRotate is 90 or 270;
                encoder.SetPixelData(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Ignore, turned ? decoder.PixelHeight : decoder.PixelWidth, turned ? decoder.PixelWidth : decoder.PixelHeight, 96, 96, provider.DetachPixelData());
                await encoder.FlushAsync().AsTask(token);
                prepared.Seek(0);
                // Files are named like report-001.jpg, and CreateNew fails rather than
                // overwriting.
                string filePath = Path.Combine(tempDir, Path.GetFileNameWithoutExtension(output) + $"-{i + 1:D3}.jpg");
                using (var fileStream = new FileStream(filePath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var readStream = prepared.AsStreamForRead()) await readStream.CopyToAsync(fileStream, token);
                totalBytes += new FileInfo(filePath).Length;
                // 262144000 bytes is a 250 MB limit over all pages, and exceeding it ends in the
                // general failure reply.
                if (totalBytes > 262144000) throw new InvalidDataException("Output limit");
            }
            token.ThrowIfCancellationRequested();
            var files = Directory.GetFiles(tempDir).Order().ToArray();
            // Checks that every selected page produced exactly one non-empty file before anything
            // is moved into place.
            if (files.Length != pageIndexes.Count || files.Any(p => new FileInfo(p).Length == 0)) throw new InvalidDataException();
            // For a single page only the file is moved, and the emptied temporary folder is
            // removed in finally. For several pages the whole folder is moved and jpgResultFile
            // points at its first image.
            if (pageIndexes.Count == 1) { File.Move(files[0], output); jpgResultFile = output; }
            else { Directory.Move(tempDir, singleDestination); tempDir = null; jpgResultFile = Path.Combine(singleDestination, Path.GetFileName(files[0])); }
            return new(true, "JPG tersimpan langsung: " + (pageIndexes.Count == 1 ? output : singleDestination), pageIndexes.Count, totalBytes);
        }
        catch (OperationCanceledException) { return new(false, "Ekspor dibatalkan. File sumber tidak diubah."); }
        catch (Exception) { return new(false, "Ekspor gagal. Periksa kata sandi, kondisi PDF, ruang disk, dan lokasi hasil. Sumber tidak diubah."); }
        finally
        {
            // A cleanup failure only changes the status text and leaves the returned reply as it
            // was.
            if (tempDir is not null)
            {
                try { foreach (var path in Directory.GetFiles(tempDir)) File.Delete(path); Directory.Delete(tempDir); }
                catch (Exception) { status.Text = "File sementara mungkin tertinggal di folder hasil."; }
            }
        }
    }
}
