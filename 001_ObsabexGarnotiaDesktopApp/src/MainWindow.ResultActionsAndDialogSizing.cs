/*
 * Renders the main window's root element to a PNG once per name for layout checks, and waits on
 * SVG sources to finish or fail loading. ResultActions backs the commands shown for a produced
 * result file: opening, reading, printing, revealing in Explorer and copying a summary. Each file
 * action first checks that the file still exists and reports problems through a shared notice text
 * block. DialogSizing keeps a dialog's header width and scroll height within the current window
 * size, and unhooks itself when the dialog closes.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Imaging;
using Windows.Storage;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    sealed partial class LayoutAudit
    {
    private async Task CaptureAndSaveAsync(string name)
    {
        // Capture is skipped entirely when the process was started with the stress-reader flag.
        if (Environment.GetCommandLineArgs().Contains("--stress-reader")) return;
        // Proceeds only when captured.Add reports the name as new, so a repeated name does not
        // produce a second capture.
        if (!captured.Add(name)) return;
        var bitmap = new RenderTargetBitmap();
        await bitmap.RenderAsync(owner.root);
        var pixels = await bitmap.GetPixelsAsync();
        var folder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(output);
        // ReplaceExisting overwrites a PNG left by an earlier run under the same name.
        var file = await folder.CreateFileAsync(name + ".png", Windows.Storage.CreationCollisionOption.ReplaceExisting);
        using var stream = await file.OpenAsync(Windows.Storage.FileAccessMode.ReadWrite);
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
        // The pixel buffer is written as premultiplied BGRA8 at 96 DPI, using the rendered
        // bitmap's own pixel width and height.
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96, 96, pixels.ToArray());
        await encoder.FlushAsync();
    }
    }

    /// <summary>
    /// Only the Id is compared; the other three tuple fields are ignored.
    /// </summary>
    private static bool IsEntryTool(ToolCard tool, (string Id, string, string, string) entry) => tool.Id == entry.Id;

    /// <summary>
    /// The task resolves to true on Opened and false on OpenFailed; TrySetResult lets only the
    /// first of these events set the result.
    /// </summary>
    private static Task<bool> WaitForSvgAsync(SvgImageSource source)
    {
        var opened = new TaskCompletionSource<bool>();
        source.Opened += (_, _) => opened.TrySetResult(true);
        source.OpenFailed += (_, _) => opened.TrySetResult(false);
        return opened.Task;
    }

    /// <summary>
    /// Every path-taking action goes through EnsureExists first, so a missing file sets the notice
    /// and stops the action before any further work.
    /// </summary>
    private sealed class ResultActions
    {
        private readonly MainWindow owner;
        private readonly TextBlock notice;
        private readonly string[] paths;
        private readonly string summary;

        public ResultActions(MainWindow owner, TextBlock notice, string[] paths, string summary)
        {
            this.owner = owner;
            this.notice = notice;
            this.paths = paths;
            this.summary = summary;
        }

        internal async Task OpenAsync(string path)
        {
            try
            {
                // EnsureExists has already set the notice when this returns early.
                if (!EnsureExists(path)) return;
                var file = await StorageFile.GetFileFromPathAsync(path);
                var launched = await Windows.System.Launcher.LaunchFileAsync(file);
                // LaunchFileAsync returns false when Windows could not launch the file, which gets
                // its own notice, separate from the exception case below.
                if (!launched) notice.Text = "Windows tidak dapat membuka hasil. Periksa lokasi file.";
            }
            catch (Exception ex)
            {
                LocalDiagnostics.Record("open-result", ex);
                notice.Text = "Hasil tidak dapat dibuka. File mungkin telah dipindahkan.";
            }
        }

        internal bool EnsureExists(string path)
        {
            if (File.Exists(path))
            {
                // Clearing the notice on success removes any message left by an earlier failed
                // action.
                notice.Text = "";
                return true;
            }
            notice.Text = "File hasil tidak ditemukan. File mungkin telah dipindahkan atau dihapus.";
            return false;
        }

        internal async Task ReadAsync(string path)
        {
            if (!EnsureExists(path)) return;
            await owner.OpenPdfReaderAsync(path, true);
        }

        internal async Task PrintAsync(string path)
        {
            if (!EnsureExists(path)) return;
            await owner.ShowPrintAsync(path, "Hasil proses tersimpan", 0);
        }

        internal void Reveal(string path)
        {
            if (!EnsureExists(path)) return;
            try
            {
                ResultFileReveal.Select(path);
            }
            catch (Exception ex)
            {
                LocalDiagnostics.Record("reveal-result", ex);
                notice.Text = "File hasil tidak dapat ditampilkan dengan seleksi di Explorer. Periksa apakah file telah dipindahkan atau dihapus.";
            }
        }

        /// <summary>
        /// The First variants read paths[0], so paths must hold at least one entry.
        /// </summary>
        internal async void ReadFirst() => await ReadAsync(paths[0]);

        internal async void OpenFirst() => await OpenAsync(paths[0]);

        internal async void PrintFirst() => await PrintAsync(paths[0]);

        internal void RevealFirst() => Reveal(paths[0]);

        internal void CopySummary()
        {
            try
            {
                var package = new DataPackage();
                package.SetText(summary);
                Clipboard.SetContent(package);
                notice.Text = "Ringkasan disalin.";
            }
            catch (Exception)
            {
                notice.Text = "Clipboard tidak tersedia.";
            }
        }

        internal async void Read(string path) => await ReadAsync(path);

        internal async void Print(string path) => await PrintAsync(path);

        internal async void Preview(string path) => await owner.ShowReadPreviewDialogAsync(path, null, 0, null);

        internal async void Open(string path) => await OpenAsync(path);
    }

    private sealed class DialogSizing
    {
        private readonly MainWindow owner;
        private readonly ContentDialog dialog;
        private readonly Grid header;

        public DialogSizing(MainWindow owner, ContentDialog dialog, Grid header)
        {
            this.owner = owner;
            this.dialog = dialog;
            this.header = header;
        }

        public bool ContinuePrimary { get; set; }

        public string Action { get; set; }

        public string Dismiss { get; set; }

        internal void Close(object sender, RoutedEventArgs e) => dialog.Hide();

        internal void Resize(object sender, SizeChangedEventArgs args)
        {
            // The header width is the root width minus 96, kept between 80 and 632; for example, a
            // width of 500 gives 404, 900 gives 632, and 150 gives 80.
            header.Width = Math.Max(80d, Math.Min(632d, owner.root.ActualWidth - 96d));
            // The scroll height is the root height minus 260, with a floor of 60; for example, a
            // height of 700 gives 440 and 300 gives 60.
            if (dialog.Content is ScrollViewer scroll) scroll.MaxHeight = Math.Max(60d, owner.root.ActualHeight - 260d);
        }

        /// <summary>
        /// Removes Resize from the root's SizeChanged event, so the closed dialog is no longer
        /// resized.
        /// </summary>
        internal void Detach(ContentDialog sender, ContentDialogClosedEventArgs args) => owner.root.SizeChanged -= Resize;
    }
}
