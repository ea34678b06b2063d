/*
 * Builds a small package on disk and runs the package installer's Validate and Install against it.
 * The package holds a feed with one version, that version's manifest and latest pointer, and
 * launcher files with their manifest. Each manifest records hashes of the same bytes that were
 * written, so any later change to a file no longer matches its entry. Each test instance gets its
 * own temporary root, which Dispose removes.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Garnotia.Installer.Tests;

/// <summary>The package installer's (007) verify and install, on a package and an install root made by the test.</summary>
public sealed class InstallPackageTests : IDisposable
{
    const string A = "20261101-090000-aaaaaaaa";
    readonly string root = Directory.CreateTempSubdirectory("garnotia-installer-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    string P(params string[] parts) => Path.Combine([root, .. parts]);

    static object Write(string path, string name)
    {
        // The content combines the file name and the relative name, so every file's bytes, and
        // therefore its hash, differ.
        var bytes = Encoding.UTF8.GetBytes(Path.GetFileName(path) + " " + name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        // Returns the manifest entry: relative path, byte length and uppercase hex SHA-256 of the
        // bytes just written.
        return new { Path = name, Length = bytes.Length, Sha256 = Convert.ToHexString(SHA256.HashData(bytes)) };
    }

    /// <summary>package/feed/latest.json, feed/v/manifest.json, feed/v/app/**, launcher-manifest.json and launcher/OBSABEX-GARNOTIA.*.</summary>
    string Package()
    {
        var files = new[] { "Obsabex.Garnotia.Desktop.App.exe", "worker/Obsabex.Garnotia.LocalPdf.Worker.exe" }.Select(name => Write(P("package", "feed", A, "app", name), name)).ToList();
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new { Version = A, Files = files });
        File.WriteAllBytes(P("package", "feed", A, "manifest.json"), manifest);
        // latest.json names the version and the hash of the exact manifest bytes written above.
        File.WriteAllText(P("package", "feed", "latest.json"), JsonSerializer.Serialize(new { Version = A, ManifestSha256 = Convert.ToHexString(SHA256.HashData(manifest)) }));
        var launcher = InstallPackage.LauncherFiles.Select(name => Write(P("package", "launcher", name), name)).ToList();
        File.WriteAllText(P("package", "launcher-manifest.json"), JsonSerializer.Serialize(launcher));
        return P("package");
    }

    [Fact]
    public void VerifyAcceptsThePackageAndRefusesATamperedLauncher()
    {
        var package = Package();
        InstallPackage.Validate(package);
        // Appending to one launcher file makes it disagree with its recorded hash.
        File.AppendAllText(Path.Combine(package, "launcher", "OBSABEX-GARNOTIA.dll"), "tampered");
        Assert.Throws<InvalidDataException>(() => InstallPackage.Validate(package));
    }

    [Fact]
    public void InstallPutsTheVersionThePointerAndTheLauncherIntoTheRoot()
    {
        var package = Package();
        Assert.Equal(A, InstallPackage.Install(package, P("install")));
        // current.json points at the installed version.
        Assert.Equal(A, JsonDocument.Parse(File.ReadAllText(P("install", "current.json"))).RootElement.GetProperty("Version").GetString());
        Assert.Equal(File.ReadAllBytes(P("package", "feed", A, "app", "worker", "Obsabex.Garnotia.LocalPdf.Worker.exe")), File.ReadAllBytes(P("install", "versions", A, "worker", "Obsabex.Garnotia.LocalPdf.Worker.exe")));
        // Each launcher file lands directly in the install root, byte for byte.
        foreach (var name in InstallPackage.LauncherFiles)
            Assert.Equal(File.ReadAllBytes(Path.Combine(package, "launcher", name)), File.ReadAllBytes(P("install", name)));
    }
}
