/*
 * Hands control from a running app instance to a newer installed version through a launcher
 * process and two named pipes. The old instance calls PrepareAsync, which may swap in the
 * version's launcher, starts it with its own pid and start time, and waits for a READY line naming
 * the new instance's pid; later it sends EXIT through Prepared.CommitCloseAsync. The launcher, in
 * LaunchAsync, starts the new executable with a second token, passes READY up, waits for EXIT and
 * for the old process to end, then sends COMMIT. The new instance's AcceptAsync sends READY and
 * succeeds only on COMMIT.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Obsabex.Garnotia.Desktop.App;

internal static class RestartProtocol
{
    /// <summary>
    /// Fixed launcher file set used when the root has no coreclr.dll; the first entry is the
    /// executable that ValidateLauncher returns and PrepareAsync starts.
    /// </summary>
    private static readonly string[] LauncherFiles = new[] { "OBSABEX-GARNOTIA.exe", "OBSABEX-GARNOTIA.dll", "OBSABEX-GARNOTIA.deps.json", "OBSABEX-GARNOTIA.runtimeconfig.json" };

    /// <summary>
    /// Serialized into restart-capability.json; WriteCapability sets Protocol to 2 when coreclr.dll
    /// is present and 1 otherwise, and always writes MaintenanceProtocol as 1.
    /// </summary>
    internal sealed record Capability(int Protocol, LocalAppUpdate.Entry[] Files, int MaintenanceProtocol = 1);

    /// <summary>
    /// Appends stage names to a per-process trace file, one line per call, only when
    /// GARNOTIA_RESTART_NATIVE_FIXTURE is exactly "1"; otherwise it does nothing.
    /// </summary>
    private static void TraceFixture(string root, string stage)
    {
        if (Environment.GetEnvironmentVariable("GARNOTIA_RESTART_NATIVE_FIXTURE") != "1")
            return;

        File.AppendAllText(Path.Combine(root, $"restart-fixture-stages-{Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture)}.txt"), stage + Environment.NewLine);
    }

    /// <summary>
    /// Accepts only a token in Guid "N" form, 32 hex digits with no dashes, as produced by
    /// Guid.NewGuid().ToString("N"); anything else throws InvalidDataException before a pipe name
    /// is built.
    /// </summary>
    internal static string PipeName(string token)
    {
        if (!Guid.TryParseExact(token, "N", out _))
            throw new InvalidDataException("Invalid restart token.");

        return $"garnotia-restart-{token}";
    }

    /// <summary>
    /// One server instance per name, limited to the current user, so only one peer can connect and
    /// a second server with the same token fails.
    /// </summary>
    internal static NamedPipeServerStream Server(string token) => new(
        PipeName(token),
        PipeDirection.InOut,
        1,
        PipeTransmissionMode.Byte,
        PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);

    /// <summary>
    /// leaveOpen is true, so disposing the reader leaves the pipe open for the writer and for later
    /// use; byte order marks are not detected.
    /// </summary>
    internal static StreamReader Reader(Stream pipe) => new(pipe, Encoding.UTF8, false, 1024, true);

    /// <summary>
    /// AutoFlush sends each line at once so the peer's ReadLine is not left waiting, and the
    /// encoding writes no BOM, which would otherwise prefix the first line and break the READY and
    /// COMMIT string matches.
    /// </summary>
    internal static StreamWriter Writer(Stream pipe) => new(pipe, new UTF8Encoding(false), 1024, true) { AutoFlush = true };

    internal static string ValidateLauncher(string root)
    {
        LauncherUpdate.Validate(root);
        return LocalAppUpdate.SafePath(root, LauncherFiles[0]);
    }

    internal static void WriteCapability(string root)
    {
        // When coreclr.dll exists, every file in root that LauncherUpdate.IsOwnedFile accepts is
        // listed, sorted ordinally so the order is stable; otherwise only the four fixed launcher
        // files are listed.
        var native = File.Exists(Path.Combine(root, "coreclr.dll"));
        var files = native
            ? Directory.GetFiles(root).Select(Path.GetFileName).OfType<string>()
                .Where(LauncherUpdate.IsOwnedFile).Order(StringComparer.Ordinal).ToArray()
            : LauncherFiles;
        var entries = files.Select(name =>
        {
            var path = LocalAppUpdate.SafePath(root, name);
            using var stream = File.OpenRead(path);
            // Each entry records the name, byte length and upper-case hex SHA-256 of the file's
            // contents.
            return new LocalAppUpdate.Entry(name, stream.Length, Convert.ToHexString(SHA256.HashData(stream)));
        }).ToArray();
        File.WriteAllText(Path.Combine(root, "restart-capability.json"), JsonSerializer.Serialize(new Capability(native ? 2 : 1, entries, 1)));
        LauncherUpdate.Validate(root);
    }

    internal static async Task<Prepared> PrepareAsync(string root, string expected, CancellationToken cancellation)
    {
        LocalAppUpdate.ValidateVersion(expected);
        // The maintenance lock stays held until PrepareAsync returns, including the whole
        // handshake; FileShare.None makes a second opener fail with IOException.
        using var maintenanceGate = new FileStream(LocalAppUpdate.SafePath(root, "launcher-maintenance.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // update.lock is held only for the launcher swap and released before the launcher starts,
        // because LaunchAsync opens the same file with FileShare.None and would fail if it were
        // still held here.
        using (var gate = new FileStream(LocalAppUpdate.SafePath(root, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            if (LocalAppUpdate.VersionAt(root) != expected) throw new InvalidDataException("Update berubah; periksa kembali.");

            var versionRoot = LocalAppUpdate.SafePath(root, "versions/" + expected);
            var candidateLauncher = LocalAppUpdate.SafePath(versionRoot, "restart-launcher");
            if (Directory.Exists(candidateLauncher))
            {
                var candidateInfo = LocalAppUpdate.Read<LocalAppUpdate.Release>(LocalAppUpdate.SafePath(versionRoot, "build-info.json"));
                if (candidateInfo.Version != expected) throw new InvalidDataException("Identitas aplikasi baru tidak cocok.");
                // Begin may return null, so Commit runs only when a swap was started, and a
                // cancellation observed between Begin and Commit throws before Commit is reached.
                using var launcherSwap = LauncherUpdate.Begin(root, candidateLauncher, null, cancellation);
                cancellation.ThrowIfCancellationRequested();
                launcherSwap?.Commit();
            }
        }

        // Checks the launcher files again after any swap and returns the launcher executable's
        // path.
        var launcher = ValidateLauncher(root);

        // Checks the version again because update.lock has been released, so the installed version
        // could have changed since the check inside the lock.
        if (LocalAppUpdate.VersionAt(root) != expected) throw new InvalidDataException("Update berubah; periksa kembali.");
        var token = Guid.NewGuid().ToString("N");
        var server = Server(token);
        Process? child = null;
        Process? next = null;
        try
        {
            using var current = Process.GetCurrentProcess();
            var start = new ProcessStartInfo(launcher)
            {
                UseShellExecute = false,
                WorkingDirectory = root,
                CreateNoWindow = true
            };
            // The pid and the UTC start-time ticks let LaunchAsync confirm that the pid still
            // belongs to this same process and not to a later one that reused it.
            foreach (var argument in new[] { "--restart", expected, token, current.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), current.StartTime.ToUniversalTime().Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture) })
                start.ArgumentList.Add(argument);

            child = Process.Start(start) ?? throw new IOException("Launcher tidak dimulai.");
            await server.WaitForConnectionAsync(cancellation);
            using var reader = Reader(server);
            var ready = await reader.ReadLineAsync(cancellation);
            TraceFixture(root, "old received startup reply");
            // Expects exactly "READY " followed by an integer; for example "READY 4812" parses
            // span offset 6 onward into nextPid 4812, and a missing line, a missing prefix or a
            // non-numeric tail throws.
            if (ready == null || !ready.StartsWith("READY ", StringComparison.Ordinal) || !int.TryParse(ready.AsSpan(6), System.Globalization.CultureInfo.InvariantCulture, out var nextPid))
                throw new IOException("Startup belum dikonfirmasi.");

            next = Process.GetProcessById(nextPid);
            TraceFixture(root, "old found new process");
            var nextExe = LocalAppUpdate.SafePath(root, "versions/" + expected + "/Obsabex.Garnotia.Desktop.App.exe");
            if (next.HasExited) throw new IOException("Instance baru sudah keluar.");
            if (child.HasExited) throw new IOException("Launcher sudah keluar.");
            // The reported pid must be running the executable under versions/<expected>, compared
            // case-insensitively, so a pid that belongs to some other process is rejected.
            if (!string.Equals(next.MainModule?.FileName, nextExe, StringComparison.OrdinalIgnoreCase)) throw new IOException("Path instance baru tidak cocok.");
            TraceFixture(root, "old verified new process path and liveness");

            // Ownership of the pipe and both process handles passes to Prepared; on any failure
            // the catch block disposes them instead, and rethrows.
            return new Prepared(server, child, next);
        }
        catch
        {
            server.Dispose();
            child?.Dispose();
            next?.Dispose();
            throw;
        }
    }

    internal static async Task<bool> AcceptAsync(string token, string expected, string runningVersion)
    {
        try
        {
            LocalAppUpdate.ValidateVersion(expected);
            // A version mismatch returns false before any pipe connection is tried; the listed
            // exception types also end as false instead of propagating.
            if (expected != runningVersion) return false;
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            using var pipe = new NamedPipeClientStream(".", PipeName(token), PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
            await pipe.ConnectAsync(timeout.Token);
            using var reader = Reader(pipe);
            using var writer = Writer(pipe);
            await writer.WriteLineAsync("READY " + Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // The 60 second timeout covers both connecting and waiting for the reply; only the
            // exact line COMMIT counts as success.
            return await reader.ReadLineAsync(timeout.Token) == "COMMIT";
        }
        catch (Exception error) when (error is IOException or OperationCanceledException or InvalidDataException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    internal static async Task<int> LaunchAsync(string root, string expected, string token, int oldPid, long oldStarted)
    {
        using var old = Process.GetProcessById(oldPid);
        // Comparing the start ticks with the value the old instance passed in rejects a pid that
        // has been reused by a different process.
        if (old.HasExited || old.StartTime.ToUniversalTime().Ticks != oldStarted) throw new InvalidDataException("Parent mismatch.");
        // update.lock is held until the launcher returns, so no other update can run during the
        // handoff.
        using var gate = new FileStream(Path.Combine(root, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        LocalAppUpdate.ValidateVersion(expected);
        if (LocalAppUpdate.VersionAt(root) != expected) throw new InvalidDataException("Version mismatch.");
        var exe = LocalAppUpdate.SafePath(root, "versions/" + expected + "/Obsabex.Garnotia.Desktop.App.exe");
        var info = LocalAppUpdate.Read<LocalAppUpdate.Release>(LocalAppUpdate.SafePath(root, "versions/" + expected + "/build-info.json"));
        if (info.Version != expected) throw new InvalidDataException("Build mismatch.");
        // One 45 second budget is shared by every wait below, from connecting to the parent
        // through the old process's exit.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(45));
        using var parent = new NamedPipeClientStream(".", PipeName(token), PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        await parent.ConnectAsync(timeout.Token);
        TraceFixture(root, "launcher parent connected");
        var childToken = Guid.NewGuid().ToString("N");
        using var childPipe = Server(childToken);
        var start = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(exe)!
        };
        foreach (var value in new[] { "--restart-ready", childToken, expected })
            start.ArgumentList.Add(value);

        if (Environment.GetEnvironmentVariable("GARNOTIA_RESTART_NATIVE_FIXTURE") == "1")
            start.ArgumentList.Add("--audit-restart-child");

        var child = Process.Start(start) ?? throw new IOException("New instance failed.");
        try
        {
            TraceFixture(root, "launcher new started");
            var connection = childPipe.WaitForConnectionAsync(timeout.Token);
            // Races the child's connection against its exit; if the child exits first, the restart
            // fails at once instead of waiting for the timeout.
            var delivered = await Task.WhenAny(connection, child.WaitForExitAsync(timeout.Token));
            if (delivered != connection) throw new IOException("New instance exited before startup.");
            // Awaiting the finished task rethrows its failure, such as a cancellation when the
            // timeout ends the connection wait.
            await connection;
            TraceFixture(root, "launcher new connected");
            using var childReader = Reader(childPipe);
            using var childWriter = Writer(childPipe);
            using var parentWriter = Writer(parent);
            using var parentReader = Reader(parent);
            // The child must report its own pid, which AcceptAsync writes as
            // Environment.ProcessId, and must still be running.
            if (await childReader.ReadLineAsync(timeout.Token) != "READY " + child.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) || child.HasExited)
                throw new IOException("New startup not ready.");
            TraceFixture(root, "launcher new ready");
            await parentWriter.WriteLineAsync("READY " + child.Id.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // EXIT is written by Prepared.CommitCloseAsync in the old instance; any other line, or
            // the stream ending, cancels the restart.
            if (await parentReader.ReadLineAsync(timeout.Token) != "EXIT") throw new IOException("Old session cancelled restart.");
            TraceFixture(root, "launcher old consent received");
            await old.WaitForExitAsync(timeout.Token);
            TraceFixture(root, "launcher old exited");
            if (child.HasExited) throw new IOException("New instance exited.");
            // COMMIT is sent only after the old process has exited and the new one is still alive,
            // which is the sole case in which AcceptAsync returns true.
            await childWriter.WriteLineAsync("COMMIT");
            return 0;
        }
        finally
        {
            // Disposing releases only the Process handle and does not terminate the started
            // instance.
            child.Dispose();
        }
    }

    internal sealed class Prepared(NamedPipeServerStream pipe, Process launcher, Process next) : IDisposable
    {
        /// <summary>
        /// True only while both the new instance and the launcher that will send it COMMIT are
        /// still running.
        /// </summary>
        internal bool NextRunning => !next.HasExited && !launcher.HasExited;

        /// <summary>
        /// The writer leaves the pipe open on disposal, so the pipe remains owned by this object
        /// until Dispose.
        /// </summary>
        internal async Task CommitCloseAsync()
        {
            using var writer = Writer(pipe);
            await writer.WriteLineAsync("EXIT");
        }

        public void Dispose()
        {
            pipe.Dispose();
            launcher.Dispose();
            next.Dispose();
        }
    }
}
