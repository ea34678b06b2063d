using System.Diagnostics;

namespace Obsabex.Garnotia.Desktop.App;

/// <summary>
/// Shows a saved result in File Explorer with the file itself selected. Callers catch the
/// exception Explorer's start throws and report it in their own status line.
/// </summary>
internal static class ResultFileReveal
{
    internal static void Select(string path) =>
        Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
}
