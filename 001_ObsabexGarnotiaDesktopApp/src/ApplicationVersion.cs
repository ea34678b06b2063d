/*
 * Works out the product version, channel and build id of the running app and of a pending update
 * package, and words an update message by comparing the two. Running takes the product version and
 * channel from assembly metadata and only the build id from the build-info.json beside the
 * executable. Available checks the package's build-info.json against its manifest entry before
 * reading it. When that file is unreadable or its build id fails the checks, ReadDirectory falls
 * back to an identity that carries only the expected build.
 */
using System.Reflection;
using System.Text.RegularExpressions;

namespace Obsabex.Garnotia.Desktop.App;

internal static class ApplicationVersion
{
    /// <summary>
    /// Each of the three parts is 0 or a number of up to six digits with no leading zero, so
    /// "1.20.3" passes and "01.2.3" and "1.2" fail.
    /// </summary>
    internal static bool ValidProduct(string? value) => value != null && Regex.IsMatch(value, @"^(0|[1-9][0-9]{0,5})\.(0|[1-9][0-9]{0,5})\.(0|[1-9][0-9]{0,5})$", RegexOptions.CultureInvariant);

    internal static bool ValidChannel(string? value) => value is "Pengembangan" or "Stabil";

    /// <summary>
    /// Eight digits, a hyphen, six digits, a hyphen, then eight lowercase hex characters.
    /// </summary>
    internal static bool ValidBuild(string? value) => value != null && Regex.IsMatch(value, "^[0-9]{8}-[0-9]{6}-[a-f0-9]{8}$", RegexOptions.CultureInvariant);

    internal static Identity ReadDirectory(string directory, string? expectedBuild = null)
    {
        try
        {
            var release = LocalAppUpdate.Read<LocalAppUpdate.Release>(Path.Combine(directory, "build-info.json"));
            // The build id must match the pattern and, when an expected build is given, equal it;
            // otherwise the file's product version and channel are discarded.
            if (!ValidBuild(release.Version) || expectedBuild != null && release.Version != expectedBuild) return new Identity(null, null, expectedBuild);
            return new Identity(release.ProductVersion, release.Channel, release.Version);
        }
        catch (Exception)
        {
            // Any exception thrown while reading gives the same fallback as a mismatched build.
            return new Identity(null, null, expectedBuild);
        }
    }

    internal static Identity Running()
    {
        var directory = ReadDirectory(AppContext.BaseDirectory);
        var metadata = typeof(ApplicationVersion).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false).Cast<AssemblyMetadataAttribute>().ToArray();
        return new Identity(
            metadata.FirstOrDefault(attribute => attribute.Key == "GarnotiaProductVersion")?.Value,
            metadata.FirstOrDefault(attribute => attribute.Key == "GarnotiaChannel")?.Value,
            directory.BuildId);
    }

    internal static Identity Available(LocalAppUpdate.Manifest manifest, string package)
    {
        var entry = manifest.Files.FirstOrDefault(file => file.Path == "build-info.json");
        if (entry == null) return new Identity(null, null, manifest.Version);
        // This runs before the file is parsed, and anything it throws is not caught here, unlike
        // read failures inside ReadDirectory.
        LocalAppUpdate.Verify(LocalAppUpdate.SafePath(package, "app/build-info.json"), entry, default);
        return ReadDirectory(Path.Combine(package, "app"), manifest.Version);
    }

    /// <summary>
    /// The same-product wording is used only when both identities are Known and their product
    /// versions are equal.
    /// </summary>
    internal static string UpdateDescription(Identity running, Identity next) =>
        running.Known && next.Known && running.ProductVersion == next.ProductVersion
            ? "Pembaruan build untuk versi produk yang sama: " + next.Display + "."
            : "Pembaruan tersedia: " + next.Display + ".";

    internal sealed record Identity(string? ProductVersion, string? Channel, string? BuildId)
    {
        internal bool Known => ValidProduct(ProductVersion) && ValidChannel(Channel);

        /// <summary>
        /// Three cases: known product and channel; otherwise a well-formed build id alone;
        /// otherwise a generic label.
        /// </summary>
        internal string Display => Known
            ? ProductVersion + " · " + Channel
            : ValidBuild(BuildId) ? "Versi produk belum tercatat · Build " + BuildId : "Build pengembangan";
    }
}
