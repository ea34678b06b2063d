/*
 * Drives the printer dialogs of the running app through scripted scenarios and records each
 * outcome as a named check plus a screenshot. The reader scenario confirms that the print dialog
 * names the active file. StatusDialogScope takes one send dialog through sending, resize, queued,
 * a settings change, failure, cancellation and blocked-submit states. It does this by swapping the
 * owner's auditPrintWorker and auditPrintStatus between steps. VirtualPrintScope and
 * VirtualTargetScope open a PDF from a stored path as a Windows.Data.Pdf document.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Windowing;
using Microsoft.Win32;
using System.Buffers;
using System.IO.Compression;
using System.Net.Sockets;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using Windows.Data.Pdf;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT;
using WinRT.Interop;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Microsoft.UI.Xaml.Window
{
    private sealed partial class PrinterScenario
    {
        /// <summary>
        /// Waits 200 ms, then passes only if some TextBlock in the dialog's visual tree shows the
        /// active source's file name. It saves a "reader-active-print" capture and closes the
        /// dialog.
        /// </summary>
        internal async System.Threading.Tasks.Task InspectReaderPrintDialogAsync(Microsoft.UI.Xaml.Controls.ContentDialog dialog)
        {
            await System.Threading.Tasks.Task.Delay(200);
            MainWindow.SelfTest audit = test;
            System.Collections.Generic.IEnumerable<Microsoft.UI.Xaml.Controls.TextBlock> textBlocks = System.Linq.Enumerable.OfType<Microsoft.UI.Xaml.Controls.TextBlock>(MainWindow.Descendants(dialog));
            // The match compares against the file name alone, not the full path.
            System.Func<Microsoft.UI.Xaml.Controls.TextBlock, bool> matchesSource = (Microsoft.UI.Xaml.Controls.TextBlock t) => t.Text == System.IO.Path.GetFileName(source);
            audit.Check(System.Linq.Enumerable.Any<Microsoft.UI.Xaml.Controls.TextBlock>(textBlocks, matchesSource), "menu/keyboard route targets active reader identity");
            await test.CaptureAsync(dialog, "reader-active-print");
            dialog.Hide();
        }
    }

    /// <summary>
    /// Holds the path of a generated PDF and the token source to cancel while that output is
    /// produced.
    /// </summary>
    private sealed class VirtualPrintScope
    {
        public string virtualOutput;
        public System.Threading.CancellationTokenSource during;

        /// <summary>
        /// Resolves virtualOutput to a StorageFile and loads it as a PdfDocument, so the path must
        /// point to an existing PDF.
        /// </summary>
        internal async System.Threading.Tasks.Task<Windows.Data.Pdf.PdfDocument> OpenOutputAsync()
        {
            Windows.Storage.StorageFile file = await Windows.Storage.StorageFile.GetFileFromPathAsync(virtualOutput);
            return await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file);
        }

        /// <summary>
        /// Cancels only once progress reaches 1 or more, so 0 leaves the operation running and 1 or
        /// 5 cancel it.
        /// </summary>
        internal void CancelOnProgress(int n)
        {
            if (!(n < 1))
                during.Cancel();
        }
    }

    /// <summary>
    /// Same loading pattern as VirtualPrintScope, but for a target path with no cancellation.
    /// </summary>
    private sealed class VirtualTargetScope
    {
        public string target;

        internal async System.Threading.Tasks.Task<Windows.Data.Pdf.PdfDocument> OpenTargetAsync()
        {
            Windows.Storage.StorageFile file = await Windows.Storage.StorageFile.GetFileFromPathAsync(target);
            return await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file);
        }
    }

    /// <summary>
    /// Runs the send-status scenario at one window width. The fixture supplies the check recorder,
    /// the captures and the owner window whose print hooks are swapped.
    /// </summary>
    private sealed class StatusDialogScope
    {
        public int width;
        public MainWindow.PrinterScenario fixture;

        internal async System.Threading.Tasks.Task InspectDialogAsync(Microsoft.UI.Xaml.Controls.ContentDialog dialog)
        {
            // The probe shares this scope and the dialog, and it later stores the located buttons,
            // the status text, the call count and the completion source.
            MainWindow.PrintSendDialogProbe scope = new MainWindow.PrintSendDialogProbe();
            scope.scope = this;
            scope.dialog = dialog;
            // The 1.2 s pause and UpdateLayout let the dialog build its visual tree before
            // controls are searched for.
            await System.Threading.Tasks.Task.Delay(1200);
            scope.dialog.UpdateLayout();
            // Only the 480 width also tests enlarged text; each TextBlock grows by half, so 14 pt
            // becomes 21 pt, before layout is refreshed.
            if (width == 480)
            {
                foreach (Microsoft.UI.Xaml.Controls.TextBlock text in System.Linq.Enumerable.OfType<Microsoft.UI.Xaml.Controls.TextBlock>(MainWindow.Descendants(scope.dialog)))
                    text.FontSize *= 1.5;
                scope.dialog.UpdateLayout();
                await System.Threading.Tasks.Task.Delay(200);
            }

            // These lookups use First, so a missing button or status block throws instead of
            // recording a failed check.
            scope.submit = System.Linq.Enumerable.First<Microsoft.UI.Xaml.Controls.Button>(System.Linq.Enumerable.OfType<Microsoft.UI.Xaml.Controls.Button>(MainWindow.Descendants(scope.dialog)), (Microsoft.UI.Xaml.Controls.Button b) => Microsoft.UI.Xaml.Automation.AutomationProperties.GetName(b) == "Cetak dokumen");
            scope.cancel = System.Linq.Enumerable.First<Microsoft.UI.Xaml.Controls.Button>(System.Linq.Enumerable.OfType<Microsoft.UI.Xaml.Controls.Button>(MainWindow.Descendants(scope.dialog)), (Microsoft.UI.Xaml.Controls.Button b) => object.Equals(b.Content, "Batal"));
            scope.status = System.Linq.Enumerable.First<Microsoft.UI.Xaml.Controls.TextBlock>(System.Linq.Enumerable.OfType<Microsoft.UI.Xaml.Controls.TextBlock>(MainWindow.Descendants(scope.dialog)), (Microsoft.UI.Xaml.Controls.TextBlock t) => Microsoft.UI.Xaml.Automation.AutomationProperties.GetName(t) == "Status pengiriman cetak");
            // Expects the warning text as an ordinal substring of some TextBlock, with the width
            // in the check label.
            fixture.test.Check(System.Linq.Enumerable.Any<Microsoft.UI.Xaml.Controls.TextBlock>(System.Linq.Enumerable.OfType<Microsoft.UI.Xaml.Controls.TextBlock>(MainWindow.Descendants(scope.dialog)), (Microsoft.UI.Xaml.Controls.TextBlock t) => t.Text.Contains("Keterjangkauan belum diverifikasi", System.StringComparison.Ordinal)), "visible unverified connection warning " + width);

            // The counter and completion source are reset before the worker is installed, so every
            // send the dialog makes is counted from zero against a fresh pending result.
            scope.calls = 0;
            scope.completion = new System.Threading.Tasks.TaskCompletionSource<int>();
            fixture.test.owner.auditPrintWorker = scope.SendAndWait;
            // WaitFor polls a probe predicate, and its boolean feeds a check instead of aborting
            // the scenario.
            bool prepared = await MainWindow.WaitFor(scope.IsSubmitEnabled);
            fixture.test.Check(prepared, "print preparation completed before simulated submit " + width);

            MainWindow.InvokeButton(scope.submit);
            bool sending = await MainWindow.WaitFor(scope.IsSending);
            fixture.test.Check(sending, "sending appears immediately " + width);
            scope.CheckFooterVisible("sending");
            await fixture.test.CaptureAsync(scope.dialog, "sending-" + width);
            // Exactly one worker call is expected while submit is disabled and cancel stays
            // available.
            fixture.test.Check(!scope.submit.IsEnabled && scope.cancel.IsEnabled && scope.calls == 1, "sending prevents duplicate submission and allows cancel " + width);

            // Resizes while the send is still pending; width 1100 shrinks to 760×580, while 480
            // stays 480×580.
            fixture.test.owner.AppWindow.Resize(new Windows.Graphics.SizeInt32((width == 1100) ? 760 : width, 580));
            await System.Threading.Tasks.Task.Delay(300);
            scope.CheckFooterVisible("resized sending");
            await fixture.test.CaptureAsync(scope.dialog, "resized-sending-" + width);

            // Resolving the pending completion with 42 is the step after which the dialog is
            // expected to reach its queued state.
            scope.completion.SetResult(42);
            bool queued = await MainWindow.WaitFor(scope.IsQueued);
            fixture.test.Check(queued, "simulated queue acceptance restores explicit print-again action " + width);
            scope.CheckFooterVisible("queued");
            await fixture.test.CaptureAsync(scope.dialog, "queued-" + width);

            // Changing the copies NumberBox to 2 must leave the queued status text unchanged and
            // the call count at 1.
            string queuedStatus = scope.status.Text;
            Microsoft.UI.Xaml.Controls.NumberBox numberBox = System.Linq.Enumerable.First<Microsoft.UI.Xaml.Controls.NumberBox>(System.Linq.Enumerable.OfType<Microsoft.UI.Xaml.Controls.NumberBox>(MainWindow.Descendants(scope.dialog)));
            numberBox.Value = 2.0;
            await System.Threading.Tasks.Task.Delay(300);
            fixture.test.Check(scope.status.Text == queuedStatus && scope.calls == 1, "preview/settings preserve terminal result and do not resend " + width);

            // A retry through the failing worker must raise the count to 2 and keep the marker
            // string out of the visible status.
            fixture.test.owner.auditPrintWorker = scope.SendFailing;
            MainWindow.InvokeButton(scope.submit);
            bool failed = await MainWindow.WaitFor(scope.IsFailed);
            fixture.test.Check(failed, "explicit retry simulated safe failure restores action " + width);
            fixture.test.Check(!scope.status.Text.Contains("SYNTHETIC_PRIVATE_VALUE", System.StringComparison.Ordinal) && scope.calls == 2, "safe failure reason and exactly one explicit retry " + width);
            scope.CheckFooterVisible("error");
            await fixture.test.CaptureAsync(scope.dialog, "error-" + width);

            // The third worker stays busy until cancelled. Pressing cancel must restore retry, and
            // the count must stay at 3 with no automatic resend.
            fixture.test.owner.auditPrintWorker = scope.SendUntilCancelled;
            MainWindow.InvokeButton(scope.submit);
            bool retrying = await MainWindow.WaitFor(scope.IsSendingLocked);
            fixture.test.Check(retrying, "explicit retry starts simulated cancellable sending " + width);
            MainWindow.InvokeButton(scope.cancel);
            bool cancelled = await MainWindow.WaitFor(scope.IsCancelled);
            fixture.test.Check(cancelled, "simulated cancellation visible and retry restored " + width);
            scope.CheckFooterVisible("cancel");
            await fixture.test.CaptureAsync(scope.dialog, "cancel-" + width);
            fixture.test.Check(scope.calls == 3, "no automatic resend after cancel " + width);

            // The worker is cleared and a status from PrintDevice.WindowsStatus(128) is installed.
            // Setting copies back to 1 gives the dialog a change to react to.
            fixture.test.owner.auditPrintWorker = null;
            fixture.test.owner.auditPrintStatus = PrintDevice.WindowsStatus(128);
            numberBox.Value = 1.0;
            await System.Threading.Tasks.Task.Delay(300);
            bool offlineShown;
            // The offline notice is searched for only when submit is disabled, so an enabled
            // submit fails the check directly.
            if (!scope.submit.IsEnabled)
            {
                System.Func<Microsoft.UI.Xaml.Controls.TextBlock, bool> isOfflineNotice = fixture.test.IsOfflineNoticeVisible;
                offlineShown = System.Linq.Enumerable.Any<Microsoft.UI.Xaml.Controls.TextBlock>(System.Linq.Enumerable.OfType<Microsoft.UI.Xaml.Controls.TextBlock>(MainWindow.Descendants(scope.dialog)), isOfflineNotice);
            }
            else
                offlineShown = false;
            fixture.test.Check(offlineShown, "simulated Windows offline blocks submit with visible action " + width);
            scope.CheckFooterVisible("offline plus retained cancel");
            await fixture.test.CaptureAsync(scope.dialog, "offline-simulated-" + width);
            // The simulated status is cleared before the dialog closes, so it does not carry over
            // into later checks on the owner.
            fixture.test.owner.auditPrintStatus = null;
            scope.dialog.Hide();
        }
    }
}
