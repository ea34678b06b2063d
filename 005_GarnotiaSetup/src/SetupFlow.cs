using System;
using System.Threading;
using System.Threading.Tasks;

namespace Garnotia.Setup
{
    /// <summary>One progress report: Percent -1 shows a marquee; CanCancel tells whether the phase
    /// may still be cancelled.</summary>
    internal sealed class SetupProgress
    {
        internal SetupProgress(string title, string detail, int percent, bool canCancel)
        {
            Title = title;
            Detail = detail;
            Percent = percent;
            CanCancel = canCancel;
        }

        internal string Title { get; }
        internal string Detail { get; }
        internal int Percent { get; }
        internal bool CanCancel { get; }
    }

    internal sealed class SetupOutcome
    {
        /// <summary>The runtime installer asked for a restart (exit code 3010).</summary>
        internal bool RestartRequired { get; set; }
        /// <summary>The app is installed but its desktop shortcut is not (exit code 2).</summary>
        internal bool ShortcutWarning { get; set; }
    }

    internal static class SetupFlow
    {
        /// <summary>
        /// Prepares the package, brings the .NET 10 runtime in when it is neither bundled nor
        /// installed, then installs GARNOTIA. Any installer failure throws before the next step, and
        /// a cancelled token stops before any installer runs.
        /// </summary>
        internal static async Task<SetupOutcome> RunAsync(ISetupOperations operations,
            IProgress<SetupProgress> progress, CancellationToken cancellation)
        {
            var outcome = new SetupOutcome();
            await operations.PrepareAsync(progress, cancellation);
            if (!operations.RuntimeBundled && operations.DetectRuntime() == null)
            {
                await operations.DownloadRuntimeAsync(progress, cancellation);
                cancellation.ThrowIfCancellationRequested();
                progress.Report(new SetupProgress("Memasang .NET 10",
                    "Setujui permintaan izin Windows untuk pemasang Microsoft. Tunggu sampai selesai.", -1, false));
                // 3010 is success with a restart needed; the restart is left to the user.
                int runtimeExit = await operations.InstallRuntimeAsync();
                if (runtimeExit == 3010) outcome.RestartRequired = true;
                else if (runtimeExit != 0)
                    throw new InvalidOperationException("Pemasangan .NET 10 belum selesai (kode " + runtimeExit
                        + "). GARNOTIA belum dipasang; Anda dapat mencoba lagi.");
                if (operations.DetectRuntime() == null)
                    throw new InvalidOperationException(".NET 10 Runtime x64 belum terdeteksi setelah pemasangan. "
                        + "GARNOTIA belum dipasang; Anda dapat mencoba lagi.");
            }
            cancellation.ThrowIfCancellationRequested();
            progress.Report(new SetupProgress("Memasang GARNOTIA",
                "Aplikasi dan shortcut sedang disiapkan. Dokumen serta versi sebelumnya tetap disimpan.", -1, false));
            // The package installer returns 0, 2 when only the shortcut failed, else 1.
            int appExit = await operations.InstallAppAsync();
            if (appExit == 2) outcome.ShortcutWarning = true;
            else if (appExit != 0)
                throw new InvalidOperationException("GARNOTIA belum dapat dipasang (kode " + appExit
                    + "). Versi GARNOTIA yang sudah terpasang tetap tersedia.");
            return outcome;
        }
    }
}
