/*
 * Runs the user-started online update check and install for the main window. Guard checks first
 * turn away overlapping checks, an open dialog, portable runs, test sessions and builds that are
 * not installed. Release metadata is then fetched behind a cancellable wait dialog. If a newer
 * release exists and the user accepts its notes, the package is downloaded into a fresh staging
 * folder and installed on a background thread, with the same dialog showing progress. The
 * checkingUpdate and messageOpen flags are window state shared with other code, and any captured
 * error is rethrown only after the dialog has closed.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;
using Obsabex.Garnotia.Distribution;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow {
    private async Task CheckManualOnlineUpdateAsync() {
        if (checkingUpdate) { SetOnlineUpdateStatus("Pemeriksaan atau pemasangan update sedang berjalan."); return; }
        if (messageOpen) { SetOnlineUpdateStatus("Tutup dialog yang terbuka, lalu periksa update kembali."); return; }
        if (PortableProfile.IsPortable) { await OpenOnlineDownloadsAsync(); return; }
        // A test session may install only when a fixture root or fixture client is set.
        if (IsOnlineAudit&&manualUpdateFixtureRoot is null&&manualUpdateFixtureClient is null) {
            await MenuMessageAsync("Sesi pengujian", "Update tidak dipasang dari sesi pengujian. Gunakan shortcut OBSABEX GARNOTIA untuk memperbarui aplikasi terpasang.");
            return;
        }
        if (!ReleaseInfo.ValidVersion(ManualUpdateBuild)) {
            SetOnlineUpdateStatus("Update online memerlukan aplikasi terpasang. Jalankan shortcut OBSABEX GARNOTIA.");
            await MenuMessageAsync("Instalasi diperlukan", "Jalankan versi terpasang dari shortcut OBSABEX GARNOTIA untuk menggunakan update online.");
            return;
        }
        if (RestartBusy) { await MenuMessageAsync("Pekerjaan sedang berjalan", "Selesaikan proses dokumen sebelum update."); return; }
        checkingUpdate=true;
        SetOnlineUpdateStatus("Memeriksa versi di updates.example…");
        // The linked source lets both the window-wide onlineUpdateLifetime token and the dialog's
        // Cancel button stop the fetch, download and install.
        using var cancel=CancellationTokenSource.CreateLinkedTokenSource(onlineUpdateLifetime.Token);
        try {
            var status=Copy("Memeriksa versi di updates.example…", 14);
            void Report(string message)=>status.Text=message;
            ContentDialog wait=new(){XamlRoot=root.XamlRoot,Title="Update aplikasi",Content=status,CloseButtonText="Batalkan"};
            wait.CloseButtonClick+=(_,_)=>cancel.Cancel();
            messageOpen=true;
            Task<ContentDialogResult> waitResult=wait.ShowAsync().AsTask();
            Exception? failure=null;
            DistributionRelease? baseline=null;
            ReleaseInfo? release=null;
            try {
                // A fixture client fetches the release directly and leaves baseline null.
                // Otherwise the baseline is fetched and converted, so release stays null when the
                // site offers no baseline.
                if (manualUpdateFixtureClient is not null) {
                    release=await OnlineReleaseClient.FetchAsync(ManualUpdateHttp, cancel.Token);
                } else {
                    baseline=await OnlineReleaseClient.FetchBaselineAsync(ManualUpdateHttp, cancel.Token);
                    release=baseline?.ToReleaseInfo();
                }
            } catch (Exception caught) { failure=caught; }
            wait.Hide();
            await waitResult;
            messageOpen=false;
            if (failure is not null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
            // A cancellation that produced no exception ends here quietly, and finally still
            // resets checkingUpdate.
            if (cancel.IsCancellationRequested) return;
            if (release is null||!release.IsNewerThan(LocalAppUpdate.VersionAt(ManualUpdateRoot))) {
                SetOnlineUpdateStatus(release is null ? "Website belum menyediakan rilis untuk aplikasi ini." : "Tidak ada versi online yang lebih baru dari aplikasi terpasang.");
                string installed=LocalAppUpdate.VersionAt(ManualUpdateRoot);
                // When the version found at ManualUpdateRoot differs from the running build, the
                // completion dialog is shown instead of the up-to-date message.
                if (installed!=ManualUpdateBuild) await ShowUpdateCompletionAsync(installed);
                else await MenuMessageAsync(release is null?"Rilis belum tersedia":"Sudah terbaru", release is null?"Website belum menyediakan metadata rilis. Status versi terbaru belum dapat dipastikan.":"Versi terbaru yang tersedia sudah terpasang.");
                return;
            }
            ReleaseNotes.Catalog notes=ReleaseNotes.Online(release);
            SetOnlineUpdateStatus("Update tersedia. Pilih Unduh dan pasang untuk melanjutkan.");
            var available=new ApplicationVersion.Identity(release.ProductVersion,"Pengembangan",release.Version);
            // Bytes divided by 1048576 give the size in MiB. For example, 5242880 bytes shows as
            // 5.0 with the current culture's decimal separator.
            if(!await ConfirmNotesUpdateAsync("Update tersedia",available,notes,"Unduh dan pasang",ApplicationVersion.UpdateDescription(ApplicationVersion.Running(),available)+"\nUnduhan: "+(release.Size/1048576.0).ToString("N1",System.Globalization.CultureInfo.CurrentCulture)+" MB\nUnduh dan pasang dari updates.example? Dokumen tidak dikirim. Hash memeriksa integritas; paket pengembangan belum ditandatangani. Versi lama dipertahankan. Simpan draf sebelum membuka versi baru.")) return;
            string profileRoot=PortableProfile.DataRoot;
            // A new GUID-named folder per attempt keeps each download apart from earlier ones. The
            // fixture data root, when set, replaces the profile root.
            string staging=Path.Combine(manualUpdateFixtureDataRoot??profileRoot,"update-downloads",Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            status.Text="Mengunduh update…";
            wait.Title="Mengunduh dan memasang update";
            messageOpen=true;
            // The same dialog and status text block are shown again, so Report messages from the
            // download appear in it.
            waitResult=wait.ShowAsync().AsTask();
            failure=null;
            string? version=null;
            try {
                string zip=Path.Combine(staging,"package.zip");
                // Progress<string> captures the synchronization context at creation, here on the
                // UI thread, so reports from the background install are posted back to update
                // status.Text.
                var reports=new Progress<string>(Report);
                await OnlineUpdatePackage.DownloadAsync(ManualUpdateHttp,release,zip,reports,cancel.Token);
                Report("Memverifikasi isi paket…");
                version=await Task.Run(()=>InstallDownloadedPackage(zip,staging,release,baseline,notes,reports,cancel.Token),cancel.Token);
            } catch (Exception caught) {failure=caught;}
            wait.Hide();
            await waitResult;
            messageOpen=false;
            if(failure is not null)System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
            await ShowUpdateCompletionAsync(version!);
        } catch (OperationCanceledException) {
            SetOnlineUpdateStatus("Pemeriksaan atau unduhan update dibatalkan.");
            // The dialog is skipped when the window-wide lifetime itself was cancelled, and only
            // the status line is updated.
            if(!onlineUpdateLifetime.IsCancellationRequested)await MenuMessageAsync("Update dibatalkan","Versi aktif tetap dapat dijalankan. Periksa update kembali saat siap.");
        } catch (Exception caught) {
            SetOnlineUpdateStatus("Update belum berhasil. Periksa koneksi dan coba kembali; fitur PDF lokal tetap tersedia.");
            // Any other failure is recorded under the manual-online-update key before the user
            // sees a generic message.
            LocalDiagnostics.Record("manual-online-update",caught);
            await MenuMessageAsync("Update belum berhasil","Koneksi, paket, ruang penyimpanan, atau instalasi belum dapat diverifikasi. Versi aktif tidak diganti sebelum pemeriksaan berhasil. Fitur PDF lokal tetap tersedia.");
        } finally { checkingUpdate=false; }
    }
}
