/*
 * Checks a batch of local JPG or PNG images against count, size and pixel limits, then has
 * WorkerClient.RunAsync build the PDF. Unless the quality is "original", each image is first
 * downscaled, flattened onto white and re-encoded as JPEG using the settings of its quality
 * profile. The input streams opened during checking stay open until the end, and the re-encoded
 * copies go into a hidden temporary folder beside the output file. Any exception or cancellation
 * becomes a failed PdfReply with an Indonesian message, and the finally block closes the streams
 * and removes the temporary folder.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Obsabex.Garnotia.LocalPdf;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI;
using WinRT.Interop;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    private async Task<PdfReply> ConvertImageWithQualityAsync(PdfRequest request, CancellationToken token)
    {
        var handles = new List<FileStream>();
        string? temp = null;
        try
        {
            var profile = OutputQualityProfile.For(request.Quality);
            if (request.Inputs.Length is < 1 or > 50) return new(false, "Pilih 1–50 gambar.", 0, 0, null, null, null, null);
            var total = 0L;
            foreach (var path in request.Inputs)
            {
                // A full path beginning with two backslashes is a network share and is refused, as
                // is any extension other than .jpg, .jpeg or .png, compared without regard to
                // case.
                if (Path.GetFullPath(path).StartsWith(@"\\", StringComparison.Ordinal) ||
                    !new[] { ".jpg", ".jpeg", ".png" }.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
                    return new(false, "Pilih JPG atau PNG lokal.", 0, 0, null, null, null, null);
                // The open stream both confirms the file exists and gives its length; streams
                // already in handles are still disposed by finally when a later check fails.
                var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                handles.Add(f); total += f.Length;
            }
            // The limit is 104,857,600 bytes, summed over all inputs.
            if (total > 100 * 1024 * 1024) return new(false, "Total gambar maksimal 100 MB.", 0, 0, null, null, null, null);
            token.ThrowIfCancellationRequested();
            // Original quality skips re-encoding and passes the unchanged request on.
            if (request.Quality == "original") return await WorkerClient.RunAsync(request, token);

            // The 32 hex digits of the "N" format make the folder name unique inside the output
            // directory.
            temp = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(request.Output))!, ".garnotia-quality-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            var normalized = new List<string>();
            long bytes = 0;
            foreach (var stream in handles)
            {
                token.ThrowIfCancellationRequested();
                var source = await StorageFile.GetFileFromPathAsync(stream.Name);
                using var input = await source.OpenReadAsync().AsTask(token);
                var decoder = await BitmapDecoder.CreateAsync(input).AsTask(token);
                // Multiplying as ulong avoids uint overflow, so 70,000 by 70,000 is rejected
                // rather than wrapping round.
                if (decoder.PixelWidth == 0 || decoder.PixelHeight == 0 || (ulong)decoder.PixelWidth * decoder.PixelHeight > 40_000_000)
                    return new PdfReply(false, "Gambar dibatasi 40 megapiksel.", 0, 0, null, null, null, null);
                // Scale is capped at 1 so images only shrink: with MaxEdge 2000, a 4000 by 3000
                // image gives 0.5 and becomes 2000 by 1500.
                var scale = Math.Min(1, profile.MaxEdge / (double)Math.Max(decoder.PixelWidth, decoder.PixelHeight));
                var width = (uint)Math.Max(1, Math.Round(decoder.PixelWidth * scale));
                var height = (uint)Math.Max(1, Math.Round(decoder.PixelHeight * scale));
                var transform = new BitmapTransform { ScaledWidth = width, ScaledHeight = height, InterpolationMode = BitmapInterpolationMode.Fant };
                var pixels = (await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight, transform, ExifOrientationMode.RespectExifOrientation, ColorManagementMode.ColorManageToSRgb).AsTask(token)).DetachPixelData();
                var swapped = decoder.OrientedPixelWidth != decoder.PixelWidth;
                // Encode JPEG with a white background explicitly.
                for (var offset = 0; offset < pixels.Length; offset += 4)
                {
                    var alpha = pixels[offset + 3];
                    for (var channel = 0; channel < 3; channel++)
                        pixels[offset + channel] = (byte)((pixels[offset + channel] * alpha + 255 * (255 - alpha) + 127) / 255);
                    // JPEG stores no alpha, so every pixel is marked opaque.
                    pixels[offset + 3] = 255;
                }
                // Index-based names keep the same order as the inputs.
                var output = Path.Combine(temp, normalized.Count + ".jpg");
                using (var file = new FileStream(output, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                using (var jpegStream = file.AsRandomAccessStream())
                {
                    var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, jpegStream, JpegOptions(profile.JpegQuality)).AsTask(token);
                    encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, swapped ? height : width, swapped ? width : height, 96, 96, pixels);
                    await encoder.FlushAsync().AsTask(token);
                }
                // Encoded sizes are summed and held to the same 100 MB limit as the sources.
                bytes += new FileInfo(output).Length;
                if (bytes > 100 * 1024 * 1024) return new PdfReply(false, "Hasil gambar sementara melebihi 100 MB.", 0, 0, null, null, null, null);
                normalized.Add(output);
            }
            token.ThrowIfCancellationRequested();
            // Quality is reset to "original" so the worker uses the prepared JPEGs as they are.
            return await WorkerClient.RunAsync(request with { Inputs = normalized.ToArray(), Quality = "original" }, token);
        }
        catch (OperationCanceledException) { return new PdfReply(false, "Proses dibatalkan. Sumber tidak diubah.", 0, 0, null, null, null, null); }
        catch (Exception) { return new PdfReply(false, "Konversi gambar gagal. Periksa gambar dan lokasi hasil. Sumber tidak diubah.", 0, 0, null, null, null, null); }
        finally
        {
            foreach (var f in handles) f.Dispose();
            // A failed cleanup only updates the status text and never replaces the reply already
            // returned.
            if (temp is not null) try { foreach (var f in Directory.GetFiles(temp)) File.Delete(f); Directory.Delete(temp); } catch (Exception) { status.Text = "File sementara mungkin tertinggal di folder hasil."; }
        }
    }
}
