/*
 * Styles the two action buttons of a content dialog and runs a self-check of the update-completion
 * dialog. StyleDialogButtons waits briefly so the dialog's template parts exist, then finds the
 * buttons by name and reorders, colors and labels them. AuditUpdateCompletionAsync opens the
 * dialog and waits for layout with SettleLayoutAsync. It then finds the dialog among open popups,
 * asserts through RequireCheck, saves a PNG with CaptureElementAsync and writes PASS/FAIL lines to
 * audit.txt. PendingPrintJob counts its runs and returns a task the caller completes itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    private async void StyleDialogButtons(ContentDialog dialog, bool continuePrimary, string action, string dismiss, SizeChangedEventHandler rootSizeChanged)
    {
        root.SizeChanged += rootSizeChanged;
        // The short delay and UpdateLayout let the dialog apply its template, so the named
        // PrimaryButton and CloseButton parts can be found in its descendants.
        await Task.Delay(30);
        dialog.UpdateLayout();
        var buttons = Descendants(dialog).OfType<Button>().ToArray();
        var primaryButton = buttons.FirstOrDefault(b => b.Name == "PrimaryButton");
        var closeButton = buttons.FirstOrDefault(b => b.Name == "CloseButton");
        // If either named part is missing, the method returns with no styling, but the size
        // handler subscribed above stays attached.
        if (primaryButton == null || closeButton == null) return;

        // With continuePrimary true, the close button gets the blue emphasized look and the
        // primary button gets the plain one. Column 0 puts the plain button on the left and column
        // 4 puts the emphasized one on the right. The TabIndex values keep keyboard order left to
        // right.
        var emphasized = continuePrimary ? closeButton : primaryButton;
        var secondary = continuePrimary ? primaryButton : closeButton;
        Grid.SetColumn(secondary, 0);
        Grid.SetColumn(emphasized, 4);
        secondary.TabIndex = 0;
        emphasized.TabIndex = 1;
        foreach (var button in new[] { secondary, emphasized })
        {
            button.MinHeight = 44;
            button.CornerRadius = new CornerRadius(6);
            button.FontWeight = FontWeights.SemiBold;
            button.FontSize = 14;
            button.Padding = new Thickness(12, 10, 12, 10);
        }

        secondary.Background = Brush(255, 255, 255);
        secondary.Foreground = Brush(23, 43, 70);
        secondary.BorderBrush = Brush(170, 184, 203);
        emphasized.Background = Brush(0, 103, 217);
        emphasized.Foreground = Brush(255, 255, 255);
        emphasized.BorderBrush = Brush(0, 103, 217);
        // Pointer-over and pressed brushes are overridden in the button's own resources, so
        // hovering or pressing keeps darker blues instead of the theme defaults.
        emphasized.Resources["ButtonBackgroundPointerOver"] = Brush(0, 82, 180);
        emphasized.Resources["ButtonForegroundPointerOver"] = Brush(255, 255, 255);
        emphasized.Resources["ButtonBackgroundPressed"] = Brush(0, 65, 145);
        emphasized.Resources["ButtonForegroundPressed"] = Brush(255, 255, 255);

        if (continuePrimary)
        {
            // Replacing the content with an icon and text drops the plain string, so the
            // automation name set below keeps the action text for screen readers.
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            content.Children.Add(HistoryIcon("update-restart", 18));
            content.Children.Add(new TextBlock { Text = action });
            primaryButton.Content = content;
        }

        AutomationProperties.SetName(primaryButton, action);
        AutomationProperties.SetName(closeButton, dismiss);
        // Focus lands on the close button whichever button is emphasized.
        closeButton.Focus(FocusState.Programmatic);
    }

    private static void RequireCheck(List<string> report, bool ok, string label)
    {
        // The first failed check throws, so later checks are skipped and the audit's catch records
        // FAIL with this label.
        if (!ok) throw new InvalidOperationException(label);
        report.Add("PASS " + label);
    }

    /// <summary>
    /// First throws when no ContentDialog is in any open popup, which the audit turns into a FAIL
    /// line.
    /// </summary>
    private ContentDialog FindOpenDialog() =>
        VisualTreeHelper.GetOpenPopupsForXamlRoot(root.XamlRoot)
            .SelectMany(p => EnumerateVisualTree(p.Child))
            .OfType<ContentDialog>()
            .First();

    private async Task SettleLayoutAsync()
    {
        root.UpdateLayout();
        // Layout is run, given 250 ms to settle asynchronously, then run again before measuring or
        // rendering.
        await Task.Delay(250);
        root.UpdateLayout();
    }

    private async Task CaptureElementAsync(UIElement dialog, string directory, string name)
    {
        await SettleLayoutAsync();
        var bitmap = new RenderTargetBitmap();
        await bitmap.RenderAsync(dialog);
        var pixels = await bitmap.GetPixelsAsync();
        var folder = await StorageFolder.GetFolderFromPathAsync(directory);
        var file = await folder.CreateFileAsync(name + ".png", CreationCollisionOption.ReplaceExisting);
        using var stream = await file.OpenAsync(FileAccessMode.ReadWrite);
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
        // GetPixelsAsync yields BGRA8 premultiplied pixels at the bitmap's pixel size, written at
        // 96 DPI.
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96, 96, pixels.ToArray());
        await encoder.FlushAsync();
    }

    /// <summary>
    /// Opens the update-completion dialog for a synthetic version, checks that it is the open
    /// dialog and that both actions are fully visible, captures it, then dismisses it without
    /// restarting. The report is written to update-completion-audit/audit.txt.
    /// </summary>
    internal async Task AuditUpdateCompletionAsync()
    {
        var directory = System.IO.Path.Combine(AppContext.BaseDirectory, "update-completion-audit");
        Directory.CreateDirectory(directory);
        var report = new List<string>();
        try
        {
            // The task is not awaited yet because it completes only after the dialog closes; it is
            // awaited after Hide.
            var shown = ShowUpdateCompletionAsync("20261001-110100-bbbbbbbb");
            await SettleLayoutAsync();
            var dialog = FindOpenDialog();
            RequireCheck(report, dialog == updateCompletion, "update completion dialog opens");
            foreach (var button in Descendants(dialog).OfType<Button>().Where(b => b.Name is "PrimaryButton" or "CloseButton"))
                RequireCheck(report, IsControlFullyVisible(button), "action fully visible " + button.Name);
            await CaptureElementAsync(dialog, directory, "update-completion");
            dialog.Hide();
            await shown;
            // A second show-and-hide cycle runs before checking that the dialog field, the message
            // flag and the restart flag are all cleared.
            await ShowThenHideUpdateCompletionAsync();
            RequireCheck(report, updateCompletion is null && !messageOpen && !restartRequested, "dismissal releases the dialog without restarting");
        }
        catch (Exception error) { report.Add("FAIL " + error.Message); Environment.ExitCode = 1; }
        File.WriteAllLines(System.IO.Path.Combine(directory, "audit.txt"), report);
    }

    private async Task ShowThenHideUpdateCompletionAsync()
    {
        var continued = ShowUpdateCompletionAsync("20261001-110100-bbbbbbbb");
        await SettleLayoutAsync();
        updateCompletion.Hide();
        await continued;
    }

    private static string InstallInspectedUpdate(string rootPath)
    {
        var candidate = LocalAppUpdate.Inspect(rootPath);
        // Item1 of the inspection result supplies the version and manifest hash, which
        // InstallSelected receives along with null and default for its other arguments.
        return LocalAppUpdate.InstallSelected(rootPath, null, candidate.Item1.Version, candidate.Item1.ManifestSha256, default);
    }

    private bool IsControlFullyVisible(FrameworkElement control)
    {
        if (control.Visibility != Visibility.Visible || control.ActualWidth <= 0 || control.ActualHeight <= 0) return false;
        // Bounds are compared in window-content coordinates. Each ancestor with a nonzero size
        // must contain the control within a 1-pixel tolerance: a right edge of 401 against a
        // parent's 400 passes, and 402 fails.
        var bounds = control.TransformToVisual(Content).TransformBounds(new Rect(0, 0, control.ActualWidth, control.ActualHeight));
        for (var parent = VisualTreeHelper.GetParent(control); parent != null; parent = VisualTreeHelper.GetParent(parent))
        {
            if (parent is FrameworkElement element && element.ActualWidth > 0 && element.ActualHeight > 0)
            {
                var parentBounds = element.TransformToVisual(Content).TransformBounds(new Rect(0, 0, element.ActualWidth, element.ActualHeight));
                if (bounds.Left < parentBounds.Left - 1 || bounds.Top < parentBounds.Top - 1 || bounds.Right > parentBounds.Right + 1 || bounds.Bottom > parentBounds.Bottom + 1) return false;
            }
        }
        return true;
    }

    private sealed class PendingPrintJob
    {
        public int Calls;
        public TaskCompletionSource<int> Completion;

        public PendingPrintJob(TaskCompletionSource<int> completion)
        {
            Completion = completion;
        }

        /// <summary>
        /// Each run counts the call and reports progress 1, then returns Completion's task, so the
        /// run finishes only when the holder completes it.
        /// </summary>
        public Task<int> RunAsync(PrintWorker.Request request, Action<int> progress, CancellationToken token)
        {
            Calls++;
            progress(1);
            return Completion.Task;
        }
    }
}
