/*
 * Appends one pipe-separated line per call to errors.log in a Logs folder under
 * PortableProfile.DataRoot. A shared lock keeps concurrent callers in this process from
 * interleaving writes. Every exception is swallowed, so recording a failure never throws into the
 * caller.
 */
using System.Diagnostics;
using System.IO;

namespace Obsabex.Garnotia.Desktop.App;

/// <summary>
/// Keeps a local operational trail. Any failure to record a diagnostic must never
/// change the business operation that triggered it.
/// </summary>
internal static class LocalDiagnostics
{
    private static readonly object Gate = new();

    internal static void Record(string operation, Exception? error)
    {
        try
        {
            lock (Gate)
            {
                var directory = Path.Combine(PortableProfile.DataRoot, "Logs");
                Directory.CreateDirectory(directory);
                var file = Path.Combine(directory, "errors.log");
                // Past 512 KiB (524,288 bytes) the log is renamed to errors.previous.log,
                // overwriting any older copy, so these two names hold the whole trail.
                if (File.Exists(file) && new FileInfo(file).Length > 512 * 1024)
                    File.Move(file, Path.Combine(directory, "errors.previous.log"), true);
                // Only up to 16 frames are kept, each written as DeclaringType.FullName.Name and
                // joined by " > ". A null error leaves this field empty, and no exception message
                // is ever written.
                var methods = error is null ? ""
                    : string.Join(" > ", new StackTrace(error, false).GetFrames()
                        .Take(16).Select(frame => frame.GetMethod()).Where(method => method is not null)
                        .Select(method => method!.DeclaringType?.FullName + "." + method.Name));
                var line = string.Join(" | ", new[]{
                    DateTimeOffset.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                    operation, typeof(LocalDiagnostics).Assembly.ManifestModule.ModuleVersionId.ToString(),
                    error?.GetType().FullName ?? "unknown", error?.HResult.ToString("X8",
                        System.Globalization.CultureInfo.InvariantCulture) ?? "",
                    methods});
                File.AppendAllText(file, line + Environment.NewLine);
            }
        }
        catch (Exception) { }
    }
}
