/*
 * Converts a single local DOCX to PDF by running a separate Word worker process and publishing the
 * result only after it has been checked. RunAsync picks a hidden staging path beside the requested
 * output, and RunCoreAsync does the work. It validates the paths, locks the source, sends the
 * worker one JSON request over stdin, and watches its memory. It then reads a bounded JSON reply
 * from stdout and progress markers from stderr. It reopens the staged PDF and renders every page
 * before moving it to the final name. Cleanup of the staging file always runs afterwards, even
 * when the conversion has failed.
 */
using System.Diagnostics;
using System.ComponentModel;
using System.Text.Json;
using System.IO;
using Obsabex.Garnotia.LocalPdf;
using Windows.Data.Pdf;

namespace Obsabex.Garnotia.Desktop.App;

internal static class WordPdfClient
{
    internal static async Task<PdfReply> RunAsync(PdfRequest request, CancellationToken cancellation, IProgress<string>? progress = null, TimeSpan? timeoutOverride = null)
    {
        var final = Path.GetFullPath(request.Output);
        // The staging file sits in the output folder with a random GUID name, so the final
        // File.Move stays a rename within that folder and never collides with an existing file.
        var stage = Path.Combine(Path.GetDirectoryName(final)!, ".garnotia-word-" + Guid.NewGuid().ToString("N") + ".pdf");
        var reply = await RunCoreAsync(request, final, stage, progress, timeoutOverride, cancellation);
        // Cleanup runs after every outcome, including failures, because the worker may have left a
        // partial stage file or its companion directory behind.
        var cleaned = await CleanupAsync(stage);
        return cleaned ? reply : reply with { Message = reply.Message + " Pembersihan salinan sementara belum selesai; periksa folder hasil sebelum menutup aplikasi." };
    }

    private static async Task<PdfReply> RunCoreAsync(PdfRequest request, string final, string stage, IProgress<string>? progress, TimeSpan? timeoutOverride, CancellationToken cancellation)
    {
        using var process = new Process {
            StartInfo = new ProcessStartInfo {
                FileName = Path.Combine(AppContext.BaseDirectory, "word-worker", "Obsabex.Garnotia.WordPdf.Worker.exe"),
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true,
                RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = AppContext.BaseDirectory
            }
        };
        // The linked source fires on either caller cancellation or the timeout, which defaults to
        // two minutes. The catch block tells the two apart by checking the caller's own token.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(timeoutOverride ?? TimeSpan.FromMinutes(2));
        var token = timeout.Token;
        FileStream? source = null;
        try
        {
            token.ThrowIfCancellationRequested();
            if (request.Inputs.Length != 1 || !Path.GetExtension(request.Inputs[0]).Equals(".docx", StringComparison.OrdinalIgnoreCase))
                return new PdfReply(false, "Pilih satu DOCX. DOC/DOCM belum didukung.", 0, 0, null, null, null, null);
            if (File.Exists(final) || Directory.Exists(final) || string.Equals(Path.GetFullPath(request.Inputs[0]), final, StringComparison.OrdinalIgnoreCase))
                return new PdfReply(false, "Hasil tidak boleh menimpa file sumber atau file existing.", 0, 0, null, null, null, null);
            if (!IsLocalPlainPath(request.Inputs[0]) || !IsLocalPlainPath(Path.GetDirectoryName(final)!))
                return new PdfReply(false, "Pilih sumber dan folder hasil lokal tanpa tautan/reparse atau lokasi jaringan.", 0, 0, null, null, null, null);
            // Lock the exact DOCX bytes that Word will convert; path swaps cannot redirect worker access.
            source = new FileStream(request.Inputs[0], FileMode.Open, FileAccess.Read, FileShare.Read);
            // A zero-byte file is rejected, and so is anything over 104,857,600 bytes (100 MiB).
            // The length is read from the locked stream, not from the path.
            if (source.Length is <= 0 or > 100L * 1024 * 1024) return new PdfReply(false, "DOCX dibatasi 100 MB.", 0, 0, null, null, null, null);
            progress?.Report("Memeriksa DOCX dan provider Word lokal…");
            if (!process.Start()) return new PdfReply(false, "Worker Word tidak dapat dimulai.", 0, 0, null, null, null, null);
            // If the token fires, the registration kills the worker, which ends the pending stdout
            // and stderr reads instead of leaving them waiting.
            using var registration = token.Register(() => Stop(process));
            // The worker receives the same request as one JSON line, but with Output pointed at
            // the stage path, so it never writes the final file. Closing stdin afterwards marks
            // the end of the input.
            await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(request with { Output = stage }).AsMemory(), token);
            process.StandardInput.Close();
            var outputTask = ReadBounded(process.StandardOutput, token);
            var stagesTask = ReadStages(process.StandardError, token, progress);
            // The worker is polled every 100 ms. Refresh is needed so that WorkingSet64 and
            // HasExited reflect the current state, and a working set above 256 MiB stops the
            // worker.
            while (!process.HasExited)
            {
                if (process.WorkingSet64 > 256L * 1024 * 1024) { Stop(process); return new PdfReply(false, "Worker Word melewati batas memori; hasil tidak diterbitkan.", 0, 0, null, null, null, null); }
                await Task.Delay(100, token); process.Refresh();
            }
            await stagesTask;
            var text = await outputTask;
            var reply = JsonSerializer.Deserialize<PdfReply>(text);
            // A nonzero exit code with a reply claiming success, or a missing reply, gets the
            // generic failure message. A failure reply from the worker is passed through as it is.
            if (process.ExitCode != 0 || reply is null || !reply.Success) return reply is null || reply.Success ? new PdfReply(false, "Word berhenti atau melewati batas waktu. Sumber tidak diubah.", 0, 0, null, null, null, null) : reply;
            var produced = new FileInfo(stage);
            // The staged file's size must match the Bytes value the worker reported and must stay
            // within 250 MiB.
            if (!produced.Exists || produced.Length <= 0 || produced.Length != reply.Bytes || produced.Length > 250L * 1024 * 1024)
                return new PdfReply(false, "Ukuran PDF hasil tidak valid; tidak diterbitkan.", 0, 0, null, null, null, null);
            progress?.Report("Memvalidasi dan membuka ulang PDF hasil…");
            var staged = await Windows.Storage.StorageFile.GetFileFromPathAsync(stage);
            var document = await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(staged).AsTask(token);
            staged = null;
            // The page count must be between 1 and 1000 and must equal the Pages value the worker
            // reported.
            if (document.PageCount < 1 || document.PageCount > 1000 || document.PageCount != reply.Pages) return new PdfReply(false, "Jumlah halaman hasil tidak valid.", 0, 0, null, null, null, null);
            for (uint i = 0; i < document.PageCount; i++)
            {
                token.ThrowIfCancellationRequested();
                using var page = document.GetPage(i);
                using var check = new Windows.Storage.Streams.InMemoryRandomAccessStream();
                // Each page is rendered at a 32-pixel width as a cheap check that it can be
                // decoded. An empty output stream fails the whole conversion.
                await page.RenderToStreamAsync(check, new PdfPageRenderOptions { DestinationWidth = 32 }).AsTask(token);
                if (check.Size == 0) return new PdfReply(false, "Halaman hasil tidak dapat dirender.", 0, 0, null, null, null, null);
            }
            // Publish only after worker exit and PDF reopen verification. This move never deletes a source or overwrites existing output.
            token.ThrowIfCancellationRequested(); File.Move(stage, final, overwrite: false);
            // The source stream stays open until the finally block, so the DOCX stays read-locked
            // through verification and the move.
            return reply with { Message = "PDF selesai dan berhasil dibuka ulang. Periksa font dan tata letak sebelum digunakan." };
        }
        catch (OperationCanceledException)
        {
            Stop(process);
            return new PdfReply(false, cancellation.IsCancellationRequested ? "Konversi dibatalkan. Sumber tidak diubah." : "Word melewati batas 2 menit; proses milik task dihentikan. Sumber tidak diubah.", 0, 0, null, null, null, null);
        }
        catch (Exception)
        {
            Stop(process);
            return new PdfReply(false, "Konversi Word gagal. Periksa DOCX, Word terpasang/berlisensi, folder, dan ruang disk. Sumber tidak diubah.", 0, 0, null, null, null, null);
        }
        finally { Stop(process); source?.Dispose(); }
    }

    private static async Task<bool> CleanupAsync(string stage)
    {
        // The companion directory is removed only when it holds plain files; a nested subdirectory
        // makes Directory.Delete throw, which counts as a retry.
        var temp = stage + ".word";
        // There are up to 30 attempts 100 ms apart, about three seconds in total, to ride out
        // files still held open by the exiting worker.
        for (var attempt = 0; attempt < 30; attempt++)
        {
            try
            {
                if (File.Exists(stage)) File.Delete(stage);
                if (Directory.Exists(temp))
                {
                    if ((File.GetAttributes(temp) & FileAttributes.ReparsePoint) != 0) return false; // Never recurse into a link.
                    foreach (var file in Directory.EnumerateFiles(temp))
                    {
                        if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) return false; // Never follows/deletes a link.
                        File.Delete(file);
                    }
                    Directory.Delete(temp);
                }
                return true;
            }
            catch (IOException) { await Task.Delay(100); }
            catch (UnauthorizedAccessException) { await Task.Delay(100); }
        }
        return false;
    }

    // Fail closed for direct network roots/UNC; a link anywhere in the path is never success.
    internal static bool IsLocalPlainPath(string path)
    {
        var full = Path.GetFullPath(path);
        if (full.StartsWith(@"\\", StringComparison.Ordinal) || new DriveInfo(Path.GetPathRoot(full)!).DriveType == DriveType.Network) return false;
        // The loop walks from the full path up through each parent. At the root, GetDirectoryName
        // returns null and the loop ends. A path that does not exist makes GetAttributes throw,
        // and RunCoreAsync turns that into a failed reply.
        for (var item = full; !string.IsNullOrEmpty(item); item = Path.GetDirectoryName(item))
            if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0) return false;
        return true;
    }

    private static void Stop(Process p)
    {
        // The kill covers the whole process tree, so helper processes started by the worker are
        // ended too. The wait is capped at three seconds.
        try { if (!p.HasExited) { p.Kill(entireProcessTree: true); p.WaitForExit(3000); } }
        catch (InvalidOperationException) { }
        catch (Win32Exception) { } // Process identity changed or already exited.
    }
    private static async Task<string> ReadBounded(StreamReader reader, CancellationToken token)
    {
        // Stream to a 64 KiB ceiling while waiting; never buffer an unbounded worker response.
        var buffer = new char[65536]; var length = 0;
        // The reply must be shorter than 65,536 characters. Filling the buffer exactly throws,
        // even if the stream would have ended on the next read.
        while (length < buffer.Length)
        {
            var n = await reader.ReadAsync(buffer.AsMemory(length), token);
            if (n == 0) return new string(buffer, 0, length);
            length += n;
        }
        throw new InvalidDataException();
    }
    private static async Task ReadStages(StreamReader reader, CancellationToken token, IProgress<string>? progress)
    {
        var buffer = new char[1024]; var pending = "";
        // Stderr is read as newline-terminated markers. Text with no newline that grows past 4,096
        // characters throws, and the exception surfaces when RunCoreAsync awaits this task.
        while (await reader.ReadAsync(buffer, token) is var n and > 0)
        {
            pending += new string(buffer, 0, n); if (pending.Length > 4096) throw new InvalidDataException();
            while (pending.IndexOf('\n') is var end and >= 0)
            {
                var stage = pending[..end].Trim(); pending = pending[(end + 1)..];
                // Only the four known markers produce progress text. Any other trimmed line is
                // dropped silently.
                var label = stage switch { "WORD_STAGE_OWNED" => "Menyiapkan Word terisolasi…", "WORD_STAGE_OPEN" => "Dokumen terbuka secara read-only…", "WORD_STAGE_EXPORT" => "Mengekspor PDF…", "WORD_STAGE_EXPORTED" => "Memeriksa hasil…", _ => null };
                if (label is not null) progress?.Report(label);
            }
        }
    }
}
