/*
 * Picks the folder where the app keeps its data: an audit folder beside the app when an
 * environment variable is set to "1", a sibling "Data" folder when a portable marker sits next to
 * the executable, and otherwise a folder under local application data. The portable folder is used
 * only after the marker passes size and content checks and no part of the path is a link.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Windows.Storage.Pickers;
using Microsoft.Win32;
using Microsoft.UI.Windowing;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed record SavedJob(Guid Id, DateTimeOffset When, string Tool, string[] Paths, string Detail);
internal sealed record SavedLibrary(int Version, string[] Favorites, SavedJob[] Jobs);

internal static class PortableProfile
{
    internal const string MarkerName = "portable-profile.json";

    internal static bool IsPortable =>
        File.Exists(System.IO.Path.Combine(AppContext.BaseDirectory, MarkerName)) ||
        Directory.Exists(System.IO.Path.Combine(AppContext.BaseDirectory, MarkerName));

    /// <summary>
    /// Computed on every read, so each access re-checks the environment variable and the marker.
    /// </summary>
    internal static string DataRoot =>
        Environment.GetEnvironmentVariable("GARNOTIA_ISOLATED_NATIVE_AUDIT") == "1"
            ? System.IO.Path.GetFullPath(System.IO.Path.Combine(AppContext.BaseDirectory, "..", "NativeAuditData"))
            : IsPortable
            ? ResolveDataRoot(AppContext.BaseDirectory)
            : System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObsabexGARNOTIA");

    internal static string ResolveDataRoot(string appDirectory)
    {
        // Trimming the trailing separator makes GetDirectoryName return the parent:
        // "C:\Apps\Garnotia\" becomes "C:\Apps\Garnotia", so data goes to "C:\Apps\Data".
        var appFullPath = System.IO.Path.GetFullPath(appDirectory).TrimEnd(System.IO.Path.DirectorySeparatorChar);
        var markerPath = System.IO.Path.Combine(appFullPath, MarkerName);
        RejectLinks(markerPath);
        // Markers over 256 bytes are rejected before any parsing.
        if (new FileInfo(markerPath).Length > 256) throw new InvalidDataException("Penanda portable tidak valid.");
        using var document = JsonDocument.Parse(File.ReadAllText(markerPath));
        // Any other shape fails, including a missing property, schema 1.5 or 2, or a different
        // folder name.
        if (document.RootElement.ValueKind != JsonValueKind.Object ||
            !document.RootElement.TryGetProperty("schema", out var schema) ||
            schema.ValueKind != JsonValueKind.Number ||
            !schema.TryGetInt32(out var parsedSchema) ||
            parsedSchema != 1 ||
            !document.RootElement.TryGetProperty("dataFolder", out var folder) ||
            folder.ValueKind != JsonValueKind.String ||
            folder.GetString() != "Data")
        {
            throw new InvalidDataException("Penanda portable tidak valid.");
        }
        var appRoot = System.IO.Path.GetDirectoryName(appFullPath)
            ?? throw new InvalidDataException("Folder portable tidak valid.");
        var dataRoot = System.IO.Path.Combine(appRoot, "Data");
        RejectLinks(dataRoot);
        return dataRoot;
    }

    internal static void ValidateStartup()
    {
        if (!IsPortable) return;
        var root = DataRoot;
        Directory.CreateDirectory(root);
        RejectLinks(root);
        // The random name keeps CreateNew from hitting an existing file; a read-only folder throws
        // here and stops startup.
        var probe = System.IO.Path.Combine(root, ".write-check-" + Guid.NewGuid().ToString("N"));
        // DeleteOnClose removes the probe when the stream is disposed at the end of the method.
        using var probeStream = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
    }

    private static void RejectLinks(string path)
    {
        // Walks up to the drive root; parts that do not exist yet, such as an uncreated Data
        // folder, are skipped.
        for (var current = path; current is not null; current = System.IO.Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Folder portable tidak boleh memakai link atau junction.");
    }
}
