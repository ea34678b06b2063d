/*
 * Rejects a baseline update package unless the main app and every helper carry their own .NET
 * runtime. The bundled launcher must report protocol 2, and the manifest must list the four core
 * runtime files in the root and in each of the four helper folders. Each of the five
 * runtimeconfig.json files is verified against its manifest entry and limited to 16384 bytes. It
 * must name no shared framework and must include Microsoft.NETCore.App 10.0 at build 12 or later.
 * Returning normally means the package passed.
 */
using System.Text.Json;

namespace Obsabex.Garnotia.Desktop.App;

internal static class BaselineUpdateAdmission
{
    internal static void Validate(string app, LocalAppUpdate.Manifest manifest)
    {
        var launcher = LauncherUpdate.BundledSource(app, manifest);
        if (launcher == null || LauncherUpdate.Validate(launcher).Protocol != 2) throw new InvalidDataException("Baseline memerlukan launcher runtime private protokol 2.");

        // The empty prefix is the app root, so 5 prefixes × 4 names gives 20 required entries.
        foreach (var prefix in new[] { "", "worker/", "word-worker/", "pdf-opener/", "restart-launcher/" })
        {
            foreach (var name in new[] { "coreclr.dll", "hostfxr.dll", "hostpolicy.dll", "System.Private.CoreLib.dll" })
            {
                if (!manifest.Files.Any(entry => entry.Path == prefix + name)) throw new InvalidDataException("Manifest runtime private tidak lengkap.");
            }
        }

        foreach (var path in new[]
        {
            "Obsabex.Garnotia.Desktop.App.runtimeconfig.json",
            "worker/Obsabex.Garnotia.LocalPdf.Worker.runtimeconfig.json",
            "word-worker/Obsabex.Garnotia.WordPdf.Worker.runtimeconfig.json",
            "pdf-opener/ObsabexGARNOTIA.PdfOpener.runtimeconfig.json",
            "restart-launcher/OBSABEX-GARNOTIA.runtimeconfig.json"
        })
        {
            // SingleOrDefault also throws if two entries share this path.
            var entry = manifest.Files.SingleOrDefault(file => file.Path == path) ?? throw new InvalidDataException("Runtime contract missing.");
            LocalAppUpdate.Verify(LocalAppUpdate.SafePath(app, path), entry, default);
            // The size limit uses the manifest length, which is checked only after Verify has
            // matched the file to its entry.
            if (entry.Length > 16384L) throw new InvalidDataException("Runtime contract too large.");
            using var document = JsonDocument.Parse(File.ReadAllText(LocalAppUpdate.SafePath(app, path)));
            var options = document.RootElement.GetProperty("runtimeOptions");
            // "framework" or "frameworks" marks a build that depends on a shared runtime, while
            // "includedFrameworks" lists a bundled one. "10.0.12" passes, but "10.0.11", "10.1.0"
            // and "10.0" (Build is -1) fail.
            if (options.TryGetProperty("framework", out _) || options.TryGetProperty("frameworks", out _) || !options.TryGetProperty("includedFrameworks", out var included) ||
                !included.EnumerateArray().Any(item => item.GetProperty("name").GetString() == "Microsoft.NETCore.App" && Version.TryParse(item.GetProperty("version").GetString(), out var version) && version.Major == 10 && version.Minor == 0 && version.Build >= 12))
                throw new InvalidDataException("Paket baseline bergantung pada runtime global atau runtime belum diakui.");
        }
    }
}
