/*
 * Prints chosen pages of a PDF on a Windows printer device context by rendering each page to a
 * bitmap and stretching it into the printable area, and separately scans a PDF file's raw bytes
 * for an encryption marker. Pages turns a mode or range text into sorted zero-based indices.
 * SendAsync loops over copies and pages, uses Placement and RasterSize to size each page, renders
 * it through Windows.Data.Pdf, and hands the decoded pixels to the driver between StartPage and
 * EndPage. A job opened by StartDoc is closed by EndDoc, or by AbortDoc if anything throws after
 * it opened, and the context is deleted in every case.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls;
using Windows.Data.Pdf;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using System;
using System.Threading;
using static Obsabex.Garnotia.Desktop.App.PrintDevice;

namespace Obsabex.Garnotia.Desktop.App;

static class PrintPlan
{
    internal static (uint Width, uint Height) RasterSize(
        double width, double height,
        int maxWidth = 4096, int maxEdge = 4096, double pixels = 16_000_000)
    {
        // Rejects NaN, infinite or non-positive sizes, and sizes whose product overflows to
        // infinity, so the square root below stays finite.
        if (!double.IsFinite(width) || !double.IsFinite(height) ||
            width <= 0 || height <= 0 || !double.IsFinite(width * height))
            throw new InvalidOperationException("Ukuran halaman PDF tidak valid.");

        // Scale is the tightest of three caps. For a 612×792 page: 4096/612≈6.69, 4096/792≈5.17,
        // √(16e6/484704)≈5.75, so 5.17 wins and the raster is 3165×4096 after truncation.
        var scale = Math.Min(
            maxWidth / width,
            Math.Min(maxEdge / Math.Max(width, height),
                Math.Sqrt(pixels / (width * height))));
        return ((uint)Math.Max(1, width * scale), (uint)Math.Max(1, height * scale));
    }

    internal static int[] Pages(string mode, string custom, int count, int current)
    {
        if (count is < 1 or > 10_000) throw new InvalidOperationException("PDF harus memiliki 1–10.000 halaman.");
        if (mode == "Semua halaman") return Enumerable.Range(0, count).ToArray();
        // The current index is clamped into 0..count-1 rather than rejected.
        if (mode == "Halaman saat ini") return [Math.Clamp(current, 0, count - 1)];
        if (custom.Length > 2048 || string.IsNullOrWhiteSpace(custom)) throw new InvalidOperationException("Isi rentang, misalnya 1, 3–5.");

        var pages = new SortedSet<int>();
        // En dashes become hyphens, and each comma part is a page or first-last pair, 1-based and
        // within count. An empty part such as in "1,,2" fails parsing and throws.
        foreach (var part in custom.Replace('–', '-').Split(','))
        {
            var range = part.Trim().Split('-');
            if (range.Length > 2 ||
                !int.TryParse(range[0], out var first) || first < 1 || first > count)
                throw new InvalidOperationException("Rentang halaman tidak valid.");
            var last = first;
            if (range.Length == 2 &&
                (!int.TryParse(range[1], out last) || last < first || last > count))
                throw new InvalidOperationException("Rentang halaman tidak valid.");
            for (var page = first; page <= last; page++) pages.Add(page - 1);
        }
        // The sorted set drops duplicates and orders pages, so "3–5, 1, 4" yields 0, 2, 3, 4.
        return [.. pages];
    }

    internal static (double X, double Y, double W, double H) Placement(
        double w, double h, PrintDevice.Bounds b, bool actual)
    {
        var widthCm = w * b.DpiX / 96;
        var heightCm = h * b.DpiY / 96;
        // When fitting, the page scales uniformly to the printable area. When actual is true, the
        // scale stays 1 and the page is still centred, so an oversized page gets negative offsets.
        var scale = actual ? 1 : Math.Min(b.PrintableWidth / widthCm, b.PrintableHeight / heightCm);
        // At 600 dpi with a 4800×6600 printable area, a 612×792 page becomes 3825×4950 and scales
        // by 1.2549 to 4800×6212, offset about 194 from Top.
        return (b.Left + (b.PrintableWidth - widthCm * scale) / 2,
            b.Top + (b.PrintableHeight - heightCm * scale) / 2,
            widthCm * scale, heightCm * scale);
    }

    internal static async Task<int> SendAsync(
        PdfDocument pdf, PrintDevice device, int[] pages, int copies,
        bool actual, Action<int> progress, string output, CancellationToken token,
        Action<int>? jobStarted = null)
    {
        if (copies is < 1 or > 99 || pages.Length == 0 || pages.Length * copies > 10_000)
            throw new InvalidOperationException("Maksimal 99 salinan dan 10.000 lembar per pekerjaan.");
        // Created before the try so the finally block deletes it even if Geometry throws.
        var dc = device.CreateContext();
        var started = false;
        try
        {
            var bounds = Geometry(dc);
            var doc = new DocInfo
            {
                Size = Marshal.SizeOf<DocInfo>(),
                Name = "OBSABEX GARNOTIA · Dokumen PDF",
                Output = output
            };
            token.ThrowIfCancellationRequested();
            var job = StartDoc(dc, ref doc);
            if (job <= 0) throw new InvalidOperationException("Windows tidak menerima pekerjaan cetak.");
            // Stays true only while a job is open, so the finally block aborts exactly the jobs
            // that never reached a successful EndDoc.
            started = true;
            jobStarted?.Invoke(job);
            var printed = 0;
            for (var copy = 0; copy < copies; copy++)
            {
                foreach (var index in pages)
                {
                    token.ThrowIfCancellationRequested();
                    using var page = pdf.GetPage((uint)index);
                    var frame = Placement(
                        page.Size.Width, page.Size.Height, bounds, actual);
                    var raster = RasterSize(page.Size.Width, page.Size.Height);
                    using var stream = new InMemoryRandomAccessStream();
                    await page.RenderToStreamAsync(stream, new PdfPageRenderOptions
                    {
                        DestinationWidth = raster.Width, DestinationHeight = raster.Height,
                        BackgroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255)
                    });
                    token.ThrowIfCancellationRequested();
                    stream.Seek(0);
                    var decoder = await BitmapDecoder.CreateAsync(stream);
                    // BGRA8 at 32 bits matches the DIB format declared in info, and the check
                    // below guards the buffer size passed to StretchDIBits.
                    var pixels = await decoder.GetPixelDataAsync(
                        BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
                        new BitmapTransform(),
                        ExifOrientationMode.IgnoreExifOrientation,
                        ColorManagementMode.DoNotColorManage);
                    var data = pixels.DetachPixelData();
                    if (decoder.PixelWidth != raster.Width || decoder.PixelHeight != raster.Height ||
                        data.Length != (long)raster.Width * raster.Height * 4)
                        throw new InvalidOperationException("Raster halaman tidak sesuai ukuran yang diminta.");
                    // 40 is the BITMAPINFOHEADER size, and a negative height marks top-down rows,
                    // matching the decoder's row order.
                    var info = new BitmapInfo
                    {
                        Size = 40, Width = (int)raster.Width, Height = -(int)raster.Height,
                        Planes = 1, Bits = 32
                    };
                    if (StartPage(dc) <= 0)
                        throw new InvalidOperationException("Driver gagal memulai halaman.");
                    // Placement adds Left and Top, so they are subtracted to get coordinates from
                    // the context origin. 0x00CC0020 is SRCCOPY.
                    var sent = StretchDIBits(dc, (int)Math.Round(frame.X - bounds.Left), (int)Math.Round(frame.Y - bounds.Top),
                        (int)Math.Round(frame.W), (int)Math.Round(frame.H), 0, 0, (int)raster.Width, (int)raster.Height,
                        data, ref info, 0, 0x00CC0020);
                    if (sent is 0 or -1 || EndPage(dc) <= 0)
                        throw new InvalidOperationException("Driver gagal menerima halaman.");
                    progress(++printed);
                }
                // With an odd page count in two-sided mode, a blank page makes the next copy start
                // on a fresh sheet. Without it, the first page of copy two would land on the back
                // of page three.
                if (copy + 1 < copies && device.Duplex && device.DuplexMode > 1 &&
                    pages.Length % 2 != 0)
                {
                    token.ThrowIfCancellationRequested();
                    if (StartPage(dc) <= 0 || EndPage(dc) <= 0)
                        throw new InvalidOperationException("Driver gagal memisahkan salinan dua sisi.");
                }
            }
            // Checked before EndDoc so a late cancel aborts the job instead of submitting it.
            token.ThrowIfCancellationRequested();
            if (EndDoc(dc) <= 0) throw new InvalidOperationException("Pekerjaan tidak berhasil dikirim.");
            started = false;
            return job;
        }
        finally
        {
            if (started) AbortDoc(dc);
            DeleteDC(dc);
        }
    }
}

static class PrintSecurity
{
    internal static async Task<bool> HasEncryptionAsync(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read, 64 * 1024, true);
        // The seven extra bytes hold the carried tail, since reads start at offset carry and take
        // up to 64 KiB.
        var buffer = new byte[64 * 1024 + 7];
        var carry = 0;
        while (true)
        {
            var count = await stream.ReadAsync(buffer.AsMemory(carry, 64 * 1024));
            // Reaching end of file without a match means no marker.
            if (count == 0) return false;
            var total = count + carry;
            // A raw byte search, so the marker counts wherever it appears in the file.
            if (buffer.AsSpan(0, total).IndexOf("/Encrypt"u8) >= 0) return true;
            // Pertahankan hingga 7 byte di akhir agar kata /Encrypt yang
            // terbelah di perbatasan blok tetap terbaca, tanpa membaca ulang
            // seluruh file.
            carry = Math.Min(7, total);
            Array.Copy(buffer, total - carry, buffer, 0, carry);
        }
    }
}
