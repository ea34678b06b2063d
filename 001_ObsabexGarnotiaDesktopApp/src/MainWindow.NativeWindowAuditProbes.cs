/*
 * Runs the window audits. It resizes the client area in view units, measures the visible
 * interactive controls for clipping, target height and whether scrolling can reach them, and
 * records each stage as an observation and a picture. It also checks a print dialog's footer
 * buttons, writes PNG snapshots and keeps a pass/fail list. The audit scope's methods share the
 * observation list, save() and check(). They read the shell and the owner's root, so the root's
 * XamlRoot must be loaded before resizing or probing. settle() always runs before capture(), so
 * each picture shows finished layout.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Starts as null despite the non-nullable type; default! only silences the compiler, so it
    /// must be assigned before anything reads it.
    /// </summary>
    private FrameworkElement shell = default!;

    private sealed partial class WindowSizeAuditScope
    {
        internal async Task RecordStageAsync(string stage)
        {
            await WaitForWindowLayoutAsync(stage);
            // Written after the picture, so stage.txt names the latest stage that finished;
            // without --window-visual the method ends here.
            File.WriteAllText(Path.Combine(output, "stage.txt"), stage);
            if (!Environment.GetCommandLineArgs().Contains("--window-visual", StringComparer.Ordinal)) return;
            var continueFile = Path.Combine(output, stage + ".continue");
            var lastSize = owner.AppWindow.Size;
            var lastPosition = owner.AppWindow.Position;
            // 600 polls of 500 ms give about five minutes for someone to create the release file,
            // e.g. stage "wide" waits for wide.continue in the output folder.
            for (var i = 0; i < 600 && !File.Exists(continueFile); i++)
            {
                await Task.Delay(500);
                // Records only when size or position changed since the last poll, so an untouched
                // window adds no observations.
                if (lastSize.Equals(owner.AppWindow.Size) && lastPosition.Equals(owner.AppWindow.Position)) continue;
                lastSize = owner.AppWindow.Size;
                lastPosition = owner.AppWindow.Position;
                observations.Add(new
                {
                    route = "native-interaction-" + stage,
                    window = lastSize,
                    position = lastPosition,
                    clientSize = owner.AppWindow.ClientSize,
                    shell = new { width = shell.ActualWidth, height = shell.ActualHeight },
                    nativeScale = owner.root.XamlRoot.RasterizationScale,
                    windowState = ((OverlappedPresenter)owner.AppWindow.Presenter).State.ToString(),
                    editorDirty = owner.liveEditor?.Dirty,
                    editorState = owner.liveEditor?.ResponsiveState,
                    editorSelection = owner.liveEditor?.ResponsiveSelection
                });
                // Saved on every change, so the observations survive even when the wait times out.
                save();
            }
            // False only when all 600 polls passed without the release file.
            check(File.Exists(continueFile), "native visual checkpoint released " + stage);
        }

        internal async Task SaveProbeSurfaceAsync(string route, FrameworkElement? scope = null, FrameworkElement? document = null)
        {
            scope ??= shell;
            var issues = new List<string>();
            var visibleControls = 0;
            var scrolledControls = 0;
            // Only buttons, text, combo, number and password boxes that IsShown accepts are
            // measured; hidden ones never count.
            foreach (var control in Descendants(scope).OfType<FrameworkElement>().Where(n => n is ButtonBase or TextBox or ComboBox or NumberBox or PasswordBox).Where(IsShown))
            {
                visibleControls++;
                var bounds = this.bounds(control);
                var name = AutomationProperties.GetName(control);
                // Falls back to a string button content, then to the word "button", so every issue
                // line carries some label.
                if (name.Length == 0 && control is Button button) name = button.Content as string ?? "button";
                var scrollers = new List<ScrollViewer>();
                // Walks up to the shell or the tree's top, collecting scroll viewers and testing
                // horizontal containment in each shown ancestor.
                for (var parent = VisualTreeHelper.GetParent(control); parent is not null && parent != shell; parent = VisualTreeHelper.GetParent(parent))
                {
                    if (parent is ScrollViewer viewer) scrollers.Add(viewer);
                    if (parent is FrameworkElement ancestor && IsShown(ancestor))
                    {
                        var ancestorBounds = this.bounds(ancestor);
                        // A 2-pixel tolerance absorbs rounding, so an overhang of 1.5 is not
                        // reported.
                        if (bounds.Left < ancestorBounds.Left - 2 || bounds.Right > ancestorBounds.Right + 2)
                            issues.Add("horizontal ancestor clipping " + control.GetType().Name + ":" + name);
                    }
                }
                if (bounds.Left < -2 || bounds.Right > shell.ActualWidth + 2) issues.Add("horizontal shell clipping " + name);
                // RepeatButtons are exempt from the 24-pixel minimum height.
                if (bounds.Height < 24 && control is not RepeatButton) issues.Add("target height below 24 " + name);
                // A control fully inside the shell vertically needs no scroll test.
                if (bounds.Top >= -2 && bounds.Bottom <= shell.ActualHeight + 2) continue;
                if (scrollers.Count == 0)
                {
                    // Out of view with no scroll viewer above it, the control cannot be reached at
                    // all.
                    issues.Add("vertical fixed control clipped " + name);
                    continue;
                }
                // The offsets are kept so each viewer can be put back after the test.
                var offsets = scrollers.Select(v => v.VerticalOffset).ToArray();
                foreach (var viewer in scrollers)
                {
                    var target = this.bounds(control);
                    var viewport = this.bounds(viewer);
                    // Example: target bottom 900 and viewport bottom 700 give +200; target top 50
                    // and viewport top 100 give -50; a target inside the viewport gives 0.
                    var delta = target.Bottom > viewport.Bottom ? target.Bottom - viewport.Bottom : target.Top < viewport.Top ? target.Top - viewport.Top : 0;
                    // The clamp keeps the offset between 0 and ScrollableHeight; disableAnimation
                    // makes the jump immediate.
                    viewer.ChangeView(null, Math.Clamp(viewer.VerticalOffset + delta, 0, viewer.ScrollableHeight), null, true);
                    // The delay and forced layout let the new offset show up in the next bounds
                    // reading.
                    await Task.Delay(60);
                    owner.root.UpdateLayout();
                }
                var reached = this.bounds(control);
                if (reached.Top < -2 || reached.Bottom > shell.ActualHeight + 2) issues.Add("vertical scroll reach failed " + name);
                // Restoring the offsets means the next control is measured from the original
                // scroll position.
                for (var i = 0; i < scrollers.Count; i++) scrollers[i].ChangeView(null, offsets[i], null, true);
                scrolledControls++;
            }
            // The work area of the display nearest the window, recorded beside the sizes.
            var workArea = DisplayArea.GetFromWindowId(owner.AppWindow.Id, DisplayAreaFallback.Nearest).WorkArea;
            observations.Add(new
            {
                route,
                stage = "ACTUAL_NATIVE_RESIZE_CURRENT_MONITOR",
                window = owner.AppWindow.Size,
                clientSize = owner.AppWindow.ClientSize,
                shell = new { width = shell.ActualWidth, height = shell.ActualHeight },
                root = new { width = owner.root.ActualWidth, height = owner.root.ActualHeight },
                nativeScale = owner.root.XamlRoot?.RasterizationScale ?? throw new InvalidOperationException("Root not loaded"),
                workArea,
                visibleControls,
                scrolledControls,
                document = document is null ? null : new { width = document.ActualWidth, height = document.ActualHeight },
                issues = issues.Distinct().ToArray()
            });
            // Only in final mode do issues fail the run; otherwise they are just recorded.
            if (Environment.GetCommandLineArgs().Contains("--window-final", StringComparer.Ordinal))
                check(issues.Count == 0, "controls reachable and unclipped " + route);
            save();
        }

        internal async Task ResizeClientAsync(int width, int height)
        {
            // NaN clears fixed sizes so shell and root follow the new client area.
            shell.Width = shell.Height = double.NaN;
            owner.root.Width = owner.root.Height = double.NaN;
            var scale = owner.root.XamlRoot?.RasterizationScale ?? throw new InvalidOperationException("Root not loaded");
            // Sizes are in view units, converted to physical pixels and rounded up: 640 at scale
            // 1.5 becomes 960, and 481 at 1.25 becomes 602.
            owner.AppWindow.ResizeClient(new SizeInt32((int)Math.Ceiling(width * scale), (int)Math.Ceiling(height * scale)));
            await settle();
        }

        internal async Task ProbePrintDialogAsync(ContentDialog dialog, int width, int height)
        {
            // The delay gives the dialog time to open before it is measured.
            await Task.Delay(600);
            dialog.UpdateLayout();
            await SaveProbeSurfaceAsync("print-no-printer", dialog, null);
            // Only the footer buttons with exactly these name or content strings are recorded.
            foreach (var button in Descendants(dialog).OfType<Button>().Where(b => AutomationProperties.GetName(b) == "Cetak dokumen" || object.Equals(b.Content, "Batal")))
            {
                var bounds = this.bounds(button);
                observations.Add(new
                {
                    route = "print-footer",
                    shell = new { width = shell.ActualWidth, height = shell.ActualHeight },
                    name = AutomationProperties.GetName(button),
                    bounds,
                    inside = bounds.Left >= 0 && bounds.Top >= 0 && bounds.Right <= shell.ActualWidth && bounds.Bottom <= shell.ActualHeight
                });
            }
            // Only these three client sizes get an extra settled picture of the dialog.
            if ((width, height) is (640, 560) or (480, 480) or (520, 640))
                await WaitForWindowLayoutAsync("print-" + width + "x" + height);
            // The dialog is hidden only after all measuring, since the probe reads its live
            // layout.
            dialog.Hide();
            save();
        }

        /// <summary>
        /// Lets the window finish its layout for this stage and keeps a picture of it under the
        /// stage name.
        /// </summary>
        internal async Task WaitForWindowLayoutAsync(string stage)
        {
            // Settling first means the picture never shows a half-finished layout.
            await settle();
            await capture(stage);
        }
    }

    private void RecordCheck(List<string> report, bool pass, string name)
    {
        // The line is added before any throw, so the report ends with the check that failed.
        report.Add((pass ? "PASS " : "FAIL ") + name);
        // A failed check throws and ends the run at the first failure.
        if (!pass) throw new InvalidOperationException(name);
    }

    private async Task CapturePngAsync(string directory, string name, UIElement? element = null)
    {
        root.UpdateLayout();
        // The short delay after layout gives rendering time to catch up before the bitmap is
        // taken.
        await Task.Delay(250);
        var bitmap = new RenderTargetBitmap();
        await bitmap.RenderAsync(element ?? root);
        var buffer = await bitmap.GetPixelsAsync();
        var picture = await StorageFolder.GetFolderFromPathAsync(directory);
        // FailIfExists makes a repeated name in the same folder throw instead of overwriting an
        // earlier picture.
        var file = await picture.CreateFileAsync(name + ".png", CreationCollisionOption.FailIfExists);
        using var stream = await file.OpenAsync(FileAccessMode.ReadWrite);
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
        // Pixels are written as premultiplied BGRA at the bitmap's physical size, tagged 96 DPI.
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96, 96, buffer.ToArray());
        await encoder.FlushAsync();
    }

    private sealed partial class WordAuditScope
    {
        /// <summary>
        /// A process counts as not leaked when its Id is in initialWord; any other Id is treated as
        /// a leak.
        /// </summary>
        internal bool IsNotLeakedWord(Process process) => initialWord.Contains(process.Id);
    }

    private sealed partial class WordAuditRunScope
    {
        /// <summary>
        /// A job is the final one when its Paths include the path held in final.
        /// </summary>
        internal bool IsFinalJob(SavedJob job) => job.Paths.Contains(final);
    }
}
