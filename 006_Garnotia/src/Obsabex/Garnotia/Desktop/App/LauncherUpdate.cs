/*
 * Installs a bundled launcher into a root folder as a reversible transaction. Validate checks a
 * capability manifest and each listed file's length and hash. BundledSource confirms that an
 * application manifest lists exactly that bundle. Begin validates the source, returns early when
 * the root already matches, stages old and new copies in a fresh backup folder, then swaps in the
 * files that fail verification plus the capability file. The returned Transaction records each
 * swap in order, and unless Commit is called, Dispose undoes them in reverse.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace Obsabex.Garnotia.Desktop.App;

/// <summary>
/// Replaces local launcher files only with a complete, capability-matched bundled package.
/// Replaced targets are rolled back if the whole transaction cannot be proven complete.
/// </summary>
internal static class LauncherUpdate
{
    /// <summary>
    /// Folder under the application root holding the bundled launcher, and the manifest name read
    /// from both source and root.
    /// </summary>
    internal const string BundleFolder = "restart-launcher";
    internal const string CapabilityFile = "restart-capability.json";
    internal static readonly string[] Files =
    {
        "DALVIDOR.exe",
        "DALVIDOR.dll",
        "DALVIDOR.deps.json",
        "DALVIDOR.runtimeconfig.json"
    };

    /// <summary>
    /// Names a protocol 2 capability must list besides the four launcher files.
    /// </summary>
    private static readonly string[] RuntimeFiles =
    {
        "coreclr.dll",
        "hostfxr.dll",
        "hostpolicy.dll",
        "System.Private.CoreLib.dll"
    };

    /// <summary>
    /// Accepts the four exact launcher names, any bare .dll name with no slash or backslash, or the
    /// fixed extra names; "x/y.dll" is refused.
    /// </summary>
    internal static bool IsOwnedFile(string name) =>
        Files.Contains(name, StringComparer.Ordinal)
        || (!name.Contains('/') && !name.Contains('\\') && name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
        || name is "createdump.exe"
            or "Microsoft.NETCore.App.deps.json"
            or "LICENSE.txt"
            or "LICENSE.TXT"
            or "THIRD-PARTY-NOTICES.TXT";

    internal sealed record Capability(int Protocol, LocalAppUpdate.Entry[] Files);

    /// <summary>
    /// Throws InvalidDataException on any structural rule, then checks every listed file on disk,
    /// so a returned capability means all its files matched.
    /// </summary>
    internal static Capability Validate(string source)
    {
        var capability = LocalAppUpdate.Read<Capability>(LocalAppUpdate.SafePath(source, CapabilityFile));
        // Duplicates are found case-insensitively, but required names must match exactly. Protocol
        // 1 needs exactly the four launcher files. Sizes are capped per file at 16,777,216 and in
        // total at 268,435,456, so twenty 16 MiB files fail the total.
        if (capability.Protocol is not (1 or 2)
            || capability.Files is not { Length: > 0 and <= 300 }
            || capability.Files.Any(f => f is null || f.Path is null || !IsOwnedFile(f.Path))
            || capability.Files.Select(f => f.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count()
                != capability.Files.Length
            || !Files.All(name => capability.Files.Any(f => f.Path == name))
            || (capability.Protocol == 1 && capability.Files.Length != 4)
            || (capability.Protocol == 2 && !RuntimeFiles.All(
                name => capability.Files.Any(f => f.Path == name)))
            || capability.Files.Sum(f => f.Length) > 268_435_456L
            || capability.Files.Any(f => f.Length <= 0
                || f.Length > 16_777_216L
                || f.Sha256 is null
                || !System.Text.RegularExpressions.Regex.IsMatch(
                    f.Sha256, "^[a-fA-F0-9]{64}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)))
            throw new InvalidDataException("Paket launcher tidak lengkap atau tidak valid.");
        foreach (var file in capability.Files)
            LocalAppUpdate.Verify(LocalAppUpdate.SafePath(source, file.Path), file);
        return capability;
    }

    /// <summary>
    /// Returns null when the manifest carries no bundle; otherwise the bundle must match its own
    /// capability one-to-one.
    /// </summary>
    internal static string? BundledSource(string app, LocalAppUpdate.Manifest manifest)
    {
        // The prefix test ignores case but the comparison below is ordinal, so a differently cased
        // folder name passes here and then fails there.
        var bundle = manifest.Files.Where(f => f.Path.StartsWith(BundleFolder + "/", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (bundle.Length == 0) return null;
        var source = LocalAppUpdate.SafePath(app, BundleFolder);
        var capability = Validate(source);
        // Expected set is each capability path plus the manifest, prefixed, e.g.
        // "restart-launcher/DALVIDOR.exe".
        var expected = capability.Files.Select(f => f.Path).Append(CapabilityFile).Select(n => BundleFolder + "/" + n).ToArray();
        if (!bundle.Select(f => f.Path).Order(StringComparer.Ordinal).SequenceEqual(expected.Order(StringComparer.Ordinal)))
            throw new InvalidDataException("Manifest launcher tidak lengkap.");
        foreach (var file in bundle) LocalAppUpdate.Verify(LocalAppUpdate.SafePath(app, file.Path), file);
        return source;
    }

    /// <summary>
    /// Callers receive null when the root already matches the source; otherwise they must Commit or
    /// Dispose the returned transaction.
    /// </summary>
    internal static Transaction Begin(string root, string source, Action<int>? afterReplace = null,
        System.Threading.CancellationToken cancellation = default)
    {
        var capability = Validate(source);
        var names = capability.Files.Select(f => f.Path).Append(CapabilityFile).ToArray();
        // Each name is resolved under the root before anything touches disk.
        foreach (var name in names) LocalAppUpdate.SafePath(root, name);
        // Trailing separators are trimmed so "C:\a\" and "C:\a" count as the same folder.
        if (Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)
            .Equals(Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Sumber launcher harus terpisah.");
        try
        {
            // A missing or invalid root manifest is expected for a first install or a damaged
            // root, so those failures fall through to a full update.
            var rootCapability = Validate(root);
            if (rootCapability.Files.OrderBy(f => f.Path, StringComparer.Ordinal)
                .SequenceEqual(capability.Files.OrderBy(f => f.Path, StringComparer.Ordinal)))
                return null!;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException) { }

        // Full path of the root's DALVIDOR.exe, compared against each running process.
        var mainPath = LocalAppUpdate.SafePath(root, Files[0]);
        foreach (var process in Process.GetProcessesByName("DALVIDOR"))
        {
            using (process)
            {
                try
                {
                    // A running launcher is refused only when its main module is this root's
                    // executable. Processes whose module cannot be read, or that exit mid-check,
                    // raise Win32Exception or InvalidOperationException and are skipped.
                    if (!process.HasExited && string.Equals(process.MainModule?.FileName, mainPath, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Launcher masih digunakan; coba kembali setelah selesai.");
                }
                catch (InvalidOperationException) { }
                catch (System.ComponentModel.Win32Exception) { }
            }
        }

        // Cancelling before the backup folder exists leaves the root untouched.
        cancellation.ThrowIfCancellationRequested();
        var changed = new List<string>();
        foreach (var file in capability.Files)
        {
            cancellation.ThrowIfCancellationRequested();
            try
            {
                LocalAppUpdate.Verify(LocalAppUpdate.SafePath(root, file.Path), file, cancellation);
            }
            catch (Exception accessFailure) when (accessFailure is IOException or InvalidDataException)
                // A locked or partially replaced bundled target is the exact state to repair.
                { changed.Add(file.Path); }
        }
        // The manifest is always rewritten; with two mismatched files this gives three
        // replacements.
        names = changed.Append(CapabilityFile).ToArray();
        // A fresh GUID names each attempt's backup folder, so attempts never share staged files.
        var backup = LocalAppUpdate.SafePath(root, "launcher-backup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(backup, "before"));
        Directory.CreateDirectory(Path.Combine(backup, "after"));
        var transaction = new Transaction(root, backup);
        try
        {
            foreach (var name in names)
            {
                cancellation.ThrowIfCancellationRequested();
                var destination = LocalAppUpdate.SafePath(root, name);
                if (Directory.Exists(destination)) throw new IOException("Lokasi launcher bukan file.");
                // Only existing targets get a before copy; Dispose deletes a restored name that
                // has none.
                if (File.Exists(destination)) File.Copy(destination, Path.Combine(backup, "before", name));
                File.Copy(LocalAppUpdate.SafePath(source, name), Path.Combine(backup, "after", name));
            }
            // Re-reading the staged manifest detects the source changing between validation and
            // copying, and the staged files are verified so only checked bytes are swapped in.
            var finalCapability = LocalAppUpdate.Read<Capability>(Path.Combine(backup, "after", CapabilityFile));
            if (finalCapability.Protocol != capability.Protocol || finalCapability.Files == null
                || !finalCapability.Files.SequenceEqual(capability.Files))
                throw new InvalidDataException("Kapabilitas launcher berubah selama persiapan.");
            foreach (var file in capability.Files.Where(f => changed.Contains(f.Path, StringComparer.Ordinal)))
                LocalAppUpdate.Verify(Path.Combine(backup, "after", file.Path), file, cancellation);
            cancellation.ThrowIfCancellationRequested();
            // Replace each file atomically. Sharing/lock failures identify a running
            // launcher and surface safely; the transaction restores every earlier put-back.
            foreach (var name in names)
            {
                var destination = LocalAppUpdate.SafePath(root, name);
                var replacement = Path.Combine(backup, "after", name);
                // Both calls consume the staged after copy.
                if (File.Exists(destination))
                    File.Replace(replacement, destination, null);
                else
                    File.Move(replacement, destination);
                // Recording right after each swap lets a later failure undo exactly these;
                // afterReplace gets the running count, 1 to n.
                transaction.Replaced.Add(name);
                afterReplace?.Invoke(transaction.Replaced.Count);
            }
            // Rechecks every listed file in the root, unchanged ones too; any failure rolls back
            // through the catch.
            Validate(root);
            return transaction;
        }
        catch
        {
            // Restores the recorded swaps before the original exception propagates.
            transaction.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Owns the rollback of one Begin call using the before copies in its backup folder.
    /// </summary>
    internal sealed class Transaction(string root, string backup) : IDisposable
    {
        internal List<string> Replaced { get; } = new();

        /// <summary>
        /// After Commit, Dispose keeps the new files.
        /// </summary>
        internal void Commit() => _ = committed = true;
        private string root = root;
        private string backup = backup;
        private bool committed;

        public void Dispose()
        {
            if (committed) return;
            // Reverse order undoes the newest swap first.
            foreach (var name in Replaced.AsEnumerable().Reverse())
            {
                var destination = LocalAppUpdate.SafePath(root, name);
                var before = Path.Combine(backup, "before", name);
                if (File.Exists(before))
                {
                    // Restore using a same-directory replacement; a failed lock leaves the
                    // safe backup folder visible for manual retry/diagnosis.
                    var rollback = LocalAppUpdate.SafePath(root, name + ".rollback-" + Guid.NewGuid().ToString("N"));
                    // Copying rather than moving keeps the before copy in the backup if the swap
                    // fails.
                    File.Copy(before, rollback);
                    if (File.Exists(destination)) File.Replace(rollback, destination, null);
                    else File.Move(rollback, destination);
                }
                else File.Delete(destination);
            }
            // Set only after every restore; if one throws, a later Dispose repeats the rollback
            // from the start.
            committed = true;
        }
    }
}
