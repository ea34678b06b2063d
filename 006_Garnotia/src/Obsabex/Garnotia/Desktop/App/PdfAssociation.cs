/*
 * Registers a per-user Windows PDF handler and reports whether it is the current default. Register
 * first rejects portable installs and installs without a local version. It then has PrepareHelper
 * copy the opener files into a folder named after their combined hash, has Registration build
 * registry values that point at that copy, and writes them under HKCU with WriteRegistration.
 * QueryStatus, ClassifyDefault and Status read the association back to produce the status text
 * shown to the user.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text;

namespace Obsabex.Garnotia.Desktop.App;

[SupportedOSPlatform("windows")]
internal static class PdfAssociation
{

    internal const string AppName = "DALVIDOR";
    internal const string ProgId = "DalviDor.Pdf";
    internal const string HelperName = "DalviDor.PdfOpener.exe";
    internal const string Capabilities = @"Software\DalviDor\Capabilities";
    /// <summary>
    /// The app name is escaped because it becomes a query value inside the settings URI.
    /// </summary>
    internal static readonly Uri SettingsUri = new(@"ms-settings:defaultapps?registeredAppUser=" + Uri.EscapeDataString(AppName));
    private static readonly string[] HelperFiles = [HelperName, "DalviDor.PdfOpener.dll", "DalviDor.PdfOpener.deps.json", "DalviDor.PdfOpener.runtimeconfig.json"];
    /// <summary>
    /// One registry write: Key is a subkey path relative to the base key, and an empty Name targets
    /// the key's default value.
    /// </summary>
    internal sealed record Value(string Key, string Name, object Data, RegistryValueKind Kind = RegistryValueKind.String);

    
    [DllImport("shell32.dll")] private static extern void SHChangeNotify(uint eventId, uint flags, nint item1, nint item2);
    [DllImport("shlwapi.dll", EntryPoint = "AssocQueryStringW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int AssocQueryString(uint flags, uint str, string association, string? extra, [Out] char[] output, ref uint length);
    
    
    /// <summary>
    /// Returns the registered helper path; every check runs before any file is copied, and the
    /// registry is written only after all helper files are verified.
    /// </summary>
    internal static string Register()
    {
        // The portable marker blocks registration whether it exists as a file or a directory.
        if (File.Exists(Path.Combine(AppContext.BaseDirectory, "portable-profile.json")) || Directory.Exists(Path.Combine(AppContext.BaseDirectory, "portable-profile.json")))
            throw new InvalidOperationException("Pembuka PDF default tidak tersedia dalam mode portable.");
        var root = LocalAppUpdate.InstallRoot;
        var version = LocalAppUpdate.VersionAt(root);
        LocalAppUpdate.ValidateVersion(version);
        // The version must also contain the main executable, not just be a valid version string.
        if (!File.Exists(LocalAppUpdate.SafePath(root, $"versions/{version}/Obsabex.Garnotia.Desktop.App.exe")))
            throw new InvalidOperationException("Instalasi lokal belum tersedia.");
        var helper = PrepareHelper(root, Path.Combine(AppContext.BaseDirectory, "pdf-opener"));
        WriteRegistration(Registry.CurrentUser, Registration(helper));
        // SHCNE_ASSOCCHANGED tells the shell that associations changed, so Explorer refreshes
        // without a sign-out.
        SHChangeNotify(0x08000000, 0, 0, 0);
        return helper;
    }

    
    internal static string PrepareHelper(string root, string source)
    {
        // Each helper file must be 1 to 16,777,216 bytes; an empty or larger file throws before
        // anything is copied.
        var entries = HelperFiles.Select(name =>
        {
            var path = LocalAppUpdate.SafePath(source, name);
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (stream.Length is <= 0 or > 16_777_216) throw new InvalidDataException("Peluncur PDF tidak valid.");
            return new LocalAppUpdate.Entry(name, stream.Length, Convert.ToHexString(SHA256.HashData(stream)));
        }).ToArray();
        // Per-file hashes are joined with '|' in HelperFiles order and hashed again, so changing
        // any file yields a new folder and an existing registered helper is never overwritten.
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('|', entries.Select(f => f.Sha256)))))
            .ToLowerInvariant();
        var directory = LocalAppUpdate.SafePath(root, "pdf-open/" + digest);
        Directory.CreateDirectory(directory);
        // The exclusive lock is held until the method returns; a concurrent caller gets an
        // IOException instead of interleaving copies.
        using var _ = new FileStream(LocalAppUpdate.SafePath(root, "pdf-association.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        foreach (var entry in entries)
        {
            var destination = LocalAppUpdate.SafePath(directory, entry.Path);
            if (!File.Exists(destination))
            {
                // Copying to a unique pending name, verifying it, then moving without overwrite
                // means the destination only ever appears with complete, checked content.
                var staged = LocalAppUpdate.SafePath(directory, entry.Path + ".pending-" + Guid.NewGuid().ToString("N"));
                File.Copy(LocalAppUpdate.SafePath(source, entry.Path), staged, false);
                LocalAppUpdate.Verify(staged, entry);
                File.Move(staged, destination, false);
            }
            // Files already present are verified too, so a truncated or altered copy throws
            // instead of being registered.
            LocalAppUpdate.Verify(destination, entry);
        }
        return LocalAppUpdate.SafePath(directory, HelperName);
    }

    [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Nama tipe registri bersifat literal data aplikasi.")]
    internal static Value[] Registration(string helper)
    {
        // A quote would break the quoted command line, and UNC and relative paths are refused as
        // well.
        if (!Path.IsPathFullyQualified(helper) || helper.Contains('"') || helper.StartsWith(@"\\", StringComparison.Ordinal))
            throw new ArgumentException("Lokasi peluncur tidak valid.");
        // Windows substitutes the opened file's path for %1; the icon string selects icon index 0
        // of the helper.
        var command = $"\"{helper}\" \"%1\"";
        var icon = $"\"{helper}\",0";
        // The values cover the ProgId class and the Applications entry, plus Capabilities and
        // RegisteredApplications for the Default Apps page; the OpenWithProgids entry lists the
        // app under Open With without changing the current default.
        const string app = @"Software\Classes\DalviDor.Pdf", root = @"Software\Classes\Applications\DalviDor.PdfOpener.exe";
        return
        [
            new(app, "", "Dokumen PDF " + AppName), new(app, "FriendlyTypeName", "Dokumen PDF " + AppName),
            new($@"{app}\DefaultIcon", "", icon), new($@"{app}\shell\open\command", "", command),
            new($@"{app}\Application", "ApplicationName", AppName), new($@"{app}\Application", "ApplicationIcon", icon),
            new(root, "FriendlyAppName", AppName), new($@"{root}\DefaultIcon", "", icon),
            new($@"{root}\shell\open\command", "", command), new($@"{root}\SupportedTypes", ".pdf", ""),
            new(@"Software\Classes\.pdf\OpenWithProgids", ProgId, Array.Empty<byte>(), RegistryValueKind.None),
            new(Capabilities, "ApplicationName", AppName), new(Capabilities, "ApplicationDescription", "Buka dan baca PDF lokal dengan DALVIDOR."), new(Capabilities, "ApplicationIcon", icon),
            new(Capabilities + @"\FileAssociations", ".pdf", ProgId), new(@"Software\RegisteredApplications", AppName, Capabilities)
        ];
    }

    internal static void WriteRegistration(RegistryKey baseKey, IEnumerable<Value> values)
    {
        foreach (var value in values)
        {
            // Opens the subkey writable, creating it if absent; a null result aborts the remaining
            // writes.
            using var key = baseKey.CreateSubKey(value.Key, true) ?? throw new IOException("Pendaftaran Windows gagal.");
            key.SetValue(value.Name, value.Data, value.Kind);
        }
    }

    internal enum DefaultStatus
    {
        Garnotia,
        Other,
        Unknown
    }

    internal static DefaultStatus QueryStatus()
    {
        try
        {
            var buffer = new char[512]; var length = (uint)buffer.Length;
            // A nonzero HRESULT, including a 512-character buffer that is too small, yields
            // Unknown.
            if (AssocQueryString(0, 20, ".pdf", null, buffer, ref length) != 0) return DefaultStatus.Unknown;
            // Trailing NULs are trimmed from the fixed buffer before classification.
            return ClassifyDefault(new string(buffer).TrimEnd('\0'));
        }
        catch (Exception) { return DefaultStatus.Unknown; }
    }

    /// <summary>
    /// A blank result is Unknown; ProgId or Applications\DalviDor.PdfOpener.exe in any case is
    /// Garnotia; any other string is Other.
    /// </summary>
    internal static DefaultStatus ClassifyDefault(string selected) =>
        string.IsNullOrWhiteSpace(selected) ? DefaultStatus.Unknown :
        selected.Equals(ProgId, StringComparison.OrdinalIgnoreCase) || selected.Equals(@"Applications\" + HelperName, StringComparison.OrdinalIgnoreCase) ? DefaultStatus.Garnotia : DefaultStatus.Other;

    internal static string Status()
    {
        try
        {
            var status = QueryStatus();
            if (status == DefaultStatus.Unknown) return "Status pilihan Windows belum dapat dibaca. Periksa melalui tombol di samping.";
            if (status == DefaultStatus.Garnotia) return AppName + " sudah menjadi pembuka PDF default.";
            // When another handler is the default, the text depends on whether
            // RegisteredApplications maps AppName exactly to the Capabilities path.
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\RegisteredApplications");
            return key?.GetValue(AppName) is string value && value == Capabilities ? "GARNOTIA sudah terdaftar. Pilih GARNOTIA untuk .pdf pada pengaturan Windows." : "Daftarkan GARNOTIA agar muncul dalam daftar pembuka PDF Windows.";
        }
        catch (Exception) { return "Status pilihan Windows belum dapat dibaca. Periksa melalui tombol di samping."; }
    }
}
