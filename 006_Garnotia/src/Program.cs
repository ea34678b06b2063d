/*
 * Either runs the PDF association self-test on the given path, returning 2 on bad arguments or any
 * exception, or launches the PDF open command, returning 0 on success and 1 after recording and
 * showing the failure.
 */
using System.Diagnostics;
using Obsabex.Garnotia.Desktop.App;
using Obsabex.Garnotia.PdfOpener;

/// <summary>
/// Windowed helper process used by the installed client only for PDF opening.
/// </summary>
internal class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length != 0 && args[0] == "--self-test")
        {
            if (args.Length != 2 || string.IsNullOrWhiteSpace(args[1])) return 2;
            try
            {
                return PdfAssociationTests.Run(Path.GetFullPath(args[1]));
            }
            catch (Exception)
            {
                return 2;
            }
        }

        // Names the current step for the failure record and message; Create may update it through
        // its callback before it becomes "launch".
        var stage = "input";
        try
        {
            var start = PdfOpenCommand.Create(LocalAppUpdate.InstallRoot, args, value => stage = value);
            stage = "launch";
            using var process = Process.Start(start);
            // A null process is treated as a launch failure so it takes the same reporting path.
            if (process == null) throw new InvalidOperationException();
        }
        catch (Exception error)
        {
            PdfOpenFailure.Record(stage, error);
            NativeMessage.Show(IntPtr.Zero, PdfOpenFailure.Message(stage, error), "DALVIDOR", 16u);
            return 1;
        }

        return 0;
    }
}
