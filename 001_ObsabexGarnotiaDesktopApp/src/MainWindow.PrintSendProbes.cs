/*
 * Fake send delegates and a layout walkthrough for the print-send dialog. PrintSendDialogProbe
 * keeps the dialog's controls and three send delegates that bump one shared call counter: one
 * reports progress and waits on a completion source that the test resolves, one throws, and one
 * hangs until cancelled. Its Is* predicates then read the submit button and the status prefix to
 * tell which state the dialog reached. DialogLayoutCheck drives a shown dialog at one width,
 * checking its bounds, the source-file lock and range validation, and captures screenshots along
 * the way.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
namespace Obsabex.Garnotia.Desktop.App;
internal sealed partial class MainWindow
{
sealed class PrintSendDialogProbe
{
public Microsoft.UI.Xaml.Controls.ContentDialog dialog;
public Microsoft.UI.Xaml.Controls.Button submit;
public Microsoft.UI.Xaml.Controls.Button cancel;
public Microsoft.UI.Xaml.Controls.TextBlock status;
/// <summary>
/// Each Send* method bumps this before doing anything else, so tests can count send attempts even
/// when the send throws.
/// </summary>
public int calls;
/// <summary>
/// SendAndWait returns this task directly, so the send stays pending until the test sets a result
/// or exception on it.
/// </summary>
public System.Threading.Tasks.TaskCompletionSource<int> completion;
public StatusDialogScope scope;
internal void
CheckFooterVisible(string state)
{
    // Forces a layout pass first, so the visibility checks measure current sizes rather than sizes
    // from before the last state change.
    dialog.UpdateLayout();
    scope.fixture.test.Check(scope.fixture.test.IsFullyVisible(submit) && scope.fixture.test.IsFullyVisible(cancel) && scope.fixture.test.IsFullyVisible(status),
        $"footer buttons and full status inside actual root/scroll viewport {scope.width} {state}");
}

internal Task<int>
SendAndWait(PrintWorker.Request request, Action<int> progress, CancellationToken token)
{
    int count = calls;
    calls = count + 1;
    // Reports progress before returning, so the dialog can show its sending state while the
    // returned task is still pending.
    progress(1);
    return completion.Task;
}

internal bool
IsSubmitEnabled()
{
    return submit.IsEnabled;
}

internal bool
IsSending()
{
    return status.Text.StartsWith("Mengirim", StringComparison.Ordinal);
}

internal bool
IsQueued()
{
    // Both conditions must hold: the status prefix alone does not count while submit is still
    // disabled.
    return status.Text.StartsWith("Diterima antrean Windows",
                                  StringComparison.Ordinal)
        && submit.IsEnabled;
}

internal Task<int>
SendFailing(PrintWorker.Request request, Action<int> progress, CancellationToken token)
{
    int count = calls;
    calls = count + 1;
    // Throws synchronously instead of returning a faulted task, after the call has been counted.
    throw new InvalidOperationException("SYNTHETIC_PRIVATE_VALUE");
}

internal bool
IsFailed()
{
    return status.Text.StartsWith("Gagal:", StringComparison.Ordinal)
        && submit.IsEnabled;
}

internal async Task<int> SendUntilCancelled(PrintWorker.Request _, Action<int> progress, CancellationToken token)
{
    int count = calls;
    calls = count + 1;
    // An infinite delay that ends only when the token is cancelled, and that ending throws
    // TaskCanceledException.
    await Task.Delay(-1, token);
    return 0;
}

internal bool
IsSendingLocked()
{
    // Unlike IsSending, this also requires submit to be disabled, so input must be locked during
    // the send.
    return !submit.IsEnabled && status.Text.StartsWith("Mengirim",
                                                       StringComparison.Ordinal);
}

internal bool
IsCancelled()
{
    return status.Text.StartsWith("Dibatalkan", StringComparison.Ordinal)
        && submit.IsEnabled;
}
}

sealed class DialogLayoutCheck
{
public int width;
public PrinterScenario harness;
internal async Task
RunAsync(Microsoft.UI.Xaml.Controls.ContentDialog dialog)
{
    // Fixed wait for the dialog to open and finish its first layout before anything is measured.
    await Task.Delay(1200);
    dialog.UpdateLayout();
    // Only the 480 width run enlarges every TextBlock by 1.5x, so the height bound is checked with
    // larger text as well.
    if (width == 480)
    {
        foreach (var text in Descendants(dialog).OfType<Microsoft.UI.Xaml.Controls.TextBlock>())
            text.FontSize *= 1.5;
        dialog.UpdateLayout();
    }
    // Content must leave at least 80 pixels of the XAML root height free; for example, a 720-high
    // root allows at most 640.
    harness.test.Check(((FrameworkElement)dialog.Content).ActualHeight <=
                    dialog.XamlRoot.Size.Height - 80,
                "dialog bounded at width " + width);
    bool writeRejected = false;
    try
    {
        // Opening the source for write while sharing read/write is expected to fail with
        // IOException while the dialog holds the file; a successful open fails the check.
        using var denied = new FileStream(harness.source, FileMode.Open,
            FileAccess.Write, FileShare.ReadWrite);
    }
    catch (IOException)
    {
        writeRejected = true;
    }
    harness.test.Check(writeRejected,
                "source modification blocked while print identity locked " + width);
    var controls = Descendants(dialog).OfType<Microsoft.UI.Xaml.Controls.ComboBox>().ToArray();
    var range = controls.First(c => Equals(c.Header, "Halaman"));
    // Selects the third page option, then types '0' into the custom range box, which must leave
    // submit disabled before '1' is entered.
    range.SelectedIndex = 2;
    var custom = Descendants(dialog).OfType<Microsoft.UI.Xaml.Controls.TextBox>()
        .First(c => c.PlaceholderText == "Contoh: 1, 3–5");
    custom.Text = "0";
    await Task.Delay(200);
    harness.test.Check(!dialog.IsPrimaryButtonEnabled,
                "invalid range disables submit " + width);
    custom.Text = "1";
    await Task.Delay(300);
    await harness.test.CaptureAsync(dialog, "dialog-" + width);
    range.SelectedIndex = 1;
    await Task.Delay(300);
    harness.test.Check(range.SelectedIndex == 1,
                "current selection available " + width);
    var settingsScroll = Descendants(dialog).OfType<Microsoft.UI.Xaml.Controls.ScrollViewer>()
        .First(v => v.Content is Microsoft.UI.Xaml.Controls.StackPanel);
    // Scrolls to the bottom before expanding and again after, because expanding adds height and
    // moves the bottom.
    settingsScroll.ChangeView(null, settingsScroll.ScrollableHeight, null, true);
    await Task.Delay(200);
    Descendants(dialog)
        .OfType<Microsoft.UI.Xaml.Controls.Expander>()
        .First(e => Equals(e.Header, "Pengaturan lanjutan"))
        .IsExpanded = true;
    await Task.Delay(200);
    settingsScroll.ChangeView(null, settingsScroll.ScrollableHeight, null, true);
    await harness.test.CaptureAsync(dialog, "advanced-" + width);
    dialog.Hide();
}
}
}
