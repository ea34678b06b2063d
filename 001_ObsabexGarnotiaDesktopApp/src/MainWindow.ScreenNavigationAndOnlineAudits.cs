/*
 * Keeps a back/forward history of screens, builds the navigation buttons and Alt shortcuts, asks
 * before closing, routes select-all and zoom, and runs two audits of the online update flow.
 * TrackScreen records every screen shown as an entry holding a replay action. Travel moves the
 * index and replays that entry with travelling set, so the replay does not record itself again.
 * The feedback audit plugs scripted HttpClients into fixture fields, drives the real settings
 * controls and reports each expectation through a callback. The live audit checks an isolated
 * install, fetches real metadata, runs the native update twice and writes a report into the
 * evidence folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Windows.Data.Pdf;
using Windows.System;
using Windows.UI;
using Windows.UI.Popups;
using Microsoft.Win32;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Obsabex.Garnotia.Distribution;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Adds title as a new history entry unless a replay is running or title is already the current
    /// entry. Known titles map to their Show method. Any other title falls back to the tool whose
    /// Name matches, and then to ShowHome.
    /// </summary>
    private void TrackScreen(string title)
    {
        if (travelling) return;
        if (screenIndex >= 0 && screens[screenIndex].Title == title) return;
        // "Gabung PDF" also matches the tool whose Id is "merge", so that title resolves even if
        // the catalog name differs.
        var tool = ToolCatalog.All.FirstOrDefault(t => t.Name == title || (title == "Gabung PDF" && t.Id == "merge"));
        Action? open = title switch
        {
            "Mau mengerjakan apa hari ini?" => ShowHome,
            "Dokumen Anda siap" => BuildDocumentHome,
            "Semua alat" or "Semua Alat" => ShowCatalog,
            "Pembaca PDF" => ShowPdfReader,
            "Atur halaman PDF" => ShowOrganizer,
            "Favorit" => ShowFavorites,
            "Riwayat sesi" or "Riwayat" => ShowHistory,
            "Aktivitas" => ShowActivity,
            "Bantuan" => ShowHelp,
            "Pengaturan dasar" => ShowSettings,
            "File Diamankan" => ShowSecured,
            "Assistant" => ShowAssistant,
            "Administrasi" => ShowAdmin,
            "Laporkan masalah" => ShowIssueReport,
            _ => tool is null ? null : (() => ShowTool(tool))
        };
        // A title with no screen and no tool is still recorded, but replaying it opens home.
        open ??= ShowHome;
        // As in a browser, showing a new screen after going back drops the forward entries. With 5
        // entries and index 2, entries 3 and 4 are removed before the new one is added.
        if (screenIndex + 1 < screens.Count) screens.RemoveRange(screenIndex + 1, screens.Count - screenIndex - 1);
        screens.Add(new Screen(title, open, tool?.Id));
        // History is capped at 50 entries by dropping the oldest; the index is then set to the new
        // last entry, so it stays valid.
        if (screens.Count > 50) screens.RemoveAt(0);
        screenIndex = screens.Count - 1;
        RefreshNavigation();
    }

    /// <summary>
    /// Ignored while an operation is active, an import is running or a message is open, and at
    /// either end of the history.
    /// </summary>
    private void Travel(int direction)
    {
        if (active is not null || importing || messageOpen) return;
        int next = screenIndex + direction;
        if (next < 0 || next >= screens.Count) return;
        // Saves the current tool's draft before leaving the screen.
        SaveToolDraft();
        // travelling makes TrackScreen ignore the call made by the replayed Open. The finally
        // block clears it and refreshes the buttons even if Open throws.
        travelling = true;
        try
        { screenIndex = next; screens[next].Open(); }
        finally { travelling = false; RefreshNavigation(); }
    }

    /// <summary>
    /// Back needs an earlier entry; forward needs a later one. When nothing is tracked yet (index
    /// -1), both stay off.
    /// </summary>
    private void RefreshNavigation()
    {
        if (backButton is not null) backButton.IsEnabled = screenIndex > 0;
        if (forwardButton is not null) forwardButton.IsEnabled = screenIndex >= 0 && screenIndex < screens.Count - 1;
    }

    /// <summary>
    /// The button shows only an icon, so the name is set as both the tooltip and the automation
    /// name.
    /// </summary>
    private static Button NavigationButton(string glyph, string name, Action action)
    {
        var button = new Button { Content = new FontIcon { Glyph = glyph, FontSize = 16 }, Width = 36, Height = 34, Padding = new(6), Background = Brush(255, 255, 255), BorderThickness = new(0) };
        ToolTipService.SetToolTip(button, name);
        AutomationProperties.SetName(button, name);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Registers Alt plus key on owner. The handler marks the event handled before running the
    /// action.
    /// </summary>
    private static void AddNavigationShortcut(UIElement owner, VirtualKey key, Action action)
    {
        var accelerator = new KeyboardAccelerator { Key = key, Modifiers = VirtualKeyModifiers.Menu };
        accelerator.Invoked += (_, e) => { e.Handled = true; action(); };
        owner.KeyboardAccelerators.Add(accelerator);
    }

    /// <summary>
    /// messageOpen guards against a second close prompt. The live editor preview is paused, and the
    /// resume callback it returns is kept for later.
    /// </summary>
    private async Task ConfirmCloseAsync()
    {
        if (messageOpen) return;
        var focused = (FocusManager.GetFocusedElement(root.XamlRoot) as Control);
        var resume = liveEditor?.PauseForReadPreview();
        try
        {
            // While work is running, closing is refused with a message instead of a confirmation
            // dialog.
            if (RestartBusy)
            { await MenuMessageAsync("Pekerjaan sedang berjalan", "Batalkan atau tunggu pekerjaan selesai sebelum keluar."); return; }
            messageOpen = true;
            // RestartBusy is checked again after the dialog, because work may have started while
            // it was open. Only then is allowClose set so the close goes through.
            if (await ShowAppExitConfirmation() == ContentDialogResult.Primary && !RestartBusy) { allowClose = true; Close(); return; }
        }
        finally { try { if (!allowClose) { messageOpen = true; if (resume is not null) await resume(); else if (focused?.IsLoaded == true) focused.Focus(FocusState.Programmatic); } } finally { messageOpen = false; } }
    }

    /// <summary>
    /// Lazily walks the visual tree depth first, yielding each child before its own descendants.
    /// </summary>
    private static IEnumerable<DependencyObject> Descendants(DependencyObject parent)
    {
        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            yield return child;
            foreach (var descendant in Descendants(child)) yield return descendant;
        }
    }
    /// <summary>
    /// A focused TextBox gets select-all or a collapsed selection at the cursor. Otherwise every
    /// CheckBox under body is set to select.
    /// </summary>
    private Task SelectWorkspaceAsync(bool select)
    {
        if (FocusManager.GetFocusedElement(root.XamlRoot) is TextBox text)
        { if (select) text.SelectAll(); else text.Select(text.SelectionStart, 0); return Task.CompletedTask; }
        // Does nothing unless the organizer is showing or the home list is loaded.
        if (!organizerVisible && !homeEntries.IsLoaded) return Task.CompletedTask;
        foreach (var check in Descendants(body).OfType<CheckBox>()) check.IsChecked = select;
        // On the home list, chosenFiles is rebuilt from homeFiles so it agrees with the
        // checkboxes, and the count is shown.
        if (!organizerVisible) { chosenFiles.Clear(); if (select) chosenFiles.UnionWith(homeFiles); HomeNotice($"{chosenFiles.Count} file dipilih."); }
        return Task.CompletedTask;
    }
    /// <summary>
    /// Only the sign of delta is passed on, so any delta moves one step. If no focused preview
    /// accepts the zoom, a hint is shown instead.
    /// </summary>
    private Task ZoomPreviewAsync(int delta)
    {
        if (!ZoomController.Route(FocusManager.GetFocusedElement(root.XamlRoot) as DependencyObject, Math.Sign(delta)))
            return MenuMessageAsync("Zoom preview", "Buka dan pilih preview dokumen terlebih dahulu. Zoom hanya mengubah tampilan.");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs the online notification settings through scripted HTTP responses. check receives each
    /// condition with its description. Fixture fields and preferences are restored in finally.
    /// </summary>
    private async Task AuditOnlineFeedbackAsync(Action<bool, string> check)
    {
        // A hash of 64 'a' characters fills every hash field of the synthetic release.
        string hash = new('a', 64);
        var release = new DistributionRelease(2, "OBSABEX GARNOTIA", "0.3.0", "20261002-180000-bbbbbbbb", DateTimeOffset.UtcNow, "development", "x64", true, 2, 1, hash, 1000, ["Synthetic notification"], new("OBSABEX-GARNOTIA-OnlineSetup-x64-20261002-180000-bbbbbbbb.exe", 1, hash), new("OBSABEX-GARNOTIA-Setup-x64-20261002-180000-bbbbbbbb.exe", 100, hash), new("OBSABEX-GARNOTIA-Windows-x64-20261002-180000-bbbbbbbb.zip", 100, hash));
        // Requires manualUpdateFixtureRoot to be set already. The pointer bytes are kept to prove
        // at the end that no action rewrote current.json.
        string currentPath = Path.Combine(manualUpdateFixtureRoot!, "current.json");
        byte[] originalPointer = File.ReadAllBytes(currentPath);
        // Saves the user's preference values so the finally block can put them back.
        bool priorEnabled = onlineUpdatesEnabled;
        string? priorDismissed = dismissedOnlineVersion;
        string? originalBuild = manualUpdateFixtureBuild;
        int notificationRequests = 0;
        try
        {
            // Any request to a URI other than LatestUri fails. Each accepted request is counted,
            // so the checks can tell exactly when a fetch happened.
            using var notifications = new HttpClient(new OnlineAuditHandler((request, _) =>
            { if (request.RequestUri != DistributionRelease.LatestUri) throw new InvalidDataException("Wrong notification endpoint"); notificationRequests++; return Task.FromResult(ApiResponse(release)); }));
            notificationFixtureBuild = originalBuild;
            notificationFixtureClient = notifications;
            onlineUpdatesEnabled = false;
            onlineUpdateBanner.IsOpen = false;
            // The offered build is marked as dismissed, so the check after enabling proves an
            // explicit enable still shows it.
            dismissedOnlineVersion = "20261002-180000-bbbbbbbb";
            ShowSettings();
            // The pause and layout pass let the rebuilt settings controls appear before they are
            // looked up by automation name.
            await Task.Delay(300);
            root.UpdateLayout();
            var toggle = Descendants(root).OfType<ToggleSwitch>().Single(t => AutomationProperties.GetName(t) == "Notifikasi update saat GARNOTIA berjalan");
            check(toggle.IsEnabled, "online notification switch available for admitted installed-build fixture");
            toggle.IsOn = true;
            await WaitForFeedbackCallback(() => !checkingOnlineUpdate && notificationRequests == 1 && onlineUpdateBanner.IsOpen);
            check(offeredOnlineVersion == "20261002-180000-bbbbbbbb", "enabling notifications immediately fetches schema2 and displays newer build, including dismissed build");
            toggle.IsOn = false;
            check(!onlineUpdateBanner.IsOpen, "notification off hides offer without installing");
            toggle.IsOn = true;
            // A second enable must trigger a second fetch at once (request count 2) with no
            // waiting.
            await WaitForFeedbackCallback(() => !checkingOnlineUpdate && notificationRequests == 2);
            check(onlineUpdateBanner.IsOpen, "re-enabling does not wait for thirty-minute timer or thirty-second throttle");

            // Every request now throws HttpRequestException, simulating being offline.
            using var failing = new HttpClient(new OnlineAuditHandler((_, _) => throw new HttpRequestException("synthetic offline")));
            notificationFixtureClient = failing;
            await CheckOnlineUpdateAsync(true);
            check(onlineUpdateStatus.Text.Contains("belum dapat dijangkau", StringComparison.Ordinal), "notification failure is visible in settings while local work remains available");
            // The status text is captured so it can be compared after the settings screen is
            // rebuilt.
            string failureStatus = onlineUpdateStatus.Text;
            ShowSettings();
            await Task.Delay(250);
            check(onlineUpdateStatus.Text == failureStatus, "last online result survives settings rebuild");

            // releasePoll keeps the delayed handler's response pending until the finally block
            // completes it. RunContinuationsAsynchronously keeps the handler's continuation off
            // the thread calling TrySetResult.
            var releasePoll = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            using var delayed = new HttpClient(new OnlineAuditHandler(async (_, token) =>
            { await releasePoll.Task.WaitAsync(token); return ApiResponse(release); }));
            int manualRequests = 0;
            // The manual client answers with a schema 1 release carrying the installed build, so
            // the manual check ends in the "Sudah terbaru" dialog.
            using var manual = new HttpClient(new OnlineAuditHandler((_, _) => { manualRequests++; return Task.FromResult(ApiResponse(new ReleaseInfo(1, originalBuild, DateTimeOffset.UtcNow, "development", "OBSABEX-GARNOTIA-Windows-x64-" + originalBuild + ".zip", 100, hash, ["Same installed fixture"]))); }));
            notificationFixtureClient = delayed;
            manualUpdateFixtureClient = manual;
            // Not awaited, so the background check is still pending when the button is pressed.
            var pendingPoll = CheckOnlineUpdateAsync(true);
            try
            {
                check(checkingOnlineUpdate, "background metadata request is actually pending before primary click");
                PressFeedback(Descendants(root).OfType<Button>().Single(b => AutomationProperties.GetName(b) == "Periksa update"));
                await WaitForFeedbackCallback(() => Dialog("Sudah terbaru") is not null);
                check(manualRequests == 1 && checkingOnlineUpdate, "actual Periksa update button responds while background metadata is pending");
                await InvokeWhen("Sudah terbaru");
            }
            finally { Descendants(root).OfType<ToggleSwitch>().Single(t => AutomationProperties.GetName(t) == "Notifikasi update saat GARNOTIA berjalan").IsOn = false; releasePoll.TrySetResult(true); await pendingPoll; }
            check(!onlineUpdateBanner.IsOpen && onlineUpdateStatus.Text.Contains("nonaktif", StringComparison.Ordinal), "disabling notifications during a pending request suppresses its late banner and status");
            // With a non-installed build label, pressing the button must explain at once.
            // manualRequests staying at 1 shows no request was sent.
            manualUpdateFixtureBuild = "Build pengembangan";
            PressFeedback(Descendants(root).OfType<Button>().Single(b => AutomationProperties.GetName(b) == "Periksa update"));
            await WaitForFeedbackCallback(() => Dialog("Instalasi diperlukan") is not null);
            check(manualRequests == 1, "uninstalled build gets immediate explanation without unnecessary metadata request");
            await InvokeWhen("Instalasi diperlukan");
            check(File.ReadAllBytes(currentPath).SequenceEqual(originalPointer), "all notification and check actions retain active installation pointer");
        }
        finally
        {
            manualUpdateFixtureClient = null; manualUpdateFixtureBuild = originalBuild; notificationFixtureClient = null; notificationFixtureBuild = null;
            // lastOnlineAttempt is reset so throttling left by the audit does not carry over to
            // later checks.
            onlineUpdatesEnabled = priorEnabled; dismissedOnlineVersion = priorDismissed; SaveOnlinePreference(); onlineUpdateBanner.IsOpen = false; lastOnlineAttempt = default;
        }
    }

    /// <summary>
    /// index is the position of the live flag among the command-line arguments. The next three give
    /// the install root, build B and the accepted ZIP hash. Any exception becomes a FAIL report
    /// line and sets exit code 1. The report goes to native-live-results.txt unless there is no
    /// evidence folder or that file already exists; otherwise it is written to stderr.
    /// </summary>
    private async Task AuditLiveOnlineTransitionAsync(int index)
    {
        var report = new List<string>();
        string? evidence = null;
        var statuses = new List<string>();
        try
        {
            string[] args = Environment.GetCommandLineArgs();
            // Needs arguments at index+1 through index+3.
            if (index + 3 >= args.Length) throw new InvalidDataException("Live mode requires isolated install root, expected B and accepted ZIP hash");
            string install = Path.GetFullPath(args[index + 1]), expectedB = args[index + 2], expectedHash = args[index + 3];
            LocalAppUpdate.ValidateVersion(expectedB);
            // The hash must be exactly 64 hex characters.
            if (!Regex.IsMatch(expectedHash, "^[A-Fa-f0-9]{64}$")) throw new InvalidDataException("Invalid accepted ZIP hash");
            var root = Directory.GetParent(install)?.Parent;
            // The install must be artifacts/online-update-finalization/live-<32-hex
            // Guid>/installation; [5..] strips "live-" before parsing the Guid.
            if (root?.Name != "online-update-finalization" || root.Parent?.Name != "artifacts" || !(Directory.GetParent(install)!.Name.StartsWith("live-", StringComparison.Ordinal) && Guid.TryParseExact(Directory.GetParent(install)!.Name[5..], "N", out _)) || Path.GetFileName(install) != "installation") throw new InvalidDataException("Live root must be artifacts/online-update-finalization/live-*/installation");
            LocalAppUpdate.SafePath(root.FullName, Path.GetRelativePath(root.FullName, install));
            string runningA = RunningBuildLabel();
            LocalAppUpdate.ValidateVersion(runningA);
            using (var marker = JsonDocument.Parse(File.ReadAllText(LocalAppUpdate.SafePath(install, "live-audit-marker.json"))))
            {
                var entry = marker.RootElement;
                var created = entry.GetProperty("CreatedUtc").GetDateTimeOffset();
                // The marker must be schema 1 and match both builds and the hash, compared
                // case-insensitively. It must be created within the last 15 minutes and at most 1
                // minute ahead, and not yet consumed.
                if (!(entry.GetProperty("Schema").GetInt32() == 1 && entry.GetProperty("BuildA").GetString() == runningA && entry.GetProperty("BuildB").GetString() == expectedB && expectedHash.Equals(entry.GetProperty("ZipSha256").GetString(), StringComparison.OrdinalIgnoreCase) && DateTimeOffset.UtcNow - created <= TimeSpan.FromMinutes(15) && created - DateTimeOffset.UtcNow <= TimeSpan.FromMinutes(1) && !File.Exists(Path.Combine(install, "live-audit-consumed.json")))) throw new InvalidDataException("Fresh, exact, unused live test marker required");
            }
            LocalAppUpdate.Release active = LocalAppUpdate.Read<LocalAppUpdate.Release>(Path.Combine(install, "current.json"));
            // The first 15 characters of the build labels are compared ordinally, so B must sort
            // after the running build A.
            RequireData(active.Version == runningA && string.CompareOrdinal(expectedB[..15], runningA[..15]) > 0, "genuine running A matches isolated current pointer and B is newer", ref report);
            // BaseDirectory is trimmed of its trailing separator so it can equal the versions/A
            // path exactly.
            string actual = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
            RequireData(actual.Equals(LocalAppUpdate.SafePath(install, "versions/" + runningA), StringComparison.OrdinalIgnoreCase), "native A process runs from isolated installed A payload", ref report);
            string manifestPath = LocalAppUpdate.SafePath(install, "audit-A-manifest.json");
            // The manifest's SHA-256 must equal the hash recorded in the current pointer.
            using (var stream = File.OpenRead(manifestPath))
                RequireData(Convert.ToHexString(SHA256.HashData(stream)).Equals(active.ManifestSha256, StringComparison.OrdinalIgnoreCase), "A audit manifest bound to immutable current pointer", ref report);
            var manifest = LocalAppUpdate.Read<LocalAppUpdate.Manifest>(manifestPath);
            RequireData(manifest.Version == runningA, "A manifest build identity matches real running binary directory", ref report);
            // Each manifest entry is checked against the files in the running directory.
            foreach (var e in manifest.Files) LocalAppUpdate.Verify(LocalAppUpdate.SafePath(actual, e.Path), e, default);
            RequireData(true, "all " + manifest.Files.Length + " real A payloads verified before live network", ref report);
            evidence = Directory.GetParent(install)!.FullName;
            string data = LocalAppUpdate.SafePath(evidence, "isolated-data");
            // No data folder, results, progress or catalog file may exist yet, so earlier evidence
            // is never overwritten.
            if (!(!Directory.Exists(data) && !File.Exists(data) && !File.Exists(Path.Combine(evidence, "native-live-results.txt")) && !File.Exists(Path.Combine(evidence, "native-live-progress.txt"))) || File.Exists(Path.Combine(evidence, "live-catalog.json"))) throw new IOException("Fresh native data/results required; previous evidence is never overwritten");
            // CreateNew throws if the consumed file exists, so a marker can serve only one run. It
            // is written before any further work, so a run that later fails still uses it up.
            using (var consumed = new FileStream(LocalAppUpdate.SafePath(install, "live-audit-consumed.json"), FileMode.CreateNew))
                JsonSerializer.Serialize(consumed, new { BuildA = runningA, BuildB = expectedB });
            Directory.CreateDirectory(data);
            string document = Path.Combine(data, "synthetic-preservation.pdf");
            WriteHistoryAuditFixture(document, 595, 842);
            restartAuditPreference = Path.Combine(data, "preferences.json");
            File.WriteAllText(restartAuditPreference, JsonSerializer.Serialize(new FolderPreference(data)));
            libraryTestPath = Path.Combine(data, "library.json");
            // Seeds the library with one "merge" job referring to the synthetic document, so
            // history must survive the update.
            File.WriteAllText(libraryTestPath, JsonSerializer.Serialize(new SavedLibrary(1, ["merge"], [new(Guid.Parse("11111111-1111-1111-1111-111111111111"), DateTimeOffset.UtcNow, "merge", [document], "Synthetic live update history")])));
            favorites.Clear(); savedJobs.Clear(); LoadFolderPreference(); LoadLibrary();
            string source = LocalAppUpdate.SafePath(install, "update-source.json");
            if (!File.Exists(source)) throw new InvalidDataException("Runner must seed explicit trusted local source before native live mode");
            // Snapshots the bytes of each user file, keyed by path, for the update runs to compare
            // later.
            var sentinels = new[] { document, restartAuditPreference, libraryTestPath, source }.ToDictionary(p => p, File.ReadAllBytes);
            byte[] oldPointer = File.ReadAllBytes(Path.Combine(install, "current.json"));
            // Points the update fixtures at the isolated install and collects status texts into
            // statuses.
            manualUpdateFixtureRoot = restartFixtureRoot = install; manualUpdateFixtureDataRoot = data; manualUpdateFixtureStatus = statuses.Add;
            RequireData(manualUpdateFixtureBuild is null && manualUpdateFixtureClient is null, "live UI retains real build identity and fixed-origin no-redirect HTTP client", ref report);
            // A real fetch through OnlineHttp; no metadata at all is a failure.
            var offered = await Obsabex.Garnotia.Distribution.OnlineReleaseClient.FetchAsync(OnlineHttp, CancellationToken.None) ?? throw new InvalidDataException("No live metadata");
            RequireData(offered.Version == expectedB && offered.Sha256.Equals(expectedHash, StringComparison.OrdinalIgnoreCase), "real HTTPS offer matches accepted immutable B ZIP identity", ref report);
            // The offered metadata is saved as evidence.
            File.WriteAllText(Path.Combine(evidence, "live-catalog.json"), JsonSerializer.Serialize(offered));

            ShowSettings();
            var scope = new LiveTransitionScope { report = report, owner = this, statuses = statuses, evidence = evidence };
            // Runs the native update twice, first with the flag true and then false, sharing one
            // scope for the report and statuses.
            await RunNativeLiveUpdateAsync(document, install, data, actual, expectedB, expectedHash, runningA, oldPointer, manifest, true, sentinels, offered, scope); await RunNativeLiveUpdateAsync(document, install, data, actual, expectedB, expectedHash, runningA, oldPointer, manifest, false, sentinels, offered, scope);
            // Afterwards no check may still be running, no message may be open and closing must
            // not have been allowed.
            RequireData(!checkingUpdate && !messageOpen && !allowClose, "native live flow completes without closing old session or changing user installation", ref report);
        }
        catch (Exception ex) { report.Add("FAIL " + ex.GetType().Name + ": " + ex.Message); Environment.ExitCode = 1; }
        finally { manualUpdateFixtureRoot = manualUpdateFixtureDataRoot = restartFixtureRoot = null; manualUpdateFixtureStatus = null; if (evidence is not null && !File.Exists(Path.Combine(evidence, "native-live-results.txt"))) File.WriteAllLines(Path.Combine(evidence, "native-live-results.txt"), report); else Console.Error.WriteLine(string.Join(Environment.NewLine, report)); }
    }
}
