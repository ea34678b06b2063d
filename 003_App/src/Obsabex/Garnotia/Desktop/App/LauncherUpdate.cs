/*
 * Installs a new launcher from a separate source folder and can undo the install. Each folder
 * carries a JSON capability listing that gives a protocol number and, for each file, a path, a
 * length and a SHA-256 hash. Validate checks a listing and its files, and BundledSource ties a
 * bundled launcher to the app manifest. Begin skips the install when the listing already in root
 * matches. Otherwise it stages the changed files and the listing into before/after folders of a
 * new backup directory and swaps them in one at a time. The Transaction it returns restores the
 * before copies on Dispose unless Commit ran first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Threading;

namespace Obsabex.Garnotia.Desktop.App;

/// Exact launcher replacement with an independently verifiable candidate and restore journal.
internal static class LauncherUpdate
{
    internal const string BundleFolder = "restart-launcher";
    internal const string CapabilityFile = "restart-capability.json";

    /// <summary>
    /// Accepts the four fixed names, any bare .dll name, or a few runtime extras; for example
    /// "hostfxr.dll" passes but "sub/x.dll" does not.
    /// </summary>
    internal static bool IsOwnedFile(string name) =>
        Files.Contains(name, StringComparer.Ordinal) ||
        (!name.Contains('/') && !name.Contains('\\') && name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) ||
        name is "createdump.exe" or "Microsoft.NETCore.App.deps.json" or "LICENSE.txt" or "LICENSE.TXT" or "THIRD-PARTY-NOTICES.TXT";

    internal static Capability Validate(string source)
    {
        var declared = LocalAppUpdate.Read<Capability>(LocalAppUpdate.SafePath(source, CapabilityFile));
        // Paths must be unique ignoring case and must include every name in Files. Protocol 1 must
        // list exactly those four names, and protocol 2 must also list RuntimeFiles. Limits are
        // 300 entries, 1 byte to 16 MiB per file, 256 MiB in total and a 64-hex-digit hash.
        if (declared is not { Protocol: 1 or 2, Files.Length: > 0 and <= 300 } || declared.Files.Any(f => f is not { Path: { } } || !IsOwnedFile(f.Path)) ||
            declared.Files.Select(f => f.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != declared.Files.Length ||
            !Files.All(name => declared.Files.Any(f => f.Path == name)) ||
            (declared.Protocol == 1 && declared.Files.Length != Files.Length) ||
            (declared.Protocol == 2 && !RuntimeFiles.All(name => declared.Files.Any(f => f.Path == name))) ||
            declared.Files.Sum(f => f.Length) > 268_435_456 ||
            declared.Files.Any(f => f.Length is <= 0 or > 16_777_216 || f.Sha256 is null || !Regex.IsMatch(f.Sha256, "^[a-fA-F0-9]{64}$", RegexOptions.CultureInvariant)))
            throw new InvalidDataException("Paket launcher tidak lengkap atau tidak valid.");
        // Files on disk are checked against their entries only after the listing itself has
        // passed.
        foreach (var entry in declared.Files)
            LocalAppUpdate.Verify(LocalAppUpdate.SafePath(source, entry.Path), entry);
        return declared;
    }

    internal static string? BundledSource(string app, LocalAppUpdate.Manifest manifest)
    {
        var entries = manifest.Files.Where(f => f.Path.StartsWith("restart-launcher/", StringComparison.OrdinalIgnoreCase)).ToArray();
        // A manifest with no entries under the bundle prefix means no bundled launcher is present.
        if (entries.Length == 0) return null;
        string source = LocalAppUpdate.SafePath(app, BundleFolder);
        var capability = Validate(source);
        var expected = capability.Files.Select(f => f.Path).Append(CapabilityFile).Select(n => "restart-launcher/" + n).ToArray();
        // The manifest must name exactly the listed files plus the listing itself. Any extra or
        // missing entry throws.
        if (!entries.Select(f => f.Path).Order(StringComparer.Ordinal).SequenceEqual(expected.Order(StringComparer.Ordinal)))
            throw new InvalidDataException("Manifest launcher tidak lengkap.");
        foreach (var entry in entries)
            LocalAppUpdate.Verify(LocalAppUpdate.SafePath(app, entry.Path), entry);
        return source;
    }

    internal static Transaction? Begin(string root, string source, Action<int>? afterReplace = null, CancellationToken cancellation = default)
    {
        var candidate = Validate(source);
        var names = candidate.Files.Select(f => f.Path).Append(CapabilityFile).ToArray();
        // Resolves every target name under root up front, before any file is copied.
        foreach (var name in names) LocalAppUpdate.SafePath(root, name);
        // Compares full paths with trailing separators trimmed and case ignored, so "C:\L" and
        // "c:\l\" count as the same folder.
        if (Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar).Equals(Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Sumber launcher harus terpisah.");
        try
        {
            // An installed listing that cannot be read or is invalid is treated as out of date, so
            // the install goes ahead.
            var installed = Validate(root);
            // Entries are sorted by path before comparing, so the same listing in a different
            // order still means nothing to do.
            if (installed.Files.OrderBy(f => f.Path, StringComparer.Ordinal).SequenceEqual(candidate.Files.OrderBy(f => f.Path, StringComparer.Ordinal))) return null;
        }
        catch (Exception error) when (error is IOException or InvalidDataException or JsonException) { }

        // Files[0] is the launcher executable, so the order of Files matters here.
        var target = LocalAppUpdate.SafePath(root, Files[0]);
        // Only a running process whose main module is the installed executable blocks the update;
        // processes whose module cannot be read (Win32Exception) or that exit mid-check are skipped.
        foreach (var running in Process.GetProcessesByName("OBSABEX-GARNOTIA"))
            using (running)
            {
                try
                {
                    if (!running.HasExited && string.Equals(running.MainModule?.FileName, target, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Launcher masih digunakan; coba kembali setelah selesai.");
                }
                catch (InvalidOperationException) { }
                catch (System.ComponentModel.Win32Exception) { }
            }
        cancellation.ThrowIfCancellationRequested();

        var changed = new List<string>();
        // A file counts as changed when verifying the installed copy throws, for example because
        // it is missing or its hash differs.
        foreach (var entry in candidate.Files)
        {
            cancellation.ThrowIfCancellationRequested();
            try { LocalAppUpdate.Verify(LocalAppUpdate.SafePath(root, entry.Path), entry, cancellation); }
            catch (Exception error) when (error is IOException or InvalidDataException) { changed.Add(entry.Path); }
        }
        // The listing is always rewritten and, being appended, is swapped in after every changed
        // file.
        names = changed.Append(CapabilityFile).ToArray();
        var backup = LocalAppUpdate.SafePath(root, "launcher-backup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(backup, "before"));
        Directory.CreateDirectory(Path.Combine(backup, "after"));
        // The transaction exists before the first copy, so any failure below can roll back through
        // Dispose.
        var transaction = new Transaction(root, backup);
        try
        {
            foreach (var name in names)
            {
                cancellation.ThrowIfCancellationRequested();
                string live = LocalAppUpdate.SafePath(root, name);
                if (Directory.Exists(live)) throw new IOException("Lokasi launcher bukan file.");
                // A before copy is made only for files that already exist. Dispose relies on this
                // to decide between restoring and deleting.
                if (File.Exists(live)) File.Copy(live, Path.Combine(backup, "before", name));
                File.Copy(LocalAppUpdate.SafePath(source, name), Path.Combine(backup, "after", name));
            }
            var staged = LocalAppUpdate.Read<Capability>(Path.Combine(backup, "after", CapabilityFile));
            // Re-reads the staged listing so that a source listing edited after validation aborts
            // the install.
            if (staged.Protocol != candidate.Protocol || staged.Files is null || !staged.Files.AsSpan().SequenceEqual(candidate.Files))
                throw new InvalidDataException("Kapabilitas launcher berubah selama persiapan.");
            foreach (var entry in candidate.Files.Where(f => changed.Contains(f.Path, StringComparer.Ordinal)))
                LocalAppUpdate.Verify(Path.Combine(backup, "after", entry.Path), entry, cancellation);
            cancellation.ThrowIfCancellationRequested();
            // Only the changed files are touched.  Unchanged launcher assemblies can therefore remain locked
            // in the already-running process while the remaining files are switched atomically per file.
            foreach (var name in names)
            {
                string path = LocalAppUpdate.SafePath(root, name);
                string after = Path.Combine(backup, "after", name);
                // Replaced is updated after each swap, so a rollback touches exactly the files
                // already switched.
                if (File.Exists(path)) File.Replace(after, path, null);
                else File.Move(after, path);
                transaction.Replaced.Add(name);
                // Reports the running count. With two changed files plus the listing, the callback
                // gets 1, 2 and 3.
                afterReplace?.Invoke(transaction.Replaced.Count);
            }
            // A failed final check falls into the catch below and rolls the install back.
            Validate(root);
            return transaction;
        }
        catch
        {
            transaction.Dispose();
            throw;
        }
    }

    internal sealed record Capability(int Protocol, LocalAppUpdate.Entry[] Files);

    internal sealed class Transaction(string root, string backup) : IDisposable
    {
        internal List<string> Replaced { get; } = [];
        /// <summary>
        /// The caller must call Commit after a successful install, or Dispose will undo the
        /// install.
        /// </summary>
        internal void Commit() => committed = true;
        private bool committed;

        public void Dispose()
        {
            if (committed) return;
            // Undoes the swaps in reverse order, so the listing, which was swapped last, is
            // restored first.
            foreach (var name in Replaced.AsEnumerable().Reverse())
            {
                string path = LocalAppUpdate.SafePath(root, name);
                string before = Path.Combine(backup, "before", name);
                if (File.Exists(before))
                {
                    // Copies the backup to a temporary name before swapping it in, so the before
                    // copy itself stays in place.
                    string restore = LocalAppUpdate.SafePath(root, name + ".rollback-" + Guid.NewGuid().ToString("N"));
                    File.Copy(before, restore);
                    if (File.Exists(path)) File.Replace(restore, path, null); else File.Move(restore, path);
                }
                else File.Delete(path);
            }
            // Marks the transaction as done so that a second Dispose does nothing.
            committed = true;
        }
    }

    internal static readonly string[] Files =
    [
        "OBSABEX-GARNOTIA.exe",
        "OBSABEX-GARNOTIA.dll",
        "OBSABEX-GARNOTIA.deps.json",
        "OBSABEX-GARNOTIA.runtimeconfig.json"
    ];

    /// <summary>
    /// These extra files are required only under protocol 2.
    /// </summary>
    private static readonly string[] RuntimeFiles = ["coreclr.dll", "hostfxr.dll", "hostpolicy.dll", "System.Private.CoreLib.dll"];
}
