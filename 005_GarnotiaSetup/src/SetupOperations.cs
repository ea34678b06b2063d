using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Garnotia.Setup
{
    /// <summary>The real setup steps: the GARNOTIA package embedded in the setup is verified and
    /// extracted into a private staging folder, the .NET 10 runtime is fetched through
    /// TrustedRuntime and run, and the package installer installs the app with --install-silent.
    /// Disposing removes the staging folder.</summary>
    internal sealed class SetupOperations : ISetupOperations, IDisposable
    {
        /// <summary>The package installer (007) at the root of the package.</summary>
        private const string PackageInstaller = "OBSABEX-GARNOTIA-Install.exe";
        private const string RuntimeInstaller = "dotnet-runtime-10.0.12-win-x64.exe";
        private const string StagingPrefix = "GARNOTIA-Setup-";
        private static readonly char[] UnsafeCharacters = { '\\', ':', '*', '?', '"', '<', '>', '|' };
        // Windows device names, with or without an extension; ¹ ² ³ count as digits there too.
        private static readonly Regex DeviceName = new Regex(@"^(CON|PRN|AUX|NUL|(COM|LPT)[0-9\u00B9\u00B2\u00B3])\s*(\..*)?$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private string staging;

        /// <summary>The launcher that the package installer puts under
        /// %LOCALAPPDATA%/Programs/ObsabexGARNOTIA.</summary>
        internal static readonly string InstalledLauncher = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "ObsabexGARNOTIA", "OBSABEX-GARNOTIA.exe");

        public bool RuntimeBundled { get { return PayloadInfo.RuntimeBundled; } }

        public string DetectRuntime() { return RuntimeRequirement.Detect(); }

        public Task PrepareAsync(IProgress<SetupProgress> progress, CancellationToken cancellation)
        {
            return Task.Run(delegate
            {
                VerifyPayload();
                staging = CreatePrivateFolder();
                using (var payload = OpenResource("GARNOTIA.Payload.zip"))
                {
                    long expanded;
                    using (var archive = new ZipArchive(payload, ZipArchiveMode.Read, true))
                        expanded = archive.Entries.Sum(entry => entry.Length);
                    payload.Position = 0;
                    Extract(payload, Path.Combine(staging, "package"), expanded, progress, cancellation);
                }
            }, cancellation);
        }

        /// <summary>
        /// The runtime installer runs only after Microsoft's signature and certificate chain have
        /// been verified.
        /// </summary>
        public async Task DownloadRuntimeAsync(IProgress<SetupProgress> progress, CancellationToken cancellation)
        {
            var file = Path.Combine(staging, RuntimeInstaller);
            using (var client = new HttpClient())
                await TrustedRuntime.DownloadAsync(client, file, progress, cancellation);
            await Task.Run(delegate { TrustedRuntime.VerifyMicrosoftSignature(file); });
        }

        /// <summary>
        /// Microsoft's installer asks Windows for administrator rights itself; it never restarts
        /// the computer.
        /// </summary>
        public Task<int> InstallRuntimeAsync()
        {
            return RunAsync(Path.Combine(staging, RuntimeInstaller), "/install /quiet /norestart");
        }

        public Task<int> InstallAppAsync()
        {
            return RunAsync(Path.Combine(staging, "package", PackageInstaller), "--install-silent");
        }

        public void Dispose()
        {
            // A staging folder left behind in the user's temporary folder does no harm, so a failed
            // cleanup does not change the outcome.
            try { if (staging != null) CleanPrivateFolder(staging); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
        }

        private static Task<int> RunAsync(string file, string arguments)
        {
            return Task.Run(delegate
            {
                using (var process = Process.Start(new ProcessStartInfo(file, arguments)
                    { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(file) }))
                {
                    process.WaitForExit();
                    return process.ExitCode;
                }
            });
        }

        /// <summary>
        /// Maps a ZIP entry name to its path under root. Only '/' separates folders; empty, "." and
        /// ".." parts, a trailing dot or space, drive letters and streams (':'), wildcards, control
        /// characters and device names are refused.
        /// </summary>
        internal static string SafeEntry(string root, string name)
        {
            var relative = name.EndsWith("/", StringComparison.Ordinal) ? name.Substring(0, name.Length - 1) : name;
            foreach (var part in relative.Split('/'))
                if (part.Length == 0 || part.EndsWith(".", StringComparison.Ordinal) || part.EndsWith(" ", StringComparison.Ordinal)
                    || part.IndexOfAny(UnsafeCharacters) >= 0 || part.Any(char.IsControl) || DeviceName.IsMatch(part))
                    throw new InvalidDataException("Paket GARNOTIA memuat nama file yang tidak aman.");
            return Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        }

        internal static string CreatePrivateFolder()
        {
            var path = Path.Combine(Path.GetTempPath(), StagingPrefix + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>Deletes only a folder made by CreatePrivateFolder: a GARNOTIA-Setup-&lt;guid&gt;
        /// folder directly in the temporary folder.</summary>
        internal static void CleanPrivateFolder(string path)
        {
            var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
            var temp = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar);
            if (!string.Equals(Path.GetDirectoryName(full), temp, StringComparison.OrdinalIgnoreCase)
                || !Regex.IsMatch(Path.GetFileName(full), "^" + StagingPrefix + "[0-9a-f]{32}$"))
                throw new IOException("Folder ini bukan folder persiapan GARNOTIA.");
            Directory.Delete(full, true);
        }

        /// <summary>
        /// Every entry is checked before the first byte is written: safe names, no names that only
        /// differ in case, no file that is also another entry's folder, no symbolic links, and
        /// declared sizes adding up to expandedBytes. While writing, an entry that expands past its
        /// declared size is refused.
        /// </summary>
        internal static void Extract(Stream stream, string destination, long expandedBytes,
            IProgress<SetupProgress> progress, CancellationToken cancellation)
        {
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Read, true))
            {
                var root = Path.GetFullPath(destination);
                var targets = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
                long declared = 0;
                foreach (var entry in archive.Entries)
                {
                    // The high 16 bits hold the Unix mode; 0xA000 is a symbolic link.
                    if ((entry.ExternalAttributes >> 16 & 0xF000) == 0xA000)
                        throw new InvalidDataException("Paket GARNOTIA memuat tautan yang tidak didukung.");
                    var target = SafeEntry(root, entry.FullName);
                    if (targets.ContainsKey(target))
                        throw new InvalidDataException("Paket GARNOTIA memuat nama file ganda.");
                    targets.Add(target, entry);
                    declared += entry.Length;
                }
                foreach (var target in targets.Keys)
                    for (var parent = Path.GetDirectoryName(target); parent.Length > root.Length; parent = Path.GetDirectoryName(parent))
                        if (targets.TryGetValue(parent, out var owner) && owner.Name.Length > 0)
                            throw new InvalidDataException("Paket GARNOTIA memuat file dan folder dengan nama yang sama.");
                if (declared != expandedBytes)
                    throw new InvalidDataException("Ukuran paket GARNOTIA tidak sesuai.");
                cancellation.ThrowIfCancellationRequested();
                Directory.CreateDirectory(root);
                var buffer = new byte[81920];
                long written = 0;
                foreach (var item in targets)
                {
                    // Folder entries have an empty Name.
                    if (item.Value.Name.Length == 0) { Directory.CreateDirectory(item.Key); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(item.Key));
                    using (var input = item.Value.Open())
                    using (var output = new FileStream(item.Key, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        long entryBytes = 0;
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            cancellation.ThrowIfCancellationRequested();
                            entryBytes += read;
                            if (entryBytes > item.Value.Length)
                                throw new InvalidDataException("Ukuran paket GARNOTIA tidak sesuai.");
                            output.Write(buffer, 0, read);
                            written += read;
                            progress.Report(new SetupProgress("Menyiapkan GARNOTIA", "Menyiapkan paket aplikasi…",
                                (int)(written * 100 / Math.Max(1, expandedBytes)), true));
                        }
                    }
                }
            }
        }

        /// <summary>Checks the embedded package against the SHA-512 that the build stored beside
        /// it.</summary>
        internal static void VerifyPayload()
        {
            string expected;
            using (var reader = new StreamReader(OpenResource("GARNOTIA.Payload.sha512"))) expected = reader.ReadToEnd().Trim();
            using (var payload = OpenResource("GARNOTIA.Payload.zip"))
                try { TrustedRuntime.VerifyHash(payload, expected); }
                catch (InvalidDataException) { throw new InvalidDataException("Paket GARNOTIA di dalam installer rusak. Unduh ulang installer."); }
        }

        private static Stream OpenResource(string name)
        {
            return Assembly.GetExecutingAssembly().GetManifestResourceStream(name)
                ?? throw new InvalidDataException("Paket GARNOTIA tidak ada di dalam installer.");
        }
    }
}
