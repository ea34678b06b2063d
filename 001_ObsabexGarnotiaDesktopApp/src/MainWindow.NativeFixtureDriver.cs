/*
 * Test-fixture helpers nested in MainWindow drive the real update UI without a network. The driver
 * finds open ContentDialogs by polling, saves screenshots of the window as PNG files, and runs a
 * manual update check against a fake HTTP handler. During that check it verifies the dialog title
 * and consent text, then closes the dialog and checks that the window's busy state was reset. The
 * install fixture builds an in-memory zip of a synthetic update feed in which every file is
 * recorded with its size and SHA-256, and it can produce a damaged variant.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Obsabex.Garnotia.Distribution;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    private sealed partial class NativeFixtureDriver
    {
        /// <summary>
        /// Polls up to 200 times with a 25 ms delay each, so it waits at least about 5 seconds
        /// before throwing. A dialog only counts once its CloseButton is loaded, so callers can
        /// invoke that button straight away.
        /// </summary>
        internal async Task<ContentDialog> WaitForDialogAsync(Func<ContentDialog, bool> match)
        {
            for (int i = 0; i < 200; i++)
            {
                await Task.Delay(25);
                // Forcing layout first lets newly opened popups and their templated children show
                // up in the descendant walk.
                window.root.UpdateLayout();
                ContentDialog? found = VisualTreeHelper.GetOpenPopupsForXamlRoot(window.root.XamlRoot)
                    .SelectMany(popup => Descendants(popup.Child))
                    .OfType<ContentDialog>()
                    .FirstOrDefault(dialog => match(dialog) &&
                        Descendants(dialog).OfType<Button>()
                            .Any(button => button.Name == "CloseButton" && button.IsLoaded));
                if (found is not null) return found;
            }
            throw new TimeoutException("Native update state not reached");
        }

        /// <summary>
        /// Waits for the UI to settle, renders the window content, and writes it as a PNG named
        /// after the argument into the output folder, replacing any earlier capture.
        /// </summary>
        internal async Task CaptureAsync(string name)
        {
            await SettleAsync();
            var bitmap = new RenderTargetBitmap();
            await bitmap.RenderAsync(window.Content);
            IBuffer pixels = await bitmap.GetPixelsAsync();
            StorageFolder folder = await StorageFolder.GetFolderFromPathAsync(output);
            StorageFile file = await folder.CreateFileAsync(name + ".png", CreationCollisionOption.ReplaceExisting);
            using IRandomAccessStream stream = await file.OpenAsync(FileAccessMode.ReadWrite);
            BitmapEncoder encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
            // The format and alpha mode match the BGRA8 premultiplied pixels that
            // RenderTargetBitmap returns; the DPI is fixed at 96.
            encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
                (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96d, 96d, pixels.ToArray());
            await encoder.FlushAsync();
        }

        internal async Task ShowManualAsync(ReleaseInfo? fixture, string expected)
        {
            var scope = new ManualFixtureScope { fixture = fixture, expected = expected };
            // Every request is answered by scope.RespondAsync. The client is handed to the window
            // before the check starts so that the check uses it.
            using var client = new HttpClient(new OnlineAuditHandler(scope.RespondAsync));
            window.manualUpdateFixtureClient = client;
            // Not awaited here, because the check stays pending while its dialog is open. It is
            // awaited only after the dialog is closed.
            Task check = window.CheckManualOnlineUpdateAsync();
            ContentDialog dialog = await WaitForDialogAsync(scope.IsExpectedDialog);
            Check(dialog.Title as string == scope.expected, "native manual state: " + scope.expected);
            if (scope.expected == "Update tersedia")
            {
                var consent = new ConsentScope
                {
                    consentText = string.Join("\n", Descendants(dialog).OfType<TextBlock>().Select(t => t.Text))
                };
                // Without a fixture, the consent text must contain the legacy fallback sentence.
                // Otherwise it must show every summary line of the first release in the notes.
                ReleaseNotes.Catalog? notes = scope.fixture is null ? null : ReleaseNotes.Online(scope.fixture);
                Check(consent.consentText.Contains(" MB", StringComparison.Ordinal) &&
                    (notes is null
                        ? consent.consentText.Contains(
                            "Catatan perubahan untuk paket ini belum tersedia. Versi dan pemeriksaan integritas tetap berlaku.",
                            StringComparison.Ordinal)
                        : notes.Releases[0].Summary.All(consent.ShowsLine)),
                    "consent shows size and exact notes or honest legacy fallback");
                Check(Descendants(dialog).OfType<Button>()
                        .Any(b => AutomationProperties.GetName(b) == "Lihat detail perubahan"),
                    "consent exposes detail action");
            }
            // Closing the dialog is what lets the pending check finish.
            InvokeButton(Descendants(dialog).OfType<Button>().Single(b => b.Name == "CloseButton"));
            await check;
            // After dismissal, the installed version at the fixture root must still equal the
            // fixture build, and both the checking and message flags must be cleared.
            Check(LocalAppUpdate.VersionAt(window.manualUpdateFixtureRoot) == window.manualUpdateFixtureBuild &&
                    !window.checkingUpdate && !window.messageOpen,
                "dismissal preserves active fixture and resets busy state");
        }
    }

    private sealed partial class NativeInstallFixture
    {
        public string fixtureRun;
        public string bundledJson;
        /// <summary>
        /// Read by IsInstallProgressDialog to tell whether progress has been reported.
        /// </summary>
        public List<string> nativeStatuses;
        public ReleaseInfo release;
        public string bundledHash;
        public string document;
        public Dictionary<string, byte[]> preserved;
        public NativeFixtureDriver driver;

        /// <summary>
        /// Creates a full feed on disk under fixtureRun and returns it as zip bytes with every path
        /// under a "feed/" prefix.
        /// </summary>
        internal byte[] BuildFeedArchive(bool damaged)
        {
            // A fresh GUID directory keeps repeated calls, such as a clean and a damaged build,
            // from overwriting each other.
            string feed = Path.Combine(fixtureRun, Guid.NewGuid().ToString("N"), "feed");
            string build = Path.Combine(feed, "20261002-180000-bbbbbbbb");
            Directory.CreateDirectory(Path.Combine(build, "app/worker"));
            var entries = new List<LocalAppUpdate.Entry>();
            foreach (string relative in new[] { "Obsabex.Garnotia.Desktop.App.exe", "worker/Obsabex.Garnotia.LocalPdf.Worker.exe" })
            {
                // Each payload is 2,097,152 random bytes (2 MiB). With two payloads the package
                // totals over 4 MiB, so a size in MB is non-trivial.
                byte[] payload = RandomNumberGenerator.GetBytes(2097152);
                File.WriteAllBytes(Path.Combine(build, "app", relative), payload);
                entries.Add(new LocalAppUpdate.Entry(relative, payload.Length,
                    Convert.ToHexString(SHA256.HashData(payload))));
            }
            Directory.CreateDirectory(Path.Combine(build, "app/Assets"));
            foreach ((string relative, string text) in new (string, string)[]
            {
                ("Assets/release-notes.json", bundledJson),
                ("build-info.json", JsonSerializer.Serialize(new LocalAppUpdate.Release(
                    "20261002-180000-bbbbbbbb", "", ApplicationVersion.Running().ProductVersion, "Pengembangan")))
            })
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                File.WriteAllBytes(Path.Combine(build, "app", relative), bytes);
                entries.Add(new LocalAppUpdate.Entry(relative, bytes.Length,
                    Convert.ToHexString(SHA256.HashData(bytes))));
            }
            // The manifest lists all four entries. latest.json then records the manifest's hash,
            // forming a chain from latest.json to the manifest to each file.
            byte[] manifest = JsonSerializer.SerializeToUtf8Bytes(new LocalAppUpdate.Manifest(
                "20261002-180000-bbbbbbbb", entries.ToArray(), ApplicationVersion.Running().ProductVersion, "Pengembangan"));
            File.WriteAllBytes(Path.Combine(build, "manifest.json"), manifest);
            File.WriteAllText(Path.Combine(feed, "latest.json"), JsonSerializer.Serialize(new LocalAppUpdate.Release(
                "20261002-180000-bbbbbbbb", Convert.ToHexString(SHA256.HashData(manifest)),
                ApplicationVersion.Running().ProductVersion, "Pengembangan")));
            // The overwrite happens after every hash is taken, so the stored executable no longer
            // matches its recorded size or SHA-256.
            if (damaged)
                File.WriteAllText(Path.Combine(build, "app/Obsabex.Garnotia.Desktop.App.exe"), "corrupt synthetic payload");
            using var archiveStream = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable, and disposing the archive before ToArray
            // writes the zip's central directory.
            using (var archive = new ZipArchive(archiveStream, ZipArchiveMode.Create, true))
            {
                foreach (string path in Directory.GetFiles(feed, "*", SearchOption.AllDirectories))
                {
                    using Stream entry = archive.CreateEntry(
                        "feed/" + Path.GetRelativePath(feed, path).Replace('\\', '/'),
                        CompressionLevel.NoCompression).Open();
                    using FileStream source = File.OpenRead(path);
                    source.CopyTo(entry);
                }
            }
            return archiveStream.ToArray();
        }

        /// <summary>
        /// Matches the install dialog by title, and only once at least one recorded status contains
        /// a percent sign.
        /// </summary>
        internal bool IsInstallProgressDialog(ContentDialog d)
            => d.Title as string == "Mengunduh dan memasang update" &&
               nativeStatuses.Any(s => s.Contains('%'));
    }
}
