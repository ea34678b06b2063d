/*
 * Chooses between two startup modes based on the command line. A print-worker invocation runs
 * PrintWorker.RunAsync without any UI and exits with its returned code. Otherwise it validates the
 * portable profile, and on failure it shows a native error dialog and exits with code 1. Only
 * after that check succeeds does it attach the diagnostic handlers and start the WinUI application
 * on this thread.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Obsabex.Garnotia.Desktop.App
{
    /// <summary>
    /// Program startup entry point.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Binds straight to Win32 MessageBoxW, so an error can be shown before the XAML framework
        /// exists.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Unicode)]
        private static extern int PortableStartupMessage(nint window, string text, string caption, uint type);

        [STAThread]
        private static void Main()
        {
            string[] printArgs = Environment.GetCommandLineArgs();

            // Index 0 is the executable path, so only exactly one flag plus one value selects
            // worker mode.
            if (printArgs.Length == 3 && printArgs[1] == "--print-worker")
            {
                WinRT.ComWrappersSupport.InitializeComWrappers();
                // Task.Run keeps the async work's continuations off the STA thread while that
                // thread blocks for the result.
                int printExitCode = Task.Run(() => PrintWorker.RunAsync(printArgs[2])).GetAwaiter().GetResult();
                Environment.ExitCode = printExitCode;
                return;
            }

            try
            {
                PortableProfile.ValidateStartup();
            }
            catch (Exception startupProfileException) when (startupProfileException is IOException || startupProfileException is InvalidDataException || startupProfileException is UnauthorizedAccessException || startupProfileException is System.Text.Json.JsonException || startupProfileException is InvalidOperationException || startupProfileException is System.Collections.Generic.KeyNotFoundException)
            {
                Environment.ExitCode = 1;
                _ = PortableStartupMessage(
                    nint.Zero,
                    "Paket portable tidak dapat dimulai. Ekstrak seluruh ZIP ke folder lokal yang dapat ditulis, tanpa link atau junction. Folder Data dan penanda paket harus valid. Instalasi lama tidak digunakan sebagai pengganti.",
                    "OBSABEX GARNOTIA · Uji pengembangan",
                    0x00000010 /* MB_ICONERROR */);
                return;
            }

            // These handlers are attached after validation, so earlier failures are never
            // recorded.
            AppDomain.CurrentDomain.UnhandledException += (_, e) => LocalDiagnostics.Record("runtime-unhandled", e.ExceptionObject as Exception);
            TaskScheduler.UnobservedTaskException += (_, e) => { LocalDiagnostics.Record("task-unobserved", e.Exception); };
            WinRT.ComWrappersSupport.InitializeComWrappers();
            Microsoft.UI.Xaml.Application.Start((callback) =>
            {
                // This context is installed before the application is created, so awaits inside it
                // resume on the UI thread.
                var context = new Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(
                    Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());
                SynchronizationContext.SetSynchronizationContext(context);
                _ = new DesktopApplication();
            });
        }
    }
}
