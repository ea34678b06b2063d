using System.Diagnostics;
using System.Reflection;
using System.Text.Json;

namespace Garnotia.Opener.Tests;

/// <summary>The PDF opener (006) run as a process; its install root lies under a data folder made by the test (XDG_DATA_HOME).</summary>
public sealed class OpenerProcessTests : IDisposable
{
    const string A = "20261101-090000-aaaaaaaa";
    static readonly string Opener = typeof(OpenerProcessTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "Opener").Value!;
    readonly string data = Directory.CreateTempSubdirectory("garnotia-opener-").FullName;

    public void Dispose() => Directory.Delete(data, true);

    string Install => Path.Combine(data, "Programs", "ObsabexGARNOTIA");

    int Run(string argument)
    {
        var info = new ProcessStartInfo("dotnet") { ArgumentList = { Opener, argument }, UseShellExecute = false, WorkingDirectory = data, RedirectStandardError = true };
        info.Environment["XDG_DATA_HOME"] = data;
        using var process = Process.Start(info)!;
        process.StandardError.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode;
    }

    /// <summary>The desktop app needs Windows, so a shell script stands at the path the opener resolves and records its arguments one a line.</summary>
    string App()
    {
        var app = Path.Combine(Install, "versions", A, "Obsabex.Garnotia.Desktop.App.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(app)!);
        File.WriteAllText(app, "#!/bin/sh\nprintf '%s\\n' \"$@\" > args.tmp && mv args.tmp args.txt\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(app, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        File.WriteAllText(Path.Combine(Install, "current.json"), JsonSerializer.Serialize(new { Version = A, ManifestSha256 = "" }));
        return Path.GetDirectoryName(app)!;
    }

    string Pdf(string name)
    {
        File.WriteAllText(Path.Combine(data, name), "%PDF-synthetic");
        return Path.Combine(data, name);
    }

    [Fact]
    public void OpeningAPdfStartsTheCurrentVersionWithThePathAsOneArgument()
    {
        var app = App(); var pdf = Pdf("Contoh berkas é & biaya (1).pdf");
        Assert.Equal(0, Run(pdf));
        var args = Path.Combine(app, "args.txt");
        for (var wait = 0; wait < 100 && !File.Exists(args); wait++) Thread.Sleep(100);
        Assert.Equal(["--open-reader", pdf], File.ReadAllLines(args));
    }

    /// <summary>Each refusal is logged with its stage before the message box is shown (off Windows there is no user32 to show it).</summary>
    [Fact]
    public void RelativePathNonPdfAndMissingPointerAreRefusedWithTheirStage()
    {
        var app = App(); var pdf = Pdf("dokumen.pdf");
        Pdf("relative.pdf");
        Assert.NotEqual(0, Run("relative.pdf"));
        Assert.NotEqual(0, Run(Pdf("dokumen.txt")));
        File.Delete(Path.Combine(Install, "current.json"));
        Assert.NotEqual(0, Run(pdf));
        Assert.Equal(["input", "input", "installation"], File.ReadAllLines(Path.Combine(data, "DalviDor", "Logs", "pdf-opener.log")).Select(line => line.Split(" | ")[1]));
        Assert.False(File.Exists(Path.Combine(app, "args.txt")));
    }
}
