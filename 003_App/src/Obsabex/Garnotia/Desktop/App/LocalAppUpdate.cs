using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

namespace Obsabex.Garnotia.Desktop.App;

/// Local install root with immutable versions/{version} folders and a current.json pointer, filled
/// from a feed folder: latest.json names a version and its manifest hash, {version}/manifest.json lists
/// every file of {version}/app with its length and SHA-256.
internal static class LocalAppUpdate
{
    internal sealed record Entry(string Path, long Length, string Sha256);
    internal sealed record Manifest(string Version, Entry[] Files, string? ProductVersion, string? Channel);
    internal sealed record Release(string Version, string ManifestSha256, string? ProductVersion, string? Channel);
    internal sealed record Source(string Feed);

    internal static string InstallRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ObsabexGARNOTIA");

    internal static T Read<T>(string path) => JsonSerializer.Deserialize<T>(File.ReadAllText(path)) ?? throw new InvalidDataException("File kosong: " + Path.GetFileName(path));

    /// <summary>
    /// Resolves a relative path under an absolute root. Both separators are accepted; a rooted
    /// path, a ".." segment or any ':' (drive or alternate stream) is rejected.
    /// </summary>
    internal static string SafePath(string root, string relative)
    {
        var normal = relative.Replace('\\', '/');
        if (!Path.IsPathFullyQualified(root) || Path.IsPathRooted(normal) || normal.Contains(':') || normal.Split('/').Contains(".."))
            throw new InvalidDataException("Lokasi file tidak aman.");
        return Path.GetFullPath(Path.Combine(root, normal.Replace('/', Path.DirectorySeparatorChar)));
    }

    internal static void ValidateVersion(string? version)
    {
        if (version is null || !Regex.IsMatch(version, "^[0-9]{8}-[0-9]{6}-[a-f0-9]{8}$", RegexOptions.CultureInvariant))
            throw new InvalidDataException("Versi tidak valid.");
    }

    internal static string VersionAt(string root) => Read<Release>(SafePath(root, "current.json")).Version;

    internal static void Verify(string path, Entry entry, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        using var stream = File.OpenRead(path);
        if (stream.Length != entry.Length || !Convert.ToHexString(SHA256.HashData(stream)).Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("File update rusak: " + entry.Path);
    }

    /// <summary>
    /// Returns latest.json, the manifest it names (checked against its hash) and the version's
    /// package folder, whose app/ holds the files.
    /// </summary>
    internal static (Release Release, Manifest Manifest, string Source) InspectFeed(string feed)
    {
        var release = Read<Release>(SafePath(feed, "latest.json"));
        var (manifest, package) = Package(feed, release.Version, release.ManifestSha256);
        return (release, manifest, package);
    }

    internal static (Release Release, Manifest Manifest, string Source) Inspect(string root) => InspectFeed(Read<Source>(SafePath(root, "update-source.json")).Feed);

    internal static (Release release, Manifest manifest, string source) Load(string root) => Inspect(root);

    /// <summary>
    /// The candidate of the shared install root's source, or null when it cannot be reached or read.
    /// </summary>
    internal static (Release release, Manifest manifest, string source)? LoadBestAccessible()
    {
        try { return Load(InstallRoot); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or JsonException) { return null; }
    }

    internal static string Install(string root) => InstallFrom(root, Read<Source>(SafePath(root, "update-source.json")).Feed);

    internal static string PublishAndInstall(string root, string source, Release release, Manifest manifest) =>
        InstallSelected(root, Path.GetDirectoryName(source)!, release.Version, release.ManifestSha256, default);

    /// <summary>
    /// Installs the feed's latest version. When that version bundles its own launcher, the
    /// bundled launcher is run with --maintain-launcher after the switch, so it copies itself
    /// into the root.
    /// </summary>
    internal static string InstallFrom(string root, string feed)
    {
        var release = InspectFeed(feed).Release;
        var version = InstallSelected(root, feed, release.Version, release.ManifestSha256, default);
        var launcher = SafePath(root, "versions/" + version + "/restart-launcher/OBSABEX-GARNOTIA.exe");
        if (File.Exists(launcher))
        {
            var start = new ProcessStartInfo(launcher) { UseShellExecute = false, WorkingDirectory = root, CreateNoWindow = true };
            foreach (var argument in new[] { "--maintain-launcher", root }) start.ArgumentList.Add(argument);
            using var maintenance = Process.Start(start) ?? throw new IOException("Launcher tidak dimulai.");
            maintenance.WaitForExit();
            if (maintenance.ExitCode != 0) throw new IOException("Launcher belum dapat diperbarui.");
        }
        return version;
    }

    /// <summary>
    /// Under update.lock: nothing to do when the version is already current; otherwise every file
    /// is copied into a fresh folder and verified there before it becomes versions/{version}, and only
    /// then does current.json switch, its old value kept in previous.json. A null feed means the
    /// root's update-source.json.
    /// </summary>
    internal static string InstallSelected(string root, string? feed, string version, string manifestSha256, CancellationToken token)
    {
        using var gate = new FileStream(SafePath(root, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var (manifest, package) = Package(feed ?? Read<Source>(SafePath(root, "update-source.json")).Feed, version, manifestSha256);
        var current = SafePath(root, "current.json");
        if (File.Exists(current) && VersionAt(root) == version) return version;
        var target = SafePath(root, "versions/" + version);
        if (!Directory.Exists(target))
        {
            var staging = SafePath(root, "versions/" + version + "-" + Guid.NewGuid().ToString("N") + ".partial");
            try
            {
                foreach (var entry in manifest.Files)
                {
                    var file = SafePath(staging, entry.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                    File.Copy(SafePath(package, "app/" + entry.Path), file);
                    Verify(file, entry, token);
                }
            }
            catch
            {
                if (Directory.Exists(staging)) Directory.Delete(staging, true);
                throw;
            }
            Directory.Move(staging, target);
        }
        else foreach (var entry in manifest.Files) Verify(SafePath(target, entry.Path), entry, token);
        token.ThrowIfCancellationRequested();
        if (File.Exists(current)) File.Copy(current, SafePath(root, "previous.json"), true);
        var pending = SafePath(root, "current.json.pending");
        File.WriteAllText(pending, JsonSerializer.Serialize(new Release(version, manifestSha256, manifest.ProductVersion, manifest.Channel)));
        File.Move(pending, current, true);
        return version;
    }

    private static (Manifest Manifest, string Package) Package(string feed, string version, string manifestSha256)
    {
        ValidateVersion(version);
        var package = SafePath(feed, version);
        var bytes = File.ReadAllBytes(SafePath(package, "manifest.json"));
        if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(manifestSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Manifest tidak cocok dengan latest.json.");
        var manifest = JsonSerializer.Deserialize<Manifest>(bytes) ?? throw new InvalidDataException("Manifest kosong.");
        if (manifest.Version != version) throw new InvalidDataException("Versi manifest tidak cocok.");
        return (manifest, package);
    }
}
