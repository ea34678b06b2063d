/*
 * Restarts the application into a newer version, but only when no other work stands in the way.
 * Pending work goes to a review dialog instead of a restart. Otherwise a cancellable progress
 * dialog runs the restart protocol with a 25-second limit. The window closes only if all guards
 * still hold once preparation completes. The `restartRequested`, `messageOpen` and `allowClose`
 * flags are set and always reset in a set order, so that a failed attempt leaves the window open
 * and usable.
 */
using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Microsoft.UI.Xaml.Window
{
    private async Task RestartApplication(string nextVersion)
    {
        // Ignores repeated requests and requests made while a dialog is up.
        if (restartRequested || messageOpen) return;
        if (RestartBusy)
        {
            await MenuMessageAsync("Pekerjaan sedang berjalan",
                "Tunggu atau batalkan impor/proses dokumen sebelum memulai ulang. Aplikasi tetap terbuka.");
            return;
        }
        // When work is pending, the user reviews it and no restart happens in this call, whatever
        // the choice.
        var pending = RestartPendingWork();
        if (pending.Count > 0)
        {
            var review = pending[0];
            var focusedBeforeRestart = FocusManager.GetFocusedElement(root.XamlRoot) as Control;
            // Pauses the live editor preview and keeps the returned resume delegate, which the
            // `finally` awaits after the dialog closes.
            var savedOptimizationLivePreview = liveEditor?.PauseForReadPreview();
            messageOpen = true;
            ContentDialogResult reviewResult;
            try
            {
                // The callback lets the dialog change which pending item `review` points to; it
                // starts as the first item.
                reviewResult = await BuildRestartWorkDialog(pending, item => review = item).ShowAsync();
            }
            finally
            {
                messageOpen = false;
                if (savedOptimizationLivePreview != null)
                    await savedOptimizationLivePreview();
                if (focusedBeforeRestart?.IsLoaded == true)
                    focusedBeforeRestart.Focus(FocusState.Programmatic);
            }
            // `Review` runs only when the primary button was chosen.
            if (reviewResult == ContentDialogResult.Primary)
                review.Review();
            return;
        }
        restartRequested = true;
        messageOpen = true;
        // Preparation is cancelled after 25 seconds, or earlier when the user clicks Cancel.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(25));
        try
        {
            var progress = new ContentDialog
            {
                XamlRoot = root.XamlRoot,
                Title = "Menyiapkan mulai ulang…",
                Content = "Memeriksa launcher dan menunggu konfirmasi aplikasi baru. Aplikasi ini tetap terbuka jika persiapan gagal.",
                CloseButtonText = "Batal",
                DefaultButton = ContentDialogButton.Close
            };
            progress.CloseButtonClick += (_, _) => timeout.Cancel();
            // The progress dialog is started but not awaited here, so preparation runs while it is
            // shown.
            var shown = progress.ShowAsync();
            var exception = default(Exception);
            try
            {
                var prepared = await RestartProtocol.PrepareAsync(RestartInstallRoot, nextVersion, timeout.Token);
                try
                {
                    // Checks the guards again after preparation, since work or a session may have
                    // started meanwhile. It also requires the next instance to be running.
                    if (timeout.IsCancellationRequested || RestartBusy || RestartHasSession || !prepared.NextRunning)
                        throw new IOException("Restart guard changed.");
                    await prepared.CommitCloseAsync();
                    progress.Hide();
                    await shown;
                    // `allowClose` is raised just before `Close` and dropped again if `Close`
                    // throws, so the rethrow reaches the failure path.
                    allowClose = true;
                    try { Close(); }
                    catch
                    {
                        allowClose = false;
                        throw;
                    }
                    return;
                }
                finally { prepared.Dispose(); }
            }
            catch (Exception failure) { exception = failure; }
            // Failure path: hides the progress dialog, awaits it and logs the exception.
            allowClose = false;
            progress.Hide();
            await shown;
            messageOpen = false;
            LocalDiagnostics.Record("update-restart", exception!);
            // When this environment variable is "1", the failure is written to a file next to the
            // install root and the app exits with code 1 instead of showing a message.
            if (Environment.GetEnvironmentVariable("GARNOTIA_RESTART_NATIVE_FIXTURE") == "1")
            {
                File.WriteAllText(Path.Combine(RestartInstallRoot, "native-parent-failed.txt"), exception!.GetType().Name + ": " + exception.Message);
                Environment.ExitCode = 1;
                Application.Current.Exit();
                return;
            }
            await MenuMessageAsync("Aplikasi tetap terbuka",
                "Mulai ulang belum dapat disiapkan. Launcher mungkin belum mendukung restart, tidak tersedia, atau versi baru belum mengonfirmasi startup. Pekerjaan tetap di sesi ini. Simpan dan tutup pekerjaan dahulu; Anda dapat menutup aplikasi normal dan membuka shortcut yang sama.");
        }
        finally
        {
            // Clears both flags so that a later restart attempt is not blocked.
            restartRequested = false;
            messageOpen = false;
        }
    }
}
