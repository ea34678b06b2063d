/*
 * Runs the app's local self-update check and two pickers, one for the output folder and one for
 * home files. The update check does nothing or only shows a message when the app is portable, a
 * check or dialog is already open, or document work is running. Otherwise it loads a shared and an
 * offline release off the UI thread, keeps the newer one and compares it with the installed
 * version. If the user confirms, it installs behind a modal progress dialog. The checkingUpdate
 * and messageOpen flags keep update dialogs from overlapping.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Storage;

namespace Obsabex.Garnotia.Desktop.App;

sealed partial class MainWindow:Window
{
    async Task CheckForLocalAppUpdatesAsync()
    {
        if(PortableProfile.IsPortable){await MenuMessageAsync("Update portable","Ekstrak ZIP versi baru ke folder terpisah. Instalasi lokal tidak diubah.");return;}
        // Guard against re-entry: a second request while a check runs or a dialog is open returns
        // without any message.
        if(checkingUpdate||messageOpen)return;
        if(active!=null||importing||liveEditor?.Working==true){await MenuMessageAsync("Pekerjaan sedang berjalan","Selesaikan atau batalkan proses dokumen sebelum update.");return;}
        checkingUpdate=true;
        try
        {
            var rootPath=LocalAppUpdate.InstallRoot;
            // Without update-source.json in the install root, the app is treated as not locally
            // installed, and no release lookup happens.
            if(!File.Exists(Path.Combine(rootPath,"update-source.json"))){await MenuMessageAsync("Instalasi lokal belum tersedia","Jalankan aplikasi dari shortcut OBSABEX GARNOTIA di desktop setelah pemasangan lokal.");return;}
            (LocalAppUpdate.Release release,LocalAppUpdate.Manifest manifest,string source)candidate=await Task.Run(()=>{var shared=LocalAppUpdate.LoadBestAccessible();var offline=LocalAppUpdate.Load(rootPath);return shared is null?(offline.release,offline.manifest,offline.source):Newer(shared.Value,offline)?(shared.Value.release,shared.Value.manifest,shared.Value.source):(offline.release,offline.manifest,offline.source);});
            var installedVersion=LocalAppUpdate.VersionAt(rootPath);
            if(candidate.release.Version==installedVersion)
            {
                // The latest release is already installed. If this process reports a different
                // build label, the completion prompt is shown instead of the up-to-date message.
                if(RunningBuildLabel()!=installedVersion)await ShowUpdateCompletionAsync(installedVersion);else await MenuMessageAsync("Update aplikasi","Versi terbaru yang disiapkan di folder rilis lokal sudah terpasang.");
                return;
            }
            var currentVersion=ApplicationVersion.Available(candidate.manifest,candidate.source);
            var currentNotes=ReleaseNotes.Available(candidate.manifest,candidate.source,currentVersion);
            if(!await ConfirmNotesUpdateAsync("Update lokal tersedia",currentVersion,currentNotes,"Pasang update",ApplicationVersion.UpdateDescription(ApplicationVersion.Running(),currentVersion)+"\nFile dokumen dan pengaturan tidak dihapus. Versi lama dipertahankan. Simpan draf sebelum membuka versi baru."))return;
            // This is set before the progress dialog appears so the re-entry guard also blocks
            // other update dialogs during installation.
            messageOpen=true;
            var progress=new ContentDialog{XamlRoot=root!.XamlRoot,Title="Memasang update lokal…",Content=new ProgressRing{IsActive=true,Width=48,Height=48}};
            // ShowAsync is started but not awaited, so installation runs while the dialog stays
            // visible.
            var showing=progress.ShowAsync(); string updatedVersion;
            try
            {
                updatedVersion=await Task.Run(()=>LocalAppUpdate.PublishAndInstall(rootPath,candidate.source,candidate.release,candidate.manifest));
            }
            finally
            {
                // Hiding and awaiting the dialog happens even if installation throws. This clears
                // messageOpen before the outer catch shows its own message.
                progress.Hide();
                await showing;
                messageOpen=false;
            }
            await ShowUpdateCompletionAsync(updatedVersion);
        }
        catch(Exception error)
        {
            // Any lookup or install failure is logged and then reported with one generic message;
            // checkingUpdate is reset in the finally block.
            LocalDiagnostics.Record("local-app-update",error);
            await MenuMessageAsync("Update belum berhasil","Folder rilis mungkin tidak tersedia, paket tidak valid, atau sedang dipakai updater lain. Versi aktif tidak diganti sebelum pemeriksaan berhasil. Coba kembali setelah paket rilis siap.");
        }
        finally{checkingUpdate=false;}
    }
    /// <summary>
    /// Release versions start with a yyyyMMdd-HHmmss stamp, so ordinal order is time order; on a
    /// tie the offline candidate is kept.
    /// </summary>
    static bool Newer((LocalAppUpdate.Release release,LocalAppUpdate.Manifest manifest,string source) shared,(LocalAppUpdate.Release release,LocalAppUpdate.Manifest manifest,string source) offline)=>string.CompareOrdinal(shared.release.Version,offline.release.Version)>0;
    async Task ChooseFolderAsync()
    {
        try
        {
            // Desktop WinUI pickers need the owner window handle, which is attached before showing
            // the picker.
            var picker=new Windows.Storage.Pickers.FolderPicker();picker.FileTypeFilter.Add("*");WinRT.Interop.InitializeWithWindow.Initialize(picker,WinRT.Interop.WindowNative.GetWindowHandle(this));
            var selected=await picker.PickSingleFolderAsync();
            // A cancelled picker returns null, and nothing changes.
            if(selected is null)return;
            var path=selected.Path;
            // A UNC path such as \\server\share is rejected, and the current folder stays
            // unchanged.
            if(path.StartsWith(@"\\",StringComparison.Ordinal)){preferenceNotice="Pilih folder lokal untuk default offline.";return;}
            // The folder applies to this session before saving, so a failed save still leaves it
            // active, as the catch message states.
            folder=path;location.Text="Folder hasil: "+folder;
            Directory.CreateDirectory(Path.GetDirectoryName(PreferenceFile)!);
            // The preference is written to a .tmp file and then moved over the real file, so a
            // crash never leaves the preference half-written.
            var temporary=PreferenceFile+".tmp";
            File.WriteAllText(temporary,System.Text.Json.JsonSerializer.Serialize(new FolderPreference(folder)));
            File.Move(temporary,PreferenceFile,true);
            // defaultFolder changes only after the preference file was replaced successfully.
            defaultFolder=folder;preferenceNotice="Folder default tersimpan untuk semua alat dan pembukaan aplikasi berikutnya.";
        }
        catch(Exception){preferenceNotice="Folder berlaku untuk sesi ini, tetapi preferensi tidak berhasil disimpan.";}
    }
    async Task ChooseHomeFilesAsync()
    {
        // Ignored while a job or import is active. Failures from the picker or from
        // ReceiveHomeFilesAsync become a home notice.
        if(active!=null||importing)return; try { var picker=new Windows.Storage.Pickers.FileOpenPicker();WinRT.Interop.InitializeWithWindow.Initialize(picker,WinRT.Interop.WindowNative.GetWindowHandle(this)); foreach(var extension in HomeExtensions)picker.FileTypeFilter.Add(extension); var files=await picker.PickMultipleFilesAsync(); await ReceiveHomeFilesAsync(files);} catch(Exception) { HomeNotice("File tidak dapat ditambahkan."); }
    }
}
