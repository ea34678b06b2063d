/*
 * Supports an automated smoke run of the main window. It captures rendered UI as PNG files, closes
 * documents through a modal dialog, opens tools and the PDF reader, and checks a print dialog's
 * contents. Checks share one report list: a pass appends a "PASS" line, and a failure throws
 * InvalidOperationException with the label. Waits are bounded polling loops with 100 ms delays,
 * and a final check after each loop decides the result. Between steps, some helpers await a
 * caller-supplied settle delegate so the UI can catch up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Storage;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    private sealed partial class DocumentCloseAuditScope
    {
        public string directory;
        public MainWindow owner;
        public Func<Task> settle;

        /// <summary>
        /// Renders the element and encodes its raw pixels as 96-DPI premultiplied BGRA8 PNG data.
        /// The result is written to name + ".png" in the existing directory, replacing any earlier
        /// file.
        /// </summary>
        internal async Task SaveSnapshotAsync(UIElement element, string name)
        {
            var bitmap = new RenderTargetBitmap();
            await bitmap.RenderAsync(element);
            var pixels = await bitmap.GetPixelsAsync();
            var folder = await StorageFolder.GetFolderFromPathAsync(this.directory);
            var file = await folder.CreateFileAsync(name + ".png", CreationCollisionOption.ReplaceExisting);
            using (var stream = await file.OpenAsync(FileAccessMode.ReadWrite))
            {
                var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
                encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96d, 96d, pixels.ToArray());
                await encoder.FlushAsync();
            }
        }

        internal async Task CloseWithModalAsync(string action = "SecondaryButton")
        {
            // Closing is started but not awaited, so a modal raised during the close can still be
            // found and answered.
            var closing = this.owner.CloseDocumentsAsync();
            await this.settle();
            if (!closing.IsCompleted)
            {
                ContentDialog dialog = null;
                // Polls up to 40 times at 100 ms, about 4 seconds. The loop stops early once a
                // dialog is found or the close finishes without one.
                for (var i = 0; i < 40 && dialog == null && !closing.IsCompleted; i++)
                {
                    // Includes each popup's own child as well as its descendants, so a dialog that
                    // is itself the popup content is matched.
                    dialog = VisualTreeHelper.GetOpenPopupsForXamlRoot(this.owner.root.XamlRoot)
                        .SelectMany(p => MainWindow.Descendants(p.Child).Prepend(p.Child))
                        .OfType<ContentDialog>()
                        .FirstOrDefault();
                    if (dialog == null) await Task.Delay(100);
                }
                if (dialog != null) MainWindow.InvokeDialogButton(dialog, action);
                else if (!closing.IsCompleted) throw new InvalidOperationException("Expected close modal was not observed within bounded wait.");
            }
            await closing;
            await this.settle();
        }

        internal async Task OpenToolAsync(string id)
        {
            // The flag is set only for the ShowTool call and cleared in finally even if ShowTool
            // throws. First throws if no catalog tool has the id.
            this.owner.openingEmptyInput = true;
            try
            {
                this.owner.ShowTool(ToolCatalog.All.First(t => t.Id == id));
            }
            finally
            {
                this.owner.openingEmptyInput = false;
            }
            await this.settle();
        }
    }

    private sealed class RestartReasonFilter
    {
        public List<MainWindow.RestartWork> work;
        public RestartReasonFilter() { }
        /// <summary>
        /// Compares against the first work item's Reason only, so the list must not be empty.
        /// </summary>
        internal bool Matches(TextBlock t) => t.Text == this.work[0].Reason;
    }

    private sealed class SmokeRun
    {
        public List<string> report;
        public string output;
        public MainWindow window;
        public SmokeRun() { }

        internal void Check(bool pass, string label)
        {
            // Fails fast, so the report only ever holds labels that passed.
            if (!pass) throw new InvalidOperationException(label);
            this.report.Add("PASS " + label);
        }

        internal async Task SnapshotAsync(string name)
        {
            // Captures the whole window root into the run's output folder, in the same PNG format
            // as SaveSnapshotAsync.
            var bitmap = new RenderTargetBitmap();
            await bitmap.RenderAsync(this.window.root);
            var pixels = await bitmap.GetPixelsAsync();
            var folder = await StorageFolder.GetFolderFromPathAsync(this.output);
            var file = await folder.CreateFileAsync(name + ".png", CreationCollisionOption.ReplaceExisting);
            using (var stream = await file.OpenAsync(FileAccessMode.ReadWrite))
            {
                var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
                encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96d, 96d, pixels.ToArray());
                await encoder.FlushAsync();
            }
        }

        internal async Task OpenReaderAsync(Button button, string expected)
        {
            MainWindow.InvokeButton(button);
            // Waits up to 150 × 100 ms, about 15 seconds. While the reader is null, the
            // null-conditional makes the comparison fail, so polling continues.
            for (var i = 0; i < 150 && this.window.pdfReader?.ReaderSource != expected; i++) await Task.Delay(100);
            this.Check(this.window.pdfReader?.Visible == true && this.window.pdfReader.ReaderSource == expected, "GARNOTIA reader opens exact output " + Path.GetFileName(expected));
        }
    }

    private sealed class PrintDialogCheck
    {
        public string second;
        public bool printChecked;
        public string printFailure;
        public SmokeRun run;
        public PrintDialogCheck() { }

        internal async Task VerifyAsync(ContentDialog dialog)
        {
            try
            {
                // Polls up to 30 × 100 ms, about 3 seconds, for a TextBlock showing only the file
                // name of second. Layout is forced on each pass so the dialog's content is
                // rebuilt.
                for (var i = 0; i < 30 && !MainWindow.Descendants(dialog).OfType<TextBlock>().Any(t => t.Text == Path.GetFileName(this.second)); i++)
                {
                    dialog.UpdateLayout();
                    await Task.Delay(100);
                }
                this.run.Check(MainWindow.Descendants(dialog).OfType<TextBlock>().Any(t => t.Text == Path.GetFileName(this.second)), "print dialog receives selected second result");
                this.printChecked = true;
            }
            catch (InvalidOperationException error)
            {
                // A failed check is kept as a message rather than rethrown, and printChecked stays
                // false.
                this.printFailure = error.Message;
            }
            finally
            {
                // Hides the dialog whether the check passed or failed, so the awaiting caller is
                // not left blocked.
                dialog.Hide();
            }
        }
    }
}
