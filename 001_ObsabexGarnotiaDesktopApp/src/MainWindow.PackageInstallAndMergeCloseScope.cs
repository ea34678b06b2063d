/*
 * Verifies a downloaded update package and installs it, and keeps the state that the window's
 * merge-close dialog, result banner and UI audit handlers share. InstallDownloadedPackage extracts
 * the archive and checks the feed against the offered release and an optional baseline. It then
 * verifies every manifest file on disk before handing the feed to the installer. The nested scope
 * classes hold fields that the caller fills in before wiring their methods to control events.
 * Their handlers then read and change those fields across the dialog's or banner's lifetime.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.System;
using Obsabex.Garnotia.Distribution;

namespace Obsabex.Garnotia.Desktop.App;

sealed partial class MainWindow : Window
{
    /// <summary>
    /// Extracts the zip to staging/extracted and reads release, manifest and package root from its
    /// feed folder. It throws InvalidDataException on any identity mismatch and returns whatever
    /// InstallSelected returns for the manual update root.
    /// </summary>
    private string InstallDownloadedPackage(string zip, string staging, ReleaseInfo offered, DistributionRelease? baseline, ReleaseNotes.Catalog? offeredNotes, IProgress<string> reports, CancellationToken cancel)
    {
            var extracted = Path.Combine(staging, "extracted");
            OnlineUpdatePackage.Extract(zip, extracted, cancel);
            var feed = Path.Combine(extracted, "feed");
            var (release, manifest, packageRoot) = LocalAppUpdate.InspectFeed(feed);
            if (release.Version != offered.Version)
                throw new InvalidDataException("Versi paket tidak cocok.");
            // With a baseline, the manifest hash (case-insensitive) and product version must both
            // match it, and the manifest must list the restart capability file; failing any one of
            // these throws.
            if (baseline is not null
                && (!(release.ManifestSha256.Equals(baseline.ManifestSha256, StringComparison.OrdinalIgnoreCase)
                        && ApplicationVersion.Available(manifest, packageRoot).ProductVersion == baseline.ProductVersion)
                    || !manifest.Files.Any(entry => entry.Path == "restart-launcher/restart-capability.json")))
                throw new InvalidDataException("Manifest atau baseline paket tidak cocok.");
            if (offeredNotes is not null)
            {
                // SingleOrDefault throws if the manifest lists this path more than once, so
                // duplicate notes entries fail too.
                var notes = manifest.Files.SingleOrDefault(entry => entry.Path == "Assets/release-notes.json");
                // The notes file hash must equal the offered release-notes hash, and the package's
                // product version must equal the offered one.
                if (notes is null
                    || !notes.Sha256.Equals(offered.ReleaseNotesSha256, StringComparison.OrdinalIgnoreCase)
                    || ApplicationVersion.Available(manifest, packageRoot).ProductVersion != offered.ProductVersion)
                    throw new InvalidDataException("Catatan dan identitas paket tidak cocok.");
            }
            // Each manifest entry is checked at app/<path> under the package root, and
            // cancellation is honoured between entries.
            foreach (var entry in manifest.Files)
            {
                cancel.ThrowIfCancellationRequested();
                LocalAppUpdate.Verify(LocalAppUpdate.SafePath(packageRoot, "app/" + entry.Path), entry, cancel);
            }
            // Admission rules run only on the baseline path, after every file hash has already
            // been verified.
            if (baseline is not null)
                BaselineUpdateAdmission.Validate(Path.Combine(packageRoot, "app"), manifest);
            // Last cancellation point; once InstallSelected starts, only the token passed into it
            // can stop the work.
            cancel.ThrowIfCancellationRequested();
            reports.Report("Memasang update…");
            return LocalAppUpdate.InstallSelected(ManualUpdateRoot, feed, offered.Version, release.ManifestSha256, cancel);
    }

    /// <summary>
    /// Shared state for one merge-close dialog; closing latches so the result is set and Hide is
    /// called at most once. In organizer mode, Enter/Escape dismissal waits until every held return
    /// key is released.
    /// </summary>
    private sealed class MergeCloseDialogScope
    {
        public SolidColorBrush foreground;
        public StackPanel content;
        public Button save;
        public Button discard;
        public bool closing;
        public bool organizer;
        public HashSet<VirtualKey> heldReturnKeys;
        public bool returnRequested;
        public MergeCloseDialogView view;
        public ContentDialog dialog;
        public MainWindow owner;
        public ScrollViewer scroll;
        public Button back;

        /// <summary>
        /// Builds wrapped text using the scope's foreground brush, so foreground must be set before
        /// cards are built.
        /// </summary>
        internal TextBlock Text(string value, double size, bool bold = false) => new() { Text = value, FontSize = size, TextWrapping = TextWrapping.Wrap, Foreground = foreground, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal };

        /// <summary>
        /// Two-column card: an auto-width icon and star-width text. The icon is kept out of the
        /// automation tree because the button itself carries label and detail as its automation
        /// name and help text.
        /// </summary>
        internal Button Card(string name, string label, string detail, string glyph, SolidColorBrush color, SolidColorBrush fill)
        {
            var grid = new Grid { ColumnSpacing = 12 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var icon = new FontIcon { Glyph = glyph, FontSize = 28, Foreground = color };
            AutomationProperties.SetAccessibilityView(icon, AccessibilityView.Raw);
            grid.Children.Add(icon);
            var text = new StackPanel { Spacing = 6 };
            var heading = Text(label, 17, true);
            heading.Foreground = color;
            text.Children.Add(heading); text.Children.Add(Text(detail, 14)); Grid.SetColumn(text, 1); grid.Children.Add(text);
            var button = new Button { Name = name, Content = grid, MinWidth = 44, MinHeight = 100, Padding = new Thickness(16), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, CornerRadius = new CornerRadius(8), Background = fill, Foreground = color, BorderBrush = color, BorderThickness = new Thickness(1.5) };
            AutomationProperties.SetName(button, label); AutomationProperties.SetHelpText(button, detail); return button;
        }

        internal void LayoutCards()
        {
            // Below 560 the discard card moves to row 1 and both cards span two columns, stacking
            // them; otherwise they sit side by side in row 0.
            bool narrow = content.MaxWidth < 560;
            Grid.SetColumnSpan(save, narrow ? 2 : 1); Grid.SetColumnSpan(discard, narrow ? 2 : 1); Grid.SetColumn(discard, narrow ? 0 : 1); Grid.SetRow(discard, narrow ? 1 : 0);
        }

        internal void Complete(ContentDialogResult result)
        {
            // Once closing is set, later clicks or key presses are ignored.
            if (closing) return;
            // While a return key is still held in organizer mode, only the request is recorded;
            // ReleaseReturn finishes it after the last key goes up.
            if (organizer && heldReturnKeys.Count > 0) { returnRequested = true; return; }
            closing = true; view.Result = result; dialog.Hide();
        }

        internal void SaveClick(object _, RoutedEventArgs e) => Complete(ContentDialogResult.Primary);
        internal void CloseClick(object _, RoutedEventArgs e) => Complete(ContentDialogResult.Secondary);
        internal void CancelClick(object _, RoutedEventArgs e) => Complete(ContentDialogResult.None);

        /// <summary>
        /// Enter and Escape both dismiss with None; neither one triggers save.
        /// </summary>
        internal void KeyDown(object _, KeyRoutedEventArgs e) { if (e.Key is VirtualKey.Enter or VirtualKey.Escape) { e.Handled = true; Complete(ContentDialogResult.None); } }

        internal bool HoldReturn(VirtualKey key)
        {
            // A HashSet keeps auto-repeated key-downs of the same key from being counted twice.
            if (key is not VirtualKey.Enter and not VirtualKey.Escape) return false;
            heldReturnKeys.Add(key); returnRequested = true; return true;
        }

        internal bool ReleaseReturn(VirtualKey key)
        {
            if (key is not VirtualKey.Enter and not VirtualKey.Escape) return false;
            heldReturnKeys.Remove(key);
            // Completion is deferred to the dispatcher and the count is checked again there,
            // because a key may be pressed again before the queued call runs. Example: with Enter
            // and Escape both down, releasing Enter leaves one key held and nothing happens.
            // Releasing Escape then queues the close.
            if (returnRequested && heldReturnKeys.Count == 0)
                owner.DispatcherQueue.TryEnqueue(() => { if (heldReturnKeys.Count == 0) Complete(ContentDialogResult.None); });
            return true;
        }

        internal void CheckHeldDismissal() { if (heldReturnKeys.Count == 0) Complete(ContentDialogResult.None); }
        internal void HeldKeyDown(object _, KeyRoutedEventArgs e) { if (HoldReturn(e.Key)) e.Handled = true; }
        internal void HeldKeyUp(object _, KeyRoutedEventArgs e) { if (ReleaseReturn(e.Key)) e.Handled = true; }

        internal void UpdateDialogLimits()
        {
            // Example: root width 1000 gives min(720, 904) = 720; width 300 gives 204; width 150
            // gives 54, which is raised to the floor of 80.
            content.MaxWidth = Math.Max(80, Math.Min(720, owner.root.ActualWidth - 96));
            scroll.MaxHeight = Math.Max(60, owner.root.ActualHeight - 96);
            // Keeps the dialog's minimum width from exceeding content width, and allows 48 extra
            // for dialog padding. With height 500, the scroll viewer gets 404 and the dialog 468.
            dialog.Resources["ContentDialogMinWidth"] = Math.Min(280, content.MaxWidth);
            dialog.Resources["ContentDialogMaxWidth"] = content.MaxWidth + 48;
            dialog.Resources["ContentDialogMaxHeight"] = Math.Max(100, owner.root.ActualHeight - 32);
            // Runs last because the narrow/wide choice reads the MaxWidth set just above.
            LayoutCards();
        }

        internal void Resize(object sender, SizeChangedEventArgs e) => UpdateDialogLimits();

        internal void DialogOpened(ContentDialog sender, ContentDialogOpenedEventArgs args)
        {
            // Subscribed here and removed in DialogClosed so that the root does not keep resizing
            // a closed dialog.
            owner.root.SizeChanged += Resize;
            UpdateDialogLimits();
            back.Focus(FocusState.Programmatic);
            if (organizer) owner.auditOrganizerCloseOpened?.Invoke(view);
        }

        internal void DialogClosed(ContentDialog sender, ContentDialogClosedEventArgs args)
        {
            owner.root.SizeChanged -= Resize;
            // Clears the view's organizer key hooks so that they no longer reach this scope after
            // close.
            view.OrganizerKeyDown = null;
            view.OrganizerKeyUp = null;
        }
    }

    /// <summary>
    /// State for the banner that opens or reveals a finished result file at immutablePath.
    /// </summary>
    private sealed class ResultBannerScope
    {
        public TextBlock statusLine;
        public MainWindow owner;
        public Border banner;
        public string immutablePath;
        public bool opening;

        internal void ShowStatus(string message)
        {
            statusLine.Text = message;
            statusLine.Visibility = Visibility.Visible;
        }

        internal bool CanOpenResult()
        {
            // The banner must still be in the body, the empty PDF state active, and no document
            // open, import running or message shown; otherwise nothing happens and no status is
            // shown.
            if (!(owner.body.Children.Contains(banner) && owner.PdfEmptyActive && owner.active is null && !owner.importing) || owner.messageOpen)
                return false;
            // On success any earlier error line is cleared and hidden; a missing file shows a
            // status message instead.
            if (File.Exists(immutablePath))
            {
                statusLine.Text = "";
                statusLine.Visibility = Visibility.Collapsed;
                return true;
            }
            ShowStatus("File hasil tidak ditemukan. File mungkin telah dipindahkan atau dihapus.");
            return false;
        }

        internal async Task OpenResultAsync()
        {
            // The opening flag blocks repeated clicks from stacking preview dialogs while one is
            // still awaited.
            if (opening || !CanOpenResult()) return;
            opening = true;
            try
            {
                try
                {
                    await owner.ShowReadPreviewDialogAsync(immutablePath, null, 0, null);
                }
                catch (Exception)
                {
                    // A preview failure is reported in the status line instead of propagating to
                    // the async void click handler.
                    ShowStatus("Hasil tidak dapat dibuka. Periksa lokasi file.");
                }
            }
            finally { opening = false; }
        }

        /// <summary>
        /// Uses the same gate as opening but has no re-entry flag, since Select is synchronous.
        /// </summary>
        internal void RevealResult()
        {
            if (!CanOpenResult()) return;
            try
            {
                ResultFileReveal.Select(immutablePath);
            }
            catch (Exception)
            {
                ShowStatus("Folder hasil tidak dapat dibuka. Periksa lokasi file.");
            }
        }

        internal async void OpenClick(object _, RoutedEventArgs e) => await OpenResultAsync();
        internal void RevealClick(object _, RoutedEventArgs e) => RevealResult();
    }

    private sealed class UiAuditScope
    {
        public List<string> report;
        public string output;
        public MainWindow owner;

        internal void Check(bool ok, string label)
        {
            // audit.txt is rewritten after every check, so the file shows progress up to and
            // including a failing check. The throw then stops the audit.
            report.Add((ok ? "PASS " : "FAIL ") + label);
            File.WriteAllLines(Path.Combine(output, "audit.txt"), report);
            if (!ok) throw new InvalidOperationException(label);
        }

        internal async Task SettleLayoutAsync()
        {
            // Layout, a 200 ms wait and a second layout pass give the UI time to settle before a
            // capture or check.
            owner.root.UpdateLayout();
            await Task.Delay(200);
            owner.root.UpdateLayout();
        }

        internal async Task CaptureAsync(string name)
        {
            // Renders the root into <name>.png in the output folder, replacing any earlier file.
            // Width and height come from the rendered pixel size, and the image is written as
            // premultiplied BGRA8 at 96 DPI.
            var renderTarget = new RenderTargetBitmap();
            await renderTarget.RenderAsync(owner.root);
            var folder = await StorageFolder.GetFolderFromPathAsync(output);
            var target = await folder.CreateFileAsync(name + ".png", CreationCollisionOption.ReplaceExisting);
            using var stream = await target.OpenAsync(FileAccessMode.ReadWrite);
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
            var width = (uint)renderTarget.PixelWidth;
            var height = (uint)renderTarget.PixelHeight;
            var pixels = await renderTarget.GetPixelsAsync();
            encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, width, height, 96, 96, pixels.ToArray());
            await encoder.FlushAsync();
        }
    }

    private sealed partial class MergeCloseAuditScope
    {
        public List<string> report;
        public string output;
        public MainWindow owner;
        public ToolCard tool;
        public string file;
        public string display;

        internal void Check(bool ok, string label)
        {
            report.Add((ok ? "PASS " : "FAIL ") + label);
            File.WriteAllLines(Path.Combine(output, "audit.txt"), report);
            if (!ok) throw new InvalidOperationException(label);
        }
    }
}
