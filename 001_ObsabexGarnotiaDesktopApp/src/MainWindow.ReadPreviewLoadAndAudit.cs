/*
 * Nested helper classes for MainWindow hold the state used by its callbacks and its self-check
 * runs. One rebuilds the metadata chips shown on a result preview. Two record audit steps and
 * checks, either rewriting progress.txt or throwing on the first failed check, and save PNG
 * screenshots of the UI. When the read-preview dialog opens, another loads the PDF into its
 * reader, either from the path or from an already loaded document, then runs any audit hook and
 * hides the dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    private sealed partial class ResultChipsScope
    {
        /// <summary>
        /// Splits the preview's metadata text on the middle dot, trims each piece and drops empty
        /// pieces and the bare "PDF" entry. Each remaining piece becomes one rounded chip. For
        /// example, "PDF · 3 pages · 1.2 MB" yields two chips, "3 pages" and "1.2 MB".
        /// </summary>
        internal void RebuildChips()
        {
            // The panel is cleared first so repeated rebuilds replace the chips instead of adding
            // duplicates.
            this.chips.Children.Clear();
            foreach (string b in Enumerable.Where<string>((IEnumerable<string>)this.preview.metadata.Text.Split('·', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), v => v != "PDF"))
            {
                TextBlock c = MainWindow.HistoryText(b, 13.0, false, true);
                c.MaxLines = 2;
                c.TextTrimming = TextTrimming.CharacterEllipsis;
                // Long pieces are cut to two lines with an ellipsis, so the tooltip keeps the full
                // text readable.
                ToolTipService.SetToolTip(c, b);
                this.chips.Children.Add(new Border()
                {
                    Background = MainWindow.Brush(237, 243, 249),
                    CornerRadius = new CornerRadius(18.0),
                    Padding = new Thickness(12.0, 6.0, 12.0, 6.0),
                    Child = c
                });
            }
        }

        /// <summary>
        /// Its signature fits a dependency-property change callback, so every change to the
        /// metadata text rebuilds the chips.
        /// </summary>
        internal void OnMetadataChanged(DependencyObject a, DependencyProperty b) => this.RebuildChips();
    }

    private sealed class AuditProgressScope
    {
        public List<string> report;
        public string output;
        public MainWindow owner;
        /// <summary>
        /// The whole report is rewritten after each entry, so progress.txt holds every line so far
        /// even if the run stops early.
        /// </summary>
        internal void Step(string name)
        {
            this.report.Add("STEP " + name);
            File.WriteAllLines(Path.Combine(this.output, "progress.txt"), this.report);
        }

        /// <summary>
        /// A failed check does not stop the run. It only sets the process exit code to 1, and no
        /// later pass resets it.
        /// </summary>
        internal void Check(bool ok, string name)
        {
            this.report.Add((ok ? "PASS " : "FAIL ") + name);
            if (!ok)
                Environment.ExitCode = 1;
            File.WriteAllLines(Path.Combine(this.output, "progress.txt"), this.report);
        }

        /// <summary>
        /// Lays out, waits so queued UI work can run, then lays out again to pick up what that work
        /// changed.
        /// </summary>
        internal async Task SettleLayoutAsync(int milliseconds = 50)
        {
            this.owner.root.UpdateLayout();
            await Task.Delay(milliseconds);
            this.owner.root.UpdateLayout();
        }

        /// <summary>
        /// Opens the PDF at the owner's result path from disk each time it is called.
        /// </summary>
        internal async Task<PdfDocument> LoadResultAsync() => await PdfDocument.LoadFromFileAsync(await StorageFile.GetFileFromPathAsync(this.owner.resultPath));

        /// <summary>
        /// Same load as LoadResultAsync, so a reload picks up whatever is on disk at that moment.
        /// </summary>
        internal async Task<PdfDocument> ReloadResultAsync() => await PdfDocument.LoadFromFileAsync(await StorageFile.GetFileFromPathAsync(this.owner.resultPath));
    }

    private sealed class SecondFileScope
    {
        public string second;
        public Func<Task<StorageFile>>? secondLoader;
        internal async Task<StorageFile> GetSecondFileAsync() => await StorageFile.GetFileFromPathAsync(this.second);
    }

    private sealed class AcceleratorKeyScope
    {
        public int key;
        /// <summary>
        /// Compares the accelerator's virtual key by its integer value with the stored key.
        /// </summary>
        internal bool MatchesKey(KeyboardAccelerator k) => (int)k.Key == this.key;
    }

    private sealed class ReadableFileScope
    {
        public string readable;
        internal async Task<StorageFile> GetReadableFileAsync() => await StorageFile.GetFileFromPathAsync(this.readable);
    }

    private sealed class ReadPreviewAuditScope
    {
        public List<string> report;
        public string output;
        public MainWindow owner;
        /// <summary>
        /// Throws with the label as the message on failure, so the report only ever holds passed
        /// checks.
        /// </summary>
        internal void Require(bool pass, string label)
        {
            if (!pass)
                throw new InvalidOperationException(label);
            this.report.Add("PASS " + label);
        }

        /// <summary>
        /// Renders the given element, or the whole root when none is given, and saves it as
        /// name.png in the output folder, replacing any file already there. It encodes BGRA8
        /// premultiplied pixels at 96 DPI, using the size of the rendered bitmap.
        /// </summary>
        internal async Task CaptureAsync(string name, UIElement? target = null)
        {
            RenderTargetBitmap bitmap = new RenderTargetBitmap();
            await bitmap.RenderAsync(target ?? this.owner.root);
            IBuffer pixels = await bitmap.GetPixelsAsync();
            StorageFile storageFile = await (await StorageFolder.GetFolderFromPathAsync(this.output)).CreateFileAsync(name + ".png", CreationCollisionOption.ReplaceExisting);
            using (IRandomAccessStream stream = await storageFile.OpenAsync(FileAccessMode.ReadWrite))
            {
                BitmapEncoder encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
                encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96.0, 96.0, pixels.ToArray());
                await encoder.FlushAsync();
            }
        }
    }

    private sealed class ReadPreviewHookScope
    {
        public bool dialogChecked;
        public int checkedDialogs;
        public string? dialogFailure;
        public MainWindow.ReadPreviewAuditScope audit;
        internal async Task CheckReadDialogAsync(MainWindow.PdfReaderView reader)
        {
            try
            {
                // Require throws on the first failed check. That skips the screenshot, leaves
                // dialogChecked false and puts the label into dialogFailure.
                await reader.AuditEmbeddingAsync(new Action<bool, string>(this.audit.Require), null);
                await this.audit.CaptureAsync("expanded-read-preview", (UIElement?)reader.View);
                this.dialogChecked = true;
                // Counts only dialogs whose checks and screenshot both finished.
                this.checkedDialogs++;
            }
            catch (Exception ex)
            {
                this.dialogFailure = ex.Message;
            }
        }
    }

    private sealed class ReadPreviewSourceScope
    {
        public PdfDocument? loaded;
        public string input;
        public int page;
        public MainWindow owner;
    }

    private sealed partial class ReadPreviewDialogScope
    {
        public PdfReaderView reader;
        public ContentDialog? dialog;
        public PasswordBox secret;
        public MainWindow.ReadPreviewSourceScope source;
        /// <summary>
        /// Waits until the reader has loaded before opening anything. Without a preloaded document
        /// it opens the input path with an empty password. Otherwise it attaches the loaded
        /// document with the file's size and start page.
        /// </summary>
        internal async Task LoadReaderAsync()
        {
            try
            {
                await this.reader.WaitLoadedAsync();
                this.reader.View.UpdateLayout();
                if (this.source.loaded == null)
                    await this.reader.OpenAsync(this.source.input, "");
                else
                    await this.reader.AttachAsync(this.source.loaded, this.source.input, new FileInfo(this.source.input).Length, this.source.page);
                if (this.source.owner.auditReadDialog != null)
                {
                    try
                    {
                        await this.source.owner.auditReadDialog(this.reader);
                    }
                    finally
                    {
                        // Hiding sits in finally, so the dialog closes after the audit hook runs
                        // even when the hook throws.
                        this.dialog?.Hide();
                    }
                }
            }
            catch (Exception ex)
            {
                // The failure is logged, not rethrown, because OnDialogOpened is async void and an escaping
                // exception would go to the UI thread.
                LocalDiagnostics.Record("read-preview", ex);
            }
        }

        /// <summary>
        /// Runs when the dialog opens. Loading is started here instead of at creation, so the
        /// reader view is already in the visual tree.
        /// </summary>
        internal async void OnDialogOpened(ContentDialog _, ContentDialogOpenedEventArgs a) => await this.LoadReaderAsync();
    }
}
