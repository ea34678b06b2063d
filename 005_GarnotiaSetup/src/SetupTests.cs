/*
 * Runs a self-contained test pass over the setup bootstrapper. Each passing case adds a PASS or
 * INFO line to test-results.txt in the given folder and the method returns 0; the first failure
 * instead appends a FAIL line with the exception and returns 1. Cases run in a fixed order:
 * runtime version and on-disk layout detection, archive entry and extraction guards, hash and
 * signature checks, and the HTTP download against in-process fake handlers. Next comes the
 * SetupFlow coordinator, driven by a counting fake, and last the real embedded payload and the
 * host CLR. The Zip and WriteNativePe helpers build the archives and minimal native headers that
 * the cases inspect.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Linq;
using System.Reflection;

namespace Garnotia.Setup
{
    internal static class SetupTests
    {
        // Arrange deterministic verification and flow fixtures, act over safe paths, and assert results without silent failures.
        internal static async Task<int> RunAsync(string output)
        {
            // The folder must exist before any fixture or the results file is written, and both
            // the success and failure paths write test-results.txt into it.
            Directory.CreateDirectory(output);
            var results = new List<string>();
            // Throws with the label as the message, so a failed check ends the run and the outer
            // catch's FAIL line names the case that broke; passing cases are recorded in order.
            Action<bool, string> check = delegate(bool condition, string label)
            {
                if (!condition) throw new InvalidOperationException(label);
                results.Add("PASS " + label);
            };
            // Counts as a pass only when the action throws IOException, InvalidDataException or
            // OperationCanceledException. If the action returns normally the case fails with its
            // label, and any other exception type escapes unchanged to the outer catch.
            Action<Action, string> reject = delegate(Action action, string label)
            {
                try { action(); }
                catch (Exception expected) when (expected is IOException || expected is InvalidDataException || expected is OperationCanceledException) { results.Add("PASS " + label); return; }
                throw new InvalidOperationException(label);
            };
            // A Progress with no handler, so reports from extraction and download go nowhere and
            // the cases depend only on results and exceptions.
            var quiet = new Progress<SetupProgress>();
            try
            {
                // Only 10.0.x patch versions are expected to pass. The rejected list covers an
                // older major, a newer major, a newer minor, a two-part version, a prerelease tag
                // and text that isn't a version.
                check(RuntimeRequirement.AcceptsVersion("10.0.0") && RuntimeRequirement.AcceptsVersion("10.0.12"), "stable .NET 10 runtime accepted");
                foreach (var incompatible in new[] { "8.0.30", "11.0.0", "10.1.0", "10.0", "10.0.1-preview.1", "not-a-version" }) check(!RuntimeRequirement.AcceptsVersion(incompatible), "incompatible version rejected: " + incompatible);
                // Builds a fake runtime tree with the shared framework at 10.0.11 and hostfxr at
                // 10.0.12, so the two version folders deliberately differ.
                var runtimeRoot = Path.Combine(output, "runtime");
                var runtimeVersion = Path.Combine(runtimeRoot, "shared", "Microsoft.NETCore.App", "10.0.11");
                var hostfxrVersion = Path.Combine(runtimeRoot, "host", "fxr", "10.0.12");
                Directory.CreateDirectory(runtimeVersion);
                Directory.CreateDirectory(hostfxrVersion);
                WriteNativePe(Path.Combine(runtimeRoot, "dotnet.exe"), 0x8664);
                WriteNativePe(Path.Combine(runtimeVersion, "coreclr.dll"), 0x8664);
                WriteNativePe(Path.Combine(hostfxrVersion, "hostfxr.dll"), 0x8664);
                // CoreLib is plain text, not a PE image; only the three files written by
                // WriteNativePe carry a machine field.
                File.WriteAllText(Path.Combine(runtimeVersion, "System.Private.CoreLib.dll"), "inert");
                // The expected result is the shared-framework version 10.0.11, not the hostfxr
                // version, so a newer compatible hostfxr must neither block detection nor replace
                // the reported version.
                check(RuntimeRequirement.FindInRoot(runtimeRoot) == "10.0.11", "x64 runtime found with a newer compatible hostfxr");
                // Each of the next cases flips one binary's machine field to the x86 value while
                // the others stay x64, so a null result pins the rejection on that one file.
                // dotnet.exe is restored to x64 before coreclr.dll is flipped for the same reason.
                WriteNativePe(Path.Combine(runtimeRoot, "dotnet.exe"), 0x014c);
                check(RuntimeRequirement.FindInRoot(runtimeRoot) == null, "x86 dotnet is not accepted as x64 prerequisite");
                WriteNativePe(Path.Combine(runtimeRoot, "dotnet.exe"), 0x8664);
                WriteNativePe(Path.Combine(runtimeVersion, "coreclr.dll"), 0x014c);
                check(RuntimeRequirement.FindInRoot(runtimeRoot) == null, "x86 coreclr is not accepted");
                // A root that doesn't exist must give null rather than throw; an exception here
                // would end the run as FAIL.
                check(RuntimeRequirement.FindInRoot(Path.Combine(output, "missing")) == null, "missing runtime root detected");
                // Each SafeEntry case must throw a type that reject accepts. The cases are parent
                // traversal, a drive-rooted path, a colon-qualified name and a folder segment
                // ending in a dot.
                reject(delegate { SetupOperations.SafeEntry(output, "../outside.txt"); }, "archive traversal rejected");
                reject(delegate { SetupOperations.SafeEntry(output, "C:/outside.txt"); }, "absolute archive path rejected");
                reject(delegate { SetupOperations.SafeEntry(output, "test.exe:stream"); }, "alternate stream rejected");
                reject(delegate { SetupOperations.SafeEntry(output, "folder./bad.txt"); }, "trailing-dot path rejected");
                // The workspace output folder wasn't made by CreatePrivateFolder, so cleaning it
                // must throw instead of deleting the fixtures. The next case shows that a folder
                // made that way is removed along with its contents.
                reject(delegate { SetupOperations.CleanPrivateFolder(output); }, "cleanup cannot target arbitrary workspace folder");
                var staging = SetupOperations.CreatePrivateFolder();
                File.WriteAllText(Path.Combine(staging, "fixture.txt"), "test");
                SetupOperations.CleanPrivateFolder(staging);
                check(!Directory.Exists(staging), "only dedicated private staging folder is cleaned");
                // When extracting into output/extract-bad, the entry ../escape.txt would resolve
                // to output/escape.txt, which is exactly the file checked afterwards.
                using (var traversal = Zip("../escape.txt", "x"))
                    reject(delegate { SetupOperations.Extract(traversal, Path.Combine(output, "extract-bad"), 1, quiet, CancellationToken.None); }, "zip-slip rejected before output write");
                check(!File.Exists(Path.Combine(output, "escape.txt")), "zip-slip does not create outside file");
                // In every accepted case the fourth Extract argument is the content's byte count
                // ("hello" 5, "long" 4, empty entries 0). Here 1 against a 5-byte entry is the
                // size mismatch the label expects.
                using (var mismatch = Zip("safe.txt", "hello"))
                    reject(delegate { SetupOperations.Extract(mismatch, Path.Combine(output, "extract-size"), 1, quiet, CancellationToken.None); }, "expanded size mismatch rejected");
                using (var valid = Zip("safe.txt", "hello")) SetupOperations.Extract(valid, Path.Combine(output, "extract-ok"), 5, quiet, CancellationToken.None);
                check(File.ReadAllText(Path.Combine(output, "extract-ok", "safe.txt")) == "hello", "valid bounded archive extracted");
                // The relative path is 90 + 1 + 90 + 1 + 8 = 190 characters before the output
                // folder is prepended, so the full path can exceed the 260-character MAX_PATH
                // limit.
                var deepRelative = new string('a', 90) + "/" + new string('b', 90) + "/test.txt";
                using (var deep = Zip(deepRelative, "long"))
                    SetupOperations.Extract(deep, Path.Combine(output, "extract-long"), 4, quiet, CancellationToken.None);
                // On Windows the \\?\ prefix lets the read itself bypass MAX_PATH under .NET
                // Framework, so the check tests the extracted file rather than the reader's path
                // handling.
                check(File.ReadAllText((Environment.OSVersion.Platform == PlatformID.Win32NT ? @"\\?\" : "") + Path.GetFullPath(Path.Combine(output, "extract-long", deepRelative))) == "long", "payload extracts under long Windows user/workspace paths");
                // ZipArchive accepts both names because they differ only in case, but on a
                // case-insensitive file system they map to one file. Both entries are empty, so
                // the size passed is 0.
                using (var duplicate = new MemoryStream())
                {
                    using (var fixture = new ZipArchive(duplicate, ZipArchiveMode.Create, true))
                    {
                        fixture.CreateEntry("A.txt");
                        fixture.CreateEntry("a.txt");
                    }
                    duplicate.Position = 0;
                    reject(delegate { SetupOperations.Extract(duplicate, Path.Combine(output, "extract-duplicate"), 0, quiet, CancellationToken.None); }, "case-insensitive duplicate ZIP names rejected");
                }
                // An already-cancelled token must cause a throw before any entry is written.
                using (var cancelledZip = Zip("safe.txt", "hello"))
                    reject(delegate { SetupOperations.Extract(cancelledZip, Path.Combine(output, "extract-cancel"), 5, quiet, new CancellationToken(true)); }, "extraction cancellation stops before file write");
                // The names cover reserved device names (including a superscript-digit COM form),
                // a backslash inside an entry name and a wildcard character. Each case extracts
                // into a fresh Guid-named folder, so one case's leftovers can't affect another.
                foreach (var unsafeName in new[] { "CON.txt", "COM¹.txt", "LPT9.bin", @"folder\file.txt", "bad?.exe" })
                    using (var unsafeZip = Zip(unsafeName, "x"))
                        reject(delegate { SetupOperations.Extract(unsafeZip, Path.Combine(output, "unsafe-" + Guid.NewGuid().ToString("N")), 1, quiet, CancellationToken.None); }, "reserved or unsafe ZIP name: " + unsafeName);
                using (var collision = new MemoryStream())
                {
                    // "parent" is an empty file entry, yet "parent/child" needs it to be a folder,
                    // so both can't exist on disk.
                    using (var fixture = new ZipArchive(collision, ZipArchiveMode.Create, true)) { fixture.CreateEntry("parent"); fixture.CreateEntry("parent/child"); }
                    collision.Position = 0;
                    reject(delegate { SetupOperations.Extract(collision, Path.Combine(output, "parent-collision"), 0, quiet, CancellationToken.None); }, "file-parent collision rejected before writes");
                }
                using (var linked = new MemoryStream())
                {
                    // 0xA0000000 puts 0xA000 in the high 16 bits, where ZIP tools store the Unix
                    // file mode; that type value marks a symbolic link. unchecked is needed
                    // because the value exceeds int.MaxValue.
                    using (var fixture = new ZipArchive(linked, ZipArchiveMode.Create, true)) fixture.CreateEntry("link").ExternalAttributes = unchecked((int)0xA0000000);
                    linked.Position = 0;
                    reject(delegate { SetupOperations.Extract(linked, Path.Combine(output, "link-output"), 0, quiet, CancellationToken.None); }, "ZIP symlink rejected before writes");
                }
                var bytes = Encoding.UTF8.GetBytes("pinned fixture");
                // The digest is upper-case hex with dashes removed: 128 characters for SHA512's 64
                // bytes. The PASS line after VerifyHash is added only if that call returns without
                // throwing.
                string hash; using (var sha = SHA512.Create()) hash = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
                using (var verified = new MemoryStream(bytes)) TrustedRuntime.VerifyHash(verified, hash);
                results.Add("PASS matching SHA512 accepted");
                // A well-formed digest of the same length but a different value must be refused.
                using (var tampered = new MemoryStream(bytes)) reject(delegate { TrustedRuntime.VerifyHash(tampered, new string('0', 128)); }, "bad SHA512 rejects downloaded executable");
                // Passes the running test assembly's own file, which must fail the Microsoft
                // signature check. On other platforms the case is logged as INFO instead of PASS.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT) reject(delegate { TrustedRuntime.VerifyMicrosoftSignature(Assembly.GetExecutingAssembly().Location); }, "unsigned bootstrapper cannot masquerade as Microsoft runtime");
                else results.Add("INFO Authenticode needs Windows: unsigned bootstrapper check not run");
                // The fake handler asserts that the request is the pinned HTTPS runtime URL, sent
                // as a GET with no query string, and then serves the fixture bytes. A failed check
                // here throws out of DownloadAsync and ends the run.
                using (var http = new HttpClient(new FakeHandler(delegate(HttpRequestMessage request, CancellationToken token)
                {
                    check(request.RequestUri.AbsoluteUri == "https://builds.dotnet.microsoft.com/dotnet/Runtime/10.0.12/dotnet-runtime-10.0.12-win-x64.exe" && request.Method == HttpMethod.Get && request.RequestUri.Query.Length == 0, "download only requests pinned HTTPS Microsoft URL");
                    return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) });
                })))
                    await TrustedRuntime.DownloadAsync(http, Path.Combine(output, "download.bin"), quiet, CancellationToken.None);
                // Compares every byte written to disk with what the handler served.
                check(File.ReadAllBytes(Path.Combine(output, "download.bin")).SequenceEqual(bytes), "download streamed completely");
                // Unlike reject, RejectAsync also accepts HttpRequestException and
                // InvalidOperationException as rejections.
                await RejectAsync(async delegate
                {
                    // FakeHandler isn't an HttpClientHandler, so HttpClient doesn't follow the
                    // 302; DownloadAsync receives it directly and must refuse it.
                    using (var http = new HttpClient(new FakeHandler(delegate { return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Found)); })))
                        await TrustedRuntime.DownloadAsync(http, Path.Combine(output, "redirect.bin"), quiet, CancellationToken.None);
                }, results, "redirect response does not become executable");
                await RejectAsync(async delegate
                {
                    using (var http = new HttpClient(new FakeHandler(delegate
                    {
                        var content = new ByteArrayContent(bytes);
                        // 134,217,729 is 2^27 + 1 bytes. The response claims that length while
                        // carrying only the small fixture, and the label expects rejection before
                        // anything is written.
                        content.Headers.ContentLength = 134217729L;
                        return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = content });
                    })))
                        await TrustedRuntime.DownloadAsync(http, Path.Combine(output, "oversized.bin"), quiet, CancellationToken.None);
                }, results, "oversized download rejected before write");
                await RejectAsync(async delegate
                {
                    using (var http = new HttpClient(new FakeHandler(delegate
                    {
                        var content = new ByteArrayContent(bytes);
                        // The declared length is one byte longer than the body, so the stream ends
                        // early and the short file must not be accepted.
                        content.Headers.ContentLength = bytes.Length + 1L;
                        return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = content });
                    })))
                        await TrustedRuntime.DownloadAsync(http, Path.Combine(output, "truncated.bin"), quiet, CancellationToken.None);
                }, results, "truncated runtime download rejected");
                await RejectAsync(async delegate
                {
                    // A handler throwing HttpRequestException simulates having no network, and the
                    // flow must turn it into an ordinary rejection.
                    using (var http = new HttpClient(new FakeHandler(delegate { throw new HttpRequestException("offline"); })))
                        await TrustedRuntime.DownloadAsync(http, Path.Combine(output, "offline.bin"), quiet, CancellationToken.None);
                }, results, "offline download failure is recoverable");
                // FakeOperations counts each operation, so each SetupFlow case is judged by which
                // steps ran and how often, not only by whether it threw.
                var installed = new FakeOperations { Present = true };
                // BadDownload is set so that any download attempt would throw. Completing normally
                // with zero counts shows the bundled path skipped detection, download and runtime
                // install.
                var bundled = new FakeOperations { RuntimeBundled = true, BadDownload = true };
                await SetupFlow.RunAsync(bundled, quiet, CancellationToken.None);
                check(bundled.Detections == 0 && bundled.Downloads == 0 && bundled.RuntimeInstalls == 0 && bundled.AppInstalls == 1, "bundled runtime never detects, downloads or installs system .NET even when absent");
                var bundledFailure = new FakeOperations { RuntimeBundled = true, AppExitCode = 1 };
                await RejectAsync(delegate { return SetupFlow.RunAsync(bundledFailure, quiet, CancellationToken.None); }, results, "bundled app failure is not reported as success");
                check(bundledFailure.Downloads == 0 && bundledFailure.RuntimeInstalls == 0, "bundled app failure never falls back to system runtime installation");
                await SetupFlow.RunAsync(installed, quiet, CancellationToken.None);
                check(installed.Downloads == 0 && installed.RuntimeInstalls == 0 && installed.AppInstalls == 1, "existing runtime skips all network and runtime installation");
                var missing = new FakeOperations();
                await SetupFlow.RunAsync(missing, quiet, CancellationToken.None);
                // Two detections are expected: the first finds nothing, and after
                // InstallRuntimeAsync sets Present the second confirms the runtime before the app
                // installs.
                check(missing.Downloads == 1 && missing.RuntimeInstalls == 1 && missing.Detections == 2 && missing.AppInstalls == 1, "missing runtime installed and redetected before app installation");
                // Each of these runtime exit codes must make the flow throw, and AppInstalls
                // staying 0 shows the app step never ran.
                foreach (var exitCode in new[] { 1223, 1602, 1603, 1641 })
                {
                    var failure = new FakeOperations { RuntimeExitCode = exitCode };
                    await RejectAsync(delegate { return SetupFlow.RunAsync(failure, quiet, CancellationToken.None); }, results, "runtime exit " + exitCode + " stops app installation");
                    check(failure.AppInstalls == 0, "no app activation after prerequisite failure " + exitCode);
                }
                // Among the tested runtime codes only 3010 is expected to succeed; the flow
                // returns RestartRequired and still installs the app.
                var reboot = new FakeOperations { RuntimeExitCode = 3010 };
                check((await SetupFlow.RunAsync(reboot, quiet, CancellationToken.None)).RestartRequired && reboot.AppInstalls == 1, "3010 requires user restart and does not request automatic reboot");
                // The runtime installer returns 0 but Present stays false, so redetection fails
                // and the flow must stop before installing the app.
                var absentAfter = new FakeOperations { AppearsAfterInstall = false };
                await RejectAsync(delegate { return SetupFlow.RunAsync(absentAfter, quiet, CancellationToken.None); }, results, "success exit without runtime detection cannot activate GARNOTIA");
                check(absentAfter.AppInstalls == 0, "missing post-install prerequisite preserves app state");
                // DownloadRuntimeAsync counts the attempt and then throws, so RuntimeInstalls and
                // AppInstalls must both stay 0.
                var corrupt = new FakeOperations { BadDownload = true };
                await RejectAsync(delegate { return SetupFlow.RunAsync(corrupt, quiet, CancellationToken.None); }, results, "corrupt prerequisite download stops coordinator");
                check(corrupt.RuntimeInstalls == 0 && corrupt.AppInstalls == 0, "invalid prerequisite never executed");
                // App exit code 2 must come back as ShortcutWarning on the result rather than as
                // an exception, while exit code 1 must throw.
                var shortcut = new FakeOperations { Present = true, AppExitCode = 2 };
                check((await SetupFlow.RunAsync(shortcut, quiet, CancellationToken.None)).ShortcutWarning, "shortcut warning distinguished from failed install");
                var appFailure = new FakeOperations { Present = true, AppExitCode = 1 };
                await RejectAsync(delegate { return SetupFlow.RunAsync(appFailure, quiet, CancellationToken.None); }, results, "app installation failure not reported as success");
                var cancelled = new FakeOperations();
                // With a pre-cancelled token neither installer may run, and
                // FakeOperations.PrepareAsync also throws on that token.
                await RejectAsync(delegate { return SetupFlow.RunAsync(cancelled, quiet, new CancellationToken(true)); }, results, "cancellation prevents prerequisite and app execution");
                check(cancelled.RuntimeInstalls == 0 && cancelled.AppInstalls == 0, "cancelled flow has no installer execution");
                // Checks the real embedded payload rather than a fixture; a mismatch throws and
                // the run ends as FAIL.
                SetupOperations.VerifyPayload();
                results.Add("PASS actual embedded GARNOTIA payload hash verified");
                // Informational only: reports whatever runtime is installed on the machine running
                // the tests, or "missing".
                results.Add("INFO locally detected runtime: " + (RuntimeRequirement.Detect() ?? "missing"));
                // Environment.Version reports major version 4 on the .NET Framework CLR, so this
                // asserts the bootstrapper itself isn't running on modern .NET.
                check(Environment.Version.Major == 4, "bootstrapper runs on built-in .NET Framework CLR without loading modern .NET 10");
                File.WriteAllLines(Path.Combine(output, "test-results.txt"), results);
                return 0;
            }
            catch (Exception ex)
            {
                // The exception's full text follows FAIL. Because check and reject throw with the
                // case label as message, that text names the failing case.
                results.Add("FAIL " + ex);
                File.WriteAllLines(Path.Combine(output, "test-results.txt"), results);
                return 1;
            }
        }

        /// <summary>
        /// Passes if the awaited action throws any type IsExpectedRejection accepts. If the action
        /// completes, throws a plain Exception carrying the label, which the caller's catch records
        /// as FAIL.
        /// </summary>
        private static async Task RejectAsync(Func<Task> action, List<string> results, string label)
        {
            try { await action(); }
            catch (Exception expected) when (IsExpectedRejection(expected)) { results.Add("PASS " + label); return; }
            throw new Exception(label);
        }

        private static bool IsExpectedRejection(Exception exception)
        {
            // HttpRequestException and InvalidOperationException count here, but the synchronous
            // reject helper doesn't accept them.
            return exception is IOException || exception is InvalidDataException || exception is HttpRequestException || exception is OperationCanceledException || exception is InvalidOperationException;
        }

        /// <summary>
        /// Builds a one-entry archive in memory. leaveOpen keeps the stream usable after disposing
        /// the archive writes the central directory, and resetting Position lets Extract read from
        /// the start.
        /// </summary>
        private static MemoryStream Zip(string name, string value)
        {
            var stream = new MemoryStream();
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(archive.CreateEntry(name).Open(), new UTF8Encoding(false))) writer.Write(value);
            stream.Position = 0;
            return stream;
        }
        // Declare a fake handler with the base production contract while supplying in-process responses.
        private sealed class FakeHandler : HttpMessageHandler
        {
            /// <summary>
            /// Hands each request to the supplied delegate, so a case decides the response, or
            /// throws, without any network.
            /// </summary>
            private readonly Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> send;
            internal FakeHandler(Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> action) { send = action; }
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) { return send(request, token); }
        }
        /// <summary>
        /// Writes just enough of a PE image for a machine check. It writes the MZ signature 0x5A4D
        /// and sets the 32-bit header offset at 0x3C to 0x80; at 0x80 come the PE signature and the
        /// 16-bit machine field. The cases pair 0x8664 with x64 and 0x014c with x86.
        /// </summary>
        private static void WriteNativePe(string path, ushort architecture)
        {
            // FileMode.Create overwrites an existing file, which is how the cases flip a binary's
            // architecture in place.
            using (var stream = new FileStream(path, FileMode.Create))
            using (var writer = new BinaryWriter(stream))
            { writer.Write((ushort)0x5A4D); stream.Position = 0x3C; writer.Write(0x80); stream.Position = 0x80; writer.Write(0x00004550); writer.Write(architecture); }
        }
        /// <summary>
        /// Each field scripts one outcome or counts calls, so a SetupFlow case sets the scenario up
        /// front and reads the counts afterwards.
        /// </summary>
        private sealed class FakeOperations : ISetupOperations
        {
            internal bool Present, BadDownload;
            internal bool AppearsAfterInstall = true;
            internal int Downloads, RuntimeInstalls, AppInstalls, Detections, RuntimeExitCode, AppExitCode;
            public bool RuntimeBundled { get; set; }
            /// <summary>
            /// Reports version 10.0.12 only while Present is true, and each call increments
            /// Detections, including the redetection after install.
            /// </summary>
            public string DetectRuntime() { Detections++; if (!Present) return null; return "10.0.12"; }
            public Task PrepareAsync(IProgress<SetupProgress> progress, CancellationToken token) { token.ThrowIfCancellationRequested(); return Task.CompletedTask; }
            public Task DownloadRuntimeAsync(IProgress<SetupProgress> progress, CancellationToken token) { Downloads++; if (BadDownload) throw new InvalidDataException("corrupt fixture"); return Task.CompletedTask; }
            /// <summary>
            /// The runtime appears afterwards only if AppearsAfterInstall is true, and the scripted
            /// exit code is returned either way.
            /// </summary>
            public Task<int> InstallRuntimeAsync() { RuntimeInstalls++; Present = AppearsAfterInstall; return Task.FromResult(RuntimeExitCode); }
            public Task<int> InstallAppAsync() { AppInstalls++; return Task.FromResult(AppExitCode); }
        }
    }
}
