/*
 * Runs three areas of the main window. The first is a command-line check of an installed build "B"
 * after a live update: it verifies B's identity, its manifest hash and its payload files, then
 * loads isolated settings and history and confirms that no file bytes changed. It writes PASS/FAIL
 * lines to a results file or to stderr. The second is online update notices: a size-capped
 * preference file is loaded and saved atomically, and checks triggered by activation, the timer,
 * the network or the user share in-flight, throttle and lifetime state. They report through a
 * banner and a status text that survives rebuilding the settings page. The third is the page
 * organizer, whose drop handling, edge autoscroll and card rendering are reconciled against
 * pageLayout by page Id.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI;
using Microsoft.Win32;
using Windows.Graphics;
using System.Text.Json;
using WinRT.Interop;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Automation.Peers;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI;
using Windows.UI.ViewManagement;
using Windows.UI.ViewManagement.Core;
using Windows.ApplicationModel.Resources;
using Windows.ApplicationModel.Resources.Core;
using Microsoft.UI.Dispatching;
using Obsabex.Garnotia.Distribution;
using Windows.Networking.Connectivity;
using System.Net.Http;
using WinRT;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// index is the position of the triggering argument; the next three arguments are the install
    /// root, the expected B version and the expected manifest SHA-256. Failures are gathered into
    /// report and set exit code 1 rather than ending the method early, except when an exception
    /// jumps to the catch.
    /// </summary>
    private async Task AuditLiveOpenAsync(int index)
    {
        string[] args = Environment.GetCommandLineArgs();
        var report = new List<string>();
        string? evidence = null;
        // Records one PASS/FAIL line; a failed check sets the exit code but does not stop the
        // remaining checks.
        void Expect(bool passed, string check)
        {
            report.Add((passed ? "PASS " : "FAIL ") + check);
            if (!passed) Environment.ExitCode = 1;
        }
        try
        {
            // For example, index 1 needs at least 5 arguments, since 1 + 3 = 4 must be below
            // args.Length.
            if (index + 3 >= args.Length) throw new InvalidDataException("Live open requires isolated root, expected B and manifest hash");
            string install = Path.GetFullPath(args[index + 1]);
            string expected = args[index + 2];
            string expectedHash = args[index + 3];
            LocalAppUpdate.ValidateVersion(expected);
            DirectoryInfo? run = Directory.GetParent(install);
            DirectoryInfo? boundary = run?.Parent;
            // Requires the layout artifacts/online-update-finalization/live-<id>/installation.
            // run.Name[5..] drops "live-", and format "N" accepts only 32 hex digits with no
            // hyphens. A null run gives a null boundary, which already fails the first test.
            if (boundary?.Name != "online-update-finalization" || boundary.Parent?.Name != "artifacts" ||
                run is null || !run.Name.StartsWith("live-", StringComparison.Ordinal) ||
                !Guid.TryParseExact(run.Name[5..], "N", out _) || Path.GetFileName(install) != "installation")
                throw new InvalidDataException("Invalid live-open root");
            // The returned path is discarded; only the call itself matters here.
            LocalAppUpdate.SafePath(boundary.FullName, Path.GetRelativePath(boundary.FullName, install));
            LocalAppUpdate.Release active = LocalAppUpdate.Read<LocalAppUpdate.Release>(LocalAppUpdate.SafePath(install, "current.json"));
            // The current pointer, the running build label and the accepted manifest hash must all
            // match the arguments.
            Expect(active.Version == expected && RunningBuildLabel() == expected &&
                   active.ManifestSha256.Equals(expectedHash, StringComparison.OrdinalIgnoreCase),
                "actual B running identity/current pointer/accepted manifest agree");
            // BaseDirectory normally ends with a separator, so it is trimmed before comparing with
            // the versions/<B> path.
            Expect(Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar)
                .Equals(LocalAppUpdate.SafePath(install, "versions/" + expected), StringComparison.OrdinalIgnoreCase),
                "actual B process path is isolated installed B");
            // The consumed marker must exist and this run must have no results file yet, so each
            // run directory is opened at most once.
            if (!File.Exists(LocalAppUpdate.SafePath(install, "live-audit-consumed.json")) ||
                File.Exists(Path.Combine(run.FullName, "native-live-open-results.txt")))
                throw new IOException("Completed fresh live transition required before B open");
            string manifestPath = LocalAppUpdate.SafePath(install, "audit-B-manifest.json");
            // ToHexString yields uppercase hex, so the comparison ignores case to accept either
            // form of the argument.
            using (FileStream stream = File.OpenRead(manifestPath))
                Expect(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream))
                    .Equals(expectedHash, StringComparison.OrdinalIgnoreCase), "B audit manifest hash matches accepted B");
            LocalAppUpdate.Manifest manifest = LocalAppUpdate.Read<LocalAppUpdate.Manifest>(manifestPath);
            Expect(manifest.Version == expected, "accepted B manifest identity matches actual process");
            // No per-file line is recorded; the summary line below is reached only if no Verify
            // call throws.
            foreach (LocalAppUpdate.Entry entry in manifest.Files)
                LocalAppUpdate.Verify(LocalAppUpdate.SafePath(AppContext.BaseDirectory, entry.Path), entry, default);
            Expect(true, "all " + manifest.Files.Length + " actual B payloads verified before settings read");
            string data = LocalAppUpdate.SafePath(run.FullName, "isolated-data");
            restartAuditPreference = LocalAppUpdate.SafePath(data, "preferences.json");
            libraryTestPath = LocalAppUpdate.SafePath(data, "library.json");
            string document = LocalAppUpdate.SafePath(data, "synthetic-preservation.pdf");
            string source = LocalAppUpdate.SafePath(install, "update-source.json");
            // Snapshots the raw bytes of the four files so the last check can show that loading
            // settings and history did not rewrite any of them.
            var sentinels = new[] { restartAuditPreference, libraryTestPath, document, source }.ToDictionary(
                p => p, File.ReadAllBytes);
            // Set only after the identity and payload checks, so an earlier failure is reported to
            // stderr instead of the run directory.
            evidence = run.FullName;
            // In-memory state is cleared so the checks below see only what the loads read; the two
            // path fields were assigned just above, before the loads.
            favorites.Clear(); savedJobs.Clear(); defaultFolder = null;
            LoadFolderPreference(); LoadLibrary();
            Expect(defaultFolder == data, "actual installed B loads prior isolated output-folder preference");
            Expect(favorites.Count == 1 && favorites.Contains("merge"), "actual installed B loads prior isolated favorite");
            // Expects exactly one saved job with this fixed Id, tool "merge" and the single
            // synthetic document path.
            Expect(savedJobs.Count == 1 && savedJobs[0].Id == Guid.Parse("11111111-1111-1111-1111-111111111111") &&
                   savedJobs[0].Tool == "merge" && savedJobs[0].Paths.SequenceEqual([document]),
                "actual installed B loads exact synthetic history job/path/identity");
            // Each delay gives the page time to build, and UpdateLayout forces a pass so
            // ActualWidth and ActualHeight are current.
            ShowSettings(); await Task.Delay(250); root.UpdateLayout();
            ShowHome(); await Task.Delay(250); root.UpdateLayout();
            // In audit runs without a fixture client CanCheckOnlineNotifications is false, so the
            // Activated handler never starts the timer.
            Expect(root.ActualWidth > 400 && root.ActualHeight > 400 &&
                   !onlineUpdateTimer.IsEnabled, "actual B renders native settings/home with audit network polling disabled");
            Expect(sentinels.All(s => s.Value.SequenceEqual(File.ReadAllBytes(s.Key))),
                "actual B settings/history read leaves source/document/JSON bytes unchanged");
        }
        catch (Exception error)
        {
            report.Add("FAIL " + error.GetType().Name + ": " + error.Message);
            Environment.ExitCode = 1;
        }
        finally
        {
            // Writes the report once into the run directory; if evidence was never set or a
            // results file already exists, it goes to stderr instead.
            if (evidence is not null && !File.Exists(Path.Combine(evidence, "native-live-open-results.txt")))
                File.WriteAllLines(Path.Combine(evidence, "native-live-open-results.txt"), report);
            else Console.Error.WriteLine(string.Join(Environment.NewLine, report));
        }
    }

    /// <summary>
    /// True when any argument starts with "--audit" or "--self-test", including
    /// "--audit-online-update".
    /// </summary>
    private static bool IsOnlineAudit => Environment.GetCommandLineArgs().Any(a => a.StartsWith("--audit", StringComparison.Ordinal) || a.StartsWith("--self-test", StringComparison.Ordinal));
    /// <summary>
    /// A fixture build label, when set, replaces the running label for every notification
    /// comparison.
    /// </summary>
    private string NotificationBuild => notificationFixtureBuild ?? RunningBuildLabel();
    /// <summary>
    /// Checks need a non-portable install with a valid version label; in audit runs they also need
    /// a fixture client, so no real network is used.
    /// </summary>
    private bool CanCheckOnlineNotifications => !PortableProfile.IsPortable && ReleaseInfo.ValidVersion(NotificationBuild) &&
        (notificationFixtureClient is not null || !IsOnlineAudit);
    /// <summary>
    /// The text is kept in a field because the status TextBlock may not exist yet;
    /// AddOnlineUpdateSetting seeds a new one from it.
    /// </summary>
    private void SetOnlineUpdateStatus(string text)
    {
        onlineUpdateStatusText = text;
        if (onlineUpdateStatus is not null) onlineUpdateStatus.Text = text;
    }
    /// <summary>
    /// The exact --audit-online-update flag redirects the preference file next to the executable;
    /// otherwise it lives under the profile data root.
    /// </summary>
    private static string OnlinePreferencePath => Array.Exists(Environment.GetCommandLineArgs(), a => a.Equals("--audit-online-update", StringComparison.Ordinal)) ? Path.Combine(AppContext.BaseDirectory, "online-update-audit", "isolated-preference.json") : Path.Combine(PortableProfile.DataRoot, "online-updates.json");
    private sealed record OnlinePreference(bool Enabled, string? DismissedVersion);
 
    /// <summary>
    /// Adds an auto-height row at index 1 for the banner and moves root to row 2 beneath it.
    /// </summary>
    private void InitializeOnlineUpdates(Grid shell)
    {
        shell.RowDefinitions.Insert(1, new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(root, 2); Grid.SetRow(onlineUpdateBanner, 1); shell.Children.Add(onlineUpdateBanner);
        onlineUpdateBanner.ActionButton = ActionButton("Update", async () => await CheckManualOnlineUpdateAsync());
        // Every 30 minutes while the window is open; CheckOnlineUpdateAsync's own gates decide whether it asks.
        onlineUpdateTimer.Tick += async (_, _) => await CheckOnlineUpdateAsync(false);
        // Only the close button records the offered version as dismissed and persists it;
        // automatic checks then skip the banner for that version, while manual checks still show
        // it.
        onlineUpdateBanner.Closed += (_, e) => { if (e.Reason == InfoBarCloseReason.CloseButton && offeredOnlineVersion is not null) { dismissedOnlineVersion = offeredOnlineVersion; SaveOnlinePreference(); } };
        // A missing file, or one larger than 4,096 bytes, keeps the current defaults; read and
        // parse errors are logged and also keep them.
        try { if (File.Exists(OnlinePreferencePath) && new FileInfo(OnlinePreferencePath).Length <= 4_096 && JsonSerializer.Deserialize<OnlinePreference>(File.ReadAllText(OnlinePreferencePath)) is { } p) { onlineUpdatesEnabled = p.Enabled; dismissedOnlineVersion = p.DismissedVersion; } }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { LocalDiagnostics.Record("online-update-preference-read", error); }
        // Runs on every activation; the 30-second throttle in CheckOnlineUpdateAsync limits
        // repeated checks.
        Activated += async (_, _) => {
            if (!CanCheckOnlineNotifications || onlineUpdateLifetime.IsCancellationRequested) return;
            onlineUpdateTimer.Start(); NetworkInformation.NetworkStatusChanged += OnlineNetworkChanged; await CheckOnlineUpdateAsync(false);
        };
        // Cancelling the lifetime makes any later or in-flight check return at its cancellation
        // guard.
        Closed += (_, _) => { onlineUpdateTimer.Stop(); NetworkInformation.NetworkStatusChanged -= OnlineNetworkChanged; onlineUpdateLifetime.Cancel(); onlineUpdateLifetime.Dispose(); };
    }
    /// <summary>
    /// The network event can be raised off the UI thread, so the check is queued onto the window's
    /// dispatcher.
    /// </summary>
    private void OnlineNetworkChanged(object? sender) => DispatcherQueue.TryEnqueue(async () => await CheckOnlineUpdateAsync(false));
    private void SaveOnlinePreference()
    {
        // Writes to a uniquely named temp file and then moves it over the target with overwrite,
        // so the file is replaced whole rather than left half-written.
        try { Directory.CreateDirectory(Path.GetDirectoryName(OnlinePreferencePath)!); string path = OnlinePreferencePath + "." + Guid.NewGuid().ToString("N") + ".tmp"; File.WriteAllText(path, JsonSerializer.Serialize(new OnlinePreference(onlineUpdatesEnabled, dismissedOnlineVersion))); File.Move(path, OnlinePreferencePath, true); }
        catch (Exception error) { LocalDiagnostics.Record("online-update-preference-write", error); if (onlineUpdateStatus is not null) onlineUpdateStatus.Text = "Pilihan berlaku untuk sesi ini; belum dapat disimpan."; }
    }
    private async Task CheckOnlineUpdateAsync(bool manual)
    {
        // A manual check skips the enabled flag and the throttle but not the other gates. For
        // example, a timer tick 10 seconds after the last attempt returns without fetching.
        if (!CanCheckOnlineNotifications || checkingUpdate || checkingOnlineUpdate || onlineUpdateLifetime.IsCancellationRequested || (!manual && (!onlineUpdatesEnabled || DateTimeOffset.UtcNow - lastOnlineAttempt < TimeSpan.FromSeconds(30)))) return;
        // The attempt time is stamped before the fetch, so failed attempts also count toward the
        // 30-second throttle.
        checkingOnlineUpdate = true; lastOnlineAttempt = DateTimeOffset.UtcNow;
        SetOnlineUpdateStatus("Memeriksa informasi versi di portal.example…");
 
        try
        {
            HttpClient client = notificationFixtureClient ?? OnlineHttp;
            ReleaseInfo? release = (await OnlineReleaseClient.FetchBaselineAsync(client, onlineUpdateLifetime.Token))?.ToReleaseInfo();
            // Re-checked after the await: the window may have closed, the user may have disabled
            // checks, or a local update may have started, and then the status is left alone.
            if (onlineUpdateLifetime.IsCancellationRequested || !onlineUpdatesEnabled || checkingUpdate) return;
            string running = NotificationBuild;
            if (release is not null && release.IsNewerThan(running))
            {
                // A dismissed version suppresses only the banner on automatic checks; the status
                // text still reports it.
                if (manual || dismissedOnlineVersion != release.Version) ShowOnlineRelease(release);
                SetOnlineUpdateStatus(OnlineProductDescription(release) + " Pilih Update untuk mengunduh dan memasang atas pilihan Anda.");
            }
            else SetOnlineUpdateStatus(release is null ? "Belum ada rilis yang diterbitkan di portal." : "Tidak ada versi online yang lebih baru dari aplikasi ini.");
        }
        catch (Exception error) when (error is HttpRequestException or IOException or InvalidDataException or JsonException or OperationCanceledException)
        {
            // Errors are shown only while the result is still relevant; exception types not listed
            // propagate.
            if (!onlineUpdateLifetime.IsCancellationRequested && onlineUpdatesEnabled && !checkingUpdate) SetOnlineUpdateStatus("Portal update belum dapat dijangkau atau belum siap. Anda tetap dapat menggunakan fitur PDF lokal.");
        }
        finally { checkingOnlineUpdate = false; }
    }

    /// <summary>
    /// The offered version is remembered so that closing the banner dismisses exactly this version.
    /// </summary>
    private void ShowOnlineRelease(ReleaseInfo release)
    {
        offeredOnlineVersion = release.Version;
        onlineUpdateBanner.Title = "Pembaruan GARNOTIA tersedia";
        onlineUpdateBanner.Message = OnlineProductDescription(release) + " Simpan pekerjaan saat Anda siap memasangnya.";
        onlineUpdateBanner.IsOpen = true;
    }

    /// <summary>
    /// A release on the "development" channel gets the "Pengembangan" label; any other channel gets
    /// none.
    /// </summary>
    private static string OnlineProductDescription(ReleaseInfo release)
        => ApplicationVersion.UpdateDescription(ApplicationVersion.Running(), new ApplicationVersion.Identity(release.ProductVersion, release.Channel == "development" ? "Pengembangan" : null, release.Version));

    private async Task OpenOnlineDownloadsAsync()
    {
        try { await Windows.System.Launcher.LaunchUriAsync(OnlineReleaseClient.DownloadsUri); }
        catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception) { LocalDiagnostics.Record("open-standalone-downloads", error); }
    }

    /// <summary>
    /// row takes a glyph, a title, a description and a control. Portable builds get only a
    /// downloads button and no toggle.
    /// </summary>
    private void AddOnlineUpdateSetting(Action<string, string, string, FrameworkElement> row, StackPanel content)
    {
        if (PortableProfile.IsPortable)
        {
            row("\uE774", "Unduhan portable", "Tidak ada pemeriksaan online otomatis. Buka website hanya atas pilihan Anda.", ActionButton("Buka unduhan", () => _ = OpenOnlineDownloadsAsync()));
            return;
        }
        bool supported = CanCheckOnlineNotifications;
        var enabled = new ToggleSwitch { IsOn = onlineUpdatesEnabled, IsEnabled = supported, OnContent = supported ? "Aktif" : "Belum tersedia", OffContent = "Nonaktif" };
        AutomationProperties.SetName(enabled, "Notifikasi update saat GARNOTIA berjalan");
        // The switch is disabled when unsupported, so only a supported build can turn checks on.
        enabled.Toggled += (_, _) => OnOnlineUpdatesToggled(enabled, supported);
        row("\uE774", "Notifikasi update online", supported ? "Periksa saat diaktifkan, saat GARNOTIA terbuka, setiap 30 menit dan ketika koneksi tersedia. Dokumen tidak dikirim." : "Pemeriksaan otomatis tidak berjalan pada salinan pengujian ini. Gunakan aplikasi terpasang dari shortcut OBSABEX GARNOTIA.", enabled);
        var actions = new ResponsiveWrapPanel { Spacing = 8 };
        actions.Children.Add(ActionButton("Update", async () => await CheckManualOnlineUpdateAsync()));
        actions.Children.Add(ActionButton("Update lokal", CheckPreparedLocalUpdate));
        actions.Children.Add(ActionButton("Buka unduhan", () => _ = OpenOnlineDownloadsAsync()));
        content.Children.Add(actions);
        // Reuses the last status text, so reopening settings shows the latest check result instead
        // of the default hint.
        onlineUpdateStatus = Copy(onlineUpdateStatusText ?? (supported ? "Pemeriksaan online tidak menghalangi pemrosesan PDF saat offline. Update tidak dipasang otomatis." : "Update online memerlukan aplikasi terpasang. Jalankan shortcut OBSABEX GARNOTIA."), 12);
        AutomationProperties.SetLiveSetting(onlineUpdateStatus, AutomationLiveSetting.Polite); content.Children.Add(onlineUpdateStatus);
    }
    /// <summary>
    /// The horizontal step between card slots is the scaled card width plus a 32 px gap; for
    /// example, a width of 100 at scale 1.5 gives 182.
    /// </summary>
    private double OrganizerPitchX => OrganizerCardWidth * previewScale + 32;

    private double OrganizerPitchY => OrganizerCardHeight * previewScale + 28;

    /// <summary>
    /// Guarded by organizerConfigured, so handlers are attached only once.
    /// </summary>
    private void ConfigureOrganizerDrop()
    {
        if (organizerConfigured) return;
        organizerConfigured = true;
        pageGrid.Content = organizerBoard;
        pageGrid.AllowDrop = true;
        organizerBoard.Children.Add(organizerPlaceholder);
        // A size change moves card slots, so any drag is cancelled before the cards are arranged
        // again.
        pageGrid.SizeChanged += (_, _) => { CancelOrganizerDrag(); ArrangeOrganizerCards(pageLayout, false); };
        pageGrid.Unloaded += (_, _) => CancelOrganizerDrag();
        var escape = new KeyboardAccelerator { Key = Windows.System.VirtualKey.Escape };
        // Escape is marked handled only while a card is held; otherwise it stays available to
        // other handlers.
        escape.Invoked += (_, e) => { if (organizerHeld is null) return; e.Handled = true; CancelOrganizerDrag(); };
        pageGrid.KeyboardAccelerators.Add(escape);
        // File drops are offered as Copy only when no job is active, no import is running and no
        // card is being dragged.
        pageGrid.DragOver += (_, e) => e.AcceptedOperation = active is null && !importing && organizerHeld is null && e.DataView.Contains(StandardDataFormats.StorageItems) ? DataPackageOperation.Copy : DataPackageOperation.None;
        pageGrid.Drop += async (_, e) =>
        {
            // The DragOver guards are repeated because the state can change before the drop lands.
            if (active is not null || importing || organizerHeld is not null || !e.DataView.Contains(StandardDataFormats.StorageItems)) return;
            // AcceptOrganizerFilesAsync sets the import flag itself, so a second drop during the
            // import is ignored.
            try { await AcceptOrganizerFilesAsync(await e.DataView.GetStorageItemsAsync()); }
            catch (Exception error) when (error is IOException or InvalidOperationException or UnauthorizedAccessException) { LocalDiagnostics.Record("organizer-drop", error); status.Text = "File tidak dapat ditambahkan."; }
        };
        // Autoscrolls during a card drag: a pointer within 36 px of the top or bottom edge scrolls
        // 18 px per tick. For example, y = 20 scrolls up 18, clamped at offset 0.
        organizerScrollTimer.Tick += (_, _) =>
        {
            if (organizerDrag is null) return;
            Point top = pageGrid.TransformToVisual(root).TransformPoint(new Point(0, 0));
            double y = organizerPointerPosition.Y - top.Y;
            int dy = y < 36 ? -18 : y > pageGrid.ActualHeight - 36 ? 18 : 0;
            if (dy != 0) pageGrid.ChangeView(null, Math.Clamp(pageGrid.VerticalOffset + dy, 0, pageGrid.ScrollableHeight), null, true);
        };
        // Scrolling moves content under a stationary pointer, so the drop preview is recomputed at
        // the stored pointer position.
        pageGrid.ViewChanged += (_, _) => { if (organizerDrag is not null) PreviewOrganizerDrag(organizerPointerPosition); };
        // Losing focus cancels a drag so a card is not left held while the window is inactive.
        Activated += (_, e) => { if (e.WindowActivationState == WindowActivationState.Deactivated) CancelOrganizerDrag(); };
    }

    private void RenderOrganizerCards()
    {
        // Reconciles cards with pageLayout by page Id: cards for removed pages are stopped and
        // dropped, missing ones are created, and all are refreshed in layout order.
        var live = pageLayout.Select(p => p.Id).ToHashSet();
        // ToArray copies the stale Ids first, so the dictionary is not changed while it is being
        // enumerated.
        foreach (long id in organizerCards.Keys.Where(id => !live.Contains(id)).ToArray())
        {
            organizerCards[id].Motion?.Stop(); organizerBoard.Children.Remove(organizerCards[id].Root); organizerCards.Remove(id);
        }
        for (int i = 0; i < pageLayout.Count; i++)
        {
            OrganizerPage page = pageLayout[i];
            if (!organizerCards.TryGetValue(page.Id, out OrganizerCard? card))
            {
                card = CreateOrganizerCard(page);
                organizerCards.Add(page.Id, card);
                organizerBoard.Children.Add(card.Root);
            }
            card.Page = page;
            if (card.Angle.Angle != page.Rotation) card.Angle.Angle = page.Rotation;
            UpdateOrganizerNumber(card, i);
            card.Frame.BorderBrush = OrganizerColor(page.Source);
            var c = OrganizerColor(page.Source).Color;
            // Each channel becomes 240 + c / 17, so 0 maps to 240 and 255 maps to 255, giving a
            // pale tint of the source color.
            card.Frame.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, (byte)(240 + c.R / 17), (byte)(240 + c.G / 17), (byte)(240 + c.B / 17)));
            // A negative Source marks a blank A4 page; otherwise it indexes organizerSources.
            string source = page.Source < 0 ? "Halaman kosong A4" : Path.GetFileName(organizerSources[page.Source]);
            ToolTipService.SetToolTip(card.Root, source);
        }
        // Any page selection is cleared on every render.
        chosenPages.Clear();
        SyncOrganizerGaps();
        UpdateOrganizerSummary();
        ArrangeOrganizerCards(pageLayout, true);
    }
}
