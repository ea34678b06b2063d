/*
 * Runs a scripted self-check of the online update experience inside the live window, recording
 * pass/fail lines and screenshots in an "online-update-audit" folder next to the app binaries. The
 * "--live-transition" and "--live-open" command-line flags divert to separate audits before any
 * output is prepared. Otherwise it drives the settings page, the update banner, the notification
 * toggle and the manual update dialogs with fixture releases. It then builds a throwaway install
 * tree and runs the transfer scenarios in a fixed order. The audit fields and the window's
 * manualUpdateFixture hooks carry shared state to the driver and install fixture, and the report
 * is written even when a step throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Windows.Graphics;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Root of all audit artifacts; set once per non-live run before anything else uses it.
    /// </summary>
    private string? onlineAuditOutput;
    /// <summary>
    /// Shared list that driver checks append to; written to audit.txt at the end.
    /// </summary>
    private List<string>? onlineAuditReport;
    /// <summary>
    /// Baseline fixture release, reused with `with` copies for later scenarios and handed to the
    /// install fixture.
    /// </summary>
    private Obsabex.Garnotia.Distribution.ReleaseInfo? onlineAuditRelease;
    private string? onlineAuditBundledJson;
    /// <summary>
    /// Uppercase hex SHA-256 of the UTF-8 bytes of onlineAuditBundledJson, so the pair always
    /// matches.
    /// </summary>
    private string? onlineAuditBundledHash;
    private string? onlineAuditFixtureRun;
    private string? onlineAuditDocument;
    /// <summary>
    /// Byte snapshot of the sentinel files, keyed by path, taken before any transfer scenario runs.
    /// </summary>
    private Dictionary<string, byte[]>? onlineAuditPreserved;
    /// <summary>
    /// Receives every status the updater reports through manualUpdateFixtureStatus.
    /// </summary>
    private List<string>? onlineAuditNativeStatuses;

    internal async Task AuditOnlineUpdateAsync()
    {
        // The flag's index is passed on rather than a bool, and the transition flag wins if both
        // flags are present.
        var transition = Array.IndexOf(Environment.GetCommandLineArgs(), "--live-transition");
        if (transition >= 0)
        {
            await AuditLiveOnlineTransitionAsync(transition);
            return;
        }
        var open = Array.IndexOf(Environment.GetCommandLineArgs(), "--live-open");
        if (open >= 0)
        {
            await AuditLiveOpenAsync(open);
            return;
        }
        onlineAuditOutput = Path.Combine(AppContext.BaseDirectory, "online-update-audit");
        Directory.CreateDirectory(onlineAuditOutput);
        onlineAuditReport = new List<string>();
        // The driver gets the same list instance, so its Check results land in the report written
        // at the end.
        var driver = new NativeFixtureDriver { window = this, output = onlineAuditOutput, report = onlineAuditReport };
        try
        {
            AppWindow.Resize(new SizeInt32(1280, 900));
            await driver.SettleAsync();
            // Precondition: nothing may poll the network or show the banner before the audit
            // triggers it.
            driver.Check(!onlineUpdateBanner.IsOpen && !onlineUpdateTimer.IsEnabled,
                "audit starts without public network polling or visible banner");
            ShowSettings();
            await driver.SettleAsync();
            // Single throws if the toggle is missing or duplicated, which ends the run as a FAIL
            // line.
            var notifications = Descendants(root).OfType<ToggleSwitch>()
                .Single(x => AutomationProperties.GetName(x) == "Notifikasi update saat GARNOTIA berjalan");
            driver.Check(Descendants(root).OfType<Button>()
                    .Any(x => AutomationProperties.GetName(x) == "Update"),
                "manual online update action appears in native settings");
            driver.Check(Descendants(root).OfType<Button>()
                    .Any(x => AutomationProperties.GetName(x) == "Update lokal"),
                "explicit local bootstrap action retained");
            driver.Check(Descendants(root).OfType<Button>()
                    .Any(x => AutomationProperties.GetName(x) == "Periksa update"),
                "primary update entry retained");
            // Build "20261001-180000-aaaaaaaa" with a 64-character hash, matching the installed
            // build written into current.json below.
            onlineAuditRelease = new Obsabex.Garnotia.Distribution.ReleaseInfo(1, "20261001-180000-aaaaaaaa",
                DateTimeOffset.UtcNow, "development",
                "OBSABEX-GARNOTIA-Windows-x64-20261001-180000-aaaaaaaa.zip", 100L, new string('a', 64),
                new[] { "Fixture notifikasi" }, null, null, null, null, null, null, false, false);
            var release = onlineAuditRelease;
            ShowOnlineRelease(release);
            await driver.SettleAsync();
            driver.Check(onlineUpdateBanner.IsOpen && onlineUpdateBanner.IsClosable
                    && onlineUpdateBanner.Title == "Pembaruan GARNOTIA tersedia",
                "new release shows a dismissible nonmodal banner");
            driver.Check(onlineUpdateBanner.Message.Contains(release.Version, StringComparison.Ordinal)
                    && onlineUpdateBanner.ActionButton is Button,
                "banner exposes build and explicit download action");
            // A copy whose product version equals the running one; the banner is then expected to
            // explain a same-version build instead of showing the build string.
            ShowOnlineRelease(release with { ProductVersion = ApplicationVersion.Running().ProductVersion });
            await driver.SettleAsync();
            driver.Check(onlineUpdateBanner.Message.Contains(
                        "Pembaruan build untuk versi produk yang sama: " + ApplicationVersion.Running().Display,
                        StringComparison.Ordinal)
                    && !onlineUpdateBanner.Message.Contains(release.Version, StringComparison.Ordinal),
                "known online product hides technical build and explains same version update");
            var shell = (Grid)Content;
            // The workspace must sit in row 2 and the banner in an auto-height row 1, so opening
            // the banner pushes content down rather than overlaying it.
            driver.Check(Grid.GetRow(root) == 2 && Grid.GetRow(onlineUpdateBanner) == 1
                    && shell.RowDefinitions[1].Height.IsAuto,
                "banner occupies its own row without covering document workspace");
            await driver.CaptureAsync("01-notification-settings");
            // Switching on first makes the switch to off a real change, so the toggle handler runs
            // whatever the starting state was.
            notifications.IsOn = true;
            notifications.IsOn = false;
            await driver.SettleAsync();
            driver.Check(!onlineUpdatesEnabled && !onlineUpdateBanner.IsOpen,
                "disabling notifications closes banner immediately");
            // Reads the persisted preference back from disk; a missing file throws and becomes a
            // FAIL.
            driver.Check(!JsonSerializer.Deserialize<OnlinePreference>(File.ReadAllText(OnlinePreferencePath))!.Enabled,
                "notification preference persists to isolated fixture");
            notifications.IsOn = true;
            await driver.SettleAsync();
            driver.Check(onlineUpdatesEnabled, "notifications can be enabled again");
            // Shrinks the window to check that the layout still fits at a compact size.
            AppWindow.Resize(new SizeInt32(980, 760));
            await driver.SettleAsync();
            ShowOnlineRelease(release);
            await driver.CaptureAsync("02-compact-notification");
            driver.Check(onlineUpdateBanner.ActualWidth <= shell.ActualWidth && root.ActualHeight > 400d,
                "compact window retains space for normal workspace");
            // TransformPoint(default) gives the toggle's top-left corner in shell coordinates for
            // the visibility bounds check.
            var toggleOrigin = notifications.TransformToVisual(shell).TransformPoint(default);
            driver.Check(toggleOrigin.X >= 0d && toggleOrigin.X + notifications.ActualWidth <= shell.ActualWidth,
                "notification toggle remains fully visible in compact settings");
            manualUpdateFixtureRoot = Path.Combine(onlineAuditOutput, "fixture-install");
            Directory.CreateDirectory(manualUpdateFixtureRoot);
            // Same build as the fixture release, so the first manual check below should report the
            // app as already current.
            manualUpdateFixtureBuild = "20261001-180000-aaaaaaaa";
            File.WriteAllText(Path.Combine(manualUpdateFixtureRoot, "current.json"),
                JsonSerializer.Serialize(new LocalAppUpdate.Release(
                    manualUpdateFixtureBuild, new string('a', 64), null, null)));
            await AuditOnlineFeedbackAsync(driver.Check);
            // Expected titles: same build gives "Sudah terbaru", no release gives "Rilis belum
            // tersedia", and a newer build gives "Update tersedia".
            await driver.ShowManualAsync(release, "Sudah terbaru");
            await driver.ShowManualAsync(null, "Rilis belum tersedia");
            await driver.ShowManualAsync(release with
            {
                Version = "20261002-180000-bbbbbbbb",
                FileName = "OBSABEX-GARNOTIA-Windows-x64-20261002-180000-bbbbbbbb.zip"
            }, "Update tersedia");
            using var bundled = JsonDocument.Parse(File.ReadAllText(
                Path.Combine(AppContext.BaseDirectory, "Assets/release-notes.json")));
            // Re-serializing the root element gives a compact form; the hash below is taken over
            // exactly this string.
            onlineAuditBundledJson = JsonSerializer.Serialize(bundled.RootElement);
            onlineAuditBundledHash = Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(onlineAuditBundledJson)));
            await driver.ShowManualAsync(release with
            {
                Version = "20261002-180000-bbbbbbbb",
                FileName = "OBSABEX-GARNOTIA-Windows-x64-20261002-180000-bbbbbbbb.zip",
                ProductVersion = ApplicationVersion.Running().ProductVersion,
                ReleaseNotesJson = onlineAuditBundledJson,
                ReleaseNotesSha256 = onlineAuditBundledHash
            }, "Update tersedia");
            // This handler never answers and only ends when its token is cancelled, so the
            // checking dialog stays up until Close is pressed.
            using (var client = new HttpClient(new OnlineAuditHandler(async (_, token) =>
            {
                await Task.Delay(-1, token);
                return new HttpResponseMessage();
            })))
            {
                manualUpdateFixtureClient = client;
                // Started without await so the dialogs can be driven while the check runs; it is
                // awaited only after both dialogs are dismissed.
                var checking = CheckManualOnlineUpdateAsync();
                var dialog = await driver.WaitForDialogAsync(d => d.Title as string == "Update aplikasi");
                driver.Check(dialog.Title as string == "Update aplikasi", "native checking status visible");
                Press(Descendants(dialog).OfType<Button>().Single(b => b.Name == "CloseButton"));
                dialog = await driver.WaitForDialogAsync(d => d.Title as string == "Update dibatalkan");
                driver.Check(dialog.Title as string == "Update dibatalkan", "native checking cancellation visible");
                Press(Descendants(dialog).OfType<Button>().Single(b => b.Name == "CloseButton"));
                await checking;
            }
            manualUpdateFixtureDataRoot = Path.Combine(onlineAuditOutput, "isolated-data");
            restartFixtureRoot = manualUpdateFixtureRoot;
            // Each run gets a fresh GUID-named folder, so transfer artifacts from repeated audits
            // never mix.
            onlineAuditFixtureRun = Path.Combine(onlineAuditOutput, "transfer-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(onlineAuditFixtureRun);
            manualUpdateFixtureRoot = Path.Combine(onlineAuditFixtureRun, "installed");
            Directory.CreateDirectory(manualUpdateFixtureRoot);
            restartFixtureRoot = manualUpdateFixtureRoot;
            File.WriteAllText(Path.Combine(manualUpdateFixtureRoot, "current.json"),
                JsonSerializer.Serialize(new LocalAppUpdate.Release(
                    manualUpdateFixtureBuild, new string('a', 64), null, null)));
            // Sentinel contents for the update source preference, a PDF document and the settings
            // file, later compared against the snapshot.
            var preference = Path.Combine(manualUpdateFixtureRoot, "update-source.json");
            File.WriteAllText(preference, "synthetic local preference sentinel");
            onlineAuditDocument = Path.Combine(onlineAuditFixtureRun, "synthetic-document.pdf");
            File.WriteAllText(onlineAuditDocument, "%PDF-1.4\nsynthetic preservation sentinel\n%%EOF");
            var settings = Path.Combine(onlineAuditFixtureRun, "settings.json");
            File.WriteAllText(settings, "synthetic settings sentinel");
            // ToDictionary throws on duplicate paths; the three paths here are distinct.
            onlineAuditPreserved = new[] { onlineAuditDocument, settings, preference }
                .ToDictionary(p => p, File.ReadAllBytes);
            onlineAuditNativeStatuses = new List<string>();
            // The method group turns each reported status into an append on the shared list.
            manualUpdateFixtureStatus = onlineAuditNativeStatuses.Add;
            var transfer = new NativeInstallFixture { fixtureRun = onlineAuditFixtureRun, bundledJson = onlineAuditBundledJson, bundledHash = onlineAuditBundledHash, release = onlineAuditRelease, document = onlineAuditDocument, preserved = onlineAuditPreserved, nativeStatuses = onlineAuditNativeStatuses, driver = driver };
            // The failure scenarios run first and success runs last, all against the same
            // installed tree and snapshot.
            await transfer.TransferAsync("cancel");
            await transfer.TransferAsync("network");
            await transfer.TransferAsync("hash");
            await transfer.TransferAsync("payload");
            await transfer.TransferAsync("lock");
            await transfer.TransferAsync("success");
            // Records what the run exercised so that readers of the artifacts know its limits.
            File.WriteAllText(Path.Combine(onlineAuditOutput, "fixture-scope.txt"),
                "Native WinUI and actual updater code, inert random binaries with in-memory HTTP handler. "
                + "No public internet download, binary launch or user installation. "
                + "Not actual HTTPS A-to-B evidence.");
            // Clears the fixture hooks so later update actions in this window use their normal
            // paths.
            manualUpdateFixtureClient = null;
            manualUpdateFixtureRoot = null;
            manualUpdateFixtureBuild = null;
            manualUpdateFixtureDataRoot = null;
            manualUpdateFixtureStatus = null;
            restartFixtureRoot = null;
        }
        catch (Exception ex)
        {
            // ex.ToString() includes the type, message and stack trace; the exit code marks the
            // process as failed.
            onlineAuditReport.Add("FAIL " + ex);
            Environment.ExitCode = 1;
        }
        // Outside the try block, so audit.txt is written, and any earlier one overwritten, on both
        // success and failure.
        File.WriteAllLines(Path.Combine(onlineAuditOutput, "audit.txt"), onlineAuditReport);
    }
}
