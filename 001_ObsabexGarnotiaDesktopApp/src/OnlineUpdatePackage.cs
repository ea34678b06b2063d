using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using Obsabex.Garnotia.Distribution;

namespace Obsabex.Garnotia.Desktop.App;

/// <summary>
/// The online update package: the release's zip is downloaded and checked against the size and
/// SHA-256 the release states, then unpacked for InstallDownloadedPackage to inspect.
/// </summary>
internal static class OnlineUpdatePackage
{
    internal static async Task DownloadAsync(HttpClient http, ReleaseInfo release, string zip, IProgress<string> reports, CancellationToken cancel)
    {
        using var response = await http.GetAsync(new Uri(ReleaseInfo.Origin + "/downloads/" + release.FileName), HttpCompletionOption.ResponseHeadersRead, cancel);
        response.EnsureSuccessStatusCode();
        await using var source = await response.Content.ReadAsStreamAsync(cancel);
        await using var target = new FileStream(zip, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[81920];
        long total = 0;
        int read, shown = -1;
        while ((read = await source.ReadAsync(buffer, cancel)) > 0)
        {
            total += read;
            // A package longer than the release states is refused before more of it is written.
            if (total > release.Size) throw new InvalidDataException("Ukuran paket update tidak cocok.");
            hash.AppendData(buffer, 0, read);
            await target.WriteAsync(buffer.AsMemory(0, read), cancel);
            int percent = (int)(total * 100 / release.Size);
            if (percent != shown) { shown = percent; reports.Report($"Mengunduh update… {percent}%"); }
        }
        if (total != release.Size || !Convert.ToHexString(hash.GetHashAndReset()).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Paket update tidak cocok dengan hash rilis.");
    }

    internal static void Extract(string zip, string destination, CancellationToken cancel)
    {
        using var archive = ZipFile.OpenRead(zip);
        foreach (var entry in archive.Entries)
        {
            cancel.ThrowIfCancellationRequested();
            // SafePath refuses rooted names and ".." segments, so nothing lands outside destination.
            var target = LocalAppUpdate.SafePath(destination, entry.FullName);
            // Folder entries have an empty Name.
            if (entry.Name.Length == 0) { Directory.CreateDirectory(target); continue; }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, false);
        }
    }
}
