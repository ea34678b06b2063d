/*
 * Runs the built launcher as a separate dotnet process against feeds and install roots created in
 * a per-test temporary folder, then checks exit codes and the files left behind. The launcher
 * writes into its own folder, so each run uses a fresh copy of its files. Publish lays out a feed
 * version with a manifest and a latest pointer, and InstallRoot points an install folder at that
 * feed. Current and Snapshot read the result back so that tests can compare state before and after
 * a repeated run.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Garnotia.Launcher.Tests;

/// <summary>The launcher (003) run as a process, each run from a copy of its own in a folder made by the test.</summary>
public sealed class LauncherProcessTests : IDisposable
{
    /// <summary>
    /// These files are copied from the test's output folder, and restart-capability.json is
    /// expected to list them in this order.
    /// </summary>
    static readonly string[] LauncherFiles = ["OBSABEX-GARNOTIA.exe", "OBSABEX-GARNOTIA.dll", "OBSABEX-GARNOTIA.deps.json", "OBSABEX-GARNOTIA.runtimeconfig.json"];
    /// <summary>
    /// Publishing B after A overwrites latest.json, making B the version the next install tries.
    /// </summary>
    const string A = "20261101-090000-aaaaaaaa", B = "20261102-090000-bbbbbbbb";
    readonly string root = Directory.CreateTempSubdirectory("garnotia-launcher-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    string P(params string[] parts) => Path.Combine([root, .. parts]);

    /// <summary>The launcher works on, and writes errors into, its own folder, so every run gets a copy.</summary>
    string Launcher(string name)
    {
        Directory.CreateDirectory(P(name));
        foreach (var file in LauncherFiles) File.Copy(Path.Combine(AppContext.BaseDirectory, file), P(name, file));
        return P(name);
    }

    static int Run(string launcher, params string[] arguments)
    {
        var info = new ProcessStartInfo("dotnet") { UseShellExecute = false };
        // The launcher dll path goes first so that dotnet runs it; the remaining arguments go to
        // the launcher itself.
        foreach (var argument in arguments.Prepend(Path.Combine(launcher, "OBSABEX-GARNOTIA.dll"))) info.ArgumentList.Add(argument);
        using var process = Process.Start(info)!;
        process.WaitForExit();
        return process.ExitCode;
    }

    /// <summary>Publishes a version into the feed: feed/v/app/**, feed/v/manifest.json, and feed/latest.json naming both.</summary>
    string Publish(string version)
    {
        var app = P("feed", version, "app");
        Directory.CreateDirectory(Path.Combine(app, "worker"));
        var files = new List<object>();
        foreach (var name in new[] { "Obsabex.Garnotia.Desktop.App.exe", "worker/Obsabex.Garnotia.LocalPdf.Worker.exe" })
        {
            // The content includes the version, so the same file differs between A and B.
            var bytes = Encoding.UTF8.GetBytes(version + " " + name);
            File.WriteAllBytes(Path.Combine(app, name), bytes);
            files.Add(new { Path = name, Length = bytes.Length, Sha256 = Convert.ToHexString(SHA256.HashData(bytes)) });
        }
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new { Version = version, Files = files });
        File.WriteAllBytes(P("feed", version, "manifest.json"), manifest);
        File.WriteAllText(P("feed", "latest.json"), JsonSerializer.Serialize(new { Version = version, ManifestSha256 = Convert.ToHexString(SHA256.HashData(manifest)) }));
        return Path.Combine(app, "Obsabex.Garnotia.Desktop.App.exe");
    }

    string InstallRoot()
    {
        Directory.CreateDirectory(P("install"));
        // update-source.json tells the launcher where the feed is.
        File.WriteAllText(P("install", "update-source.json"), JsonSerializer.Serialize(new { Feed = P("feed") }));
        return P("install");
    }

    static string Current(string install) => JsonDocument.Parse(File.ReadAllText(Path.Combine(install, "current.json"))).RootElement.GetProperty("Version").GetString()!;

    /// <summary>
    /// Lists every entry in ordinal order, and each file adds its write time and hash, so even a
    /// rewrite with identical bytes changes the snapshot.
    /// </summary>
    static string[] Snapshot(string folder) => Directory.GetFileSystemEntries(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal)
        .Select(path => path + (File.Exists(path) ? " " + File.GetLastWriteTimeUtc(path).Ticks + " " + Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))) : "")).ToArray();

    [Fact]
    public void SelfTestPassesEveryLine()
    {
        Assert.Equal(0, Run(Launcher("launcher"), "--self-test", P("self-test")));
        var lines = File.ReadAllLines(P("self-test", "test-results.txt"));
        // The self-test writes exactly 13 result lines, and every one must pass.
        Assert.Equal(13, lines.Length);
        Assert.All(lines, line => Assert.StartsWith("PASS ", line));
    }

    [Fact]
    public void InstallActivatesTheFeedVersionAndARepeatChangesNothing()
    {
        var launcher = Launcher("launcher"); var install = InstallRoot();
        Publish(A);
        Assert.Equal(0, Run(launcher, "--install", install));
        Assert.Equal(A, Current(install));
        Assert.Equal(A + " worker/Obsabex.Garnotia.LocalPdf.Worker.exe", File.ReadAllText(Path.Combine(install, "versions", A, "worker", "Obsabex.Garnotia.LocalPdf.Worker.exe")));
        var before = Snapshot(install);
        // A second install of the same version must leave every file and every timestamp
        // untouched.
        Assert.Equal(0, Run(launcher, "--install", install));
        Assert.Equal(before, Snapshot(install));
    }

    [Fact]
    public void TamperedFileIsRefusedAndThePreviousVersionStays()
    {
        var launcher = Launcher("launcher"); var install = InstallRoot();
        Publish(A);
        Assert.Equal(0, Run(launcher, "--install", install));
        // B's app file is changed after its hash was recorded, so installing B must fail.
        File.AppendAllText(Publish(B), "tampered");
        // A failed install exits with 1 and writes an error file into the launcher's folder.
        Assert.Equal(1, Run(launcher, "--install", install));
        Assert.True(File.Exists(Path.Combine(launcher, "launcher-error.txt")));
        Assert.Equal(A, Current(install));
        // The rejected B leaves nothing under versions and no previous.json, so A stays the only
        // version.
        Assert.Equal([A], Directory.GetFileSystemEntries(Path.Combine(install, "versions")).Select(Path.GetFileName));
        Assert.False(File.Exists(Path.Combine(install, "previous.json")));
    }

    [Fact]
    public void WriteRestartCapabilityListsTheLauncherFiles()
    {
        var launcher = Launcher("launcher");
        Assert.Equal(0, Run(launcher, "--write-restart-capability"));
        var capability = JsonDocument.Parse(File.ReadAllText(Path.Combine(launcher, "restart-capability.json"))).RootElement;
        Assert.Equal(1, capability.GetProperty("Protocol").GetInt32());
        // Files are listed in LauncherFiles order, each with the uppercase SHA-256 of the copy on
        // disk.
        Assert.Equal(LauncherFiles, capability.GetProperty("Files").EnumerateArray().Select(f => f.GetProperty("Path").GetString()));
        foreach (var file in capability.GetProperty("Files").EnumerateArray())
            Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(launcher, file.GetProperty("Path").GetString()!)))), file.GetProperty("Sha256").GetString());
    }

    [Fact]
    public void MaintainLauncherCopiesTheLauncherAndARepeatIsANoOp()
    {
        var source = Launcher("source");
        Assert.Equal(0, Run(source, "--write-restart-capability"));
        Directory.CreateDirectory(P("root"));
        // The target root gets a current.json pointer before maintenance runs.
        File.WriteAllText(P("root", "current.json"), JsonSerializer.Serialize(new { Version = A, ManifestSha256 = "" }));
        Assert.Equal(0, Run(source, "--maintain-launcher", P("root")));
        // The launcher files and the capability file end up in the root byte for byte.
        foreach (var file in LauncherFiles.Append("restart-capability.json"))
            Assert.Equal(File.ReadAllBytes(Path.Combine(source, file)), File.ReadAllBytes(P("root", file)));
        var before = Snapshot(P("root"));
        Assert.Equal(0, Run(source, "--maintain-launcher", P("root")));
        Assert.Equal(before, Snapshot(P("root")));
    }

    /// <summary>The desktop app needs Windows, so a shell script stands at the path the launcher resolves and records how it was started.</summary>
    [Fact]
    public void StartRunsTheCurrentVersionsAppAndABadPointerIsRefused()
    {
        var launcher = Launcher("launcher");
        // Run with no arguments and no current.json in its folder, the launcher exits with 1 and
        // writes an error file.
        Assert.Equal(1, Run(launcher));
        Assert.True(File.Exists(Path.Combine(launcher, "launcher-error.txt")));
        // With no arguments the launcher looks for the app under versions/<current> in its own
        // folder.
        var app = Path.Combine(launcher, "versions", A, "Obsabex.Garnotia.Desktop.App.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(app)!);
        // The script writes to a temporary name and then renames it, so started.txt only ever
        // appears complete.
        File.WriteAllText(app, "#!/bin/sh\npwd > started.tmp && mv started.tmp started.txt\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(app, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        File.WriteAllText(Path.Combine(launcher, "current.json"), JsonSerializer.Serialize(new { Version = A, ManifestSha256 = "" }));
        Assert.Equal(0, Run(launcher));
        var started = Path.Combine(Path.GetDirectoryName(app)!, "started.txt");
        // The script may finish after the launcher has exited, so the test polls up to 100 times
        // at 100 ms, about 10 seconds.
        for (var wait = 0; wait < 100 && !File.Exists(started); wait++) Thread.Sleep(100);
        // pwd must print the app's own folder, so the app has to be started with that working
        // directory.
        Assert.Equal(Path.GetDirectoryName(app), File.ReadAllText(started).Trim());
    }
}
