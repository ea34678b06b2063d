/*
 * Loads, validates and decides when to show release notes. JSON catalogs come from an installed
 * app folder, from an update package checked against its manifest, or from an online release whose
 * text must match a SHA-256 hash. Every source goes through Parse, which returns null instead of
 * throwing on bad input. A small viewed file records the product versions already seen; MarkViewed
 * appends to it, and ShouldShow weighs it against the running and previous builds.
 */
namespace Obsabex.Garnotia.Desktop.App;

internal static class ReleaseNotes
{
    /// <summary>
    /// The depth limit and the rejection of unknown properties make an unexpected JSON shape fail
    /// to deserialize, which Parse then turns into null.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Options = new()
    {
        MaxDepth = 8,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow
    };

    internal const int MaxBytes = 64 * 1024;
    internal const string Missing = "Catatan perubahan untuk paket ini belum tersedia. Versi dan pemeriksaan integritas tetap berlaku.";

    internal static Catalog? Parse(string json, string product)
    {
        try
        {
            if (!ApplicationVersion.ValidProduct(product) || json is null || System.Text.Encoding.UTF8.GetByteCount(json) > MaxBytes)
                return null;
            Catalog? catalog = System.Text.Json.JsonSerializer.Deserialize<Catalog>(json, Options);
            // The catalog must describe exactly the given product: both its own version and its
            // first release must equal product, and it needs 1 to 24 releases with unique
            // versions.
            if (catalog is null || catalog.Schema != 1 || catalog.ProductVersion != product || catalog.Releases is null ||
                catalog.Releases.Length is < 1 or > 24 || catalog.Releases[0].ProductVersion != product ||
                catalog.Releases.Select(r => r.ProductVersion).Distinct().Count() != catalog.Releases.Length)
                return null;
            // Each release must be no newer than product. Summaries need 3 to 5 lines of at most
            // 240 characters, and the other lists allow up to 12 lines of at most 500, with no
            // control characters.
            foreach (Entry release in catalog.Releases)
                if (!ApplicationVersion.ValidProduct(release.ProductVersion) ||
                    Compare(release.ProductVersion, product) > 0 ||
                    !DateOnly.TryParseExact(release.Date, "yyyy-MM-dd", out _) ||
                    !Texts(release.Summary, 5, 240) ||
                    release.Summary.Length < 3 ||
                    !Texts(release.Features, 12, 500) ||
                    !Texts(release.Improvements, 12, 500) ||
                    !Texts(release.Fixes, 12, 500) ||
                    !Texts(release.Limitations, 12, 500))
                    return null;
            return catalog;
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or ArgumentException or NullReferenceException or OverflowException)
        {
            return null;
        }
    }

    private static bool Texts(string[]? values, int count, int length) => values is not null && values.Length <= count &&
        values.All(v => !string.IsNullOrWhiteSpace(v) && v.Length <= length && !v.Any(char.IsControl));

    /// <summary>
    /// Compares the first three dot-separated numeric parts, so 1.10.0 sorts after 1.9.2.
    /// </summary>
    internal static int Compare(string a, string b)
    {
        int[] left = [.. a.Split('.').Select(int.Parse)];
        int[] right = [.. b.Split('.').Select(int.Parse)];
        for (int i = 0; i < 3; i++)
        {
            int c = left[i].CompareTo(right[i]);
            if (c != 0) return c;
        }
        return 0;
    }

    internal static Catalog? Read(string directory, string product)
    {
        try
        {
            string p = LocalAppUpdate.SafePath(directory, "Assets/release-notes.json");
            return File.Exists(p) && new FileInfo(p).Length <= MaxBytes ? Parse(File.ReadAllText(p), product) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException) { return null; }
    }

    internal static Catalog? Available(LocalAppUpdate.Manifest manifest, string package, ApplicationVersion.Identity identity)
    {
        // The manifest lists the notes relative to the app folder, so the package copy sits under
        // app/. It is verified against its manifest entry before Read parses it for the identity's
        // version.
        var notes = manifest.Files.SingleOrDefault(f => f.Path == "Assets/release-notes.json");
        if (notes is null || notes.Length > MaxBytes) return null;
        LocalAppUpdate.Verify(LocalAppUpdate.SafePath(package, "app/Assets/release-notes.json"), notes);
        return Read(Path.Combine(package, "app"), identity.ProductVersion);
    }

    internal static Catalog? Online(Obsabex.Garnotia.Distribution.ReleaseInfo release)
    {
        if (release.ReleaseNotesJson is null || release.ReleaseNotesSha256 is null) return null;
        // Hashes the UTF-8 bytes of the exact text. ToHexString gives uppercase hex, which is why
        // the comparison ignores case.
        string actual = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(release.ReleaseNotesJson)));
        return actual.Equals(release.ReleaseNotesSha256, StringComparison.OrdinalIgnoreCase) ?
            Parse(release.ReleaseNotesJson, release.ProductVersion) : null;
    }

    /// <summary>
    /// Never returns null: a missing file, a file over 8192 bytes, a wrong schema, more than 128
    /// versions, an invalid version, or a read or JSON error each give an empty schema-1 history.
    /// </summary>
    internal static Viewed ReadViewed(string path)
    {
        try
        {
            string target = LocalAppUpdate.SafePath(Path.GetDirectoryName(path)!, Path.GetFileName(path));
            if (!File.Exists(target) || new FileInfo(target).Length > 8192) return new(1, []);
            Viewed? viewed = System.Text.Json.JsonSerializer.Deserialize<Viewed>(File.ReadAllText(target));
            return viewed?.Schema == 1 && viewed.Versions is not null && viewed.Versions.Length <= 128 &&
                viewed.Versions.All(ApplicationVersion.ValidProduct) ? viewed : new(1, []);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidDataException) { return new(1, []); }
    }

    internal static void MarkViewed(string path, string product)
    {
        if (!ApplicationVersion.ValidProduct(product)) throw new InvalidDataException("Versi catatan tidak valid.");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string target = LocalAppUpdate.SafePath(Path.GetDirectoryName(path)!, Path.GetFileName(path));
        // Distinct keeps first occurrences, so marking a version again leaves its position
        // unchanged, and TakeLast keeps the 128 newest entries.
        string[] versions = [.. ReadViewed(target).Versions.Append(product).Distinct().TakeLast(128)];
        // The content is written to a uniquely named temporary file and then moved over the
        // target, so the target is replaced in one step instead of being left half written.
        string temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temporary, System.Text.Json.JsonSerializer.Serialize(new Viewed(1, versions)));
        File.Move(temporary, target, overwrite: true);
    }

    internal static bool ShouldShow(ApplicationVersion.Identity running, string currentBuild,
        ApplicationVersion.Identity previous, Viewed viewed, Catalog? notes)
    {
        // Nothing shows for an unknown or mismatched running build, for missing notes, or when any
        // viewed version is at or above the running one.
        if (!running.Known || !ApplicationVersion.ValidBuild(running.BuildId) || currentBuild != running.BuildId ||
            notes is null || viewed.Versions.Any(v => Compare(v, running.ProductVersion) >= 0)) return false;
        // With a history and nothing at or above the running version, the notes are new: viewed
        // [1.2.0] with running 1.3.0 gives true.
        if (viewed.Versions.Length != 0) return true;
        // Without a history, notes show only after a real upgrade from a known, different build to
        // a higher product version.
        return previous.Known && ApplicationVersion.ValidBuild(previous.BuildId) && previous.BuildId != running.BuildId &&
            Compare(running.ProductVersion, previous.ProductVersion) > 0;
    }

    internal sealed record Catalog(int Schema, string ProductVersion, Entry[] Releases);
    internal sealed record Entry(string ProductVersion, string Date, string[] Summary, string[] Features,
        string[] Improvements, string[] Fixes, string[] Limitations);
    internal sealed record Viewed(int Schema, string[] Versions);
}
