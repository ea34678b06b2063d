/*
 * Runs two parts of the main window: the startup check for release notes and the "remove pages"
 * tool. ScheduleReleaseNotesStartup reads the running version, the installed build, the previous
 * install and the viewed record. From these it either quietly records the version as viewed or
 * starts a timer whose tick handler shows the notes. In the remove tool, removeSelection holds
 * 1-based page numbers and is kept in step with the page-number text box through ApplyRemoveText
 * and SyncRemoveSelection; both end by repainting the tiles and the summary. ExecuteRemoveAsync
 * checks the selection, folder and name again, swaps the editor for a progress view while the
 * worker runs, then restores the editor and shows the result.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Obsabex.Garnotia.LocalPdf;
using Windows.ApplicationModel.DataTransfer;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    internal void ScheduleReleaseNotesStartup()
    {
        // Returns early when a timer already exists, so repeated calls never start a second one.
        // It also returns for any command-line argument starting with "--audit", or when either
        // environment variable equals "1".
        if (releaseNotesTimer != null || Environment.GetCommandLineArgs().Any(a => a.StartsWith("--audit", StringComparison.Ordinal))
            || Environment.GetEnvironmentVariable("GARNOTIA_RESTART_NATIVE_FIXTURE") == "1"
            || Environment.GetEnvironmentVariable("GARNOTIA_STARTUP_WINDOW_AUDIT") == "1") return;
        try
        {
            var product = ApplicationVersion.Running();
            startupNotes = ReleaseNotes.Read(AppContext.BaseDirectory, product.ProductVersion);
            string installedBuild = LocalAppUpdate.VersionAt(LocalAppUpdate.InstallRoot);
            // An identity with all-null parts means no known previous version. It stays that way
            // if previous.json is missing or unreadable, or holds a build that ValidBuild rejects.
            var previousVersion = new ApplicationVersion.Identity(null, null, null);
            try
            {
                // Failures here are swallowed, so a broken previous-install record only drops the
                // comparison and never stops the notes check.
                var previousInstall = LocalAppUpdate.Read<LocalAppUpdate.Release>(Path.Combine(LocalAppUpdate.InstallRoot, "previous.json"));
                if (ApplicationVersion.ValidBuild(previousInstall.Version))
                    previousVersion = ApplicationVersion.ReadDirectory(LocalAppUpdate.SafePath(LocalAppUpdate.InstallRoot, "versions/" + previousInstall.Version), previousInstall.Version);
            }
            catch (Exception) { }
            var viewed = ReleaseNotes.ReadViewed(ReleaseViewedPath);
            if (!ReleaseNotes.ShouldShow(product, installedBuild, previousVersion, viewed, startupNotes))
            {
                // When notes are not shown, the current version is recorded as viewed only if
                // three things hold: it is the installed build, nothing was viewed before, and no
                // known previous version compares lower than it.
                if (product.Known && product.BuildId == installedBuild && viewed.Versions.Length == 0
                    && !(previousVersion.Known && ReleaseNotes.Compare(previousVersion.ProductVersion, product.ProductVersion) < 0))
                    ReleaseNotes.MarkViewed(ReleaseViewedPath, product.ProductVersion);
                return;
            }
            // Looks every 2 seconds and shows the dialog once the window is idle on home
            // (ReleaseNotesTimer_Tick). Closing the window stops the timer.
            releaseNotesTimer = DispatcherQueue.CreateTimer();
            releaseNotesTimer.Interval = TimeSpan.FromSeconds(2);
            releaseNotesTimer.Tick += ReleaseNotesTimer_Tick;
            Closed += (_, _) => releaseNotesTimer?.Stop();
            releaseNotesTimer.Start();
        }
        catch (Exception error) { LocalDiagnostics.Record("release-notes-startup", error); }
    }

    private async Task ShowStartupNotesAsync(ReleaseNotes.Catalog notes)
    {
        try
        {
            // The callback records this version as viewed. It has its own catch, so a failed write
            // is logged and the dialog flow still goes on.
            var choice = await ShowNotesDialogAsync("Yang baru di GARNOTIA " + notes.ProductVersion,
                NotesSummary(notes), "Mulai menggunakan", "Lihat detail perubahan", () =>
                {
                    try { ReleaseNotes.MarkViewed(ReleaseViewedPath, notes.ProductVersion); }
                    catch (Exception error) { LocalDiagnostics.Record("release-notes-viewed", error); }
                });
            // Only a Primary result opens the full release history for the same catalog. Any other
            // result ends here.
            if (choice == ContentDialogResult.Primary) await ShowReleaseHistoryAsync(notes);
        }
        catch (Exception error) { LocalDiagnostics.Record("release-notes-panel", error); }
    }

    private void BuildRemoveWorkspace(StackPanel inputArea)
    {
        // Rebuilds the workspace from scratch. Old children are cleared, the shared run button is
        // detached from its previous parent, and per-document state is reset. removeSource becomes
        // null when no file is loaded.
        inputArea.Children.Clear();
        if (run.Parent is Panel staleRunParent) staleRunParent.Children.Clear();
        toolOptions.Children.Clear();
        removeSource = files.FirstOrDefault();
        removeCount = 0;
        removeSelection.Clear();
        removeTiles.Clear();
        var sourceToolbar = new ResponsiveWrapPanel { Spacing = 8 };
        var replaceSource = new Button { Content = "Ganti PDF" };
        replaceSource.Click += async (_, _) => await PickRemoveFileAsync();
        sourceToolbar.Children.Add(replaceSource);
        var pasteSource = new Button { Content = "Tempel file" };
        pasteSource.Click += async (_, _) => await PasteRemoveFileAsync();
        sourceToolbar.Children.Add(pasteSource);
        inputArea.Children.Add(sourceToolbar);
        inputArea.Children.Add(Copy("Klik halaman yang akan dihapus. Klik lagi untuk membatalkan pilihan. Anda juga dapat menjatuhkan satu PDF di sini.", 14));
        sourcePreviewHost = new StackPanel { Spacing = 10 };
        inputArea.Children.Add(sourcePreviewHost);
        // The preview loads when the host enters the visual tree, so thumbnails are built only
        // after the workspace is in place.
        sourcePreviewHost.Loaded += async (_, _) => await LoadRemovePreviewAsync();
        inputArea.AllowDrop = true;
        // A drag offers Copy only while no file is loaded. Once files has an entry, the drag shows
        // None.
        inputArea.DragOver += (_, e) => e.AcceptedOperation = files.Count == 0 ? DataPackageOperation.Copy : DataPackageOperation.None;
        inputArea.Drop += async (_, e) => { if (e.DataView.Contains(StandardDataFormats.StorageItems)) await AcceptRemoveDropAsync(await e.DataView.GetStorageItemsAsync()); };
        var paste = new KeyboardAccelerator { Key = Windows.System.VirtualKey.V, Modifiers = Windows.System.VirtualKeyModifiers.Control };
        // Ctrl+V is marked handled before pasting, so the key press is not passed on to other
        // handlers.
        paste.Invoked += async (_, e) => { e.Handled = true; await PasteRemoveFileAsync(); };
        inputArea.KeyboardAccelerators.Add(paste);
        removeSummary = Copy("Memuat halaman…", 14);
        toolOptions.Children.Add(new Border { Child = removeSummary, Padding = new Thickness(12), Background = Brush(225, 241, 255), CornerRadius = new CornerRadius(8) });
        // Starts from pages.Text, so page text typed in another tool carries over. MaxLength caps
        // the input given to the parser.
        removePages = new TextBox { Header = "Halaman yang akan dihapus", PlaceholderText = "Contoh: 2,4-6", Text = pages.Text, MaxLength = 5000 };
        removePages.TextChanged += (_, _) => ApplyRemoveText();
        toolOptions.Children.Add(new Expander { Header = "Pilih dengan nomor halaman", Content = removePages, HorizontalAlignment = HorizontalAlignment.Stretch });
        var hideAll = new Button { Content = "Batalkan semua pilihan" };
        hideAll.Click += (_, _) => { removeSelection.Clear(); SyncRemoveSelection(); };
        toolOptions.Children.Add(hideAll);
        var passwordPanel = new StackPanel { Spacing = 8 };
        passwordPanel.Children.Add(password);
        var passwordButton = new Button { Content = "Muat ulang preview" };
        passwordButton.Click += async (_, _) => await LoadRemovePreviewAsync();
        passwordPanel.Children.Add(passwordButton);
        toolOptions.Children.Add(new Expander { Header = "PDF dengan kata sandi", Content = passwordPanel, HorizontalAlignment = HorizontalAlignment.Stretch });
        toolOptions.Children.Add(outputName);
        toolOptions.Children.Add(BuildOutputLocation());
        // Stays disabled until UpdateRemoveSummary sees a usable selection.
        removeRun = new Button { Content = "Pilih halaman untuk dihapus", FontSize = 16, MinHeight = 48,
            Background = Brush(230, 44, 48), Foreground = Brush(255, 255, 255), CornerRadius = new CornerRadius(10),
            HorizontalAlignment = HorizontalAlignment.Stretch, IsEnabled = false };
        removeRun.Click += async (_, _) => await ExecuteRemoveAsync();
        toolOptions.Children.Add(removeRun);
        toolOptions.Children.Add(status);
        toolOptions.Children.Add(Copy("Disimpan sebagai PDF baru. File asli tetap utuh.", 12));
    }

    private void ApplyRemoveText()
    {
        // Ignored while the preview is loading, because removeCount may not yet match the
        // document.
        if (removeLoading) return;
        removeSelection.Clear();
        pages.Text = removePages.Text;
        // The parser checks the text against removeCount. On failure the selection stays empty,
        // the tiles repaint as kept and the run button is disabled.
        if (!RemovePageSelection.TryParse(removePages.Text, removeCount, out var selected))
        {
            PaintRemoveSelection();
            removeRun.IsEnabled = false;
            removeSummary.Text = "Nomor halaman tidak valid. Gunakan nomor/rentang dalam dokumen, misalnya 2,4-6.";
            return;
        }
        removeSelection.UnionWith(selected);
        PaintRemoveSelection();
        UpdateRemoveSummary();
    }

    private void SyncRemoveSelection()
    {
        removeUpdating = true;
        try
        {
            // Order() sorts ascending, so a set of {6,2,4} is written as "2,4,6". Writing
            // removePages.Text raises TextChanged, which runs ApplyRemoveText on the joined list.
            removePages.Text = string.Join(",", removeSelection.Order());
            pages.Text = removePages.Text;
        }
        finally { removeUpdating = false; }
        PaintRemoveSelection();
        UpdateRemoveSummary();
    }

    private void PaintRemoveSelection()
    {
        // Tiles are indexed from 0 while the selection holds page numbers from 1, hence index + 1.
        for (int index = 0; index < removeTiles.Count; index++)
        {
            bool remove = removeSelection.Contains(index + 1);
            var (toggle, image, label, badge) = removeTiles[index];
            toggle.IsChecked = remove;
            image.Opacity = remove ? .75 : 1;
            badge.Visibility = remove ? Visibility.Visible : Visibility.Collapsed;
            label.Visibility = remove ? Visibility.Visible : Visibility.Collapsed;
            toggle.BorderBrush = remove ? Brush(230, 44, 48) : Brush(223, 229, 238);
            // The automation name states each page's state, so screen readers report the same
            // thing the badge and border show.
            AutomationProperties.SetName(toggle, $"Halaman {index + 1}, " + (remove ? "akan dihapus; klik untuk batal" : "dipertahankan; klik untuk hapus"));
        }
    }

    private void UpdateRemoveSummary()
    {
        // For example, 10 pages with 3 selected gives "10 halaman · 3 akan dihapus · 7 tersisa".
        removeSummary.Text = $"{removeCount} halaman · {removeSelection.Count} akan dihapus · {removeCount - removeSelection.Count} tersisa";
        if (removeSelection.Count == 0) removeSummary.Text += "\nPilih halaman yang akan dihapus.";
        else if (removeSelection.Count == removeCount) removeSummary.Text += "\nSisakan minimal satu halaman.";
        removeRun.Content = removeSelection.Count == 0 ? "Pilih halaman untuk dihapus" : $"Hapus {removeSelection.Count} halaman & simpan";
        // Enabled only when no job is active, nothing is loading, and between 1 and removeCount −
        // 1 pages are selected, so at least one page always remains.
        removeRun.IsEnabled = active == null && !removeLoading && removeSelection.Count > 0 && removeSelection.Count < removeCount;
    }

    private async Task ExecuteRemoveAsync()
    {
        // Runs only when no job is active, the remove tool is selected and the preview is not
        // loading.
        if (active != null || selected?.Id != "remove" || removeLoading) return;
        // Parses the text again first, so the button state checked next reflects the current text.
        // Exactly one input file is required.
        ApplyRemoveText();
        if (!removeRun.IsEnabled || files.Count != 1) return;
        if (folder == null) { status.Text = "Pilih folder hasil terlebih dahulu."; return; }
        UpdateAutomaticOutputName();
        string name = outputName.Text.Trim();
        // The name must be a bare file name, with no folder part and no invalid characters, and it
        // must end in .pdf in any letter case.
        if (name.Length == 0 || name != Path.GetFileName(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || !name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) { status.Text = "Masukkan nama file hasil dengan akhiran .pdf."; return; }
        string target = AvailableOutputPath(folder, name);
        var request = new PdfRequest("remove", [.. files], target, string.Join(",", removeSelection.Order()), "", 90, 20d,
            password.Password, "", null, null, null, "original");
        // Snapshots the editor's controls before the body is cleared, so RestoreEditor can put the
        // same instances back after the job.
        var editor = body.Children.ToArray();
        void RestoreEditor()
        {
            body.Children.Clear();
            foreach (var element in editor) body.Children.Add(element);
        }
        using var cancellation = new CancellationTokenSource();
        // Setting active marks a job as running; the guards above and UpdateRemoveSummary read it.
        // Navigation and search are disabled until the finally block.
        active = cancellation;
        foreach (var item in navigation) item.IsEnabled = false;
        globalSearch.IsEnabled = false;
        body.Children.Clear();
        var processing = new StackPanel { Spacing = 20, Padding = new Thickness(24) };
        processing.Children.Add(Copy("Menghapus halaman…", 26));
        processing.Children.Add(Copy("Memproses dan memvalidasi PDF secara lokal.", 14));
        processing.Children.Add(new ProgressBar { IsIndeterminate = true });
        var stop = new Button { Content = "BATALKAN" };
        // The stop button cancels the token handed to the worker call.
        stop.Click += (_, _) => cancellation.Cancel();
        processing.Children.Add(stop);
        body.Children.Add(processing);
        PdfReply? reply = null;
        try
        {
            reply = await WorkerClient.RunAsync(request, cancellation.Token);
        }
        catch (Exception) { status.Text = "Proses gagal. File asli tidak diubah."; }
        finally
        {
            // Runs on success and on failure alike. It clears the job, wipes the password,
            // re-enables navigation, restores the editor and recomputes the button state.
            active = null;
            password.Password = "";
            foreach (var item in navigation) item.IsEnabled = true;
            globalSearch.IsEnabled = true;
            RestoreEditor();
            UpdateRemoveSummary();
        }
        // A null reply or a reply with Success false ends here. The worker's message is shown only
        // when a reply exists.
        if (reply is not { Success: true })
        {
            if (reply != null) status.Text = reply.Message;
            return;
        }
        // On success the newest entries go first in history and completedActivities. The size is
        // shown in KB, so 153600 bytes displays as "150.0 KB".
        MarkRestartToolSaved("remove");
        resultPath = target;
        status.Text = "PDF hasil tersimpan.";
        history.Insert(0, "Hapus halaman — " + name + " — selesai lokal");
        completedActivities.Insert(0, (selected, name));
        body.Children.Clear();
        ShowUnifiedResult([target], $"{reply.Pages} halaman · {reply.Bytes / 1024d:N1} KB", ShowActivity, null,
            null, null);
    }
}
