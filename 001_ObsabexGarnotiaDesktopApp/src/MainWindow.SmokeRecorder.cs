/*
 * A smoke-test recorder that collects PASS/FAIL lines, lets window layout settle, saves PNG
 * screenshots of the window and hit-tests points against buttons. Check appends to the shared
 * report list, and any single failure sets the process exit code to 1, which later passes never
 * reset. CaptureAsync calls SettleAsync first so that captures reflect a finished layout, and it
 * writes into the output folder.
 */
using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
namespace Obsabex.Garnotia.Desktop.App;
internal sealed partial class MainWindow
{
sealed class SmokeRecorder
{
public System.Collections.Generic.List<string> report;
public MainWindow window;
public string output;
internal void
Check(bool ok, string name)
{
    report.Add((ok ? "PASS " : "FAIL ") + name);
    if (!ok)
        Environment.ExitCode = 1;
}

internal async Task
SettleAsync()
{
    // Runs layout, waits 350 ms for work queued after that pass, then runs layout again.
    window.root.UpdateLayout();
    await Task.Delay(350);
    window.root.UpdateLayout();
}

internal async Task CaptureAsync(string name)
{
    await SettleAsync();
    // Renders the whole window content; the pixels are premultiplied BGRA, so the encoder is given
    // exactly that format at 96 DPI.
    var bitmap = new Microsoft.UI.Xaml.Media.Imaging.RenderTargetBitmap();
    await bitmap.RenderAsync(window.Content);
    Windows.Storage.Streams.IBuffer pixels = await bitmap.GetPixelsAsync();
    using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
    var encoder = await Windows.Graphics.Imaging.BitmapEncoder
                    .CreateAsync(Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId,
                                 stream);
    encoder.SetPixelData(
        Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
        Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied,
        (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96, 96,
        pixels.ToArray());
    await encoder.FlushAsync();
    // Rewinds the stream after encoding so the reader starts at the PNG's first byte.
    stream.Seek(0);
    using var reader = new Windows.Storage.Streams.DataReader(stream);
    await reader.LoadAsync((uint)stream.Size);
    var bytes = new byte[(int)stream.Size];
    reader.ReadBytes(bytes);
    // The file is name plus .png inside output; an existing file is overwritten.
    await File.WriteAllBytesAsync(Path.Combine(output, name + ".png"), bytes);
}

internal bool
HitsButton(Microsoft.UI.Xaml.FrameworkElement element,
    double x, double y, Microsoft.UI.Xaml.FrameworkElement expected)
{
    // Converts the point from element-local coordinates into window-content coordinates before
    // hit-testing under root.
    var p = element.TransformToVisual(window.Content)
                     .TransformPoint(new Windows.Foundation.Point(x, y));
    var hit = Microsoft.UI.Xaml.Media.VisualTreeHelper
                .FindElementsInHostCoordinates(
                     p, window.root);
    // For each hit element, walks up to its nearest ButtonBase; the first hit that has one decides
    // the result, so an overlapping different button makes this false.
    foreach (Microsoft.UI.Xaml.UIElement candidate in hit)
    {
        for (Microsoft.UI.Xaml.DependencyObject o = candidate; o != null;
             o = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(o))
            if (o is Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)
                return o == expected;
    }
    // None of the hit elements lies inside a button.
    return false;
}
}
}
