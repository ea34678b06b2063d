/*
 * Helper objects nested in the main window, each holding a few fields that the window fills in and
 * event handlers that call back into it. The layout audit resizes the window, opens the settings
 * drawer, checks the drawer's geometry and saves PNG snapshots of the window content. The exit
 * dialog session sizes the confirmation dialog to the window and postpones closing while Enter or
 * Escape is held. Other helpers handle sidebar navigation with error recovery, tool card actions,
 * pass/fail audit logging and update progress reporting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Obsabex.Garnotia.Distribution;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    sealed partial class LayoutAudit
    {
        /// <summary>
        /// Waits for layout to settle, renders the window content and writes it as name plus ".png"
        /// into the output folder, overwriting any earlier file with that name.
        /// </summary>
        internal async Task CaptureAsync(string name)
        {
            await Settle();
            var bitmap = new RenderTargetBitmap();
            await bitmap.RenderAsync(owner.Content);
            var pixels = await bitmap.GetPixelsAsync();
            var folder = await StorageFolder.GetFolderFromPathAsync(output);
            var file = await folder.CreateFileAsync(name + ".png", CreationCollisionOption.ReplaceExisting);
            using var stream = await file.OpenAsync(FileAccessMode.ReadWrite);
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
            // Size comes from the rendered bitmap's pixel dimensions, and 96 DPI is written as the
            // file's resolution.
            encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96, 96, pixels.ToArray());
            await encoder.FlushAsync();
        }

        /// <summary>
        /// Single throws unless exactly one button carries that automation name. The drawer should
        /// be min(550, root width) wide: a 1200 px root expects 550, a 400 px root expects 400,
        /// each within 2 px.
        /// </summary>
        internal async Task CheckSettingsDrawerAsync(int width, int height)
        {
            owner.AppWindow.Resize(new SizeInt32(width, height));
            await Settle();
            owner.ShowSettings();
            await Settle();
            var opener = Descendants(owner.root).OfType<Button>().Single(button => AutomationProperties.GetName(button) == "Tentang OBSABEX GARNOTIA");
            opener.Focus(FocusState.Programmatic);
            InvokeButton(opener);
            await Settle();
            Check(owner.aboutOverlay is not null && owner.aboutPanel is not null, "settings opener displays drawer " + width);
            Check(owner.aboutPanel.ActualWidth <= owner.root.ActualWidth && Math.Abs(owner.aboutPanel.ActualWidth - Math.Min(550, owner.root.ActualWidth)) < 2, "responsive width " + width);
            // Panel origin in root coordinates. With a 1200 px root and a 550 px panel, origin.X
            // must be about 650 for the right edges to line up.
            var origin = owner.aboutPanel.TransformToVisual(owner.root).TransformPoint(default);
            Check(Math.Abs(origin.X + owner.aboutPanel.ActualWidth - owner.root.ActualWidth) < 2 && Math.Abs(owner.aboutPanel.ActualHeight - owner.root.ActualHeight) < 2, "right aligned full content height " + width);
        }
    }

    sealed class ExitDialogSession
    {
        internal SolidColorBrush foreground;
        internal bool closing;
        internal HashSet<Windows.System.VirtualKey> heldRetainKeys;
        internal bool retainRequested;
        internal AppExitDialogView view;
        internal ContentDialog dialog;
        internal MainWindow owner;
        internal StackPanel content;
        internal ScrollViewer scroll;
        internal Image biblo;
        internal StackPanel words;
        internal Button exit;
        internal Button back;

        internal TextBlock Text(string value, double size, bool bold = false) => new() { Text = value, FontSize = size, TextWrapping = TextWrapping.Wrap, Foreground = foreground, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal };

        /// <summary>
        /// Runs at most once per session. While any Enter or Escape is held it only records a
        /// request and returns. The later release then closes with None, so an Exit click made
        /// while Enter is held ends as None, not Primary.
        /// </summary>
        internal void Close(ContentDialogResult result)
        {
            if (closing) return;
            if (heldRetainKeys.Count > 0)
            {
                retainRequested = true;
                return;
            }
            closing = true;
            view.Result = result;
            dialog.Hide();
        }

        internal void ExitClicked(object sender, RoutedEventArgs e) => Close(ContentDialogResult.Primary);

        internal void BackClicked(object sender, RoutedEventArgs e) => Close(ContentDialogResult.None);

        static bool IsRetainKey(Windows.System.VirtualKey key) => key is Windows.System.VirtualKey.Enter or Windows.System.VirtualKey.Escape;

        internal void KeyPressed(object sender, KeyRoutedEventArgs e)
        {
            if (!IsRetainKey(e.Key)) return;
            // Marking the key handled keeps the dialog from acting on Enter or Escape itself, so
            // closing goes only through the release path.
            e.Handled = true;
            heldRetainKeys.Add(e.Key);
            retainRequested = true;
        }

        internal void KeyReleased(object sender, KeyRoutedEventArgs e)
        {
            if (!IsRetainKey(e.Key)) return;
            e.Handled = true;
            heldRetainKeys.Remove(e.Key);
            // Closing is scheduled only after the last held retain key is released and a close was
            // requested. It is queued on the dispatcher rather than done inline.
            if (!retainRequested || heldRetainKeys.Count > 0) return;
            owner.DispatcherQueue.TryEnqueue(RetainWhenReleased);
        }

        void RetainWhenReleased()
        {
            // Checks again because a retain key may have been pressed between queueing and
            // running.
            if (heldRetainKeys.Count == 0) Close(ContentDialogResult.None);
        }

        /// <summary>
        /// Worked sizes: a 600 px root gives content 504, so the dialog is not compact, min width
        /// is 280 and max width is 552. A 500 px root gives 404, so it is compact with a 64 px
        /// image. A 150 px root is clamped to 80.
        /// </summary>
        internal void Layout()
        {
            content.MaxWidth = Math.Max(80, Math.Min(720, owner.root.ActualWidth - 96));
            scroll.MaxHeight = Math.Max(60, owner.root.ActualHeight - 96);
            dialog.Resources["ContentDialogMinWidth"] = Math.Min(280, content.MaxWidth);
            dialog.Resources["ContentDialogMaxWidth"] = content.MaxWidth + 48;
            dialog.Resources["ContentDialogMaxHeight"] = Math.Max(100, owner.root.ActualHeight - 32);
            // In compact mode the text moves under the image across both columns, and Back drops
            // to row 1 under Exit, so the buttons stack.
            var compact = content.MaxWidth < 480;
            biblo.Width = biblo.Height = compact ? 64 : 100;
            Grid.SetColumn(words, compact ? 0 : 1);
            Grid.SetRow(words, compact ? 1 : 0);
            Grid.SetColumnSpan(words, compact ? 2 : 1);
            Grid.SetColumnSpan(exit, compact ? 2 : 1);
            Grid.SetColumnSpan(back, compact ? 2 : 1);
            Grid.SetColumn(back, compact ? 0 : 1);
            Grid.SetRow(back, compact ? 1 : 0);
        }

        void RootSizeChanged(object sender, SizeChangedEventArgs e) => Layout();

        internal void DialogOpened(ContentDialog sender, ContentDialogOpenedEventArgs args)
        {
            // The handler stays subscribed only while the dialog is open; DialogClosed removes it.
            // Focus starts on Back, not Exit.
            owner.root.SizeChanged += RootSizeChanged;
            Layout();
            back.Focus(FocusState.Programmatic);
        }

        internal void DialogClosed(ContentDialog sender, ContentDialogClosedEventArgs args) => owner.root.SizeChanged -= RootSizeChanged;
    }

    sealed class SidebarEntry
    {
        internal MainWindow owner;
        internal Action click;
        internal Button button;

        internal async void Clicked(object _, RoutedEventArgs e)
        {
            // Clicks are ignored while an operation is active, an import is running or a message
            // is open.
            if (owner.active is not null || owner.importing || owner.messageOpen) return;
            try
            {
                click();
                // Highlighting is updated only after click() returns. If it throws, the previous
                // highlight stays and the error is recorded and shown to the user.
                foreach (var item in owner.navigation) item.Background = Brush(7, 29, 61);
                button.Background = Brush(23, 104, 212);
            }
            catch (Exception error)
            {
                LocalDiagnostics.Record("sidebar-navigation", error);
                await owner.MenuMessageAsync("Halaman belum dapat dibuka", "Coba kembali. Dokumen di komputer tidak berubah.");
            }
        }
    }

    sealed class ToolCardActions
    {
        internal ToggleButton favorite;
        internal MainWindow owner;
        internal ToolCard tool;

        internal void FavoriteToggled(object sender, RoutedEventArgs e)
        {
            // A null IsChecked counts as unchecked and removes the tool. The library is saved
            // after every toggle.
            if (favorite.IsChecked.GetValueOrDefault()) owner.favorites.Add(tool.Id); else owner.favorites.Remove(tool.Id);
            owner.SaveLibrary();
        }

        internal async void PickFiles() => await owner.PickFilesAsync();

        internal void RemoveSelected()
        {
            // SelectedIndex is -1 when nothing is selected. Otherwise the same index is used into
            // owner.files.
            if (owner.fileList.SelectedIndex >= 0) owner.RemoveToolInput(owner.files[owner.fileList.SelectedIndex]);
        }

        /// <summary>
        /// -1 moves the selection up and 1 moves it down, as passed to owner.Move.
        /// </summary>
        internal void MoveUp() => owner.Move(-1);

        internal void MoveDown() => owner.Move(1);
    }

    sealed class AuditOutput
    {
        internal string output;
    }

    sealed class AuditReport
    {
        internal List<string> report;
        internal AuditOutput target;

        internal void Check(bool ok, string label)
        {
            // The whole audit.txt is rewritten after each check, so the file already holds the
            // failing line when the exception is thrown.
            report.Add((ok ? "PASS " : "FAIL ") + label);
            File.WriteAllLines(Path.Combine(target.output, "audit.txt"), report);
            if (!ok) throw new InvalidOperationException(label);
        }
    }

    sealed class UpdateCancellation
    {
        internal CancellationTokenSource cancel;
        internal MainWindow owner;

        /// <summary>
        /// Only signals the token; work observing the token is expected to stop.
        /// </summary>
        internal void CancelClicked(ContentDialog sender, ContentDialogButtonClickEventArgs args) => cancel.Cancel();
    }

    sealed class UpdateProgress
    {
        internal TextBlock status;
        internal string staging;
        internal ReleaseInfo release;
        internal DistributionRelease baseline;
        internal ReleaseNotes.Catalog notes;
        internal UpdateCancellation cancellation;

        /// <summary>
        /// Updates the visible status, then forwards the same text to the owner's optional
        /// callback, which is skipped when null.
        /// </summary>
        internal void Report(string text)
        {
            status.Text = text;
            cancellation.owner.manualUpdateFixtureStatus?.Invoke(text);
        }
    }

    sealed partial class UpdatePackage
    {
        internal string zip;
        internal IProgress<string> reports;
        internal UpdateProgress progress;
    }
}
