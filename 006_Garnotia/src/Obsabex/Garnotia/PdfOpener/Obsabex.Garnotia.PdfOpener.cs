/*
 * Checks that exactly one local, fully qualified PDF path was passed and builds a non-shell start
 * request that opens it with the version named by the install root's current.json pointer. Along
 * the way it reports the stages "file" and "installation" through an optional callback, so a
 * failure can be mapped to a stage-specific message and logged to a size-capped file. A self-test
 * builds fixtures in a fresh folder and a random HKCU subkey, then checks registration values,
 * registry round trips, version selection, input rejection and stage classification. It writes
 * every outcome to audit.txt.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Obsabex.Garnotia.Desktop.App;
using LocalUpdate = Obsabex.Garnotia.Desktop.App.LocalAppUpdate;
using Microsoft.Win32;

/// <summary>
/// Calls the Win32 MessageBoxW with Unicode strings; the return value is the ID of the button
/// pressed, or zero on failure.
/// </summary>
internal static class NativeMessage
{
    [DllImport("user32.dll", EntryPoint = "MessageBoxW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    internal static extern int Show(nint parent, string message, string title, uint type);
}

namespace Obsabex.Garnotia.PdfOpener
{
    internal static class PdfAssociationTests
    {
        /// <summary>
        /// Covers three named branches of PdfOpenFailure.Message plus "launch", which falls to its
        /// default branch; the check at 81 needs all four messages to be distinct.
        /// </summary>
        private static readonly string[] FailureStages = ["input", "file", "installation", "launch"];

        /// <summary>
        /// Returns 0 when every check passes and 1 otherwise; because Check throws, the first
        /// failing check ends the run, and the finally block still removes the test registry
        /// subtree and writes the audit file.
        /// </summary>
        internal static int Run(string evidenceRoot)
        {
            var run = Path.Combine(evidenceRoot, "pdf-association-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(run);
            // Registration is written relative to this random HKCU subkey, so keys such as
            // Software\Classes end up nested inside a disposable tree rather than the real
            // per-user hive.
            var report = new List<string>(); var keyPath = "Software\\DalviDor\\AssociationTests\\" + Guid.NewGuid().ToString("N"); string? helper = null, root = null;
            try {
                var payload = Path.Combine(run, "payload"); Directory.CreateDirectory(payload);
                // The payload files hold only placeholder text, so the helper checks work without
                // any real binaries.
                foreach (var name in new[]{"DalviDor.PdfOpener.exe","DalviDor.PdfOpener.dll","DalviDor.PdfOpener.deps.json","DalviDor.PdfOpener.runtimeconfig.json"}) File.WriteAllText(Path.Combine(payload, name), "synthetic " + name);
                // The install root's name contains a space and a non-ASCII letter, to exercise
                // path handling.
                root = Path.Combine(run, "Instalasi uji é"); Directory.CreateDirectory(root); helper = PdfAssociation.PrepareHelper(root, payload);
                Check(File.Exists(helper) && helper.StartsWith(root, StringComparison.Ordinal), "helper deployed under isolated install root", ref report);
                Check(PdfAssociation.PrepareHelper(root, payload) == helper, "repeated preparation reuses verified immutable helper", ref report);
                var values = PdfAssociation.Registration(helper);
                Check(values.All(v => v.Key.StartsWith("Software\\", StringComparison.Ordinal) && !v.Key.Contains("UserChoice", StringComparison.Ordinal) && !v.Key.Contains("FileExts", StringComparison.Ordinal)), "registration never writes user default or protected association data", ref report);
                Check(values.Any(v => v.Key == "Software\\RegisteredApplications" && v.Name == "DALVIDOR" && (string)v.Data! == "Software\\DalviDor\\Capabilities"), "per-user RegisteredApplications capability mapping present", ref report);
                Check(values.Any(v => v.Key.EndsWith("\\FileAssociations", StringComparison.Ordinal) && v.Name == ".pdf" && (string)v.Data! == "DalviDor.Pdf"), "Default Apps identifies PDF capability", ref report);
                // Single throws unless exactly one OpenWithProgids value exists, so a duplicate or
                // missing entry also fails the run.
                Check(values.Single(v => v.Key.EndsWith("\\.pdf\\OpenWithProgids", StringComparison.Ordinal)).Kind == RegistryValueKind.None, "Open With membership uses REG_NONE without changing extension default", ref report);
                Check(values.Where(v => v.Key.EndsWith("\\shell\\open\\command", StringComparison.Ordinal)).All(v => (string)v.Data! == $"\"{helper}\" \"%1\""), "registry command quotes helper and PDF placeholder", ref report);

                using var key = Registry.CurrentUser.CreateSubKey(keyPath)!;
                PdfAssociation.WriteRegistration(key, values);
                using (var progId = key.CreateSubKey("Software\\Classes\\.pdf\\OpenWithProgids")!) {
                    // Seeds an unrelated REG_NONE value before registering again, to show that
                    // re-registration adds values without clearing the key.
                    progId.SetValue("UnrelatedTestApp", Array.Empty<byte>(), RegistryValueKind.None);
                    PdfAssociation.WriteRegistration(key, values);
                    Check(progId.GetValueNames().Contains("UnrelatedTestApp", StringComparer.Ordinal), "idempotent registration preserves unrelated entries", ref report);
                    // byte[] data is compared only by type, because Equals on arrays compares
                    // references rather than contents.
                    foreach (var value in values) using (var candidate = key.OpenSubKey(value.Key)) Check(candidate != null && candidate.GetValueKind(value.Name) == value.Kind && (value.Data is byte[] ? candidate.GetValue(value.Name) is byte[] : Equals(candidate.GetValue(value.Name), value.Data)), "registry round-trip: " + value.Key + " / " + value.Name, ref report);
                }
                Check(PdfAssociation.SettingsUri.AbsoluteUri == "ms-settings:defaultapps?registeredAppUser=DALVIDOR", "settings URI targets per-user app registration", ref report);

                // Exercise selection logic without launching external viewer or changing Windows defaults.
                foreach (var version in new[]{"20260930-000000-12345678", "20260930-000001-12345678"}) {
                    // These fixture executables are text files; only their existence matters to
                    // PdfOpenCommand.Create.
                    var path = Path.Combine(root!, "versions", version); Directory.CreateDirectory(path); File.WriteAllText(Path.Combine(path, "Obsabex.Garnotia.Desktop.App.exe"), "inert fixture, never executed");
                }
                // The file name mixes spaces, an accented letter, an ampersand and parentheses,
                // all of which must reach the app as one argument.
                var pdf = "Contoh berkas é & biaya (1).pdf"; var input = Path.Combine(run, pdf); File.WriteAllText(input, "%PDF-synthetic command fixture");
                SelectVersion(root, "20260930-000000-12345678");
                var start = PdfOpenCommand.Create(root, new[]{input});
                Check(!start.UseShellExecute && start.ArgumentList.SequenceEqual(["--open-reader", input]), "spaces Unicode and shell characters remain one literal PDF argument", ref report);
                Check(start.FileName.Contains("20260930-000000-12345678", StringComparison.Ordinal), "helper chooses current installed version", ref report);
                SelectVersion(root, "20260930-000001-12345678");
                Check(PdfOpenCommand.Create(root, new[]{input}).FileName.Contains("20260930-000001-12345678", StringComparison.Ordinal), "unchanged helper follows subsequent update pointer", ref report);
                // A pointer that climbs out of the versions folder must end in
                // InvalidDataException, before any file check.
                SelectVersion(root, "../../escape");
                Check(Throws<InvalidDataException>(() => PdfOpenCommand.Create(root, new[]{input})), "invalid current pointer cannot escape installation", ref report);
                SelectVersion(root, "20260930-000000-12345678");
                // Each input fails a different rule; for example, "C:\run\x.pdf:ads.pdf" is fully
                // qualified, but the span after the drive letter still holds a colon, so it is
                // rejected as an alternate data stream.
                foreach (var unsafeInput in new[]{ "relative.pdf", @"\\server\share\file.pdf", "https://example.invalid/file.pdf", Path.Combine(run, "missing.pdf"), Path.ChangeExtension(input, ".exe"), input + ":ads.pdf", input + "\".pdf" })
                    Check(ThrowsAny(() => PdfOpenCommand.Create(root, new[]{unsafeInput})), "unsupported or unsafe input rejected", ref report);
                // Zero arguments, a repeated path and a flag plus a path all fail the one-argument
                // rule, so no extra flag can reach the app.
                foreach (var args in new[]{ Array.Empty<string>(), new[]{input,input}, new[]{"--install", input} }) Check(Throws<ArgumentException>(() => PdfOpenCommand.Create(root, args)), "extra arguments cannot select internal tool actions", ref report);

                // Corrupts the deployed helper, so the next preparation must throw and leave the
                // file untouched.
                File.WriteAllText(helper, "tampered");
                Check(Throws<InvalidDataException>(() => PdfAssociation.PrepareHelper(root, payload)) && File.ReadAllText(helper) == "tampered", "damaged helper rejected without overwriting existing binaries", ref report);
                Check(File.ReadAllText(input) == "%PDF-synthetic command fixture", "activation planning preserves source bytes", ref report);
                string? stage = "input";
                // The callback fires "file" before the existence check throws, so the last stage
                // seen is "file".
                try { _ = PdfOpenCommand.Create(root, new[]{Path.Combine(run, "missing.pdf")}, value => stage = value); } catch (FileNotFoundException) { }
                Check(stage == "file", "missing PDF classified as file failure", ref report);
                // The test expects a pointer that is not valid JSON to throw JsonException after
                // the "installation" stage has been reported.
                File.WriteAllText(Path.Combine(root, "current.json"), "invalid JSON");
                try { _ = PdfOpenCommand.Create(root, new[]{input}, value => stage = value); } catch (JsonException) { }
                Check(stage == "installation", "invalid pointer classified as installation failure", ref report);
                SelectVersion(root, "20260930-000000-12345678");
                // The pointer is valid but its executable is gone; the FileNotFoundException from
                // the candidate check comes after "installation" has been reported.
                File.Delete(Path.Combine(root, "versions", "20260930-000000-12345678", "Obsabex.Garnotia.Desktop.App.exe"));
                try { _ = PdfOpenCommand.Create(root, new[]{input}, value => stage = value); } catch (FileNotFoundException) { }
                Check(stage == "installation", "missing application classified separately from missing PDF", ref report);
                Check(FailureStages.Select(s => PdfOpenFailure.Message(s, new IOException("private.pdf"))).Distinct().Count() == 4, "four failure stages have distinct actionable messages", ref report);
                Check(!PdfOpenFailure.Message("launch", new IOException("private.pdf")).Contains("private.pdf", StringComparison.Ordinal), "error message does not expose exception details", ref report);
                report.Add($"SUMMARY {report.Count} PASS"); return 0;
            } catch (Exception error) { report.Add("FAIL " + error.GetType().Name + ": " + error.Message); return 1; }
            finally { Registry.CurrentUser.DeleteSubKeyTree(keyPath, false); File.WriteAllLines(Path.Combine(run, "audit.txt"), report); }
        }
        /// <summary>
        /// A failed check throws InvalidOperationException carrying its name, which the outer catch
        /// records as a FAIL line.
        /// </summary>
        private static void Check(bool ok, string name, ref List<string> report) { if (!ok) throw new InvalidOperationException(name); report.Add("PASS " + name); }
        /// <summary>
        /// Returns true only for TException or a subclass; any other exception escapes and fails
        /// the whole run.
        /// </summary>
        private static bool Throws<TException>(Action action) where TException : Exception { try { action(); return false; } catch (Exception error) when (error is TException) { return true; } }
        private static bool ThrowsAny(Action action) { try { action(); return false; } catch (Exception) { return true; } }
        /// <summary>
        /// The pointer file holds a serialized Release whose only meaningful field here is the
        /// version string.
        /// </summary>
        private static void SelectVersion(string root, string version) => File.WriteAllText(Path.Combine(root, "current.json"), JsonSerializer.Serialize(new LocalUpdate.Release(version, "", null, null)));
    }

    internal static class PdfOpenCommand
    {
        internal static ProcessStartInfo Create(string installRoot, string[] arguments, Action<string>? stage = null)
        {
            // Rejects zero or several arguments before anything is read, so flags such as
            // "--install" can never be forwarded.
            if (arguments.Length != 1) throw new ArgumentException("Pilih satu file PDF.");
            var path = arguments[0];
            // UNC paths are fully qualified, so they need their own check; skipping two characters
            // allows the drive colon in "C:\" but rejects any later colon.
            if (!Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal) || path.Contains('"') || path.AsSpan(2).Contains(':') || !Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Pilih file PDF lokal.");
            // The file stage is reported before the existence check, so a missing PDF is
            // classified as "file", not "installation".
            var input = Path.GetFullPath(path); stage?.Invoke("file"); if (!File.Exists(input)) throw new FileNotFoundException("PDF tidak ditemukan.");
            stage?.Invoke("installation");
            // The version string is validated and then resolved through SafePath, so the
            // executable path stays under the install root.
            var version = LocalUpdate.VersionAt(installRoot)!;
            LocalUpdate.ValidateVersion(version);
            var candidate = LocalUpdate.SafePath(installRoot, "versions/" + version + "/Obsabex.Garnotia.Desktop.App.exe");
            if (!File.Exists(candidate)) throw new FileNotFoundException("Aplikasi belum tersedia.");
            // Without shell execution, each ArgumentList entry is passed as one literal argument,
            // whatever spaces, quotes or ampersands it holds; the working directory is the
            // version's own folder.
            var startInfo = new ProcessStartInfo(candidate) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(candidate)! };
            startInfo.ArgumentList.Add("--open-reader");
            startInfo.ArgumentList.Add(input);
            return startInfo;
        }
    }

    internal static class PdfOpenFailure
    {
        internal static string Message(string stage, Exception error)
        {
            // "launch" and any unrecognised stage share the default text.
            var detail = stage switch
            {
                "input" => "Pilih satu file PDF dengan lokasi lengkap di perangkat. Lokasi jaringan, URL, dan argumen tambahan belum didukung.",
                "file" => "File PDF tidak ditemukan atau lokasinya tidak dapat diakses. Periksa apakah file sudah dipindahkan, dihapus, atau belum tersedia di perangkat.",
                "installation" => "Instalasi DALVIDOR tidak dapat dibaca atau aplikasi yang ditunjuk tidak tersedia. Coba buka shortcut desktop GARNOTIA untuk memeriksa instalasi.",
                _ => "Windows belum dapat menjalankan DALVIDOR. Coba buka shortcut desktop GARNOTIA; simpan kode berikut untuk diagnosis.",
            };
            // Only the stage and HResult are appended, never the exception message; for example,
            // stage "file" with HResult 0x80070002 gives "Kode: PDF-FILE / 80070002".
            return detail + "\n\nKode: PDF-" + stage.ToUpperInvariant() + " / " + error.HResult.ToString("X8", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes one line per failure; every exception is swallowed, so a logging problem never
        /// replaces the original error.
        /// </summary>
        internal static void Record(string stage, Exception error)
        {
            try
            {
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalviDor", "Logs");
                Directory.CreateDirectory(folder); var file = Path.Combine(folder, "pdf-opener.log");
                // Logging stops once the file passes 131,072 bytes (128 KiB) instead of rotating,
                // which bounds disk use.
                if (File.Exists(file) && new FileInfo(file).Length > 131_072) return;
                // Fields are the UTC ISO 8601 timestamp, the stage, the module's build GUID, the
                // exception type and the HResult; no path or message is written.
                File.AppendAllText(file, string.Join(" | ", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture), stage, typeof(PdfOpenFailure).Assembly.ManifestModule.ModuleVersionId, error.GetType().Name, error.HResult.ToString("X8", CultureInfo.InvariantCulture)) + Environment.NewLine);
            }
            catch (Exception) { }
        }
    }
}
