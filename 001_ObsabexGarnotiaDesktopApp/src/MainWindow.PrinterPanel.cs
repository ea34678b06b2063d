/*
 * Drives the print dialog's printer and preview controls. Choosing a printer loads its device on a
 * background thread, fills the paper list and sets the orientation, color and duplex controls from
 * the driver's values. It then re-renders the preview. A generation counter drops device loads
 * that a newer selection has overtaken, and the refreshing flag stays raised while controls are
 * set by code. While a job is being sent, closing the dialog, pressing Escape or using the close
 * button cancels the send instead of hiding the dialog.
 */
namespace Obsabex.Garnotia.Desktop.App;

using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

internal sealed partial class MainWindow
{
    sealed partial class PrintDialogState
    {
        internal async Task RefreshPrinter()
        {
            if (this.sending) return;
            // Captures this selection's generation. A later selection arriving during the await
            // below moves the counter on, so this call's result is discarded.
            var printerTicket = ++this.printerGeneration;
            var ticket = ++this.version;
            this.refreshing = true;
            this.SetSubmitEnabled(false);
            // The old device is released before loading starts, so device stays null until the new
            // one is ready and PrintPreferences returns early meanwhile.
            this.device?.Dispose();
            this.device = null;
            try
            {
                if (this.printers!.SelectedItem is not string name) return;
                // Opening the driver runs on the thread pool so the UI thread is not blocked.
                var candidate = await Task.Run(() => new PrintDevice(name));
                // For example, the user picks printer A (generation 1) and then B (generation 2).
                // A's load finishes late, sees 1 != 2 and disposes its device instead of replacing
                // B's.
                if (printerTicket != this.printerGeneration)
                {
                    candidate.Dispose();
                    return;
                }
                this.device = candidate;
                this.papers!.Items.Clear();
                foreach (var paper in this.device.Papers)
                    this.papers.Items.Add(paper);
                // Selects the driver's current paper, or falls back to the first listed paper when
                // its id is not found.
                this.papers.SelectedItem = this.device.Papers.FirstOrDefault(p => p.Id == this.device.PaperId) ?? this.device.Papers[0];
                this.orientation!.SelectedIndex = this.device.Orientation == 2 ? 1 : 0;
                this.color!.IsChecked = this.device.ColorMode == 2;
                // Maps the driver's duplex mode onto the three list entries: 1 goes to index 0 and
                // 3 to index 2. Any value outside 1 to 3 is clamped, so 0 also gives 0.
                this.duplex!.SelectedIndex = Math.Clamp(this.device.DuplexMode - 1, 0, 2);
                this.color.Visibility = this.device.Color ? Visibility.Visible : Visibility.Collapsed;
                this.duplex.Visibility = this.device.Duplex ? Visibility.Visible : Visibility.Collapsed;
                this.orientation.IsEnabled = this.device.Landscape;
            }
            catch (Exception error)
            {
                LocalDiagnostics.Record("print-printer", error);
                if (printerTicket == this.printerGeneration)
                    this.notice!.Text = "Printer atau driver tidak dapat diakses. Pilih printer lain.";
            }
            finally
            {
                // Only the newest call clears refreshing and renders. A stale call leaves both to
                // the call that superseded it.
                if (printerTicket == this.printerGeneration)
                {
                    this.refreshing = false;
                    await this.RenderPreviewAsync();
                }
            }
        }

        internal async void PrintPrinter(object _, SelectionChangedEventArgs a) => await this.RefreshPrinter();

        internal async void PrintPaper(object _, SelectionChangedEventArgs a)
        {
            // The custom entry is shown only for the third selection option. The cursor goes back
            // to the first preview page because the page set may have changed.
            this.custom!.Visibility = this.selection!.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
            this.cursor = 0;
            await this.RenderPreviewAsync();
        }

        internal async void PrintCustom(object _, TextChangedEventArgs a) => await this.RenderPreviewAsync();
        internal async void PrintNumber(NumberBox _, NumberBoxValueChangedEventArgs a) => await this.RenderPreviewAsync();
        internal async void PrintOption(object _, RoutedEventArgs a) => await this.RenderPreviewAsync();

        /// <summary>
        /// Steps the preview page by one, and the render reads the new cursor.
        /// </summary>
        internal async void PrintBefore(object _, RoutedEventArgs a) { this.cursor--; await this.RenderPreviewAsync(); }
        internal async void PrintAfter(object _, RoutedEventArgs a) { this.cursor++; await this.RenderPreviewAsync(); }

        internal async void PrintPreferences(object _, RoutedEventArgs a)
        {
            if (this.device == null || this.sending) return;
            try
            {
                // Passes the owner window's handle to the driver's preferences dialog.
                this.device.Preferences(WinRT.Interop.WindowNative.GetWindowHandle(this.printerSource.owner));
                // Raised while the controls are synced to the driver's changed settings. RenderPreviewAsync
                // then runs once after the finally clears it.
                this.refreshing = true;
                this.papers!.SelectedItem = this.device.Papers.FirstOrDefault(p => p.Id == this.device.PaperId) ?? this.device.Papers[0];
                this.orientation!.SelectedIndex = this.device.Orientation == 2 ? 1 : 0;
                this.color!.IsChecked = this.device.ColorMode == 2;
                this.duplex!.SelectedIndex = Math.Clamp(this.device.DuplexMode - 1, 0, 2);
            }
            catch (Exception error)
            {
                LocalDiagnostics.Record("print-preferences", error);
                this.notice!.Text = "Preferensi driver tidak dapat dibuka.";
            }
            finally { this.refreshing = false; }
            // Renders even after a failure, so the preview matches whatever the controls now show.
            await this.RenderPreviewAsync();
        }

        internal void CancelSend()
        {
            this.cancellation?.Cancel();
            this.jobNotice!.Text = "Membatalkan pengiriman… Tunggu hasil sebelum mencoba lagi.";
        }

        internal void PrintClosing(ContentDialog a, ContentDialogClosingEventArgs args)
        {
            if (this.sending)
            {
                // Keeps the dialog open until the send finishes; the close request only asks it to
                // cancel.
                args.Cancel = true;
                this.CancelSend();
            }
        }

        internal void PrintClose(object a, RoutedEventArgs b)
        {
            if (this.sending) this.CancelSend(); else this.dialog!.Hide();
        }

        internal void PrintKey(object a, KeyRoutedEventArgs args)
        {
            if (args.Key == Windows.System.VirtualKey.Escape)
            {
                args.Handled = true;
                if (this.sending) this.CancelSend(); else this.dialog!.Hide();
            }
        }

        internal async void PrintOpened(ContentDialog _, ContentDialogOpenedEventArgs a)
        {
            // Runs the owner's optional hook on the dialog once it is shown.
            if (this.printerSource.owner.auditPrintDialog is not null)
                await this.printerSource.owner.auditPrintDialog(this.dialog!);
        }
    }
}
