using System;
using System.IO;
using System.Windows.Forms;

namespace Garnotia.Setup
{
    internal static class Program
    {
        /// <summary>
        /// With no arguments the setup window opens. --self-test and --audit-ui write their reports
        /// into the given folder and return 0 when every check passed.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "--self-test")
                return SetupTests.RunAsync(Path.GetFullPath(args[1])).GetAwaiter().GetResult();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (args.Length == 2 && args[0] == "--audit-ui")
                return SetupUiAudit.Run(Path.GetFullPath(args[1]));
            Application.Run(new SetupWindow());
            return 0;
        }
    }
}
