/*
 * Splits one PDF into several by asking the worker process to build one "organize" output per page
 * group, then publishes the results next to the source's chosen folder. It first checks the paths,
 * the group limits and the source size, and holds the source open for reading for the whole run.
 * All outputs are written into a hidden staging folder inside the target folder. Only after every
 * group succeeds are they moved into view: a single file is moved out, and several files are
 * published by renaming the staging folder. Every outcome, including cancellation and failure,
 * becomes a SplitExportResult instead of an exception, and any staging folder left over is deleted
 * at the end.
 */
using Obsabex.Garnotia.LocalPdf;

namespace Obsabex.Garnotia.Desktop.App;

/// <summary>
/// CleanupPending is true only when a leftover staging folder could not be deleted; Files is empty
/// on every unsuccessful result.
/// </summary>
internal sealed record SplitExportResult(bool Success, string Message, string[] Files, bool CleanupPending);

internal static class SplitExport
{
    internal static async Task<SplitExportResult> RunAsync(string source,
        string folder, string password, int[][] groups,
        CancellationToken token, Action<int, int>? progress = null)
    {
        // Path of the staging folder while it may still need deleting; the finally block removes
        // whatever this still points to.
        string? stage = null;
        var cleanupPending = false;
        SplitExportResult result;
        try
        {
            source = Path.GetFullPath(source);
            folder = Path.GetFullPath(folder);
            // Paths starting with a double backslash (network shares) are refused, as is a target
            // folder that does not exist.
            if (source.StartsWith(@"\\", StringComparison.Ordinal) ||
                folder.StartsWith(@"\\", StringComparison.Ordinal) ||
                !Directory.Exists(folder)) throw new IOException();
            // Each group must be non-empty with 1-based pages from 1 to 1000, and all groups
            // together may hold at most 1000 pages, repeats included.
            if (groups.Length == 0 || groups.Any(group => group.Length == 0 ||
                group.Any(page => page is < 1 or > 1000)) ||
                groups.Sum(group => group.Length) > 1000)
                throw new ArgumentException("Kelompok halaman tidak valid.", nameof(groups));
            token.ThrowIfCancellationRequested();
            // FileShare.Read lets others read the source but not write to it until the try block
            // ends, so every worker call sees the same file.
            using var sourceLock = new FileStream(source, FileMode.Open,
                FileAccess.Read, FileShare.Read);
            // Empty sources and sources over 100 MiB are rejected.
            if (sourceLock.Length is <= 0 or > 100L * 1024 * 1024)
                throw new IOException();
            var stem = Path.GetFileNameWithoutExtension(source);
            if (stem.Length > 70) stem = stem[..70];
            stage = Path.Combine(folder, ".garnotia-split-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stage);
            var outputs = new List<string>();
            long bytes = 0;
            for (var i = 0; i < groups.Length; i++)
            {
                token.ThrowIfCancellationRequested();
                progress?.Invoke(i, groups.Length);
                // For example, the third group (i = 2) becomes "stem_bagian-03.pdf".
                var output = Path.Combine(stage, $"{stem}_bagian-{i + 1:D2}.pdf");
                var reply = await WorkerClient.RunAsync(new PdfRequest("organize",
                    [source], output, "", "", 90, 20, password, "",
                    groups[i].Select(page => new PagePlacement(0, page - 1, 0)).ToArray(),
                    null, null, "original"), token);
                if (!reply.Success)
                {
                    // A worker failure caused by cancellation is reported as a cancellation rather
                    // than as the worker's message.
                    token.ThrowIfCancellationRequested();
                    throw new SplitFailure(reply.Message);
                }
                // An output whose page count differs from its group is treated as a failed split.
                if (reply.Pages != groups[i].Length) throw new IOException();
                bytes += reply.Bytes;
                // Output sizes are added across all groups and capped at 250 MiB in total.
                if (bytes > 250L * 1024 * 1024) throw new IOException();
                outputs.Add(output);
            }
            token.ThrowIfCancellationRequested();
            string[] saved;
            if (groups.Length == 1)
            {
                // With one group, the file is moved out and the now-empty staging folder is
                // removed by the finally block.
                var target = Unique(folder, stem + "_bagian-01", ".pdf");
                File.Move(outputs[0], target);
                saved = [target];
            }
            else
            {
                var target = Unique(folder, stem + "_pisah", "");
                Directory.Move(stage, target);
                // Clearing stage keeps the finally block from deleting the folder that was just
                // published.
                stage = null;
                saved = outputs.Select(path => Path.Combine(target, Path.GetFileName(path))).ToArray();
            }
            progress?.Invoke(groups.Length, groups.Length);
            result = new SplitExportResult(true, $"{groups.Length} PDF berhasil disimpan.", saved, false);
        }
        catch (OperationCanceledException)
        {
            result = new SplitExportResult(false,
                "Dibatalkan. File asli tetap aman; tidak ada hasil parsial yang diterbitkan.",
                [], false);
        }
        catch (SplitFailure error)
        {
            result = new SplitExportResult(false, error.Message, [], false);
        }
        catch (Exception)
        {
            result = new SplitExportResult(false,
                "Pemisahan gagal. Periksa PDF, izin folder, dan ruang disk. File asli tidak diubah.",
                [], false);
        }
        finally
        {
            if (stage is not null)
            {
                try
                {
                    foreach (var path in Directory.GetFiles(stage)) File.Delete(path);
                    Directory.Delete(stage);
                }
                catch (Exception) { cleanupPending = true; }
            }
        }
        // Every branch sets CleanupPending to false, and it is replaced here with what the cleanup
        // actually found.
        return result with { CleanupPending = cleanupPending };
    }

    /// <summary>
    /// Returns the first free name: "stem" first, then "stem (2)", "stem (3)" and so on, since
    /// number 1 yields " (2)". It checks both files and folders and gives up after 10000 tries.
    /// </summary>
    private static string Unique(string folder, string stem, string extension)
    {
        for (var number = 0; number < 10000; number++)
        {
            var path = Path.Combine(folder, stem + (number == 0 ? "" : $" ({number + 1})") + extension);
            if (!File.Exists(path) && !Directory.Exists(path)) return path;
        }
        throw new IOException();
    }

    private sealed class SplitFailure(string message) : Exception(message);
}
