/*
 * Drives a print dialog through a scripted sequence of ready, sending, queued, error, cancel and
 * offline states, recording PASS or FAIL checks and saving probes and screenshots at each state.
 * SimulatedPrintAuditScope taps the dialog's buttons and swaps the owner's auditPrintWorker and
 * auditPrintStatus between steps. WindowSizeAuditScope collects check lines and observations,
 * captures PNGs and writes results to its output folder. The steps must run in this order, because
 * each expectation depends on the worker installed before the preceding tap and on the shared
 * calls counter.
 */
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Data.Pdf;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI;
using Windows.UI.ViewManagement;
using WinRT;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    private sealed partial class SimulatedPrintAuditScope
    {
        public WindowSizeAuditScope audit;
        public int calls;
        /// <summary>
        /// Completed with 42 at the sending step, after which the queued check is expected to pass;
        /// SetResult throws if the source is already completed, so one instance can run the flow
        /// only once.
        /// </summary>
        public TaskCompletionSource<int> completion;

        internal async Task auditPrintDialog(ContentDialog dialog)
        {
            // Waits 800 ms before looking up the controls; First throws if the submit button,
            // cancel button or status text cannot be found.
            await Task.Delay(800);
            Button submit = Descendants(dialog).OfType<Button>().First(b => AutomationProperties.GetName(b) == "Cetak dokumen");
            Button cancel = Descendants(dialog).OfType<Button>().First(b => object.Equals(b.Content, "Batal"));
            TextBlock status = Descendants(dialog).OfType<TextBlock>().First(t => AutomationProperties.GetName(t) == "Status pengiriman cetak");
            audit.check(await WaitFor(() => submit.IsEnabled), "Print preparation before simulated submission");
            // If preparation never enabled submit, the failed check is already recorded, so the
            // dialog is closed and the remaining steps are skipped.
            if (!submit.IsEnabled)
            {
                dialog.Hide();
                return;
            }
            // Refreshes layout so that visibility is measured on current sizes, treats an empty
            // status as visible, and saves the state under a "print-simulated-" label.
            async Task expose(string label)
            {
                dialog.UpdateLayout();
                audit.check(audit.owner.IsControlFullyVisible(submit) && audit.owner.IsControlFullyVisible(cancel) && (status.Text.Length == 0 || audit.owner.IsControlFullyVisible(status)), $"Print footer fully visible through ancestors {label}");
                await audit.observeDialog("print-simulated-" + label, dialog);
            }
            await expose("ready");
            TapButton(submit);
            audit.check(await WaitFor(() => status.Text.StartsWith("Mengirim", StringComparison.Ordinal)), "Print sending visible");
            await expose("sending");
            // One worker call and a disabled submit button while sending show that the submission
            // could not be repeated during that time.
            audit.check(calls == 1 && !submit.IsEnabled && cancel.IsEnabled, "Print no duplicate submission while sending");
            completion.SetResult(42);
            audit.check(await WaitFor(() => status.Text.StartsWith("Diterima antrean Windows", StringComparison.Ordinal) && submit.IsEnabled), "Print simulated queue accepted");
            await expose("queued");
            // The next tap now throws, and the check after it requires that the exception message
            // never appears in the status text.
            audit.owner.auditPrintWorker = (_, _, _) =>
                {
                    calls++;
                    throw new InvalidOperationException("SYNTHETIC_PRIVATE_VALUE");
                };
            TapButton(submit);
            audit.check(await WaitFor(() => status.Text.StartsWith("Gagal:", StringComparison.Ordinal) && submit.IsEnabled), "Print simulated failure and retry available");
            audit.check(!status.Text.Contains("SYNTHETIC_PRIVATE_VALUE", StringComparison.Ordinal), "Print simulated error safe text");
            await expose("error");
            // Delay(-1) waits until the token is cancelled, so this submission stays in flight
            // until cancel is tapped.
            audit.owner.auditPrintWorker = async (_, _, token) =>
                {
                    calls++;
                    await Task.Delay(-1, token);
                    return 0;
                };
            TapButton(submit);
            audit.check(await WaitFor(() => !submit.IsEnabled), "Print simulated cancellable submission");
            TapButton(cancel);
            audit.check(await WaitFor(() => status.Text.StartsWith("Dibatalkan", StringComparison.Ordinal) && submit.IsEnabled), "Print simulated cancel visible");
            await expose("cancel");
            // The three taps account for one call each: the first submission, the throwing worker
            // and the cancelled one. A fourth call would mean a retry happened after cancelling.
            audit.check(calls == 3, "Print no automatic retry after cancel");
            // After the printer status is changed, the first NumberBox is edited and the code
            // waits 400 ms, giving the dialog time to react before the check that submit is
            // disabled.
            audit.owner.auditPrintStatus = PrintDevice.WindowsStatus(128);
            Descendants(dialog).OfType<NumberBox>().First().Value = 2;
            await Task.Delay(400);
            audit.check(!submit.IsEnabled, "Print simulated offline blocks submission");
            await expose("offline");
            dialog.Hide();
        }
    }

    private sealed partial class WindowSizeAuditScope
    {
        public List<string> checks;
        public string output;
        public List<object> observations;
        public MainWindow owner;
        public FrameworkElement shell;
        /// <summary>
        /// Each check adds one line to the list, in call order, and save writes these lines to
        /// audit.txt.
        /// </summary>
        internal void check(bool ok, string label) => checks.Add((ok ? "PASS " : "FAIL ") + label);
        internal void save()
        {
            // Each call overwrites both files in output.
            File.WriteAllText(Path.Combine(output, "observations.json"), JsonSerializer.Serialize(observations, WindowAuditJson));
            File.WriteAllLines(Path.Combine(output, "audit.txt"), checks);
        }
        internal async Task settle()
        {
            owner.root.UpdateLayout();
            // Waits 220 ms after the layout pass to give the UI time to render before the next
            // check or capture.
            await Task.Delay(220);
        }
        /// <summary>
        /// Maps the node's local box into shell coordinates. For example, a 100×40 element at
        /// unscaled offset (10,20) in the shell gives Rect(10,20,100,40).
        /// </summary>
        internal Rect bounds(FrameworkElement node) => node.TransformToVisual(shell).TransformBounds(new Rect(0, 0, node.ActualWidth, node.ActualHeight));
        internal async Task capture(string name)
        {
            RenderTargetBitmap bitmap = new();
            // Renders the whole window content, not just the dialog.
            await bitmap.RenderAsync(owner.Content);
            byte[] pixels = (await bitmap.GetPixelsAsync()).ToArray();
            StorageFolder folder = await StorageFolder.GetFolderFromPathAsync(output);
            StorageFile file = await folder.CreateFileAsync(name + ".png", CreationCollisionOption.ReplaceExisting);
            IRandomAccessStream stream = await file.OpenAsync(FileAccessMode.ReadWrite);
            using (stream)
            {
                BitmapEncoder encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
                // Uses the bitmap's pixel size rather than its layout size, with premultiplied
                // BGRA8 data tagged as 96 DPI.
                encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96d, 96d, pixels);
                await encoder.FlushAsync();
            }
        }
        internal void hidePdfReader() => owner.ShowPdfReader(false);
        internal async Task observeDialog(string label, ContentDialog dialog)
        {
            await SaveProbeSurfaceAsync(label, dialog);
            await capture(label);
            // Only the exact ready label from the print flow also records the final-print-ready
            // stage.
            if (label == "print-simulated-ready")
                await RecordStageAsync("final-print-ready");
        }
    }
}
