/*
 * Registers a per-user PDF handler under HKCU and reports whether Windows currently uses it.
 * Register refuses portable mode and checks that the installed version's app executable exists. It
 * then copies the opener helper into a folder under the install root named by a hash of its
 * contents, writes the values from Registration, and sends a shell change notification.
 * QueryStatus asks Windows for the .pdf association and ClassifyDefault maps the answer. Status
 * combines that answer with the RegisteredApplications entry into a user-facing message.
 */
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Obsabex.Garnotia.Desktop.App;

/// <summary>
/// Logged-in HKCU registration lets GARNOTIA handle PDF double-clicks without
/// administrator rights or a fragile path update during installation.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class PdfAssociation
{
    internal const string AppName = "OBSABEX GARNOTIA";
    internal const string ProgId = "ObsabexGARNOTIA.Pdf";
    internal const string HelperName = "ObsabexGARNOTIA.PdfOpener.exe";
    internal const string Capabilities = @"Software\ObsabexGARNOTIA\Capabilities";
    /// <summary>
    /// AppName contains a space, so it is escaped before going into the query string of the
    /// default-apps settings page.
    /// </summary>
    internal static readonly Uri SettingsUri = new(
        "ms-settings:defaultapps?registeredAppUser=" + Uri.EscapeDataString(AppName));

    /// <summary>
    /// One registry write: a subkey path relative to the base key, a value name (empty means the
    /// key's default value), the data, and a kind that is String unless given.
    /// </summary>
    internal sealed record Value(
        string Key,
        string Name,
        object Data,
        RegistryValueKind Kind = RegistryValueKind.String);

    /// <summary>
    /// All four files are hashed and copied together, and their order here fixes the order of
    /// hashes in the folder identity.
    /// </summary>
    private static readonly string[] HelperFiles =
    [
        "ObsabexGARNOTIA.PdfOpener.exe",
        "ObsabexGARNOTIA.PdfOpener.dll",
        "ObsabexGARNOTIA.PdfOpener.deps.json",
        "ObsabexGARNOTIA.PdfOpener.runtimeconfig.json"
    ];

    [DllImport("shell32.dll", EntryPoint = "SHChangeNotify", ExactSpelling = true)]
    private static extern void SHChangeNotify(uint eventId, uint flags, nint item1, nint item2);

    /// <summary>
    /// QueryStatus calls this with a 512-char buffer and treats any nonzero return as unreadable.
    /// </summary>
    [DllImport("shlwapi.dll", EntryPoint = "AssocQueryStringW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int AssocQueryString(
        uint flags,
        uint str,
        string association,
        string extra,
        [Out] char[] output,
        ref uint length);

    internal static string Register()
    {
        // A portable-profile.json entry beside the app, whether it is a file or a directory, marks
        // portable mode, where no association is written.
        if (File.Exists(Path.Combine(AppContext.BaseDirectory, "portable-profile.json")) ||
            Directory.Exists(Path.Combine(AppContext.BaseDirectory, "portable-profile.json")))
            throw new InvalidOperationException(
                "Pembuka PDF default tidak tersedia dalam mode portable.");

        // The helper is staged under the install root, not the running folder, and only after the
        // installed version string passes validation.
        var root = LocalAppUpdate.InstallRoot;
        var version = LocalAppUpdate.VersionAt(root);
        LocalAppUpdate.ValidateVersion(version);
        if (!File.Exists(LocalAppUpdate.SafePath(root,
                $"versions/{version}/Obsabex.Garnotia.Desktop.App.exe")))
            throw new InvalidOperationException("Instalasi lokal belum tersedia.");

        var helper = PrepareHelper(root, Path.Combine(AppContext.BaseDirectory, "pdf-opener"));
        WriteRegistration(Registry.CurrentUser, Registration(helper));
        // The notification is sent only after every value is written; a failed write throws from
        // WriteRegistration before this line.
        SHChangeNotify(0x0800_0000, 0, 0, 0);
        return helper;
    }

    // A failed or interrupted opener upgrade therefore cannot invalidate the
    // already-approved launcher path used by Windows for future PDF openings.
    internal static string PrepareHelper(string root, string source)
    {
        // Each helper file must be 1 byte to 16 MiB. Its length and uppercase SHA-256 hex form the
        // Entry passed to every Verify call for its copies.
        var helperFiles = HelperFiles.Select(name =>
        {
            var file = LocalAppUpdate.SafePath(source, name);
            using var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (input.Length <= 0 || input.Length > 16 * 1024 * 1024)
                throw new InvalidDataException("Peluncur PDF tidak valid.");
            return new LocalAppUpdate.Entry(name, input.Length,
                Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(input)));
        }).ToArray();
        // The folder name is the lowercase SHA-256 of the file hashes joined with '|', for example
        // "h1|h2|h3|h4". Identical helper content therefore reuses one folder, and any changed
        // file yields a new one.
        var identity = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(string.Join('|',
                helperFiles.Select(static file => file.Sha256))))).ToLowerInvariant();
        var helperRoot = LocalAppUpdate.SafePath(root, "pdf-open/" + identity);
        Directory.CreateDirectory(helperRoot);
        // The exclusive lock file stays open until return, so a second concurrent PrepareHelper on
        // the same root fails to open it instead of staging alongside.
        using var stagingLock = new FileStream(
            LocalAppUpdate.SafePath(root, "pdf-association.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        foreach (var file in helperFiles)
        {
            var destination = LocalAppUpdate.SafePath(helperRoot, file.Path);
            if (!File.Exists(destination))
            {
                // Each copy goes to a uniquely named pending file and is verified before a
                // non-overwriting move, so the final name is given only to a copy that passed.
                var pending = LocalAppUpdate.SafePath(
                    helperRoot, file.Path + ".pending-" + Guid.NewGuid().ToString("N"));
                File.Copy(LocalAppUpdate.SafePath(source, file.Path), pending, false);
                LocalAppUpdate.Verify(pending, file, default);
                File.Move(pending, destination, false);
            }
            // An existing file is reused only after it passes the integrity check.
            LocalAppUpdate.Verify(destination, file, default);
        }
        return LocalAppUpdate.SafePath(helperRoot, HelperName);
    }

    internal static Value[] Registration(string helper)
    {
        // The command wraps the path in quotes, so relative paths, paths containing a quote, and
        // UNC paths starting with \\ are rejected.
        if (!Path.IsPathFullyQualified(helper) || helper.Contains('"') ||
            helper.StartsWith(@"\\", StringComparison.Ordinal))
            throw new ArgumentException("Lokasi peluncur tidak valid.");
        // Windows substitutes the opened file for %1. A helper at
        // C:\R\ObsabexGARNOTIA.PdfOpener.exe gives "C:\R\ObsabexGARNOTIA.PdfOpener.exe" "%1", and
        // ",0" on the icon selects its first icon resource.
        var command = $"\"{helper}\" \"%1\"";
        var icon = $"\"{helper}\",0";
        const string progKey = @"Software\Classes\ObsabexGARNOTIA.Pdf";
        const string appKey = @"Software\Classes\Applications\ObsabexGARNOTIA.PdfOpener.exe";
        // The values cover a ProgId, an Applications entry, an OpenWithProgids value of kind None
        // with empty data, and Capabilities linked from RegisteredApplications, which the Windows
        // default-apps settings read to list the app.
        return
        [
            new(progKey, "", "Dokumen PDF OBSABEX GARNOTIA"),
            new(progKey, "FriendlyTypeName", "Dokumen PDF OBSABEX GARNOTIA"),
            new(progKey + @"\DefaultIcon", "", icon),
            new(progKey + @"\shell\open\command", "", command),
            new(progKey + @"\Application", "ApplicationName", AppName),
            new(progKey + @"\Application", "ApplicationIcon", icon),
            new(appKey, "FriendlyAppName", AppName),
            new(appKey + @"\DefaultIcon", "", icon),
            new(appKey + @"\shell\open\command", "", command),
            new(appKey + @"\SupportedTypes", ".pdf", ""),
            new(@"Software\Classes\.pdf\OpenWithProgids", ProgId, Array.Empty<byte>(),
                RegistryValueKind.None),
            new(Capabilities, "ApplicationName", AppName),
            new(Capabilities, "ApplicationDescription", "Buka dan baca PDF lokal dengan OBSABEX GARNOTIA."),
            new(Capabilities, "ApplicationIcon", icon),
            new(Capabilities + @"\FileAssociations", ".pdf", ProgId),
            new(@"Software\RegisteredApplications", AppName, Capabilities),
        ];
    }

    internal static void WriteRegistration(RegistryKey baseKey, IEnumerable<Value> values)
    {
        foreach (var value in values)
        {
            // CreateSubKey opens or creates each key as writable. A null result aborts with
            // IOException, and values already written stay in place.
            using var key = baseKey.CreateSubKey(value.Key, true)
                ?? throw new IOException("Pendaftaran Windows gagal.");
            key.SetValue(value.Name, value.Data, value.Kind);
        }
    }

    internal enum DefaultStatus { Garnotia, Other, Unknown }

    internal static DefaultStatus QueryStatus()
    {
        try
        {
            var output = new char[512];
            uint length = (uint)output.Length;
            // Any nonzero result maps to Unknown, and any exception is caught below with the same
            // outcome.
            if (AssocQueryString(0, 20, ".pdf", null!, output, ref length) != 0)
                return DefaultStatus.Unknown;
            // The buffer is filled to 512 chars, so trailing NULs are trimmed before
            // classification.
            return ClassifyDefault(new string(output).TrimEnd('\0'));
        }
        catch (Exception)
        {
            return DefaultStatus.Unknown;
        }
    }

    /// <summary>
    /// Both the ProgId and the Applications key name count as GARNOTIA, so either way of being chosen is
    /// recognised.
    /// </summary>
    internal static DefaultStatus ClassifyDefault(string selected) =>
        string.IsNullOrWhiteSpace(selected) ? DefaultStatus.Unknown :
        string.Equals(selected, ProgId, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(selected, @"Applications\ObsabexGARNOTIA.PdfOpener.exe",
            StringComparison.OrdinalIgnoreCase) ? DefaultStatus.Garnotia : DefaultStatus.Other;

    internal static string Status()
    {
        try
        {
            var status = QueryStatus();
            if (status == DefaultStatus.Unknown)
                return "Status pilihan Windows belum dapat dibaca. Periksa melalui tombol di samping.";
            if (status == DefaultStatus.Garnotia)
                return "OBSABEX GARNOTIA sudah menjadi pembuka PDF default.";
            // When another handler is the default, the message depends on whether
            // RegisteredApplications holds exactly the Capabilities path under AppName, which
            // Register writes.
            using var registered = Registry.CurrentUser.OpenSubKey(@"Software\RegisteredApplications");
            return registered?.GetValue(AppName) is Capabilities
                ? "GARNOTIA sudah terdaftar. Pilih GARNOTIA untuk .pdf pada pengaturan Windows."
                : "Daftarkan GARNOTIA agar muncul dalam daftar pembuka PDF Windows.";
        }
        catch (Exception)
        {
            // Any failure while reading status gives the same message as an Unknown answer from
            // Windows.
            return "Status pilihan Windows belum dapat dibaca. Periksa melalui tombol di samping.";
        }
    }
}
