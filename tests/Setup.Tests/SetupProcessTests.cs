/*
 * Runs the setup program as a child process: its self-test under mono and its UI audit under
 * xvfb-run with mono. Each mode writes its results into a temporary folder, which Dispose deletes.
 * The self-test reports through its exit code and through PASS/FAIL lines in test-results.txt.
 */
using System.Diagnostics;
using System.Reflection;

namespace Garnotia.Setup.Tests;

/// <summary>The setup (005) run under Mono; its own checks write their PASS/FAIL lines into a folder made by the test.</summary>
public sealed class SetupProcessTests : IDisposable
{
    static readonly string Setup = typeof(SetupProcessTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "Setup").Value!;
    readonly string output = Directory.CreateTempSubdirectory("garnotia-setup-").FullName;

    public void Dispose() => Directory.Delete(output, true);

    int Run(string program, params string[] arguments)
    {
        var info = new ProcessStartInfo(program) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        using var process = Process.Start(info)!;
        // Stderr is drained asynchronously while stdout is read to its end, so neither redirected
        // pipe can fill and block the child. Both streams are discarded.
        var error = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        error.Wait();
        return process.ExitCode;
    }

    [Fact]
    public void SelfTestPassesUnderMono()
    {
        var exit = Run("mono", Setup, "--self-test", output);
        var results = File.ReadAllLines(Path.Combine(output, "test-results.txt"));
        // On a non-zero exit, the assertion message lists every FAIL line from the results file.
        Assert.True(exit == 0, string.Join("\n", results.Where(line => line.StartsWith("FAIL"))));
        Assert.Contains("PASS actual embedded GARNOTIA payload hash verified", results);
    }

    [Fact]
    public void UiAuditPassesUnderXvfb()
    {
        Assert.Equal(0, Run("xvfb-run", "-a", "mono", Setup, "--audit-ui", output));
    }
}
