/*
 * Layout audit of the live window. Each check is logged as PASS or FAIL, failures are counted, and
 * the report file is rewritten after every check. Layout looks for visible inputs and buttons that
 * spill past the root's left or right edge and for overlapping children inside wrap panels. It
 * also checks that horizontal page scrolling is off. Capture saves a PNG of the root for a stage
 * unless --no-capture is on the command line.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    private void RunForensicSizingAudit()
    {
        string output = Path.Combine(Path.GetTempPath(), "garnotia-native-audit-current");
        Directory.CreateDirectory(output);
        var report = new List<string>();
        int failures = 0;
        void Check(bool pass, string label)
        {
            report.Add((pass ? "PASS " : "FAIL ") + label);
            if (!pass) failures++;
            // Writing the file on every check keeps partial results on disk if a later step
            // throws.
            File.WriteAllLines(Path.Combine(output, "audit-current.txt"), report);
        }
        async Task Step()
        {
            root.UpdateLayout();
            await Task.Delay(140);
        }
        async Task Capture(string label)
        {
            if (Environment.GetCommandLineArgs().Contains("--no-capture"))
            {
                return;
            }
            // Renders the whole root and writes it as label.png in the output folder, replacing
            // any earlier file of that name. Pixels are stored as premultiplied BGRA at 96 DPI.
            var bitmap = new RenderTargetBitmap();
            await bitmap.RenderAsync(root);
            IBuffer pixels = await bitmap.GetPixelsAsync();
            StorageFolder folder = await StorageFolder.GetFolderFromPathAsync(output);
            StorageFile file = await folder.CreateFileAsync(label + ".png", CreationCollisionOption.ReplaceExisting);
            using IRandomAccessStream stream = await file.OpenAsync(FileAccessMode.ReadWrite);
            BitmapEncoder encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
            encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96, 96, pixels.ToArray());
            await encoder.FlushAsync();
        }
        bool Visible(FrameworkElement node)
        {
            // Walks up from the node to the root. Any collapsed ancestor hides the node, and a
            // zero width or height also counts as not visible.
            for (DependencyObject? parent = node; parent != null && parent != root; parent = VisualTreeHelper.GetParent(parent))
                if (parent is UIElement ancestor && ancestor.Visibility == Visibility.Collapsed) return false;
            return node.ActualWidth > 0 && node.ActualHeight > 0;
        }
        void Layout(string label)
        {
            FrameworkElement[] actions = [.. Descendants(root).OfType<FrameworkElement>().Where(n => n is Microsoft.UI.Xaml.Controls.Primitives.ButtonBase or TextBox or ComboBox or NumberBox or PasswordBox).Where(Visible)];
            var bad = new List<string>();
            foreach (FrameworkElement element in actions)
            {
                Rect bounds = element.TransformToVisual(root).TransformBounds(new Rect(0, 0, element.ActualWidth, element.ActualHeight));
                // Elements scrolled wholly above or below the root are skipped, so only horizontal
                // overflow is judged, with 1 pixel of slack on either side.
                if (bounds.Bottom <= 0 || bounds.Top >= root.ActualHeight) continue;
                if (bounds.Left < -1 || bounds.Right > root.ActualWidth + 1) bad.Add($"{element.GetType().Name}:{AutomationProperties.GetName(element)}:{bounds.Left:0}/{bounds.Right:0}");
            }
            // At most 12 offenders are listed, each as its type, automation name and rounded
            // left/right edges.
            Check(bad.Count == 0, label + " horizontally bounded visible actions " + string.Join(";", bad.Take(12)));
            foreach (ResponsiveWrapPanel panel in Descendants(root).OfType<ResponsiveWrapPanel>().Where(Visible))
            {
                FrameworkElement[] children = [.. panel.Children.OfType<FrameworkElement>().Where(Visible)];
                Rect[] childBounds = [.. children.Select(c => c.TransformToVisual(panel).TransformBounds(new Rect(0, 0, c.ActualWidth, c.ActualHeight)))];
                bool overlap = false;
                // Two children overlap only when their intersection is more than 1 pixel both wide
                // and tall. For example, boxes sharing a 0.5 pixel strip pass.
                for (int i = 0; i < childBounds.Length; i++)
                    for (int j = i + 1; j < childBounds.Length; j++)
                        if (Math.Min(childBounds[i].Right, childBounds[j].Right) - Math.Max(childBounds[i].Left, childBounds[j].Left) > 1 &&
                            Math.Min(childBounds[i].Bottom, childBounds[j].Bottom) - Math.Max(childBounds[i].Top, childBounds[j].Top) > 1) overlap = true;
                Check(!overlap, label + " action row has no overlap");
            }
            // Also passes when no standard page scroller exists.
            Check(standardPageScroll == null || standardPageScroll.HorizontalScrollBarVisibility == ScrollBarVisibility.Disabled, label + " page horizontal scroll disabled");
        }
        void ClosePdfReader()
        {
            ShowPdfReader(false);
        }
    }
}
