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
    private sealed partial class jh
    {
        internal async System.Threading.Tasks.Task eac(Microsoft.UI.Xaml.Controls.ContentDialog dialog)
        {
            // The delay runs before the dialog's text blocks are searched.
            await System.Threading.Tasks.Task.Delay(200);
            MainWindow.jg audit = dzz;
            System.Collections.Generic.IEnumerable<Microsoft.UI.Xaml.Controls.TextBlock> textBlocks = System.Linq.Enumerable.OfType<Microsoft.UI.Xaml.Controls.TextBlock>((System.Collections.IEnumerable)MainWindow.ays(dialog));
            System.Func<Microsoft.UI.Xaml.Controls.TextBlock, bool> matchesSource = eaa;
            if ((object)matchesSource == null)
            {
                // The match compares against the file name alone, not the full path. The delegate
                // is built once and cached in eaa, then reused on later calls.
                matchesSource = eaa = new System.Func<Microsoft.UI.Xaml.Controls.TextBlock, bool>((Microsoft.UI.Xaml.Controls.TextBlock t) => t.Text == System.IO.Path.GetFileName(source));
            }
            audit.dzs(System.Linq.Enumerable.Any<Microsoft.UI.Xaml.Controls.TextBlock>(textBlocks, matchesSource), "menu/keyboard route targets active reader identity");
            await dzz.dzt(dialog, "reader-active-print");
            dialog.Hide();
        }
    }

    private sealed class ji
    {
        public string virtualOutput;
        public System.Threading.CancellationTokenSource during;

        internal async System.Threading.Tasks.Task<Windows.Data.Pdf.PdfDocument> eae()
        {
            Windows.Storage.StorageFile file = await Windows.Storage.StorageFile.GetFileFromPathAsync(virtualOutput);
            return await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file);
        }

        internal void eaf(int n)
        {
            // Only a positive count cancels the token; zero or a negative count leaves the
            // operation running.
            if (!(n < 1))
                during.Cancel();
        }
    }

    private sealed class jj
    {
        public string target;

        internal async System.Threading.Tasks.Task<Windows.Data.Pdf.PdfDocument> eag()
        {
            Windows.Storage.StorageFile file = await Windows.Storage.StorageFile.GetFileFromPathAsync(target);
            return await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file);
        }
    }

    private sealed class jk
    {
        public int width;
        public MainWindow.jh eah;

        internal async System.Threading.Tasks.Task eai(Microsoft.UI.Xaml.Controls.ContentDialog dialog)
        {
            MainWindow.jl scope = new MainWindow.jl();
            scope.eaj = this;
            scope.dialog = dialog;
            await System.Threading.Tasks.Task.Delay(1200);
            scope.dialog.UpdateLayout();
            // Only at width 480 are all text blocks scaled by 1.5, so a 14-point block becomes 21.
            // This checks the narrow layout under larger text.
            if (width == 480)
            {
                foreach (Microsoft.UI.Xaml.Controls.TextBlock text in System.Linq.Enumerable.OfType<Microsoft.UI.Xaml.Controls.TextBlock>(MainWindow.ays(scope.dialog)))
                    text.FontSize *= 1.5;
                scope.dialog.UpdateLayout();
                await System.Threading.Tasks.Task.Delay(200);
            }

            // First throws if no element matches. A renamed automation name or label stops the run
            // here instead of yielding a null control.
            scope.submit = System.Linq.Enumerable.First<Microsoft.UI.Xaml.Controls.Button>(System.Linq.Enumerable.OfType<Microsoft.UI.Xaml.Controls.Button>(MainWindow.ays(scope.dialog)), (Microsoft.UI.Xaml.Controls.Button b) => Microsoft.UI.Xaml.Automation.AutomationProperties.GetName(b) == "Cetak dokumen");
            scope.cancel = System.Linq.Enumerable.First<Microsoft.UI.Xaml.Controls.Button>(System.Linq.Enumerable.OfType<Microsoft.UI.Xaml.Controls.Button>(MainWindow.ays(scope.dialog)), (Microsoft.UI.Xaml.Controls.Button b) => object.Equals(b.Content, "Batal"));
            scope.status = System.Linq.Enumerable.First<Microsoft.UI.Xaml.Controls.TextBlock>(System.Linq.Enumerable.OfType<Microsoft.UI.Xaml.Controls.TextBlock>(MainWindow.ays(scope.dialog)), (Microsoft.UI.Xaml.Controls.TextBlock t) => Microsoft.UI.Xaml.Automation.AutomationProperties.GetName(t) == "Status pengiriman cetak");
            eah.dzz.dzs(System.Linq.Enumerable.Any<Microsoft.UI.Xaml.Controls.TextBlock>(System.Linq.Enumerable.OfType<Microsoft.UI.Xaml.Controls.TextBlock>(MainWindow.ays(scope.dialog)), (Microsoft.UI.Xaml.Controls.TextBlock t) => t.Text.Contains("Keterjangkauan belum diverifikasi", System.StringComparison.Ordinal)), "visible unverified connection warning " + width);

            // The call counter and completion source are reset before the worker is installed.
            // Later checks expect exactly 1, 2 and then 3 calls counted from this point.
            scope.calls = 0;
            scope.completion = new System.Threading.Tasks.TaskCompletionSource<int>();
            eah.dzz.dzq.auditPrintWorker = scope.eal;
            bool prepared = await MainWindow.ayu(scope.eam);
            eah.dzz.dzs(prepared, "print preparation completed before simulated submit " + width);

            MainWindow.ayt(scope.submit);
            bool sending = await MainWindow.ayu(scope.ean);
            eah.dzz.dzs(sending, "sending appears immediately " + width);
            scope.eak("sending");
            await eah.dzz.dzt(scope.dialog, "sending-" + width);
            eah.dzz.dzs(!scope.submit.IsEnabled && scope.cancel.IsEnabled && scope.calls == 1, "sending prevents duplicate submission and allows cancel " + width);

            // At width 1100 the window shrinks to 760 while a send is in flight. Any other width
            // keeps its own value, and the height is always 580.
            eah.dzz.dzq.AppWindow.Resize(new Windows.Graphics.SizeInt32((width == 1100) ? 760 : width, 580));
            await System.Threading.Tasks.Task.Delay(300);
            scope.eak("resized sending");
            await eah.dzz.dzt(scope.dialog, "resized-sending-" + width);

            // This is the only SetResult on this source. A second call would throw, so each run
            // needs the fresh source created above.
            scope.completion.SetResult(42);
            bool queued = await MainWindow.ayu(scope.eao);
            eah.dzz.dzs(queued, "simulated queue acceptance restores explicit print-again action " + width);
            scope.eak("queued");
            await eah.dzz.dzt(scope.dialog, "queued-" + width);

            // The status is captured before the copy count changes. Changing settings after a
            // final result must leave the text unchanged and add no call.
            string queuedStatus = scope.status.Text;
            Microsoft.UI.Xaml.Controls.NumberBox numberBox = System.Linq.Enumerable.First<Microsoft.UI.Xaml.Controls.NumberBox>(System.Linq.Enumerable.OfType<Microsoft.UI.Xaml.Controls.NumberBox>(MainWindow.ays(scope.dialog)));
            numberBox.Value = 2.0;
            await System.Threading.Tasks.Task.Delay(300);
            eah.dzz.dzs(scope.status.Text == queuedStatus && scope.calls == 1, "preview/settings preserve terminal result and do not resend " + width);

            // The worker is swapped before each submit, so every explicit action maps to exactly
            // one counted call.
            eah.dzz.dzq.auditPrintWorker = scope.eap;
            MainWindow.ayt(scope.submit);
            bool failed = await MainWindow.ayu(scope.eaq);
            eah.dzz.dzs(failed, "explicit retry simulated safe failure restores action " + width);
            eah.dzz.dzs(!scope.status.Text.Contains("SYNTHETIC_PRIVATE_VALUE", System.StringComparison.Ordinal) && scope.calls == 2, "safe failure reason and exactly one explicit retry " + width);
            scope.eak("error");
            await eah.dzz.dzt(scope.dialog, "error-" + width);

            eah.dzz.dzq.auditPrintWorker = scope.ear;
            MainWindow.ayt(scope.submit);
            bool retrying = await MainWindow.ayu(scope.eas);
            eah.dzz.dzs(retrying, "explicit retry starts simulated cancellable sending " + width);
            MainWindow.ayt(scope.cancel);
            bool cancelled = await MainWindow.ayu(scope.eat);
            eah.dzz.dzs(cancelled, "simulated cancellation visible and retry restored " + width);
            scope.eak("cancel");
            await eah.dzz.dzt(scope.dialog, "cancel-" + width);
            eah.dzz.dzs(scope.calls == 3, "no automatic resend after cancel " + width);

            // Clearing the worker and injecting a device status drives the offline state without a
            // real send.
            eah.dzz.dzq.auditPrintWorker = null;
            eah.dzz.dzq.auditPrintStatus = PrintDevice.WindowsStatus(128);
            numberBox.Value = 1.0;
            await System.Threading.Tasks.Task.Delay(300);
            bool offlineShown;
            // The offline notice only counts when submit is also disabled; an enabled submit fails
            // the check by itself.
            if (!scope.submit.IsEnabled)
            {
                System.Func<Microsoft.UI.Xaml.Controls.TextBlock, bool> isOfflineNotice = eah.dzz.dzr;
                if ((object)isOfflineNotice == null)
                {
                    isOfflineNotice = eah.dzz.dzr = (Microsoft.UI.Xaml.Controls.TextBlock t) => t.Text.StartsWith("Windows melaporkan printer offline", System.StringComparison.Ordinal) && eah.dzz.dzu(t);
                }
                offlineShown = System.Linq.Enumerable.Any<Microsoft.UI.Xaml.Controls.TextBlock>(System.Linq.Enumerable.OfType<Microsoft.UI.Xaml.Controls.TextBlock>(MainWindow.ays(scope.dialog)), isOfflineNotice);
            }
            else
                offlineShown = false;
            eah.dzz.dzs(offlineShown, "simulated Windows offline blocks submit with visible action " + width);
            scope.eak("offline plus retained cancel");
            await eah.dzz.dzt(scope.dialog, "offline-simulated-" + width);
            // The injected status is cleared before hiding so it does not carry into later checks.
            eah.dzz.dzq.auditPrintStatus = null;
            scope.dialog.Hide();
        }
    }
}
